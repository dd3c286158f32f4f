/*
 * Holds the filter's settings in memory and moves them between three places: the site's app
 * settings, a standalone XML file of add key/value elements, and the appSettings section and
 * module registration of a site configuration file. The parameterless load uses the XML file (or
 * defaults) as a baseline, then lets each non-empty app setting override it. UpdateSettings
 * instead lays a file over the current values. Per-server values live in a list of ServerSettings,
 * and its active entry backs the Server, Port, Context, Ssl, Secret and AcceptSelfSigned
 * properties, so that list needs at least one entry before those are used. A cookie secret kept in
 * static properties is shared by all instances, rotated on a timer whenever settings load, and
 * cached as one Base64 line in the common data folder.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Microsoft.Win32;

namespace com.cydalix.pinsafe {

	/// <summary>
	/// DataFolder and the three cookie-secret properties are static and shared by every instance;
	/// everything else belongs to one instance.
	/// </summary>
	public class SwivelSettings {

		/// <summary>
		/// Appended to the common application data folder. The leading backslash is what joins the
		/// two into a path, and CONFIG_FILE and CACHE_FILE_NAME are appended to DataFolder the same
		/// way.
		/// </summary>
		private const string CONFIG_PATH = "\\Example Vendor\\OWA Filter";

		private const string CONFIG_FILE = "\\settings.xml";

		private const string CACHE_FILE_NAME = "\\swiveldata.cache";

		public const string DEFAULT_OWA_URL = "/owa/";

		public const string DEFAULT_AUTH_URL = "/owa/auth.owa";

		public const string DEFAULT_AUTH_FOLDER = "/owa/auth/";

		private const string PINSAFE_MODULE_TYPE = "com.cydalix.owafilter.PINsafeOWAFilter";

		private const string PINSAFE_MODULE_NAME = "PINsafeOWAFilter";

		/// <summary>
		/// Comment texts that bracket the filter's entries inside appSettings. WriteSettings finds
		/// the end text by case-insensitive substring to know where new keys go, and RemoveConfig
		/// uses the start text to find where removal begins.
		/// </summary>
		private const string PINSAFE_START_COMMENT = "PINsafe settings";

		private const string PINSAFE_END_COMMENT = "End of PINsafe settings";

		/// <summary>
		/// A text node holding CRLF and a tab, inserted around each new element so it sits on its
		/// own indented line.
		/// </summary>
		private const string LINE_START_TEXT = "\r\n\t";

		/// <summary>
		/// Folder search pattern under the server install folder; CheckCurrentOWABuild takes the
		/// last match after sorting.
		/// </summary>
		private const string EXCHANGE_VERSION_PATTERN = "15.*";

		private const string PINSAFE_PASSWORD = "PINsafePassword";

		private const string PINSAFE_IMAGE = "PINsafeImage";

		private const string PINSAFE_MESSAGE = "PINsafeMessage";

		private const string PINSAFE_COOKIE_SECRET_CHANGE_INTERVAL = "PINsafeCookieSecretChangeInterval";

		private const string PINSAFE_TARGET_SERVER = "PINsafeTargetServer";

		private const string PINSAFE_TARGET_PATH = "PINsafeTargetPath";

		private const string PINSAFE_EXCLUDED_PATHS = "PINsafeExcludedPaths";

		private const string PINSAFE_LOGON_PATH = "PINsafeLogonPath";

		private const string PINSAFE_LOGOFF_PATH = "PINsafeLogoffPath";

		private const string PINSAFE_AUTH_URL = "PINsafeAuthUrl";

		private const string PINSAFE_CHANGE_PIN_PATH = "PINsafeChangePinPath";

		private const string PINSAFE_IDLE_TIME = "PINsafeIdleTimeSecs";

		private const string ALLOW_NON_PINSAFE_USERS = "AllowNonPINsafeUsers";

		private const string PINSAFE_FILTER_ENABLED = "PINsafeFilterEnabled";

		private const string PINSAFE_INCLUDE_IPS = "PINsafeIncludeIPs";

		private const string PINSAFE_EXCLUDED_IPS = "PINsafeExcludedIPs";

		private const string PINSAFE_IGNORE_DOMAIN_PREFIX = "PINsafeIgnoreDomainPrefix";

		private const string PINSAFE_IGNORE_DOMAIN_SUFFIX = "PINsafeIgnoreDomainSuffix";

		private const string PINSAFE_ENABLE_DEBUG = "PINsafeEnableDebug";

		private const string PINSAFE_DEBUG_VERBOSE = "PINsafeDebugVerbose";

		private const string PINSAFE_DEBUG_LOCATION = "PINsafeDebugLocation";

		private const string PINSAFE_MULTI_USERNAME = "PINsafeMultiUsername";

		private const string PINSAFE_AUTO_SHOW = "PINsafeAutoShow";

		private const string PINSAFE_SHOW_PINPAD = "PINsafeUsePinpad";

		private const string USE_PUSH = "UsePush";

		private const string CHECK_PASSWORD = "CheckPassword";

		private const string CURRENT_OWA_BUILD = "CurrentOWABuild";

		private const string SHOW_CHANGE_PIN = "PINsafeShowChangePIN";

		private const string CHANGE_PIN_REDIRECT = "PINsafeRedirectChangePIN";

		private const string USE_OLD_AUTHENTICATION = "PINsafeUseOldAuthentication";

		private const string PINSAFE_CLIENT_TLS_VERSION = "PINsafeClientTLSVersion";

		private const string USER_ATTRIBUTES = "AttributesToCheck";

		private const string WEB_PROXY_TYPE = "PINsafeWebProxyType";

		private const string WEB_PROXY = "PINsafeWebProxy";

		private const string USER_AGENT = "PINsafeUserAgent";

		/// <summary>
		/// A prefix, not a full key: a setting named PINsafeWebHeader_X-Trace becomes the
		/// WebHeaders entry X-Trace.
		/// </summary>
		private const string WEB_HEADER = "PINsafeWebHeader_";

		private const string TEST_USER = "PINsafeTestUser";

		private const string TIMEOUT = "PINsafeConnectionTimeout";

		/// <summary>
		/// Fallback rotation period for the cookie secret, in hours, used by SetDefaults and when
		/// the XML file has no interval key.
		/// </summary>
		private const int DEFAULT_CHANGE_INTERVAL_HOURS = 2;

		/// <summary>
		/// Default for UserAttributesString, which the setter splits into three entries.
		/// </summary>
		private const string DEFAULT_USER_ATTRIBUTES = "username;altusername;email";

		/// <summary>
		/// Parsed case-insensitively from the proxy-type key, and any name that fails to parse
		/// becomes Automatic. Only Manual causes the proxy address to be read or written.
		/// </summary>
		public enum WebProxyTypes {

			None = 0,

			Automatic = 1,

			Manual = 2,

		}

		/// <summary>
		/// Index 0 is the unsuffixed server, and index i holds the keys with suffix i+1, so index 1
		/// is read from and written to keys ending in 2. Every load clears and rebuilds the list.
		/// </summary>
		private readonly List<ServerSettings> servers;

		/// <summary>
		/// With autoLoad false the server list stays empty, so the properties that forward to
		/// ActiveServer throw until LoadSettings, UpdateSettings or SetDefaults adds a server.
		/// WebHeaders is created here once and afterwards is only cleared or refilled.
		/// </summary>
		public SwivelSettings(bool autoLoad) {
			this.servers = new List<ServerSettings>();
			this.WebHeaders = new Dictionary<string, string>();
			if (autoLoad) {
				this.LoadSettings();
			}
		}

		public SwivelSettings() : this(true) {
		}

		/// <summary>
		/// Server, Port, Context, Ssl, Secret and AcceptSelfSigned all go through ActiveServer, so
		/// changing ActiveServerId changes what they read and write.
		/// </summary>
		public string Server {

			get => this.ActiveServer.Server;

			set => this.ActiveServer.Server = value;
		}

		public int ServerCount => this.servers.Count;

		/// <summary>
		/// Returns null rather than throwing for an index outside 0 to ServerCount-1.
		/// </summary>
		public ServerSettings GetServer(int idx) {
			if (idx < 0 || idx >= this.ServerCount) {
				return null;
			}
			return this.servers[idx];
		}

		/// <summary>
		/// Exposes the live list, so adding or removing entries through it changes what
		/// SaveSettings writes.
		/// </summary>
		public List<ServerSettings> Servers => this.servers;

		public int Port {

			get => this.ActiveServer.Port;

			set => this.ActiveServer.Port = value;
		}

		public string Context {

			get => this.ActiveServer.Context;

			set => this.ActiveServer.Context = value;
		}

		public bool Ssl {

			get => this.ActiveServer.Ssl;

			set => this.ActiveServer.Ssl = value;
		}

		public string Secret {

			get => this.ActiveServer.Secret;

			set => this.ActiveServer.Secret = value;
		}

		/// <summary>
		/// Indexes the list directly, so an ActiveServerId outside it makes every forwarding
		/// property throw ArgumentOutOfRangeException.
		/// </summary>
		public ServerSettings ActiveServer => this.servers[this.ActiveServerId];

		public int ActiveServerId { get; set; }

		public string ServerUrl => this.ActiveServer.Address;

		public bool ShowPassword { get; set; }

		public bool ShowTURing { get; set; }

		public bool ShowMessage { get; set; }


		public bool AcceptSelfSigned {

			get => this.ActiveServer.AcceptSelfSigned;

			set => this.ActiveServer.AcceptSelfSigned = value;
		}

		public bool ShowPinpad { get; set; }

		public bool ShowChangePin { get; set; }

		public bool RedirectChangePin { get; set; }

		/// <summary>
		/// Only UpdateSecret and DecacheSecret set these three, and every instance reads and
		/// rotates the same values.
		/// </summary>
		public static string CookieSecret { get; private set; }

		public static string LastCookieSecret { get; private set; }

		public static DateTime CookieLastChanged { get; private set; }

		/// <summary>
		/// The files store this as hours, and UpdateSecret measures the age of the shared secret
		/// against it.
		/// </summary>
		public TimeSpan CookieSecretChangeInterval { get; set; }

		public string TargetServer { get; set; }

		public string OwaPath { get; set; }

		/// <summary>
		/// The files store this separated by semicolons. An empty stored value becomes an empty
		/// array, not an array holding one empty string.
		/// </summary>
		public string[] ExcludedPaths { get; set; }

		public string LogonPath { get; set; }

		public string LogoffPath { get; set; }

		public string AuthPath { get; set; }

		public string ChangePinPath { get; set; }

		// idle time in seconds
		public long IdleTimeSecs { get; set; }

		// idle time in minutes
		public long IdleTimeMins { get => this.IdleTimeSecs / 60;

			// Minutes come from seconds by integer division, so 90 seconds reads as 1 minute, and
			// setting 2 minutes stores 120 seconds.
			set => this.IdleTimeSecs = value * 60;
		}

		public bool AllowNonPINsafeUsers { get; set; }

		public bool FilterEnabled { get; set; }

		public bool IncludeIPs { get; set; }

		public bool IgnoreDomainPrefix { get; set; }

		public bool IgnoreDomainSuffix { get; set; }

		public bool EnableMultipleUsernames { get; set; }

		public bool AutoShow { get; set; }

		public bool UsePush { get; set; }

		public bool CheckPassword { get; set; }

		/// <summary>
		/// Null on an instance that has had no defaults applied; AddExcludedIP handles that by
		/// starting a one-element array.
		/// </summary>
		public IPAddressRange[] ExcludedIPs { get; set; }

		public static string DataFolder { get; }

		public static string DefaultConfigLocation => SwivelSettings.DataFolder + SwivelSettings.CONFIG_FILE;

		/// <summary>
		/// Runs before any member is used, so the data folder exists before the XML file or the
		/// secret cache is touched. CreateDirectory does nothing when the folder is already there.
		/// </summary>
		static SwivelSettings() {
			SwivelSettings.DataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + SwivelSettings.CONFIG_PATH;
			Directory.CreateDirectory(SwivelSettings.DataFolder);
		}

		public string CurrentVersion { get; set; }

		public bool UseOldAuthentication { get; set; }

		public SecurityProtocolType ClientTlsVersion { get; set; }

		public List<string> UserAttributes { get; private set; }

		/// <summary>
		/// The round trip is not exact. The setter accepts ';' or ',' and keeps empty entries,
		/// while the getter always joins with ';'. For example, "username,email" becomes two
		/// entries and reads back as "username;email", and "a;;b" gives three entries with an empty
		/// one in the middle. Null or whitespace gives an empty list.
		/// </summary>
		public string UserAttributesString {
			get => string.Join(";", this.UserAttributes);

			set {
				this.UserAttributes = new List<string>();
				if (!string.IsNullOrWhiteSpace(value)) {
					var attribs = value.Split(new[] { ';', ',' });
					this.UserAttributes.AddRange(attribs);
				}
			}
		}

		public WebProxyTypes WebProxyType { get; set; }

		public string WebProxy { get; set; }

		public Dictionary<string, string> WebHeaders { get; }

		public string TestUser { get; set; }
		public string UserAgent { get; set; }

		public TimeSpan ConnectionTimeout { get; set; }

		/// <summary>
		/// Loads in two stages. The standalone XML file (or defaults, when that load fails)
		/// supplies the baseline. Then each key present and non-empty in the site's app settings
		/// replaces it, with the current value passed as the fallback. A missing or unparsable app
		/// setting therefore leaves the file or default value in place.
		/// </summary>
		public void LoadSettings() {
			if (!this.LoadSettings(SwivelSettings.DefaultConfigLocation)) {
				this.SetDefaults();
			}

			// The server list built from the file is discarded and rebuilt from app settings. The
			// unsuffixed server is added even when its load reports false, so the list is never
			// empty afterwards.
			this.servers.Clear();

			var server = new ServerSettings(this);
			server.LoadSettings("");
			this.servers.Add(server);

			// Alternate servers use suffixes 2, 3 and so on, and the scan stops at the first
			// suffix whose load fails. With servers 2 and 4 but no 3, server 4 is never read.
			var altIndex = 2;
			server = new ServerSettings(this);
			while (server.LoadSettings(altIndex.ToString(CultureInfo.InvariantCulture))) {
				this.servers.Add(server);

				altIndex++;
				server = new ServerSettings(this);
			}

			this.ActiveServerId = 0;

			// now load other settings
			this.ShowPassword = this.GetBoolSettingFromConfig(SwivelSettings.PINSAFE_PASSWORD, this.ShowPassword);
			this.ShowTURing = this.GetBoolSettingFromConfig(SwivelSettings.PINSAFE_IMAGE, this.ShowTURing);
			this.AutoShow = this.GetBoolSettingFromConfig(SwivelSettings.PINSAFE_AUTO_SHOW, this.AutoShow);
			this.ShowMessage = this.GetBoolSettingFromConfig(SwivelSettings.PINSAFE_MESSAGE, this.ShowMessage);
			this.ShowPinpad = this.GetBoolSettingFromConfig(SwivelSettings.PINSAFE_SHOW_PINPAD, this.ShowPinpad);
			this.ShowChangePin = this.GetBoolSettingFromConfig(SwivelSettings.SHOW_CHANGE_PIN, this.ShowChangePin);
			this.UsePush = this.GetBoolSettingFromConfig(SwivelSettings.USE_PUSH, this.UsePush);
			this.CheckPassword = this.GetBoolSettingFromConfig(SwivelSettings.CHECK_PASSWORD, this.CheckPassword);
			this.RedirectChangePin = this.GetBoolSettingFromConfig(SwivelSettings.CHANGE_PIN_REDIRECT, this.RedirectChangePin);
			// The fallback is the current interval in whole hours, and UpdateSecret then rotates
			// the shared secret if the resulting interval has already passed.
			var changeIntervalHours = this.GetIntSettingFromConfig(SwivelSettings.PINSAFE_COOKIE_SECRET_CHANGE_INTERVAL, (int)this.CookieSecretChangeInterval.TotalHours);
			this.CookieSecretChangeInterval = TimeSpan.FromHours(changeIntervalHours);
			this.UpdateSecret();
			this.TargetServer = this.GetSettingFromConfig(SwivelSettings.PINSAFE_TARGET_SERVER, this.TargetServer);
			this.OwaPath = this.GetSettingFromConfig(SwivelSettings.PINSAFE_TARGET_PATH, this.OwaPath);
			// The fallback is the current paths joined with ';', so with no app setting the array
			// is rebuilt from that string; a non-empty setting is split on ';'.
			var paths = this.GetSettingFromConfig(SwivelSettings.PINSAFE_EXCLUDED_PATHS, string.Join(";", this.ExcludedPaths));
			this.ExcludedPaths = paths == null ? Array.Empty<string>() : paths.Split(';');
			this.LogonPath = this.GetSettingFromConfig(SwivelSettings.PINSAFE_LOGON_PATH, this.LogonPath);
			this.LogoffPath = this.GetSettingFromConfig(SwivelSettings.PINSAFE_LOGOFF_PATH, this.LogoffPath);
			this.AuthPath = this.GetSettingFromConfig(SwivelSettings.PINSAFE_AUTH_URL, this.AuthPath);
			this.ChangePinPath = this.GetSettingFromConfig(SwivelSettings.PINSAFE_CHANGE_PIN_PATH, this.ChangePinPath);
			this.CurrentVersion = this.GetSettingFromConfig(SwivelSettings.CURRENT_OWA_BUILD, this.CurrentVersion);
			this.IdleTimeSecs = this.GetLongSettingFromConfig(SwivelSettings.PINSAFE_IDLE_TIME, this.IdleTimeSecs);
			this.AllowNonPINsafeUsers = this.GetBoolSettingFromConfig(SwivelSettings.ALLOW_NON_PINSAFE_USERS, this.AllowNonPINsafeUsers);
			this.FilterEnabled = this.GetBoolSettingFromConfig(SwivelSettings.PINSAFE_FILTER_ENABLED, this.FilterEnabled);
			this.IgnoreDomainPrefix = this.GetBoolSettingFromConfig(SwivelSettings.PINSAFE_IGNORE_DOMAIN_PREFIX, this.IgnoreDomainPrefix);
			this.IgnoreDomainSuffix = this.GetBoolSettingFromConfig(SwivelSettings.PINSAFE_IGNORE_DOMAIN_SUFFIX, this.IgnoreDomainSuffix);
			// Unlike its neighbours, this falls back to the fixed default list, not to the value
			// read from the file.
			this.UserAttributesString = this.GetSettingFromConfig(SwivelSettings.USER_ATTRIBUTES, SwivelSettings.DEFAULT_USER_ATTRIBUTES);
			this.IncludeIPs = this.GetBoolSettingFromConfig(SwivelSettings.PINSAFE_INCLUDE_IPS, this.IncludeIPs);
			// Ranges from app settings are added to those already loaded rather than replacing
			// them. Entries that IPAddressRange reports as invalid are dropped, and AddExcludedIP
			// skips duplicates.
			var ipString = ConfigurationManager.AppSettings[SwivelSettings.PINSAFE_EXCLUDED_IPS];
			if (!string.IsNullOrEmpty(ipString)) {
				var ips = ipString.Split(';')
					.Select(t => new IPAddressRange(t))
					.Where(range => range.IsValid);
				foreach (var ip in ips) {
					this.AddExcludedIP(ip);
				}
			}

			// The logger is re-initialised only when the enabled flag or the location changes, so
			// a change to verbose alone does not trigger it. With logging on and no location
			// anywhere, Debug.GetDefaultLogFile supplies one.
			var debug = this.GetBoolSettingFromConfig(SwivelSettings.PINSAFE_ENABLE_DEBUG, Debug.Enabled);
			var verbose = this.GetBoolSettingFromConfig(SwivelSettings.PINSAFE_DEBUG_VERBOSE, Debug.Verbose);
			var location = ConfigurationManager.AppSettings[SwivelSettings.PINSAFE_DEBUG_LOCATION];
			if (debug && string.IsNullOrEmpty(location) && string.IsNullOrEmpty(Debug.Location))
				location = Debug.GetDefaultLogFile();
			if (debug != Debug.Enabled || location != Debug.Location)
				Debug.Initialize(debug, verbose, location);

			// This one and the next fall back to false, not to the value read from the file.
			this.EnableMultipleUsernames = this.GetBoolSettingFromConfig(SwivelSettings.PINSAFE_MULTI_USERNAME, false);

			// use Cookie2 cookies?
			this.UseOldAuthentication = this.GetBoolSettingFromConfig(SwivelSettings.USE_OLD_AUTHENTICATION, false);

			// The value is a '|'-separated list of SecurityProtocolType names or numbers, parsed
			// case-insensitively and ORed together starting from SystemDefault (0), so
			// "tls11|TLS12" gives Tls11|Tls12. A name that fails to parse sets Tls12, and later
			// names are ORed onto that, so "bad|Tls11" gives Tls11|Tls12. A list that ORs to
			// nothing, such as "SystemDefault", also ends as Tls12. An empty or missing key
			// keeps the earlier value.
			var tlsString = ConfigurationManager.AppSettings[SwivelSettings.PINSAFE_CLIENT_TLS_VERSION];
			if (!string.IsNullOrEmpty(tlsString)) {
				var tlsTypes = tlsString.Split('|');
				this.ClientTlsVersion = SecurityProtocolType.SystemDefault;
				foreach(var protocolString in tlsTypes) {
					try {
						var protocol = (SecurityProtocolType)Enum.Parse(typeof(SecurityProtocolType), protocolString, true);
						this.ClientTlsVersion |= protocol;
					} catch(ArgumentException) {
						this.ClientTlsVersion = SecurityProtocolType.Tls12;
					}
				}

				if(this.ClientTlsVersion == SecurityProtocolType.SystemDefault) {
					this.ClientTlsVersion = SecurityProtocolType.Tls12;
				}
			}

			// read proxy type
			var webProxyTypeString = ConfigurationManager.AppSettings[SwivelSettings.WEB_PROXY_TYPE];
			// Without the key, the proxy type from the file or defaults is kept; an unrecognised
			// name becomes Automatic.
			if (!string.IsNullOrEmpty(webProxyTypeString)) {
				WebProxyTypes webProxyType;
				try {
					webProxyType = (WebProxyTypes)Enum.Parse(typeof(WebProxyTypes), webProxyTypeString, true);
				} catch(ArgumentException) {
					webProxyType = WebProxyTypes.Automatic;
				}

				this.WebProxyType = webProxyType;

				// only read proxy server if type is manual
				if (this.WebProxyType == WebProxyTypes.Manual) {
					this.WebProxy = this.GetSettingFromConfig(SwivelSettings.WEB_PROXY, this.WebProxy);
				}
			}

			this.UserAgent = this.GetSettingFromConfig(SwivelSettings.USER_AGENT, this.UserAgent);

			// Each app-setting key with the header prefix adds or replaces one WebHeaders entry.
			// Headers loaded earlier from the file with no matching key stay.
			var headers = ConfigurationManager.AppSettings.Keys.Cast<string>()
				.Where(headerName => headerName.StartsWith(SwivelSettings.WEB_HEADER));
			foreach (var header in headers) {
				var headerValue = ConfigurationManager.AppSettings[header];
				var name = header.Substring(SwivelSettings.WEB_HEADER.Length);
				if (!this.WebHeaders.ContainsKey(name) || headerValue != this.WebHeaders[name]) {
					this.WebHeaders[name] = headerValue;
				}
			}

			this.TestUser = this.GetSettingFromConfig(SwivelSettings.TEST_USER, this.TestUser);

			// The timeout is configured in whole seconds, and the current value truncated to an
			// int is the fallback.
			var timeoutSecs = this.GetIntSettingFromConfig(SwivelSettings.TIMEOUT, (int)this.ConnectionTimeout.TotalSeconds);
			this.ConnectionTimeout = TimeSpan.FromSeconds(timeoutSecs);
		}

		// these methods used to read from web.config
		internal bool GetBoolSettingFromConfig(string settingName, bool defValue) {
			// All four app-settings readers follow one rule: a missing or empty key returns
			// defValue, and so does text that doesn't parse (for the typed ones). bool.TryParse
			// accepts only "true" or "false" in any letter case, so "1" or "yes" also falls back.
			string setting = ConfigurationManager.AppSettings[settingName];
			if (string.IsNullOrEmpty(setting))
				return defValue;

			if (!bool.TryParse(setting, out var ret))
				ret = defValue;

			return ret;
		}

		internal int GetIntSettingFromConfig(string settingName, int defValue) {
			string setting = ConfigurationManager.AppSettings[settingName];
			if (string.IsNullOrEmpty(setting))
				return defValue;

			if (!int.TryParse(setting, out var ret))
				ret = defValue;

			return ret;
		}

		internal long GetLongSettingFromConfig(string settingName, long defValue) {
			string setting = ConfigurationManager.AppSettings[settingName];
			if (string.IsNullOrEmpty(setting))
				return defValue;

			if (!long.TryParse(setting, out long ret))
				ret = defValue;

			return ret;
		}

		internal string GetSettingFromConfig(string settingName, string defValue) {
			// An empty value counts as missing, so app settings cannot set a string option to
			// empty.
			string setting = ConfigurationManager.AppSettings[settingName];
			if (!string.IsNullOrEmpty(setting))
				return setting;

			return defValue;
		}

		// methods to load settings from external file
		// these read from the XML document
		private static Dictionary<string, string> ReadSettings(XmlElement parent) {
			// GetElementsByTagName searches all descendants, not only direct children. A missing
			// key or value attribute reads as an empty string, and a repeated key makes
			// ToDictionary throw ArgumentException.
			var settings = parent.GetElementsByTagName("add").Cast<XmlElement>();
			return settings.ToDictionary(elem => elem.GetAttribute("key"), elem => elem.GetAttribute("value"));
		}
		
		// these methods used to read from dictionary
		internal static string GetSetting(Dictionary<string, string> settings, string name) {
			// An absent key reads as an empty string, never null.
			return SwivelSettings.GetSetting(settings, name, "");
		}

		/// <summary>
		/// This tests whether the key is present, not its content, so a key stored with an empty
		/// value returns the empty string rather than defVal.
		/// </summary>
		internal static string GetSetting(Dictionary<string, string> settings, string name, string defVal) {
			if (!settings.ContainsKey(name))
				return defVal;
			return settings[name];
		}

		internal static bool GetBoolSetting(Dictionary<string, string> settings, string name, bool defValue) {
			// A missing key and unparsable text both give defValue.
			if (settings.ContainsKey(name) && bool.TryParse(settings[name], out var ret))
				return ret;
			return defValue;
		}

		internal static int GetIntSetting(Dictionary<string, string> settings, string name, int defValue) {
			if (settings.ContainsKey(name) && int.TryParse(settings[name], out var ret))
				return ret;
			return defValue;
		}

		/// <summary>
		/// Replaces the in-memory settings from a standalone XML file whose root holds an
		/// appSettings element of add key/value entries. The file counts only when it has the
		/// target-server key and the unsuffixed server has a non-empty address. Most absent options
		/// take fixed defaults here, not the current values. A missing file, bad XML or a missing
		/// section leads to SetDefaults and false.
		/// </summary>
		public bool LoadSettings(string location) {
			if (File.Exists(location)) {
				// The reader opens outside the try, so a failure to open the file propagates. Only
				// XmlException from parsing is caught, and that case falls through to defaults.
				using (var stream = new StreamReader(location)) {
					try {
						var xmlDoc = new XmlDocument();
						xmlDoc.Load(stream);

						var rootNode = xmlDoc.DocumentElement;
						if (rootNode != null) {
							var settingsNode = rootNode["appSettings"];
							if (settingsNode != null) {
								var settings = SwivelSettings.ReadSettings(settingsNode);
								if (Debug.Verbose) {
									foreach (var kvp in settings) {
										// Any key whose name contains "secret" in any letter case
										// is logged as asterisks, so values stored under such keys
										// never reach the verbose log.
										var value = kvp.Key.IndexOf("secret", StringComparison.OrdinalIgnoreCase) >= 0 ? "********" : kvp.Value;
										Debug.WriteDebug($"{kvp.Key} = {value}");
									}
								}

								// The target-server key marks a file as holding filter settings;
								// without it the file is ignored and defaults apply.
								if (settings.ContainsKey(SwivelSettings.PINSAFE_TARGET_SERVER)) {
									this.servers.Clear();

									var server = new ServerSettings(this);
									server.LoadSettings(settings, "");
									this.servers.Add(server);
									// This exit skips SetDefaults and leaves the partly loaded
									// server in the list. The parameterless LoadSettings applies
									// defaults when it gets false.
									if (string.IsNullOrEmpty(server.Server)) {
										Debug.WriteLine("Empty Sentry Server found - settings invalid");
										return false;
									}

									Debug.WriteLine("Loaded default Sentry server: " + server.Server);

									// The same suffix scan as the app-settings load: 2, 3 and so
									// on until the first server that fails to load.
									var altIndex = 2;
									server = new ServerSettings(this);
									while (server.LoadSettings(settings, altIndex.ToString(CultureInfo.InvariantCulture))) {
										Debug.WriteLine($"Loaded Sentry server {altIndex}: {server.Server}");
										this.servers.Add(server);

										altIndex++;
										server = new ServerSettings(this);
									}

									this.ActiveServerId = 0;

									this.ShowPassword = SwivelSettings.GetBoolSetting(settings, SwivelSettings.PINSAFE_PASSWORD, true);
									this.ShowTURing = SwivelSettings.GetBoolSetting(settings, SwivelSettings.PINSAFE_IMAGE, true);
									this.ShowMessage = SwivelSettings.GetBoolSetting(settings, SwivelSettings.PINSAFE_MESSAGE, false);
									this.AutoShow = SwivelSettings.GetBoolSetting(settings, SwivelSettings.PINSAFE_AUTO_SHOW, true);
									this.ShowPinpad = SwivelSettings.GetBoolSetting(settings, SwivelSettings.PINSAFE_SHOW_PINPAD, false);
									this.UsePush = SwivelSettings.GetBoolSetting(settings, SwivelSettings.USE_PUSH, false);
									this.CheckPassword = SwivelSettings.GetBoolSetting(settings, SwivelSettings.CHECK_PASSWORD, false);
									this.ShowChangePin = SwivelSettings.GetBoolSetting(settings, SwivelSettings.SHOW_CHANGE_PIN, true);
									this.RedirectChangePin = SwivelSettings.GetBoolSetting(settings, SwivelSettings.CHANGE_PIN_REDIRECT, true);
									// UpdateSecret then creates, reloads or rotates the shared
									// secret against the interval just read.
									var changeIntervalHours = SwivelSettings.GetIntSetting(settings, SwivelSettings.PINSAFE_COOKIE_SECRET_CHANGE_INTERVAL, SwivelSettings.DEFAULT_CHANGE_INTERVAL_HOURS);
									this.CookieSecretChangeInterval = TimeSpan.FromHours(changeIntervalHours);
									this.UpdateSecret();

									this.TargetServer = SwivelSettings.GetSetting(settings, SwivelSettings.PINSAFE_TARGET_SERVER);
									this.OwaPath = SwivelSettings.GetSetting(settings, SwivelSettings.PINSAFE_TARGET_PATH);
									// A missing key reads as "", and "".Split(';') gives one empty
									// string, which the next check turns into an empty array.
									var paths = SwivelSettings.GetSetting(settings, SwivelSettings.PINSAFE_EXCLUDED_PATHS);
									this.ExcludedPaths = paths == null ? Array.Empty<string>() : paths.Split(';');
									if (this.ExcludedPaths.Length == 1 && "".Equals(this.ExcludedPaths[0])) {
										this.ExcludedPaths = new string[0];
									}

									this.LogonPath = SwivelSettings.GetSetting(settings, SwivelSettings.PINSAFE_LOGON_PATH);
									this.LogoffPath = SwivelSettings.GetSetting(settings, SwivelSettings.PINSAFE_LOGOFF_PATH);
									this.AuthPath = SwivelSettings.GetSetting(settings, SwivelSettings.PINSAFE_AUTH_URL);
									this.ChangePinPath = SwivelSettings.GetSetting(settings, SwivelSettings.PINSAFE_CHANGE_PIN_PATH);
									// The default idle time is 20 minutes, which is 1200 seconds.
									this.IdleTimeSecs = SwivelSettings.GetIntSetting(settings, SwivelSettings.PINSAFE_IDLE_TIME, 20 * 60);
									this.AllowNonPINsafeUsers = SwivelSettings.GetBoolSetting(settings, SwivelSettings.ALLOW_NON_PINSAFE_USERS, false);
									this.FilterEnabled = SwivelSettings.GetBoolSetting(settings, SwivelSettings.PINSAFE_FILTER_ENABLED, true);
									this.IncludeIPs = SwivelSettings.GetBoolSetting(settings, SwivelSettings.PINSAFE_INCLUDE_IPS, false);
									this.IgnoreDomainPrefix = SwivelSettings.GetBoolSetting(settings, SwivelSettings.PINSAFE_IGNORE_DOMAIN_PREFIX, true);
									this.IgnoreDomainSuffix = SwivelSettings.GetBoolSetting(settings, SwivelSettings.PINSAFE_IGNORE_DOMAIN_SUFFIX, false);
									this.UserAttributesString = SwivelSettings.GetSetting(settings, SwivelSettings.USER_ATTRIBUTES, SwivelSettings.DEFAULT_USER_ATTRIBUTES);

									// An empty or missing value resets the list to empty.
									// Otherwise the valid ranges are added to whatever ExcludedIPs
									// already holds.
									var ipString = SwivelSettings.GetSetting(settings, SwivelSettings.PINSAFE_EXCLUDED_IPS);
									if (string.IsNullOrEmpty(ipString)) this.ExcludedIPs = Array.Empty<IPAddressRange>();
									else {
										var ips = ipString.Split(';')
											.Select(t => new IPAddressRange(t))
											.Where(range => range.IsValid);
										foreach (var ip in ips) {
											this.AddExcludedIP(ip);
										}
									}

									this.CurrentVersion = SwivelSettings.GetSetting(settings, SwivelSettings.CURRENT_OWA_BUILD);

									var debug = SwivelSettings.GetBoolSetting(settings, SwivelSettings.PINSAFE_ENABLE_DEBUG, false);
									var verbose = SwivelSettings.GetBoolSetting(settings, SwivelSettings.PINSAFE_DEBUG_VERBOSE, false);
									var debugLoc = SwivelSettings.GetSetting(settings, SwivelSettings.PINSAFE_DEBUG_LOCATION);
									// Logging is always re-initialised from the file, defaulting
									// to off with an empty location.
									Debug.Initialize(debug, verbose, debugLoc);

									this.EnableMultipleUsernames = SwivelSettings.GetBoolSetting(settings, SwivelSettings.PINSAFE_MULTI_USERNAME, false);

									// use Cookie2 cookies?
									this.UseOldAuthentication = SwivelSettings.GetBoolSetting(settings, SwivelSettings.USE_OLD_AUTHENTICATION, false);

									//Set default as TLS 1.2 | TLS1.1 | TLS1.0, to avoid forcing user to make changes in web.config
									var tlsString = SwivelSettings.GetSetting(settings, SwivelSettings.PINSAFE_CLIENT_TLS_VERSION);
									// Here the value must be one Enum.TryParse accepts
									// case-sensitively, including the comma-separated form that
									// SaveSettings writes, such as "Tls, Tls12". The '|' form used
									// in app settings fails to parse and gives Tls|Tls11|Tls12, as
									// does a missing key.
									if (string.IsNullOrEmpty(tlsString)) {
										this.ClientTlsVersion = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
									} else if (Enum.TryParse(tlsString, out SecurityProtocolType tls)) {
										this.ClientTlsVersion = tls;
									} else {
										this.ClientTlsVersion = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
									}

									// read proxy type
									var webProxyTypeString = SwivelSettings.GetSetting(settings, SwivelSettings.WEB_PROXY_TYPE);
									// A missing proxy type means Automatic here, whereas the
									// app-settings pass keeps the earlier value.
									if (string.IsNullOrEmpty(webProxyTypeString)) {
										this.WebProxyType = WebProxyTypes.Automatic;
									} else {
										try {
											this.WebProxyType = (WebProxyTypes)Enum.Parse(typeof(WebProxyTypes), webProxyTypeString, true);
										} catch(ArgumentException) {
											this.WebProxyType = WebProxyTypes.Automatic;
										}

										// only read proxy server if type is manual
										if (this.WebProxyType == WebProxyTypes.Manual) {
											this.WebProxy = SwivelSettings.GetSetting(settings, SwivelSettings.WEB_PROXY);
										}
									}

									this.UserAgent = SwivelSettings.GetSetting(settings, SwivelSettings.USER_AGENT);

									// Cleared first, so only the headers in this file remain, each
									// keyed by the text after the prefix.
									this.WebHeaders.Clear();
									foreach (var kvp in settings) {
										if (kvp.Key.StartsWith(SwivelSettings.WEB_HEADER)) {
											var headerName = kvp.Key.Substring(SwivelSettings.WEB_HEADER.Length);
											this.WebHeaders[headerName] = kvp.Value;
										}
									}

									this.TestUser = SwivelSettings.GetSetting(settings, SwivelSettings.TEST_USER);
									// An empty or missing test user becomes "admin".
									if (string.IsNullOrEmpty(this.TestUser)) {
										this.TestUser = "admin";
									}

									// The connection timeout defaults to 10 seconds.
									var timeoutSecs = SwivelSettings.GetIntSetting(settings, SwivelSettings.TIMEOUT, 10);
									this.ConnectionTimeout = TimeSpan.FromSeconds(timeoutSecs);


									Debug.WriteDebug("Successfully loaded settings from " + location + ". Server is " + this.Server);
									return true;
								}

								Debug.WriteLine("No Sentry server setting found in " + location);
							} else {
								Debug.WriteLine("Settings file " + location + " is empty");
							}
						} else {
							Debug.WriteLine("Unable to read setting from " + location);
						}
					} catch (XmlException) {
					}
				}
			} else {
				Debug.WriteLine("File " + location + " does not exist");
			}

			this.SetDefaults();
			return false;
		}

		/// <summary>
		/// Lays a file over the current settings. Every key missing from the file keeps its present
		/// value, and nothing is reset to defaults. The server list is still rebuilt entirely from
		/// the file, even when the first server's address is empty. Returns false and changes
		/// nothing when the file is missing, has no root or appSettings, lacks the target-server
		/// key, or is not well-formed XML.
		/// </summary>
		public bool UpdateSettings(string location) {
			if (File.Exists(location)) {
				using (var stream = new StreamReader(location)) {
					try {
						var xmlDoc = new XmlDocument();
						xmlDoc.Load(stream);

						var rootNode = xmlDoc.DocumentElement;
						if (rootNode != null) {
							var settingsNode = rootNode["appSettings"];
							if (settingsNode != null) {
								var settings = SwivelSettings.ReadSettings(settingsNode);

								if (settings.ContainsKey(SwivelSettings.PINSAFE_TARGET_SERVER)) {
									this.servers.Clear();

									var server = new ServerSettings(this);
									server.LoadSettings(settings, "");
									this.servers.Add(server);

									var altIndex = 2;
									server = new ServerSettings(this);
									while (server.LoadSettings(settings, altIndex.ToString(CultureInfo.InvariantCulture))) {
										this.servers.Add(server);

										altIndex++;
										server = new ServerSettings(this);
									}

									this.ActiveServerId = 0;

									this.ShowPassword = SwivelSettings.GetBoolSetting(settings, SwivelSettings.PINSAFE_PASSWORD, this.ShowPassword);
									this.ShowTURing = SwivelSettings.GetBoolSetting(settings, SwivelSettings.PINSAFE_IMAGE, this.ShowTURing);
									this.ShowMessage = SwivelSettings.GetBoolSetting(settings, SwivelSettings.PINSAFE_MESSAGE, this.ShowMessage);
									this.AutoShow = SwivelSettings.GetBoolSetting(settings, SwivelSettings.PINSAFE_AUTO_SHOW, this.AutoShow);
									this.ShowPinpad = SwivelSettings.GetBoolSetting(settings, SwivelSettings.PINSAFE_SHOW_PINPAD, this.ShowPinpad);
									this.UsePush = SwivelSettings.GetBoolSetting(settings, SwivelSettings.USE_PUSH, this.UsePush);
									this.CheckPassword = SwivelSettings.GetBoolSetting(settings, SwivelSettings.CHECK_PASSWORD, this.CheckPassword);
									this.ShowChangePin = SwivelSettings.GetBoolSetting(settings, SwivelSettings.SHOW_CHANGE_PIN, this.ShowChangePin);
									this.RedirectChangePin = SwivelSettings.GetBoolSetting(settings, SwivelSettings.CHANGE_PIN_REDIRECT, this.RedirectChangePin);
									// The fallback is the current interval's TotalHours cast to
									// int, so 1.5 hours becomes 1.
									var changeIntervalHours = (int)this.CookieSecretChangeInterval.TotalHours;
									changeIntervalHours = SwivelSettings.GetIntSetting(settings, SwivelSettings.PINSAFE_COOKIE_SECRET_CHANGE_INTERVAL, changeIntervalHours);
									this.CookieSecretChangeInterval = TimeSpan.FromHours(changeIntervalHours);
									this.UpdateSecret();

									this.TargetServer = SwivelSettings.GetSetting(settings, SwivelSettings.PINSAFE_TARGET_SERVER, this.TargetServer);
									this.OwaPath = SwivelSettings.GetSetting(settings, SwivelSettings.PINSAFE_TARGET_PATH, this.OwaPath);
									var paths = SwivelSettings.GetSetting(settings, SwivelSettings.PINSAFE_EXCLUDED_PATHS, string.Join(";", this.ExcludedPaths));
									this.ExcludedPaths = paths == null ? Array.Empty<string>() : paths.Split(';');
									if (this.ExcludedPaths.Length == 1 && "".Equals(this.ExcludedPaths[0])) {
										this.ExcludedPaths = Array.Empty<string>();
									}

									this.LogonPath = SwivelSettings.GetSetting(settings, SwivelSettings.PINSAFE_LOGON_PATH, this.LogonPath);
									this.LogoffPath = SwivelSettings.GetSetting(settings, SwivelSettings.PINSAFE_LOGOFF_PATH, this.LogoffPath);
									this.AuthPath = SwivelSettings.GetSetting(settings, SwivelSettings.PINSAFE_AUTH_URL, this.AuthPath);
									this.ChangePinPath = SwivelSettings.GetSetting(settings, SwivelSettings.PINSAFE_CHANGE_PIN_PATH, this.ChangePinPath);
									// IdleTimeSecs goes through int for the fallback because
									// GetIntSetting works in int.
									this.IdleTimeSecs = SwivelSettings.GetIntSetting(settings, SwivelSettings.PINSAFE_IDLE_TIME, (int)this.IdleTimeSecs);
									this.AllowNonPINsafeUsers = SwivelSettings.GetBoolSetting(settings, SwivelSettings.ALLOW_NON_PINSAFE_USERS, this.AllowNonPINsafeUsers);
									this.FilterEnabled = SwivelSettings.GetBoolSetting(settings, SwivelSettings.PINSAFE_FILTER_ENABLED, this.FilterEnabled);
									this.IncludeIPs = SwivelSettings.GetBoolSetting(settings, SwivelSettings.PINSAFE_INCLUDE_IPS, this.IncludeIPs);
									this.IgnoreDomainPrefix = SwivelSettings.GetBoolSetting(settings, SwivelSettings.PINSAFE_IGNORE_DOMAIN_PREFIX, this.IgnoreDomainPrefix);
									this.IgnoreDomainSuffix = SwivelSettings.GetBoolSetting(settings, SwivelSettings.PINSAFE_IGNORE_DOMAIN_SUFFIX, this.IgnoreDomainSuffix);
									this.UserAttributesString = SwivelSettings.GetSetting(settings, SwivelSettings.USER_ATTRIBUTES, this.UserAttributesString);

									// Ranges from the file are merged into the current list; an
									// empty value leaves the list as it is.
									var ipString = SwivelSettings.GetSetting(settings, SwivelSettings.PINSAFE_EXCLUDED_IPS);
									if (!string.IsNullOrEmpty(ipString)) {
										var ips = ipString.Split(';')
											.Select(t => new IPAddressRange(t))
											.Where(range => range.IsValid);
										foreach (var ip in ips) {
											this.AddExcludedIP(ip);
										}
									}

									this.CurrentVersion = SwivelSettings.GetSetting(settings, SwivelSettings.CURRENT_OWA_BUILD, this.CurrentVersion);

									var debug = SwivelSettings.GetBoolSetting(settings, SwivelSettings.PINSAFE_ENABLE_DEBUG, Debug.Enabled);
									var verbose = SwivelSettings.GetBoolSetting(settings, SwivelSettings.PINSAFE_DEBUG_VERBOSE, Debug.Verbose);
									// With logging on and no location in either the file or the
									// logger, the default log file is used.
									var debugLocation = SwivelSettings.GetSetting(settings, SwivelSettings.PINSAFE_DEBUG_LOCATION, Debug.Location);
									if (debug && string.IsNullOrEmpty(debugLocation))
										debugLocation = Debug.GetDefaultLogFile();

									Debug.Initialize(debug, verbose, debugLocation);

									this.EnableMultipleUsernames = SwivelSettings.GetBoolSetting(settings, SwivelSettings.PINSAFE_MULTI_USERNAME, this.EnableMultipleUsernames);

									this.UseOldAuthentication = SwivelSettings.GetBoolSetting(settings, SwivelSettings.USE_OLD_AUTHENTICATION, this.UseOldAuthentication);

									// The protocol set is replaced only when the value parses;
									// otherwise the current one stays.
									var tlsString = SwivelSettings.GetSetting(settings, SwivelSettings.PINSAFE_CLIENT_TLS_VERSION);
									if (!string.IsNullOrEmpty(tlsString) && Enum.TryParse(tlsString, out SecurityProtocolType tls)) {
										this.ClientTlsVersion = tls;
									}

									// read proxy type
									var webProxyTypeString = SwivelSettings.GetSetting(settings, SwivelSettings.WEB_PROXY_TYPE);
									if (!string.IsNullOrEmpty(webProxyTypeString)) {
										try {
											this.WebProxyType = (WebProxyTypes)Enum.Parse(typeof(WebProxyTypes), webProxyTypeString, true);
										} catch(ArgumentException) {
											this.WebProxyType = WebProxyTypes.Automatic;
										}

										// only read proxy server if type is manual
										if (this.WebProxyType == WebProxyTypes.Manual) {
											this.WebProxy = SwivelSettings.GetSetting(settings, SwivelSettings.WEB_PROXY, this.WebProxy);
										}
									}

									this.UserAgent = SwivelSettings.GetSetting(settings, SwivelSettings.USER_AGENT, this.UserAgent);

									// Headers from the file are merged in, replacing same-named
									// ones, and other existing headers stay.
									foreach (var kvp in settings) {
										if (kvp.Key.StartsWith(SwivelSettings.WEB_HEADER)) {
											var headerName = kvp.Key.Substring(SwivelSettings.WEB_HEADER.Length);
											this.WebHeaders[headerName] = kvp.Value;
										}
									}

									this.TestUser = SwivelSettings.GetSetting(settings, SwivelSettings.TEST_USER, this.TestUser);

									var timeoutSecs = SwivelSettings.GetIntSetting(settings, SwivelSettings.TIMEOUT, (int)this.ConnectionTimeout.TotalSeconds);
									this.ConnectionTimeout = TimeSpan.FromSeconds(timeoutSecs);

									return true;
								}
							}
						}
					} catch (XmlException) {
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Writes a key/value dictionary into appSettings and keeps the rest of the element. An
		/// existing add element whose key is in the dictionary gets the new value, and the key is
		/// taken out of the dictionary. An add element whose key is absent is removed. What is left
		/// in the dictionary is new and goes before the end marker. The caller's dictionary is
		/// changed by this call.
		/// </summary>
		private static void WriteSettings(XmlDocument configDoc, XmlElement parent, Dictionary<string,string> settings) {
			var children = parent.ChildNodes;
			XmlNode endComment = null;
			for (int idx = 0; idx < children.Count; idx++) {
				if (children[idx] is XmlElement elem) {
					if (elem.Name.Equals("add")) {
						var key = elem.GetAttribute("key");
						if (settings.ContainsKey(key)) {
							elem.SetAttribute("value", settings[key]);
							settings.Remove(key);
						} else {
							parent.RemoveChild(elem);
						}
					}
				} else if (children[idx] is XmlComment && children[idx].InnerText.ToLower().Contains(SwivelSettings.PINSAFE_END_COMMENT.ToLower())) {
					endComment = children[idx];
				}
			}

			// With no marker pair yet, start and end comments are appended at the end of
			// appSettings, each on its own line, so new keys can go between them.
			if (endComment == null) {
				// there was no PINsafe settings area, so create one
				XmlText lineStart = configDoc.CreateTextNode(SwivelSettings.LINE_START_TEXT);
				parent.AppendChild(lineStart);
				XmlComment startComment = configDoc.CreateComment(SwivelSettings.PINSAFE_START_COMMENT);
				parent.AppendChild(startComment);

				lineStart = configDoc.CreateTextNode(SwivelSettings.LINE_START_TEXT);
				parent.AppendChild(lineStart);
				endComment = configDoc.CreateComment(SwivelSettings.PINSAFE_END_COMMENT);
				parent.AppendChild(endComment);

				lineStart = configDoc.CreateTextNode(SwivelSettings.LINE_START_TEXT);
				parent.AppendChild(lineStart);
			}

			// Each new key goes directly above the end comment and is followed by a line break and
			// tab, so new entries appear in dictionary order ahead of the marker.
			foreach (var kvp in settings) {
				var newElem = configDoc.CreateElement("add");
				newElem.SetAttribute("key", kvp.Key);
				newElem.SetAttribute("value", kvp.Value);
				parent.InsertBefore(newElem, endComment);

				var lineStart = configDoc.CreateTextNode(SwivelSettings.LINE_START_TEXT);
				parent.InsertBefore(lineStart, endComment);
			}
		}

		/// <summary>
		/// Chooses where the module registration lives. A location element with an empty path that
		/// already holds system.web/httpModules or system.webServer/modules wins and becomes
		/// baseElem. Otherwise baseElem stays the root and the IIS major version from the registry
		/// decides. No InetStp key, or a version below 5, sets baseElem to null. Version 7 uses
		/// whichever section already exists, and any other version uses system.web/httpModules. If
		/// nothing was chosen, system.webServer/modules is used.
		/// </summary>
		private static void LocateModulesElement(XmlElement configElem, out XmlElement baseElem, out string systemWebElem, out string modulesElem) {
			systemWebElem = null;
			modulesElem = null;

			// first check if there is a location element which overrides modules
			baseElem = configElem;
			var locations = configElem.GetElementsByTagName("location").Cast<XmlElement>();
			foreach (var loc in locations) {
				if (string.IsNullOrEmpty(loc.GetAttribute("path"))) {
					var systemWeb = loc["system.web"];
					if (systemWeb != null && systemWeb["httpModules"] != null) {
						baseElem = loc;
						systemWebElem = "system.web";
						modulesElem = "httpModules";
						break;
					}

					systemWeb = loc["system.webServer"];
					if (systemWeb != null && systemWeb["modules"] != null) {
						baseElem = loc;
						systemWebElem = "system.webServer";
						modulesElem = "modules";
						break;
					}
				}
			}
			
						
			// no override found, try IIS config
			if (baseElem == configElem) {
				// find the IIS major version to decide where to look for modules
				int majorVersion;
				using (var key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\InetStp")) {
					if (key == null) {
						baseElem = null;
						return;
					}

					majorVersion = (int)key.GetValue("MajorVersion");

					// we need at least version 5
					if (majorVersion < 5) {
						baseElem = null;
						return;
					}
				}

				if (majorVersion == 7) {
					var systemWeb = configElem["system.web"];
					if (systemWeb != null && systemWeb["httpModules"] != null) {
						systemWebElem = "system.web";
						modulesElem = "httpModules";
					} else if ((systemWeb = configElem["system.webServer"]) != null && systemWeb["modules"] != null) {
						systemWebElem = "system.webServer";
						modulesElem = "modules";
					}
				} else {
					systemWebElem = "system.web";
					modulesElem = "httpModules";
				}
			}
			
			// Reached with null only when version 7 had neither section.
			if (systemWebElem == null) {
				systemWebElem = "system.webServer";
				modulesElem = "modules";
			}
		}

		/// <summary>
		/// Writes the current settings into a site configuration file and registers the filter
		/// module in it. With create set, a missing file and its folder are created, starting from
		/// a bare configuration root. Without create, a missing file is left alone and true is
		/// still returned. The previous file is moved to location.bak before the new one is
		/// written. Returns false when LocateModulesElement rules the machine out or when saving
		/// the XML throws.
		/// </summary>
		public bool SaveSettings(string location, bool create = false) {
			// if we are to create a new file, and it doesn't exist
			if( create && !File.Exists(location)) {
				var fileInfo = new FileInfo(location);
				fileInfo.Directory?.Create();
			}

			if (File.Exists(location) | create) {
				// Whitespace is preserved so the rest of the file keeps its layout when it is
				// written back.
				var xmlDoc = new XmlDocument {
					PreserveWhitespace = true
				};

				if (File.Exists(location)) {
					using (var stream = new StreamReader(location)) {
						xmlDoc.Load(stream);
					}
				} else {
					var root = xmlDoc.CreateElement("configuration");
					xmlDoc.AppendChild(root);
				}

				var rootNode = xmlDoc.DocumentElement;
				if (rootNode == null) return false;


				var settingsNode = rootNode["appSettings"];
				if (settingsNode == null)
				{
					settingsNode = xmlDoc.CreateElement("appSettings");
					rootNode.AppendChild(settingsNode);
				}

				// A null baseElem means the IIS version check failed, and the method stops before
				// any file is touched.
				SwivelSettings.LocateModulesElement(rootNode, out var baseElem, out var systemWebName, out var modulesName);

				if (baseElem == null) return false;

				// locate IIS plugin configuration element
				var systemWeb = baseElem[systemWebName];
				// Missing section and modules elements are created under the chosen base, so there
				// is always somewhere to register the module.
				if (systemWeb == null) {
					systemWeb = xmlDoc.CreateElement(systemWebName);
					baseElem.AppendChild(systemWeb);
				}

				var modules = systemWeb[modulesName];
				if (modules == null) {
					modules = xmlDoc.CreateElement(modulesName);
					systemWeb.AppendChild(modules);
				}

				// locate existing PIN filter module
				var module = modules.GetElementsByTagName("add").Cast<XmlElement>().Where(elem => SwivelSettings.PINSAFE_MODULE_NAME.Equals(elem.GetAttribute("name"))).FirstOrDefault();

				// find assembly full name
				var assembly = Assembly.GetAssembly(this.GetType());
				Debug.WriteLine("Assembly name = \"" + assembly.GetName().Name + "\", full name = \"" + assembly.FullName + "\"");

				var initialAssembly = assembly.GetName().Name;
				var newAssembly = SwivelSettings.PINSAFE_MODULE_TYPE + ", " + assembly.FullName.Replace(initialAssembly, SwivelSettings.PINSAFE_MODULE_NAME);

				// if there was no module, create one
				if (module == null) {
					var elem = xmlDoc.CreateElement("add");
					elem.SetAttribute("type", newAssembly);
					elem.SetAttribute("name", SwivelSettings.PINSAFE_MODULE_NAME);
					modules.AppendChild(elem);
				} else {
					// check the assembly is the same as that of this DLL
					string assemblyString = module.GetAttribute("type");
					if (!newAssembly.Equals(assemblyString))
						module.SetAttribute("type", newAssembly);
				}

				// write settings to web.config for compilation:assembly
				var compilationElem = systemWeb["compilation"];
				// Only reformats existing compilation assembly entries: each comma-separated part
				// is trimmed and the parts are rejoined with ", ". So "Name,Culture=neutral
				// ,PublicKeyToken=null" becomes "Name, Culture=neutral, PublicKeyToken=null".
				// Nothing is added here.
				if (compilationElem != null) {
					var assembliesElem = compilationElem["assemblies"];
					if (assembliesElem != null) {
						var assemblies = assembliesElem.GetElementsByTagName("add");
						foreach (XmlElement elem in assemblies) {
							var names = elem.GetAttribute("assembly").Split(',');
							var newNames = new StringBuilder(names[0].Trim());
							for (var i = 1; i < names.Length; i++) {
								newNames.Append(", ");
								newNames.Append(names[i].Trim());
							}

							elem.SetAttribute("assembly", newNames.ToString());
						}
					}
				} 
					
				// Starting from the file's existing keys lets unrelated app settings survive. Each
				// server then writes its own keys: the first with no suffix, and list index i-1
				// with suffix i, matching the load scan.
				var settings = SwivelSettings.ReadSettings(settingsNode);
				this.servers[0].SaveSettings(settings, "");
				for (var i=2; i<=this.servers.Count; i++) {
					this.servers[i-1].SaveSettings(settings, i.ToString(CultureInfo.InvariantCulture));
				}

				settings[SwivelSettings.PINSAFE_PASSWORD] = this.ShowPassword.ToString(CultureInfo.InvariantCulture);
				settings[SwivelSettings.PINSAFE_IMAGE] = this.ShowTURing.ToString(CultureInfo.InvariantCulture);
				settings[SwivelSettings.PINSAFE_MESSAGE] = this.ShowMessage.ToString(CultureInfo.InvariantCulture);
				settings[SwivelSettings.PINSAFE_AUTO_SHOW] = this.AutoShow.ToString(CultureInfo.InvariantCulture);
				settings[SwivelSettings.PINSAFE_SHOW_PINPAD] = this.ShowPinpad.ToString(CultureInfo.InvariantCulture);
				settings[SwivelSettings.USE_PUSH] = this.UsePush.ToString(CultureInfo.InvariantCulture);
				settings[SwivelSettings.CHECK_PASSWORD] = this.CheckPassword.ToString(CultureInfo.InvariantCulture);
				settings[SwivelSettings.SHOW_CHANGE_PIN] = this.ShowChangePin.ToString(CultureInfo.InvariantCulture);
				settings[SwivelSettings.CHANGE_PIN_REDIRECT] = this.RedirectChangePin.ToString(CultureInfo.InvariantCulture);
				settings[SwivelSettings.PINSAFE_COOKIE_SECRET_CHANGE_INTERVAL] = this.CookieSecretChangeInterval.TotalHours.ToString(CultureInfo.InvariantCulture);
				settings[SwivelSettings.PINSAFE_TARGET_SERVER] = this.TargetServer;
				settings[SwivelSettings.PINSAFE_TARGET_PATH] = this.OwaPath;
				// Paths and IP ranges are written joined with ';', the separator the loaders split
				// on, and an empty array writes an empty value.
				if (this.ExcludedPaths.Length == 0) {
					settings[SwivelSettings.PINSAFE_EXCLUDED_PATHS] = "";
				} else {
					var pathBuilder = new StringBuilder(this.ExcludedPaths[0]);
					for (var idx = 1; idx < this.ExcludedPaths.Length; idx++) {
						pathBuilder.Append(";");
						pathBuilder.Append(this.ExcludedPaths[idx]);
					}

					settings[SwivelSettings.PINSAFE_EXCLUDED_PATHS] = pathBuilder.ToString();
				}

				settings[SwivelSettings.PINSAFE_LOGON_PATH] = this.LogonPath;
				settings[SwivelSettings.PINSAFE_LOGOFF_PATH] = this.LogoffPath;
				settings[SwivelSettings.PINSAFE_AUTH_URL] = this.AuthPath;
				settings[SwivelSettings.PINSAFE_CHANGE_PIN_PATH] = this.ChangePinPath;
				settings[SwivelSettings.PINSAFE_IDLE_TIME] = this.IdleTimeSecs.ToString(CultureInfo.InvariantCulture);
				settings[SwivelSettings.ALLOW_NON_PINSAFE_USERS] = this.AllowNonPINsafeUsers.ToString(CultureInfo.InvariantCulture);
				settings[SwivelSettings.PINSAFE_FILTER_ENABLED] = this.FilterEnabled.ToString(CultureInfo.InvariantCulture);
				settings[SwivelSettings.PINSAFE_INCLUDE_IPS] = this.IncludeIPs.ToString(CultureInfo.InvariantCulture);
				settings[SwivelSettings.PINSAFE_IGNORE_DOMAIN_PREFIX] = this.IgnoreDomainPrefix.ToString(CultureInfo.InvariantCulture);
				settings[SwivelSettings.PINSAFE_IGNORE_DOMAIN_SUFFIX] = this.IgnoreDomainSuffix.ToString(CultureInfo.InvariantCulture);
				settings[SwivelSettings.USER_ATTRIBUTES] = this.UserAttributesString;
				settings[SwivelSettings.CURRENT_OWA_BUILD] = this.CurrentVersion;
				settings[SwivelSettings.PINSAFE_MULTI_USERNAME] = this.EnableMultipleUsernames.ToString(CultureInfo.InvariantCulture);
				settings[SwivelSettings.USE_OLD_AUTHENTICATION] = this.UseOldAuthentication.ToString(CultureInfo.InvariantCulture);
				if (this.ExcludedIPs.Length == 0) {
					settings[SwivelSettings.PINSAFE_EXCLUDED_IPS] = "";
				} else {
					var ipBuilder = new StringBuilder(this.ExcludedIPs[0].ToString());
					for (var idx = 1; idx < this.ExcludedIPs.Length; idx++) {
						ipBuilder.Append(";");
						ipBuilder.Append(this.ExcludedIPs[idx]);
					}

					settings[SwivelSettings.PINSAFE_EXCLUDED_IPS] = ipBuilder.ToString();
				}

				// A flag enum formats as comma-separated names such as "Tls, Tls12", the form
				// Enum.TryParse reads back in the XML loaders.
				settings[SwivelSettings.PINSAFE_CLIENT_TLS_VERSION] = this.ClientTlsVersion.ToString();

				// write proxy type
				settings[SwivelSettings.WEB_PROXY_TYPE] = this.WebProxyType.ToString();
				// The proxy address is blanked unless the type is Manual, matching the loaders,
				// which read it only in that case.
				settings[SwivelSettings.WEB_PROXY] = this.WebProxyType == WebProxyTypes.Manual ? this.WebProxy : "";
				settings[SwivelSettings.USER_AGENT] = this.UserAgent;

				foreach (var kvp in this.WebHeaders) {
					settings[SwivelSettings.WEB_HEADER + kvp.Key] = kvp.Value;
				}

				settings[SwivelSettings.TEST_USER] = this.TestUser;

				// Logging values come from the logger's current state, not from this instance.
				settings[SwivelSettings.PINSAFE_ENABLE_DEBUG] = Debug.Enabled.ToString(CultureInfo.InvariantCulture);
				settings[SwivelSettings.PINSAFE_DEBUG_VERBOSE] = Debug.Verbose.ToString(CultureInfo.InvariantCulture);
				settings[SwivelSettings.PINSAFE_DEBUG_LOCATION] = Debug.Location;

				SwivelSettings.WriteSettings(xmlDoc, settingsNode, settings);

				if (File.Exists(location)) {
					// move old file
					var backupLocation = location + ".bak";
					// The old file is kept as location.bak, replacing any earlier backup, before
					// the new file is written in its place.
					if (File.Exists(backupLocation)) {
						File.Delete(backupLocation);
					}

					File.Move(location, backupLocation);
				}

				using (var stream = new StreamWriter(location)) {
					var writer = XmlWriter.Create(stream);
					try {
						xmlDoc.Save(writer);
					} catch {
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Resets every option to its fixed default. A fresh ServerSettings is added before the
		/// forwarding properties are assigned, because they write through ActiveServer.
		/// ExcludedPaths is set before CheckCurrentOWABuild because that call appends to it. The
		/// shared cookie secret is created or rotated, and logging is switched on with an empty
		/// location.
		/// </summary>
		public void SetDefaults() {
			this.servers.Clear();
			this.servers.Add(new ServerSettings(this));
			this.ActiveServerId = 0;
			this.Server = "";
			this.Port = 8080;
			this.Context = "sentry";
			this.Secret = "";
			this.Ssl = true;
			this.ClientTlsVersion = SecurityProtocolType.Tls12;
			this.ShowPassword = false;
			this.ShowTURing = true;
			this.ShowMessage = false;
			this.AutoShow = true;
			this.ShowPinpad = false;
			this.UsePush = false;
			this.CheckPassword = false;
			this.ShowChangePin = true;
			this.RedirectChangePin = true;
			this.AcceptSelfSigned = false;
			this.CookieSecretChangeInterval = TimeSpan.FromHours(SwivelSettings.DEFAULT_CHANGE_INTERVAL_HOURS);
			this.UpdateSecret();

			this.TargetServer = "https://localhost";
			this.OwaPath = SwivelSettings.DEFAULT_OWA_URL;
			this.ExcludedPaths = new[] {SwivelSettings.DEFAULT_AUTH_URL, SwivelSettings.DEFAULT_AUTH_FOLDER};
			// If the install folder holds a matching build folder, its name becomes CurrentVersion
			// and its path is added after the two auth exclusions; otherwise CurrentVersion keeps
			// its earlier value.
			this.CheckCurrentOWABuild(@"C:\Program Files\Microsoft\Exchange Server\V15");
			this.LogonPath = "/owa/auth/Logon.aspx";
			this.LogoffPath = "/owa/auth/Logoff.aspx";
			this.AuthPath = SwivelSettings.DEFAULT_AUTH_URL;
			this.ChangePinPath = "/owa/auth/ChangePin.aspx";
			this.IdleTimeSecs = 20 * 60;
			this.AllowNonPINsafeUsers = false;
			this.FilterEnabled = true;
			this.IncludeIPs = false;
			this.ExcludedIPs = Array.Empty<IPAddressRange>();
			this.IgnoreDomainPrefix = true;
			this.IgnoreDomainSuffix = false;
			this.UserAttributesString = SwivelSettings.DEFAULT_USER_ATTRIBUTES;
			Debug.Initialize(true, false, "");
			this.EnableMultipleUsernames = false;
		}

		/// <summary>
		/// Folders matching the pattern are sorted as strings, and the last one's final path
		/// segment becomes CurrentVersion. For a folder owaRoot\15.N, the path /owa/15.N/ is added
		/// to ExcludedPaths. Returns false and changes nothing when the folder is missing or has no
		/// match.
		/// </summary>
		public bool CheckCurrentOWABuild(string owaRoot) {
			if (!Directory.Exists(owaRoot)) {
				return false;
			}

			var dirs = Directory.GetDirectories(owaRoot, SwivelSettings.EXCHANGE_VERSION_PATTERN);
			if (dirs.Length == 0) {
				return false;
			}

			Array.Sort(dirs);
			this.CurrentVersion = dirs[dirs.Length - 1];
			this.CurrentVersion = this.CurrentVersion.Substring(this.CurrentVersion.LastIndexOfAny(new[] { '\\', '/' }) + 1);
			this.AddExcludedPath(SwivelSettings.DEFAULT_OWA_URL + this.CurrentVersion + "/");
			return true;
		}

		/// <summary>
		/// Appends a path unless it is null, empty, or already present ignoring case. The array is
		/// copied into a new one a slot longer, so a caller holding the old array does not see the
		/// change. ExcludedPaths must already be non-null.
		/// </summary>
		private void AddExcludedPath(string newPath) {
			if (string.IsNullOrEmpty(newPath)) {
				return;
			}

			var oldPaths = this.ExcludedPaths;
			if (oldPaths.Any(oldPath => string.Compare(oldPath, newPath, StringComparison.OrdinalIgnoreCase) == 0)) {
				return;
			}

			var newPaths = new string[oldPaths.Length + 1];
			for (var i = 0; i < oldPaths.Length; i++) {
				newPaths[i] = oldPaths[i];
			}

			newPaths[oldPaths.Length] = newPath;
			this.ExcludedPaths = newPaths;
		}

		/// <summary>
		/// Appends a valid range that is not already present by building a new array one slot
		/// longer; a null current list starts a one-element array.
		/// </summary>
		private void AddExcludedIP(IPAddressRange newIP) {
			if (newIP == null || !newIP.IsValid) return;

			var oldIPs = this.ExcludedIPs;
			if (oldIPs != null && oldIPs.Any(oldIP => IPAddressRange.Equals(oldIP, newIP))) {
				return;
			}

			IPAddressRange[] newIPs;
			if (oldIPs == null) {
				newIPs = new [] { newIP };
			} else {
				newIPs = new IPAddressRange[oldIPs.Length + 1];
				for (var i = 0; i < oldIPs.Length; i++) {
					newIPs[i] = oldIPs[i];
				}

				newIPs[oldIPs.Length] = newIP;
			}

			this.ExcludedIPs = newIPs;
		}

		/// <summary>
		/// Removes both the module registration and the marked settings block.
		/// </summary>
		public void RemoveSettings(string configFile) {
			this.RemoveConfig(configFile, true, true);
		}

		/// <summary>
		/// Always removes the module registration; removeSettings decides whether the settings
		/// block goes too.
		/// </summary>
		public void RemoveConfig(string configFile, bool removeSettings) {
			this.RemoveConfig(configFile, true, removeSettings);
		}

		/// <summary>
		/// Removes the filter's module registration and/or the appSettings content starting at the
		/// start marker. The original file is then moved to configFile.bak, replacing an older
		/// backup, and the result is written in its place. A missing file, or one without a root
		/// element, is left untouched. Once parsed, the file is always rewritten, even when nothing
		/// matched.
		/// </summary>
		private void RemoveConfig(string configFile, bool removeModule, bool removeSettings) {
			// check if file exists
			if (!File.Exists(configFile)) {
				return;
			}

			// parse the configuration file
			var doc = new XmlDocument {PreserveWhitespace = true};
			using (var reader = new StreamReader(configFile)) {
				using (var xmlReader = new XmlTextReader(reader)) {
					// A null resolver means no external resources the document refers to are
					// fetched while it loads.
					xmlReader.XmlResolver = null;
					doc.Load(xmlReader);
				}
			}

			var configElem = doc.DocumentElement;
			if (configElem == null) {
				return;
			}

			// find PIN filter module element
			if (removeModule) {
				SwivelSettings.LocateModulesElement(configElem, out var baseElem, out var systemWebName, out var modulesName);
				if (baseElem != null) {
					var systemWeb = baseElem[systemWebName];
					if (systemWeb != null) {
						var modules = systemWeb[modulesName];
						if (modules != null) {
							// Only the first add element named after the module is removed.
							// Breaking right after the removal stops enumerating the live node
							// list that was just changed.
							foreach (XmlElement elem in modules.GetElementsByTagName("add")) {
								if (elem.GetAttribute("name").Equals(SwivelSettings.PINSAFE_MODULE_NAME)) {
									SwivelSettings.RemoveChildAndTrim(modules, elem);
									break;
								}
							}
						}
					}
				}
			}

			// now remove settings
			if (removeSettings) {				
				var settingsElem = configElem["appSettings"];
				if (settingsElem != null) {
					// cycle through child nodes, removing PINsafe section
					var inPinSafe = false;
					// Walks the siblings by hand and takes NextSibling before each RemoveChild,
					// because a detached node no longer has siblings. Nodes before the start
					// comment are kept.
					var childNode = settingsElem.FirstChild;
					while (childNode != null) {
						// The end comment holds the start text too, so it must not count as a start.
						if (childNode is XmlComment && childNode.InnerText.ToLower().Contains(SwivelSettings.PINSAFE_START_COMMENT.ToLower())
							&& !childNode.InnerText.ToLower().Contains(SwivelSettings.PINSAFE_END_COMMENT.ToLower())) {
							inPinSafe = true;
							var node = childNode;
							childNode = node.NextSibling;
							settingsElem.RemoveChild(node);
						} else if (inPinSafe) {
							if (childNode is XmlComment && childNode.InnerText.ToLower().Contains(SwivelSettings.PINSAFE_END_COMMENT.ToLower())) {
								settingsElem.RemoveChild(childNode);
								childNode = null;
							} else {
								var node = childNode;
								childNode = node.NextSibling;
								settingsElem.RemoveChild(node);
							}
						} else {
							childNode = childNode.NextSibling;
						}
					}
				}
			}

			// write file out
			var backupLocation = configFile + ".bak";
			if (File.Exists(backupLocation)) {
				File.Delete(backupLocation);
			}

			File.Move(configFile, backupLocation);
			using (var stream = new StreamWriter(configFile)) {
				doc.Save(stream);
			}
		}

		/// <summary>
		/// Removes the child together with any XmlText nodes directly before it, walking backwards
		/// until a node of another type.
		/// </summary>
		private static void RemoveChildAndTrim(XmlNode parent, XmlNode child) {
			// first remove any preceding whitespace
			var trim = child.PreviousSibling;
			while (trim is XmlText) {
				var toRemove = trim;
				trim = trim.PreviousSibling;
				parent.RemoveChild(toRemove);
			}

			// now remove child itself
			parent.RemoveChild(child);
		}

		/// <summary>
		/// Keeps the shared cookie secret current. If none is in memory, it is read from the cache
		/// file first. If there is still none, a new one is made, the previous one is cleared and
		/// the cache is written. Otherwise the secret rotates once the interval has passed since
		/// the last change. With a 2-hour interval and a last change at 10:00, a call at 12:01
		/// moves the secret to LastCookieSecret, makes a new one and rewrites the cache, while a
		/// call at 11:59 changes nothing.
		/// </summary>
		private void UpdateSecret() {
			if (string.IsNullOrEmpty(SwivelSettings.CookieSecret)) {
				this.DecacheSecret();
			}

			if (string.IsNullOrEmpty(SwivelSettings.CookieSecret)) {
				// no cookie secret available, generate one
				Debug.WriteLine("Creating random secret");
				SwivelSettings.CookieSecret = SwivelSettings.GenerateRandomSecret();
				SwivelSettings.CookieLastChanged = DateTime.Now;
				SwivelSettings.LastCookieSecret = null;
				this.CacheSecret();
				return;
			}

			if (this.CookieSecretChangeInterval <= TimeSpan.Zero) {
				// zero or negative - timed updates disabled
				return;
			}
			if (SwivelSettings.CookieLastChanged.Add(this.CookieSecretChangeInterval) < DateTime.Now) {
				// need to change cookie secret
				Debug.WriteLine("Updating cookie secret");
				SwivelSettings.LastCookieSecret = SwivelSettings.CookieSecret;
				SwivelSettings.CookieSecret = SwivelSettings.GenerateRandomSecret();
				SwivelSettings.CookieLastChanged = DateTime.Now;
				this.CacheSecret();
			}
		}

		/// <summary>
		/// Each random byte picks one of 64 characters from code 32 (space) to 95 ('_') by 32 +
		/// byte % 64. Because 256 is a multiple of 64, each character is equally likely. The
		/// default length is 48.
		/// </summary>
		private static string GenerateRandomSecret(int length = 48) {
			var chars = new char[length];
			var bytes = new byte[length];
			using (var rng = new RNGCryptoServiceProvider()) {
				rng.GetBytes(bytes);
			}
			for (var count = 0; count < length; count++) {
				chars[count] = (char) (32 + bytes[count] % 64);
			}

			return new string(chars);
		}

		/// <summary>
		/// The Base64 of the UTF-8 cache text. That text is a two-digit secret length, the secret,
		/// a 12-character yyyyMMddHHmm change time, then the previous secret or nothing. A
		/// 48-character secret gives "48", 48 characters, 12 time digits, then anything that
		/// follows. D2 keeps the length at two digits for lengths up to 99, which DecacheSecret
		/// relies on.
		/// </summary>
		private string EncodedCookieSecret {
			get {
				var secretString = $"{SwivelSettings.CookieSecret.Length:D2}{SwivelSettings.CookieSecret}{SwivelSettings.CookieLastChanged:yyyyMMddHHmm}{SwivelSettings.LastCookieSecret}";
				return Convert.ToBase64String(Encoding.UTF8.GetBytes(secretString));
			}
		}

		private string CacheFile => SwivelSettings.DataFolder + CACHE_FILE_NAME;

		/// <summary>
		/// Overwrites the cache file with one line each time UpdateSecret creates or rotates the
		/// secret.
		/// </summary>
		private void CacheSecret() {
			using (var writer = new StreamWriter(this.CacheFile)) {
				writer.WriteLine(this.EncodedCookieSecret);
			}
		}

		/// <summary>
		/// Reverses the cache layout. The text must be longer than 14 characters (2 for the length
		/// plus 12 for the time) before anything is read. A time that fails to parse becomes
		/// DateTime.MinValue, so when rotation is on the secret counts as overdue at the next
		/// check. Bad Base64, a negative length or any other failure is logged and swallowed. If no
		/// secret was set, UpdateSecret then makes a new one.
		/// </summary>
		private void DecacheSecret() {
			try {
				if (File.Exists(this.CacheFile)) {
					using (var reader = new StreamReader(this.CacheFile)) {
						var line = reader.ReadToEnd();
						var secretString = Encoding.UTF8.GetString(Convert.FromBase64String(line));
						if (secretString.Length > 14) {
							var lengthSection = secretString.Substring(0, 2);
							if (int.TryParse(lengthSection, out var secretLength)) {
								// For a 48-character secret the text needs at least 62 characters.
								// The time occupies indexes 50 to 61, and a previous secret, if
								// present, starts at index 62.
								if (secretString.Length >= secretLength + 14) {
									SwivelSettings.CookieSecret = secretString.Substring(2, secretLength);
									var changedSection = secretString.Substring(secretLength + 2, 12);
									SwivelSettings.CookieLastChanged = DateTime.TryParseExact(changedSection, "yyyyMMddHHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var changed) 
										? changed 
										: DateTime.MinValue;
									
									if (secretString.Length > secretLength + 14) {
										SwivelSettings.LastCookieSecret = secretString.Substring(secretLength + 14);
									}
								} else {
									Debug.WriteLine("Failed to retrieve cached secret");
								}
							} else {
								Debug.WriteLine("Failed to retrieve cached secret");
							}
						}
					}
				}
			} catch {
				Debug.WriteLine("Failed to retrieve cached secret");
			}
		}
	}
}
