/*
 * Holds one server's connection details and builds its base URL from them. The constructor applies
 * defaults. Either LoadSettings overload then fills the properties from application config or from
 * a string dictionary. SaveSettings writes them back under the same keys. Each key is a constant
 * name plus a caller-given suffix, so several servers can sit side by side in one store.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Text;

namespace com.cydalix.pinsafe
{
    public class ServerSettings
    {
        /// <summary>
        /// Key bases; the suffix is appended, so "PINsafeServer" with suffix "2" reads
        /// "PINsafeServer2".
        /// </summary>
        private const string PINSAFE_SERVER = "PINsafeServer";
        private const string PINSAFE_SECURE = "PINsafeSecure";
        private const string PINSAFE_PORT = "PINsafePort";
        private const string PINSAFE_CONTEXT = "PINsafeContext";
        private const string PINSAFE_SECRET = "PINsafeSecret";
        private const string PINSAFE_ACCEPT_SELFSIGNED = "PINsafeAcceptSelfSigned";

        private readonly SwivelSettings settings;

        public ServerSettings(SwivelSettings settings)
        {
            this.settings = settings;

            // Without loading, an instance points at port 8080, context "sentry", with SSL on and
            // an empty server name.
            SetDefaults();
        }

        public void SetDefaults()
        {
            Server = "";
            Port = 8080;
            Context = "sentry";
            Ssl = true;
            AcceptSelfSigned = false;
            Secret = "";
        }

        public bool Ssl { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public string Context { get; set; }
        public string Secret { get; set; }
        public bool AcceptSelfSigned { get; set; }

        public string Address => GetAddress(Ssl, Server, Port, Context);

        private static string GetAddress(bool ssl, string server, int port, string context)
        {
            StringBuilder address = new StringBuilder();
            address.Append(ssl ? "https://" : "http://");
            address.AppendFormat("{0}:{1}/{2}/", server, port, context);
            return address.ToString();
        }
        
        /// <summary>
        /// Server is assigned before the check, so a missing key leaves Server null or empty while
        /// the other properties keep their previous values. A missing context or secret key yields
        /// null. Ssl falls back to false here, unlike the true set by SetDefaults.
        /// </summary>
        public bool LoadSettings(string suffix)
        {
            Server = ConfigurationManager.AppSettings[PINSAFE_SERVER + suffix];
            if (string.IsNullOrEmpty(Server))
            {
                return false;
            }

            Port = settings.GetIntSettingFromConfig(PINSAFE_PORT + suffix, 8080);
            Context = ConfigurationManager.AppSettings[PINSAFE_CONTEXT + suffix];
            Secret = ConfigurationManager.AppSettings[PINSAFE_SECRET + suffix];
            Ssl = settings.GetBoolSettingFromConfig(PINSAFE_SECURE + suffix, false);
            string acceptSelfSignedString = ConfigurationManager.AppSettings[PINSAFE_ACCEPT_SELFSIGNED + suffix];
            // Only a value that parses as true enables this; a missing or malformed value gives
            // false.
            AcceptSelfSigned = bool.TryParse(acceptSelfSignedString, out bool value) && value;

            return true;
        }

        public bool LoadSettings(Dictionary<string, string> xmlSettings, string suffix)
        {
            Server = SwivelSettings.GetSetting(xmlSettings, PINSAFE_SERVER + suffix);
            if (string.IsNullOrEmpty(Server))
            {
                return false;
            }

            Ssl = SwivelSettings.GetBoolSetting(xmlSettings, PINSAFE_SECURE + suffix, false);
            Port = SwivelSettings.GetIntSetting(xmlSettings, PINSAFE_PORT + suffix, 8080);
            Context = SwivelSettings.GetSetting(xmlSettings, PINSAFE_CONTEXT + suffix);
            Secret = SwivelSettings.GetSetting(xmlSettings, PINSAFE_SECRET + suffix);
            AcceptSelfSigned = SwivelSettings.GetBoolSetting(xmlSettings, PINSAFE_ACCEPT_SELFSIGNED + suffix, false);

            return true;
        }

        /// <summary>
        /// The parameter shadows the settings field. Invariant formatting keeps the port free of
        /// group separators and writes booleans as "True" or "False".
        /// </summary>
        public void SaveSettings(Dictionary<string, string> settings, string suffix)
        {
            settings[PINSAFE_SERVER + suffix] = Server;
            settings[PINSAFE_PORT + suffix] = Port.ToString(CultureInfo.InvariantCulture);
            settings[PINSAFE_CONTEXT + suffix] = Context;
            settings[PINSAFE_SECRET + suffix] = Secret;
            settings[PINSAFE_SECURE + suffix] = Ssl.ToString(CultureInfo.InvariantCulture);
            settings[PINSAFE_ACCEPT_SELFSIGNED + suffix] = AcceptSelfSigned.ToString(CultureInfo.InvariantCulture);
        }
    }
}
