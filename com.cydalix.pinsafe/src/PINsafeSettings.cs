/*
 * Holds the settings of a one-time-code login filter and moves them between memory and
 * configuration. Values come from the running application's appSettings through LoadSettings(), or
 * from an XML file through LoadSettings(location); in both cases missing or unparsable values fall
 * back to defaults. File loading may write the file back once, to store defaults and a newly
 * generated cookie secret. SaveSettings merges the current values into the file's appSettings
 * element between two marker comments, and RemoveSettings deletes that marked block. Both rename
 * the old file to a ".bak" copy before writing the new one.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Collections.Generic;


namespace com.cydalix.pinsafe
{
	/// <summary>
	/// One instance holds one complete set of values. Most properties are plain wrappers over
	/// fields, and the loaders write those fields directly through TryParse out parameters.
	/// </summary>
	public class PINsafeSettings
	{
		/// <summary>
		/// These marker comments bound the block of entries in appSettings. WriteSettings and
		/// RemoveSettings match them case-insensitively, as substrings of a comment's text, so "end
		/// of pinsafe settings here" also counts as the end marker.
		/// </summary>
		public const string PINSAFE_START_COMMENT = "PINsafe settings";
	    public const string PINSAFE_END_COMMENT = "End of PINsafe settings";
		/// <summary>
		/// The key names below are used both as appSettings names and as the "key" attribute of add
		/// elements. Renaming one stops existing configuration files from being read for that
		/// value.
		/// </summary>
		private const string PINSAFE_SERVER = "PINsafeServer";
		private const string PINSAFE_PORT = "PINsafePort";
		private const string PINSAFE_CONTEXT = "PINsafeContext";
		private const string PINSAFE_SECRET = "PINsafeSecret";
		private const string PINSAFE_SSL = "PINsafeSecure";
		private const string PINSAFE_SHOW_PASSWORD = "PINsafePassword";
		private const string PINSAFE_SHOW_IMAGE = "PINsafeImage";
		private const string PINSAFE_SHOW_MESSAGE = "PINsafeMessage";
		private const string PINSAFE_IGNORE_CERT_ERRORS = "PINsafeAcceptSelfSigned";
		private const string PINSAFE_COOKIE_SECRET = "PINsafeCookieSecret";
		private const string PINSAFE_EXCLUDED_PATHS = "PINsafeExcludedPaths";
		private const string PINSAFE_LOGON_PATH = "PINsafeLogonPath";

        // the url path on AD FS (1, 2, or 3) to the log off page, typically /adfs/ls/logoff.aspx
		private const string PINSAFE_LOGOFF_PATH = "PINsafeLogoffPath";

		private const string PINSAFE_IDLE_TIME = "PINsafeIdleTimeSecs";
		private const string PINSAFE_ALLOW_UNKNOWN_USERS = "AllowNonPINsafeUsers";
		private const string PINSAFE_FILTER_ENABLED = "PINsafeFilterEnabled";
		private const string PINSAFE_AUTHENTICATION_DOMAIN = "PINsafeAuthenticationDomain";
		private const string PINSAFE_IGNORE_DOMAIN_PREFIX = "PINsafeIgnoreDomainPrefix";
		private const string PINSAFE_IGNORE_DOMAIN_SUFFIX = "PINsafeIgnoreDomainSuffix";
		private const string PINSAFE_USERNAME_FIELD = "PINsafeUsernameField";
		private const string PINSAFE_USERID_FIELD = "PINsafeUseridField";
		private const string PINSAFE_OTC_FIELD = "PINsafeOTCField";

        // the name of the PINsafe request control that holds the OTC, typically otc
        private const string DEFAULT_OTC_FIELD = "otc"; // REQUEST CONTROL NAME

        // the url path on AD FS (1, 2, or 3) to the log in page, typically /adfs/ls
		private const string DEFAULT_LOGIN_URL = "/adfs/ls";

        // the url path on AD FS (1, 2, or 3) to the log off page, typically /adfs/ls/logoff.aspx
        private const string DEFAULT_LOGOFF_URL = "/adfs/ls/Logoff.aspx";

        /// <summary>
        /// A semicolon-separated list that the loaders split into ExcludedPaths.
        /// </summary>
        private const string DEFAULT_EXCLUSIONS = "./pinsafe_image.aspx;./exists.aspx;/adfs/ls/MasterPages/";

        // the name of the AD FS input control used for entering the user name FORM NAME
        private const string DEFAULT_USERNAME_FIELD = "ctl00$ContentPlaceHolder1$UsernameTextBox"; // REQUEST CONTROL NAME

        // the id of the AD FS input control used for entering the user name FORM ID
        private const string DEFAULT_USERID_FIELD = "ctl00_ContentPlaceHolder1_UsernameTextBox"; // REQUEST CONTROL ID

		private const string PINSAFE_BLANK_IMAGE_FOR_UNKNOWN_USER = "PINsafeBlankImageForUnknownUser";
	    /// <summary>
	    /// These fields back the properties and are set directly by TryParse out parameters in the
	    /// loaders.
	    /// </summary>
	    private bool ssl, blankImageForUnknownUser;
		private int port;
	    private bool showPassword;
		private bool showTURing;
	    private bool showMessage;
		private bool acceptSelfSigned, filterEnabled, ignoreDomainPrefix, ignoreDomainSuffix;
		private List<string> excludedPaths;
		private long idleTimeSecs;
		private bool allowNonPINsafeUsers;
		
		/// <summary>
		/// With autoLoad false, every field keeps its language default: strings null, port 0 and
		/// flags false. The excludedPaths list is only created by the ExcludedPaths setter, so set
		/// or load it before reading ExcludedPaths.
		/// </summary>
		public PINsafeSettings(bool autoLoad)
		{
			if (autoLoad)
			{
				LoadSettings();
			}
		}
		
		public PINsafeSettings() : this(true)
		{
		}

		public bool Ssl
		{
			get { return ssl; }
		    set { ssl = value; }
		}

	    public string Server { get; set; }

		public int Port
		{
			get { return port; }
		    set { port = value; }
		}

	    public string Context { get; set; }

	    public string Secret { get; set; }

		public bool ShowPassword
		{
			get { return showPassword; }
		    set { showPassword = value; }
		}

		public bool ShowTURing
		{
			get { return showTURing; }
		    set { showTURing = value; }
		}

        public bool ShowMessage
        {
            get { return showMessage; }
            set { showMessage = value; }
        }

		public bool AcceptSelfSigned
		{
			get { return acceptSelfSigned; }
		    set { acceptSelfSigned = value; }
		}

	    public string CookieSecret { get; set; }

		/// <summary>
		/// The getter returns a new array and the setter copies into a new list. Changing the
		/// returned array therefore never changes the stored paths.
		/// </summary>
		public string[] ExcludedPaths
		{
			get { return excludedPaths.ToArray(); }
		    set { excludedPaths = new List<string>(value); }
		}

        public string UsernameField { get; set; }

        public string UseridField { get; set; }

        public string OTCField { get; set; }

        public string LogonUrl { get; set; }

		public string LogoffUrl { get; set; }

		public long IdleTimeSecs
		{
			get { return idleTimeSecs; }
		    set { idleTimeSecs = value; }
		}

		public bool AllowNonPINsafeUsers
		{
			get { return allowNonPINsafeUsers; }
		    set { allowNonPINsafeUsers = value; }
		}

		public bool FilterEnabled
		{
			get { return filterEnabled; }
		    set { filterEnabled = value; }
		}

        public bool IgnoreDomainPrefix
        {
            get { return ignoreDomainPrefix; }
            set { ignoreDomainPrefix = value; }
        }

        public bool IgnoreDomainSuffix
        {
            get { return ignoreDomainSuffix; }
            set { ignoreDomainSuffix = value; }
        }

		public string AuthenticationDomain { get; set; }

		public bool ShowBlankImageForUnknownUser
		{
			get { return blankImageForUnknownUser; }
		    set { blankImageForUnknownUser = value; }
		}

		/// <summary>
		/// Reads every value from the current process's appSettings. Strings without a default stay
		/// null when their key is missing. Text flags and numbers are parsed only after all reads,
		/// because the port default depends on the parsed SSL flag.
		/// </summary>
		public void LoadSettings()
		{
			Server = System.Configuration.ConfigurationManager.AppSettings[PINSAFE_SERVER];
			string portVal = System.Configuration.ConfigurationManager.AppSettings[PINSAFE_PORT];
			Context = System.Configuration.ConfigurationManager.AppSettings[PINSAFE_CONTEXT];
			Secret = System.Configuration.ConfigurationManager.AppSettings[PINSAFE_SECRET];
			string useSsl = System.Configuration.ConfigurationManager.AppSettings[PINSAFE_SSL];
			string showPasswordVal = System.Configuration.ConfigurationManager.AppSettings[PINSAFE_SHOW_PASSWORD];
			string showTURingVal = System.Configuration.ConfigurationManager.AppSettings[PINSAFE_SHOW_IMAGE];
            string showMessageVal = System.Configuration.ConfigurationManager.AppSettings[PINSAFE_SHOW_MESSAGE];
            string acceptCertErrVal = System.Configuration.ConfigurationManager.AppSettings[PINSAFE_IGNORE_CERT_ERRORS];
			CookieSecret = System.Configuration.ConfigurationManager.AppSettings[PINSAFE_COOKIE_SECRET];
			string exclVal = System.Configuration.ConfigurationManager.AppSettings[PINSAFE_EXCLUDED_PATHS];
		    // A missing or blank value gives the default list, so an explicitly empty setting
		    // cannot clear the exclusions.
		    if (string.IsNullOrEmpty(exclVal))
			{
				exclVal = DEFAULT_EXCLUSIONS;
			}
            // Split keeps empty entries: "a;;b" gives three paths with an empty middle one, and a
            // trailing ";" gives a trailing empty path.
            ExcludedPaths = exclVal.Split(';');
			LogonUrl = System.Configuration.ConfigurationManager.AppSettings[PINSAFE_LOGON_PATH];
            if (string.IsNullOrEmpty(LogonUrl))
            {
	            LogonUrl = DEFAULT_LOGIN_URL;
            }
            LogoffUrl = System.Configuration.ConfigurationManager.AppSettings[PINSAFE_LOGOFF_PATH];
            if (string.IsNullOrEmpty(LogoffUrl))
            {
	            LogoffUrl = DEFAULT_LOGOFF_URL;
            }
		    string idleTimeVal = System.Configuration.ConfigurationManager.AppSettings[PINSAFE_IDLE_TIME];
			string allowUnknownUsersVal = System.Configuration.ConfigurationManager.AppSettings[PINSAFE_ALLOW_UNKNOWN_USERS];
			string filterEnabledVal = System.Configuration.ConfigurationManager.AppSettings[PINSAFE_FILTER_ENABLED];
			AuthenticationDomain = System.Configuration.ConfigurationManager.AppSettings[PINSAFE_AUTHENTICATION_DOMAIN];
            string ignoreDomainPrefixVal = System.Configuration.ConfigurationManager.AppSettings[PINSAFE_IGNORE_DOMAIN_PREFIX];
		    string ignoreDomainSuffixVal = System.Configuration.ConfigurationManager.AppSettings[PINSAFE_IGNORE_DOMAIN_SUFFIX];

            UsernameField = System.Configuration.ConfigurationManager.AppSettings[PINSAFE_USERNAME_FIELD];
            if (string.IsNullOrEmpty(UsernameField))
            {
                UsernameField = DEFAULT_USERNAME_FIELD;
            }

            UseridField = System.Configuration.ConfigurationManager.AppSettings[PINSAFE_USERID_FIELD];
            if (string.IsNullOrEmpty(UseridField))
            {
                UseridField = DEFAULT_USERID_FIELD;
            }

            OTCField = System.Configuration.ConfigurationManager.AppSettings[PINSAFE_OTC_FIELD];
            if (string.IsNullOrEmpty(OTCField))
            {
                OTCField = DEFAULT_OTC_FIELD;
            }

			string blankImageVal = System.Configuration.ConfigurationManager.AppSettings[PINSAFE_BLANK_IMAGE_FOR_UNKNOWN_USER];
			// SSL is resolved before the port because the port default depends on it. For example,
			// PINsafeSecure "true" with no PINsafePort yields port 8443; with neither key the port
			// is 8080.
			if (string.IsNullOrEmpty(useSsl))
			{
				ssl = false;
			}
			else if (!Boolean.TryParse(useSsl, out ssl))
			{
				ssl = false;
			}

			if (string.IsNullOrEmpty(portVal))
			{
				port = ssl ? 8443 : 8080;
			}
			else if (!Int32.TryParse(portVal, out port))
			{
				port = ssl ? 8443 : 8080;
			}

			// Boolean.TryParse returns false for null and for text other than "true" or "false" in
			// any case, such as "1" or "yes". It also sets the out field to false on failure, so
			// each branch reassigns the intended default.
			if (!Boolean.TryParse(showPasswordVal, out showPassword))
			{
				showPassword = true;
			}
			if (!Boolean.TryParse(showTURingVal, out showTURing))
			{
				showTURing = true;
			}
            if (!Boolean.TryParse(showMessageVal, out showMessage))
            {
                showMessage = false;
            }
            if (!Boolean.TryParse(acceptCertErrVal, out acceptSelfSigned))
			{
				acceptSelfSigned = false;
			}
			// The idle time is parsed as Int64 here, and defaults to 300 seconds when missing or
			// invalid.
			if (!Int64.TryParse(idleTimeVal, out idleTimeSecs))
			{
				idleTimeSecs = 300;
			}
			if (!Boolean.TryParse(allowUnknownUsersVal, out allowNonPINsafeUsers))
			{
				allowNonPINsafeUsers = false;
			}
			if (!Boolean.TryParse(filterEnabledVal, out filterEnabled))
			{
				filterEnabled = true;
			}
            if (!bool.TryParse(ignoreDomainPrefixVal, out ignoreDomainPrefix))
            {
                ignoreDomainPrefix = true;
            }
            if (!bool.TryParse(ignoreDomainSuffixVal, out ignoreDomainSuffix))
            {
                ignoreDomainSuffix = false;
            }
			if (string.IsNullOrEmpty(blankImageVal))
			{
				blankImageForUnknownUser = false;
			}
			else if (!bool.TryParse(blankImageVal, out blankImageForUnknownUser))
			{
				blankImageForUnknownUser = false;
			}
		}

		/// <summary>
		/// GetElementsByTagName searches the whole subtree, not only direct children. A later
		/// duplicate key overwrites an earlier one, and a missing key or value attribute is read as
		/// an empty string.
		/// </summary>
		private static Dictionary<string, string> ReadSettings(XmlElement parent)
		{
			XmlNodeList children = parent.GetElementsByTagName("add");
			Dictionary<string, string> rval = new Dictionary<string, string>();
			foreach (XmlElement elem in children)
			{
				rval[elem.GetAttribute("key")] = elem.GetAttribute("value");
			}
			return rval;
		}

		/// <summary>
		/// A null or empty value is replaced by defValue and flags changed. The flag is only ever
		/// set to true, never cleared, so one ref variable accumulates across many calls.
		/// </summary>
		private static string GetSetting(IDictionary<string, string> settings, string name, string defValue, ref bool changed)
		{
			string rval = GetSetting(settings, name);
			if (string.IsNullOrEmpty(rval))
			{
				rval = defValue;
				changed = true;
			}
			return rval;
		}

		/// <summary>
		/// Returns null only when the key is absent; an empty value is returned as an empty string.
		/// </summary>
		private static string GetSetting(IDictionary<string, string> settings, string name)
		{
			if (!settings.ContainsKey(name))
			{
				return null;
			}
			return settings[name];
		}

		/// <summary>
		/// An absent or unparsable value returns defValue. Unlike the string overload, it never
		/// marks the file for rewriting.
		/// </summary>
		private static bool GetBoolSetting(IDictionary<string, string> settings, string name, bool defValue)
		{
			if (settings.ContainsKey(name))
			{
				string valStr = settings[name];
				bool val;
				if (Boolean.TryParse(valStr, out val))
				{
					return val;
				}
			}
			return defValue;
		}

		/// <summary>
		/// Parses as Int32. When this feeds idleTimeSecs, values beyond the Int32 range fall back
		/// to the default, although the appSettings path accepts Int64.
		/// </summary>
		private static int GetIntSetting(IDictionary<string, string> settings, string name, int defValue)
		{
			if (settings.ContainsKey(name))
			{
				string valStr = settings[name];
				int val;
				if (Int32.TryParse(valStr, out val))
				{
					return val;
				}
			}
			return defValue;
		}

		/// <summary>
		/// A missing file loads SetDefaults and returns true without creating the file. Unparsable
		/// XML returns false and leaves the fields unchanged. Otherwise values are read, and if any
		/// default was filled in or a cookie secret generated, the file is rewritten through
		/// SaveSettings.
		/// </summary>
		public bool LoadSettings(string location)
		{
			if (!(File.Exists(location)))
			{
				SetDefaults();
			}
			else
			{
				bool resave = false;
				// The rewrite happens only after this reader is closed, because SaveSettings
				// renames the same file.
				using (StreamReader configFile = new StreamReader(location))
				{
					XmlDocument configDoc = new XmlDocument();
					// With no resolver, external resources referenced by the document are not
					// fetched while loading.
					configDoc.XmlResolver = null;
					try
					{
						configDoc.Load(configFile);
					}
					catch
					{
						return false;
					}
					XmlElement root = configDoc.DocumentElement;
					if (root != null)
					{
						XmlElement appSettings = root["appSettings"];
						// Without appSettings every value takes its default.
						Dictionary<string, string> settings = appSettings != null ? ReadSettings(appSettings) : new Dictionary<string, string>();
						Server = GetSetting(settings, PINSAFE_SERVER);
						ssl = GetBoolSetting(settings, PINSAFE_SSL, false);
						// The port default uses the ssl value read on the previous line.
						port = GetIntSetting(settings, PINSAFE_PORT, ssl ? 8443 : 8080);
						Context = GetSetting(settings, PINSAFE_CONTEXT, "pinsafe", ref resave);
						Secret = GetSetting(settings, PINSAFE_SECRET);
						showPassword = GetBoolSetting(settings, PINSAFE_SHOW_PASSWORD, true);
						showTURing = GetBoolSetting(settings, PINSAFE_SHOW_IMAGE, true);
	                    showMessage = GetBoolSetting(settings, PINSAFE_SHOW_MESSAGE, false);
	                    acceptSelfSigned = GetBoolSetting(settings, PINSAFE_IGNORE_CERT_ERRORS, false);
						CookieSecret = GetSetting(settings, PINSAFE_COOKIE_SECRET);
						// A generated secret triggers a rewrite so that the same value is reused
						// on later loads instead of changing each time.
						if (string.IsNullOrEmpty(CookieSecret))
						{
							CookieSecret = GenerateRandomSecret();
		                    resave = true;
						}
						string exclPaths = GetSetting(settings, PINSAFE_EXCLUDED_PATHS, DEFAULT_EXCLUSIONS, ref resave);
						// exclPaths cannot be null here, because the defaulting overload replaces
						// null with DEFAULT_EXCLUSIONS.
						ExcludedPaths = exclPaths != null ? exclPaths.Split(';') : new string[0];
						LogonUrl = GetSetting(settings, PINSAFE_LOGON_PATH, DEFAULT_LOGIN_URL, ref resave);
						LogoffUrl = GetSetting(settings, PINSAFE_LOGOFF_PATH, DEFAULT_LOGOFF_URL, ref resave);
						idleTimeSecs = GetIntSetting(settings, PINSAFE_IDLE_TIME, 300);
						allowNonPINsafeUsers = GetBoolSetting(settings, PINSAFE_ALLOW_UNKNOWN_USERS, false);
						filterEnabled = GetBoolSetting(settings, PINSAFE_FILTER_ENABLED, true);
						AuthenticationDomain = GetSetting(settings, PINSAFE_AUTHENTICATION_DOMAIN);
						UsernameField = GetSetting(settings, PINSAFE_USERNAME_FIELD, DEFAULT_USERNAME_FIELD, ref resave);
						UseridField = GetSetting(settings, PINSAFE_USERID_FIELD, DEFAULT_USERID_FIELD, ref resave);
						OTCField = GetSetting(settings, PINSAFE_OTC_FIELD, DEFAULT_OTC_FIELD, ref resave);
						ShowBlankImageForUnknownUser = GetBoolSetting(settings, PINSAFE_BLANK_IMAGE_FOR_UNKNOWN_USER, false);
	                    ignoreDomainPrefix = GetBoolSetting(settings, PINSAFE_IGNORE_DOMAIN_PREFIX, true);
	                    ignoreDomainSuffix = GetBoolSetting(settings, PINSAFE_IGNORE_DOMAIN_SUFFIX, false);
					}
				}
				if (resave)
				{
					SaveSettings(location);
				}
			}
			return true;
		}

		/// <summary>
		/// Length is 17 plus a draw in 0..31, so 17 to 48 characters. Each character is 32 plus a
		/// draw in 0..63, giving code points 32 through 95. For example, a length draw of 5 yields
		/// a 22-character secret.
		/// </summary>
		private static string GenerateRandomSecret()
		{
			using (RandomNumberGenerator rand = RandomNumberGenerator.Create())
			{
				int len = 17 + NextRandom(rand, 32);
				char[] secret = new char[len];
				for (int i = 0; i < len; i++)
				{
					secret[i] = (char)(32 + NextRandom(rand, 64));
				}
				return new string(secret);
			}
		}

		/// <summary>
		/// Returns a uniform value in 0..maxValue-1 by rejection sampling. limit is the largest
		/// multiple of maxValue not above 256, and bytes at or above it are redrawn. For maxValue
		/// 32 or 64 the limit is 256, so nothing is redrawn; for 100 the limit is 200, and bytes
		/// 200 to 255 are redrawn. A maxValue of 0 throws DivideByZeroException.
		/// </summary>
		private static int NextRandom(RandomNumberGenerator rand, int maxValue)
		{
			byte[] buf = new byte[1];
			int limit = 256 - (256 % maxValue);
			do
			{
				rand.GetBytes(buf);
			}
			while (buf[0] >= limit);
			return buf[0] % maxValue;
		}

		/// <summary>
		/// Merges the dictionary into the parent's add elements and empties the dictionary of every
		/// key it updates. An existing element whose key is still present gets the new value.
		/// Because SaveSettings builds the dictionary from all existing entries, a later duplicate
		/// of an already updated key is the case that gets removed. Keys left over become new
		/// elements before the end marker, and whitespace text is copied to keep the file's
		/// indentation.
		/// </summary>
		private static void WriteSettings(XmlDocument configDoc, XmlNode parent, IDictionary<string, string> settings)
		{
			XmlNodeList children = parent.ChildNodes;
			XmlNode commentEnd = null;
			XmlText text = null;
			XmlText lastText = null;
			for (int i = 0; i < children.Count; i++)
			{
				if (children[i] is XmlElement)
				{
					XmlElement elem = (XmlElement)(children[i]);
					if (elem.Name.Equals("add"))
					{
						string name = elem.GetAttribute("key");
						if (settings.ContainsKey(name))
						{
							elem.SetAttribute("value", settings[name]);
							settings.Remove(name);
						}
						else
						{
							parent.RemoveChild(elem);
						}
						// Copies the whitespace seen before this element to use as the indentation
						// for new nodes.
						if (text != null)
						{
							lastText = configDoc.CreateTextNode(text.InnerText);
						}
					}
				}
				else if (children[i] is XmlComment)
				{
					string commentVal = children[i].InnerText;
					if (commentVal.ToLower().Contains(PINSAFE_END_COMMENT.ToLower()))
					{
						commentEnd = children[i];
						if (text != null)
						{
							lastText = configDoc.CreateTextNode(text.InnerText);
						}
					}
				}
				else if (lastText == null && (children[i] is XmlText))
				{
					text = (XmlText)(children[i]);
				}
			}
			// With no whitespace text to copy, a newline and four spaces are used as indentation.
			if (lastText == null)
			{
				lastText = text == null ? configDoc.CreateTextNode("\n    ") : configDoc.CreateTextNode(text.InnerText);
			}
			// When no end marker exists, both markers are inserted before the parent's last child,
			// each preceded by copied indentation. New entries then go between them.
			if (commentEnd == null)
			{
				XmlNode refNode = children[children.Count - 1];
				XmlComment startComment = configDoc.CreateComment(PINSAFE_START_COMMENT);
				parent.InsertBefore(lastText.CloneNode(true), refNode);
				parent.InsertBefore(startComment, refNode);
				commentEnd = configDoc.CreateComment(PINSAFE_END_COMMENT);
				parent.InsertBefore(lastText.CloneNode(true), refNode);
				parent.InsertBefore(commentEnd, refNode);
			}
			// Each new entry goes just before the end marker and is followed by indentation, so
			// entries keep their dictionary order.
			foreach (KeyValuePair<string, string> entry in settings)
			{
				XmlElement elem = configDoc.CreateElement("add");
				elem.SetAttribute("key", entry.Key);
				elem.SetAttribute("value", entry.Value);
				parent.InsertBefore(elem, commentEnd);
				parent.InsertBefore(lastText.CloneNode(true), commentEnd);
			}
		}

		/// <summary>
		/// Does nothing and returns true when the file does not exist. It returns false when the
		/// XML cannot be parsed, has no root, or cannot be written. Flags are written as "True" or
		/// "False", which Boolean.TryParse reads back, and numbers use the invariant culture.
		/// </summary>
		public bool SaveSettings(string location)
		{
			if (File.Exists(location))
			{
				XmlDocument configDoc = new XmlDocument();
				configDoc.PreserveWhitespace = true;
				configDoc.XmlResolver = null;
				StreamReader sr = new StreamReader(location);
				try
				{
					configDoc.Load(sr);
				}
				catch
				{
					return false;
				}
				finally
				{
					sr.Dispose();
				}
				XmlElement root = configDoc.DocumentElement;
				if (root == null)
				{
					return false;
				}
				XmlElement appSettings = root["appSettings"];
				if (appSettings == null)
				{
					// A missing appSettings element is created as the root's last child before
					// merging.
					appSettings = configDoc.CreateElement("appSettings");
					root.AppendChild(appSettings);
				}
				// Starting from every existing entry keeps other keys in the dictionary, so
				// WriteSettings updates them in place rather than removing them.
				Dictionary<string, string> settings = ReadSettings(appSettings);
				settings[PINSAFE_SERVER] = Server;
				settings[PINSAFE_PORT] = Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
				settings[PINSAFE_CONTEXT] = Context;
				settings[PINSAFE_SECRET] = Secret;
				settings[PINSAFE_SSL] = Ssl.ToString(System.Globalization.CultureInfo.InvariantCulture);
				settings[PINSAFE_SHOW_PASSWORD] = showPassword.ToString(System.Globalization.CultureInfo.InvariantCulture);
				settings[PINSAFE_SHOW_IMAGE] = showTURing.ToString(System.Globalization.CultureInfo.InvariantCulture);
                settings[PINSAFE_SHOW_MESSAGE] = showMessage.ToString(System.Globalization.CultureInfo.InvariantCulture);
                settings[PINSAFE_IGNORE_CERT_ERRORS] = acceptSelfSigned.ToString(System.Globalization.CultureInfo.InvariantCulture);
				settings[PINSAFE_COOKIE_SECRET] = CookieSecret;
				// Paths are joined with ";" and the trailing separator is dropped: ["a","b"]
				// becomes "a;b". An empty list writes "", which both loaders read back as
				// DEFAULT_EXCLUSIONS.
				if (excludedPaths != null && excludedPaths.Count > 0)
				{
					StringBuilder buf = new StringBuilder();
					foreach (string excl in excludedPaths)
					{
						buf.Append(excl);
						buf.Append(";");
					}
					if (buf.Length > 0)
					{
						buf.Remove(buf.Length - 1, 1);
					}
					settings[PINSAFE_EXCLUDED_PATHS] = buf.ToString();
				}
				else
				{
					settings[PINSAFE_EXCLUDED_PATHS] = "";
				}
				settings[PINSAFE_LOGON_PATH] = LogonUrl;
				settings[PINSAFE_LOGOFF_PATH] = LogoffUrl;
				settings[PINSAFE_IDLE_TIME] = IdleTimeSecs.ToString(System.Globalization.CultureInfo.InvariantCulture);
				settings[PINSAFE_ALLOW_UNKNOWN_USERS] = AllowNonPINsafeUsers.ToString(System.Globalization.CultureInfo.InvariantCulture);
				settings[PINSAFE_FILTER_ENABLED] = FilterEnabled.ToString(System.Globalization.CultureInfo.InvariantCulture);
				settings[PINSAFE_AUTHENTICATION_DOMAIN] = AuthenticationDomain;
                settings[PINSAFE_USERNAME_FIELD] = UsernameField;
                settings[PINSAFE_USERID_FIELD] = UseridField;
                settings[PINSAFE_OTC_FIELD] = OTCField;
				settings[PINSAFE_BLANK_IMAGE_FOR_UNKNOWN_USER] = ShowBlankImageForUnknownUser.ToString(System.Globalization.CultureInfo.InvariantCulture);
                settings[PINSAFE_IGNORE_DOMAIN_PREFIX] = IgnoreDomainPrefix.ToString(System.Globalization.CultureInfo.InvariantCulture);
                settings[PINSAFE_IGNORE_DOMAIN_SUFFIX] = IgnoreDomainSuffix.ToString(System.Globalization.CultureInfo.InvariantCulture);
				WriteSettings(configDoc, appSettings, settings);
				// Any old backup is deleted first because File.Move throws when the destination
				// already exists.
				string backupFile = location + ".bak";
				if (File.Exists(backupFile))
				{
					File.Delete(backupFile);
				}
				File.Move(location, backupFile);
				// The original now exists only as the .bak copy. If writing fails, false is
				// returned and that copy still holds the previous contents.
				StreamWriter outFile = new StreamWriter(location);
				try
				{
					XmlWriterSettings xmlSettings = new XmlWriterSettings();
					xmlSettings.Indent = true;
					xmlSettings.IndentChars = "\t";
					XmlWriter outWriter = XmlWriter.Create(outFile, xmlSettings);
					try
					{
						configDoc.Save(outWriter);
					}
					catch
					{
						return false;
					}
				}
				finally
				{
					outFile.Dispose();
				}
			}
			return true;
		}

		/// <summary>
		/// Sets fixed values for the connection, display, path and access settings. UsernameField,
		/// UseridField, OTCField, the blank-image flag and both domain flags keep whatever values
		/// they had. CookieSecret becomes empty here, whereas loading from a file generates one.
		/// </summary>
		public void SetDefaults()
		{
			Server = "localhost";
			port = 8080;
			Context = "pinsafe";
			Secret = "";
			ssl = false;
			showPassword = false;
			showTURing = true;
            showMessage = false;
            acceptSelfSigned = false;
			CookieSecret = "";
			LogonUrl = DEFAULT_LOGIN_URL;
            LogoffUrl = DEFAULT_LOGOFF_URL;
            ExcludedPaths = DEFAULT_EXCLUSIONS.Split(';');
            idleTimeSecs = 300;
			allowNonPINsafeUsers = false;
			filterEnabled = true;
			AuthenticationDomain = "";
		}

		/// <summary>
		/// Does nothing when the file is missing, and parse errors propagate to the caller.
		/// Otherwise the marked block is removed, the old file becomes the .bak copy, and the
		/// document is written back with its whitespace preserved.
		/// </summary>
		public void RemoveSettings(string configFile)
		{
		    if (File.Exists(configFile))
		    {
                XmlDocument configDoc = new XmlDocument();
                configDoc.PreserveWhitespace = true;
                configDoc.XmlResolver = null;
                StreamReader sr = new StreamReader(configFile);
                try
                {
                    XmlTextReader xmlReader = new XmlTextReader(sr);
                    xmlReader.XmlResolver = null;
                    try
                    {
                        configDoc.Load(xmlReader);
                    }
                    finally
                    {
                        xmlReader.Dispose();
                    }
                }
                finally
                {
                    sr.Dispose();
                }
                var root = configDoc.DocumentElement;
                if (root == null)
                {
                    return;
                }

                var appSettings = root["appSettings"];
                if (appSettings != null)
                {
                    // Once a start marker is seen, add elements and any further start markers are
                    // removed until the end marker, which is removed and stops the scan.
                    // Whitespace text between those nodes, and entries before the start marker,
                    // are kept.
                    var started = false;
                    var child = appSettings.FirstChild;
                    while (child != null)
                    {
                        // The end comment holds the start text too, so it must not count as a start.
                        if (child is XmlComment && child.InnerText.ToLower().Contains(PINSAFE_START_COMMENT.ToLower())
                            && !child.InnerText.ToLower().Contains(PINSAFE_END_COMMENT.ToLower()))
                        {
                            started = true;
                            var removed = child;
                            // The next sibling is taken before removal because a removed node no
                            // longer links to its siblings.
                            child = removed.NextSibling;
                            appSettings.RemoveChild(removed);
                        }
                        else if (started && child is XmlElement && child.Name == "add")
                        {
                            var removed = child;
                            child = removed.NextSibling;
                            appSettings.RemoveChild(removed);
                        }
                        else if (started && child is XmlComment && child.InnerText.ToLower().Contains(PINSAFE_END_COMMENT.ToLower()))
                        {
                            appSettings.RemoveChild(child);
                            child = null;
                        }
                        else
                        {
                            child = child.NextSibling;
                        }
                    }
                }
                // The backup rule is the same as in SaveSettings: an existing .bak is replaced.
                var backupFile = configFile + ".bak";
				if (File.Exists(backupFile))
				{
					File.Delete(backupFile);
				}
				File.Move(configFile, backupFile);
                StreamWriter outFile = new StreamWriter(configFile);
                try
                {
                    // Saving straight to the stream writes the whitespace kept while loading, so
                    // the file keeps its own layout instead of being re-indented.
                    configDoc.Save(outFile);
                }
                finally
                {
                    outFile.Dispose();
                }
            }
        }
    }
}
