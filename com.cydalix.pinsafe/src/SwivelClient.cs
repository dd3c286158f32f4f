using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;

namespace com.cydalix.pinsafe
{
    /// <summary>
    /// Client for the Sentry server. Each call builds its request on the SwivelRequest passed in
    /// and leaves the outcome there. Failures are stored in request.Error and reported as false, ""
    /// or null instead of being thrown.
    /// </summary>
    public class SwivelClient
    {
        // constants
        public const string PIN_EXPIRES_SOON = "AGENT_WARN_PIN_EXPIRY";
        public const string PIN_EXPIRES_TODAY = "AGENT_WARN_PIN_EXPIRES_TODAY";
        public const string PIN_CHANGE_REQUIRED = "AGENT_WARN_CHANGE_PIN";
        public const string PIN_EXPIRED = "AGENT_ERROR_PIN_EXPIRED";
        public const string PIN_NOT_CHANGED = "AGENT_ERROR_PIN_NOT_CHANGED";
        public const string USER_NOT_FOUND = "AGENT_ERROR_NO_USER";

        private readonly SwivelSettings settings;

        /// <summary>
        /// Builds a client from a default SwivelSettings, the same as the private constructor.
        /// </summary>
        public static SwivelClient GetWebInstance()
        {
            return new SwivelClient();
        }

        // Prevent calling the parameterless constructor
        private SwivelClient()
        {
            settings = new SwivelSettings();
        }

        public SwivelClient(SwivelSettings settings)
        {
            this.settings = settings;
        }

        public SwivelSettings Settings => settings;

        private string Secret => settings.Secret;

        private bool AcceptSelfSigned => settings.AcceptSelfSigned;

        private static string CookieSecret => SwivelSettings.CookieSecret;

        private bool AllowNonPINsafeUsers => settings.AllowNonPINsafeUsers;

        private SecurityProtocolType ClientTlsVersion => Settings.ClientTlsVersion;

        public int ConnectionTimeoutMilliseconds => (int) Settings.ConnectionTimeout.TotalMilliseconds;

        /// <summary>
        /// The AgentXML endpoint on the current settings.ServerUrl. It is read on each access, so
        /// it follows a server switch.
        /// </summary>
        public string Address => GetServletAddress("AgentXML");

        private string GetServletAddress(string servlet)
        {
            return GetServletAddress(settings.ServerUrl, servlet);
        }

        /// <summary>
        /// Plain concatenation: serverUrl must already end with "/" for the servlet name to form a
        /// path segment.
        /// </summary>
        private static string GetServletAddress(string serverUrl, string servlet)
        {
            StringBuilder address = new StringBuilder();
            address.Append(serverUrl);
            address.Append(servlet);
            return address.ToString();
        }

        /// <summary>
        /// Checks if a user exists in PINsafe.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="username">The PINsafe username.</param>
        /// <returns>True if the username is recognised by PINsafe; False otherwise.</returns>
        public bool UserExists(SwivelRequest request, string username)
        {
            // Any exception ends up as a false result. A caller cannot tell "unknown user" from
            // "server unreachable" except through request.Error.
            try
            {
                var adjustedUsername = AdjustUsername(username);

                request.CreateRequest("exists", adjustedUsername, Secret);
                var exists = DoRequest(request);

                Debug.WriteDebug($"UserExists: user {adjustedUsername} {(exists ? "exists" : "does not exist")}");

                return exists;
            }
            catch (Exception ex)
            {
                request.Error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Check user exists using an attribute value. The attribute value must exist within PINsafe so that it can be regconised.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="username">The attribute value.</param>
        /// <param name="attributes">The list of attribute names to check against.</param>
        /// <returns>The name of the matching attribute, or a blank string if the value is not recognised.</returns>
        public string UserExistsByAttribute(SwivelRequest request, string username, List<string> attributes)
        {
            // With no attribute list, the server resolves the attribute itself and reports which
            // one matched in AttributeName.
            if (attributes == null || attributes.Count == 0)
            {
                try
                {
                    request.CreateRequest("existsbyattribute", AdjustUsername(username), Secret);

                    if (DoRequest(request))
                    {
                        string attribute = request.GetResponseField("AttributeName");

                        Debug.WriteDebug(string.IsNullOrEmpty(attribute)
                            ? $"UserExistsByAttribute: User {username} not found"
                            : $"UserExistsByAttribute: User {username} found with attribute {attribute}");

                        return attribute;
                    }
                    else
                    {
                        return "";
                    }
                }
                catch (Exception ex)
                {
                    request.Error = ex.Message;
                    return "";
                }
            }

            // Attributes are tried in list order and the first that resolves to a username wins,
            // so the order of settings.UserAttributes matters when a value matches more than one
            // attribute.
            foreach (string attr in attributes)
            {
                // Each attempt sends its own request on the same SwivelRequest, so after the loop
                // the request holds only the last response or error.
                var foundUsername = GetUsernameByAttribute(request, attr, username);
                if (!string.IsNullOrEmpty(foundUsername))
                {
                    return attr;
                }
            }
            return "";
        }

        /// <summary>
        /// Get the username from a PINsafe attribute value.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="attribute">The attribute that the value corresponds to.</param>
        /// <param name="userattr">The attribute value.</param>
        /// <returns>The corresponding PINsafe username, or a blank string if username cannot be found.</returns>
        public string GetUsernameByAttribute(SwivelRequest request, string attribute, string userattr)
        {
            try
            {
                // The attribute value is adjusted like a username, so domain prefixes and suffixes
                // are removed from it too.
                request.CreateRequest("getusernamebyattribute", Secret, new Dictionary<string, string>
                {
                    {"AttributeValue", AdjustUsername(userattr)},
                    {"AttributeName", attribute}
                });
                return DoRequest(request) ? request.GetResponseField("Username") : "";
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Error getting username: " + ex.Message);
                request.Error = ex.Message;
                return "";
            }
        }

        /// <summary>
        /// Creates a random session id
        /// </summary>
        /// <returns>The session id</returns>
        public string RandomSessionId()
        {
            // 16 random bytes become 32 lowercase hex characters.
            byte[] bytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return new SoapHexBinary(bytes).ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Starts a PINsafe session for the specified username.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="userAttr">The PINsafe username or attribute value.</param>
        /// <returns>The session ID of the session created by PINsafe. Returns a blank string if a session cannot be started.</returns>
        public string StartSession(SwivelRequest request, string userAttr)
        {
            // The value is tried as a plain username first. Attribute lookup is only a fallback,
            // and only when multiple usernames are enabled.
            string sessionId = StartSessionByUsername(request, userAttr);

            if (settings.EnableMultipleUsernames && string.IsNullOrEmpty(sessionId))
            {
                var attribute = UserExistsByAttribute(request, userAttr, settings.UserAttributes);

                if (!string.IsNullOrEmpty(attribute))
                {
                    // UserExistsByAttribute only names the attribute, so a second lookup is needed
                    // to get the username for the session.
                    var username = GetUsernameByAttribute(request, attribute, userAttr);
                    if (!string.IsNullOrEmpty(username))
                    {
                        // The session is started for the resolved username, not the value the user
                        // typed.
                        sessionId = StartSessionByUsername(request, username);
                    }
                }
            }
            return sessionId;
        }
        
        /// <summary>
        /// Starts a PINsafe session for the specified username.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="username">The PINsafe username.</param>
        /// <returns>The session ID of the session created by PINsafe. Returns a blank string if a session cannot be started.</returns>
        private string StartSessionByUsername(SwivelRequest request, string username)
        {
            try{
                request.CreateRequest("sessionstart", AdjustUsername(username), Secret);

                return DoRequest(request) ? request.GetResponseField("SessionID") : "";
            }
            catch (Exception ex)
            {
                request.Error = ex.Message;
                return "";
            }
        }

        /// <summary>
        /// Gets a PINsafe cookie for the specified username. If the username cannot be authenticated with PINsafe (e.g. invalid username, invalid PIN, etc) then returns null.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="username">The PINsafe username.</param>
        /// <param name="password">The user's PINsafe PIN.</param>
        /// <param name="OTC">The user's one-time code.</param>
        /// <param name="expiryTime">The cookie expiry time.</param>
        /// <returns>The PINsafe cookie. Returns null if login fails.</returns>
        public string Login(SwivelRequest request, string username, string password, string OTC, DateTime expiryTime)
        {
            bool success;

            try
            {
                // Without AllowNonPINsafeUsers every user is treated as a PINsafe user and must
                // pass the server login.
                bool userExists = true;

                if (AllowNonPINsafeUsers)
                {
                    userExists = UserExists(request, username) || request.Error != USER_NOT_FOUND;
                }

                // With AllowNonPINsafeUsers, a user the server reports as unknown is let through and
                // still gets a cookie without any PIN check. A check that failed (server down, wrong
                // secret) goes on to the login, which fails the same way.
                if (userExists)
                {
                    string adjusted = AdjustUsername(username);

                    request.CreateRequest("login", adjusted, Secret, new Dictionary<string, string>
                    {
                        {"password", password},
                        {"otc", OTC}
                    });
                    success = DoRequest(request);

                    Debug.WriteLine("Login: PINsafe login for user " + adjusted + " " + (success ? "succeeded" : "failed"));
                }
                else
                {
                    Debug.WriteLine("Login: PINsafe login for user " + username + " not required");
                    success = true;
                }
            }
            catch (Exception ex)
            {
                request.Error = ex.Message;
                Debug.WriteLine("Login: Error in PINsafe login for user " + username + ": " + ex.Message);
                success = false;
            }

            // The cookie is built from the username as given, not the adjusted one, so it keeps
            // any domain part.
            return success ? GetCookie(username, expiryTime) : null;
        }

        /// <summary>
        /// Unlike the other calls, an exception here does not set request.Error; it only returns
        /// false.
        /// </summary>
        public bool CheckPassword(SwivelRequest request, string username, string password)
        {
            bool success = false;

            try
            {
                string adjusted = AdjustUsername(username);

                request.CreateRequest("checkpassword", adjusted, Secret, new Dictionary<string, string>
                {
                    { "password", password }
                });
                success = DoRequest(request);

                Debug.WriteLine("CheckPassword: password check for " + adjusted + " " + (success ? "succeeded" : "failed"));
            }
            catch (Exception ex)
            {
                Debug.WriteLine("CheckPassword: Error in password check for user " + username + ": " + ex.Message);
            }

            return success;
        }

        /// <summary>
        /// Gets a PINsafe cookie for the specified attribute value. If the attribute cannot be authenticated with PINsafe (e.g. invalid attribute value, invalid PIN, etc) then returns null.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="username">The username or other attribute value used to identify a PINsafe user.</param>
        /// <param name="attribute"></param>
        /// <param name="password">The user's PINsafe PIN.</param>
        /// <param name="otc">The user's one-time code.</param>
        /// <param name="expiryTime">The cookie expiry time.</param>
        /// <returns>The PINsafe cookie. Returns null if login fails.</returns>
        public string LoginByAttribute(SwivelRequest request, string username, string attribute, string password, string otc, DateTime expiryTime)
        {
            bool success;

            try
            {
                string adjusted = AdjustUsername(username);

                request.CreateRequest("loginbyattribute", adjusted, Secret, new Dictionary<string, string>
                {
                    {"attribute", attribute},
                    {"password", password},
                    {"otc", otc}
                });

                success = DoRequest(request);
                Debug.WriteLine("LoginByAttribute: PINsafe login for user " + adjusted +  " " + (success ? "succeeded" : "failed"));
            }
            catch (Exception ex)
            {
                request.Error = ex.Message;
                Debug.WriteLine("LoginByAttribute: Error in PINsafe login for user " + username + ": " + ex.Message);
                success = false;
            }

            // As in Login, the cookie carries the supplied value, which may be an attribute value
            // rather than the PINsafe username.
            return success ? GetCookie(username, expiryTime) : null;
        }

        /// <summary>
        /// Create a PINsafe cookie for the specified username and time.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="expiryTime"></param>
        /// <returns></returns>
        public string GetCookie(string username, DateTime expiryTime)
        {
            // A null or empty username gives no cookie at all.
            if (string.IsNullOrEmpty(username))
            {
                return null;
            }

            // Expiry is stored as whole seconds since the start of 2000. It is padded to 10
            // digits, so CookieValid and UpdateCookie can read it from the end of the string.
            TimeSpan span = expiryTime.Subtract(new DateTime(2000, 1, 1));
            string strTime = ((long) span.TotalSeconds).ToString("D10");
            // The user part is lowercased with the invariant culture, and CookieValid hashes it
            // the same way. Without this, case differences would break the hash.
            string strUser = username.ToLower(CultureInfo.InvariantCulture);

            // The layout is hash + user + 3-digit user length + 10-digit time. For example, user
            // "bob" expiring one day after the epoch gives 128 hex chars + "bob" + "003" +
            // "0000086400". A username longer than 999 characters overflows the length field.
            return GetHashValue(strTime + strUser) + strUser + strUser.Length.ToString("D3") + strTime;
        }

        /// <summary>
        /// Refreshes a valid cookie when less than the idle time remains before it expires.
        /// </summary>
        /// <param name="oldCookie"></param>
        /// <returns>The refreshed cookie, or null if no refresh is made.</returns>
        public string UpdateCookie(string oldCookie)
        {
            // Only a cookie that passes CookieValid is refreshed, so the offsets below can assume
            // the layout is well formed.
            if (CookieValid(oldCookie))
            {
                int length = oldCookie.Length;
                string strTime = oldCookie.Substring(length - 10);
                int userLength = int.Parse(oldCookie.Substring(length - 13, 3));
                string user = oldCookie.Substring(length - 13 - userLength, userLength);
                // The remaining lifetime is measured in local time (DateTime.Now), the same clock
                // used to build the expiry.
                TimeSpan span = new DateTime(2000, 1, 1).AddSeconds(long.Parse(strTime)) - DateTime.Now;
                // With IdleTimeSecs = 600, a new cookie is issued once fewer than 590 seconds
                // remain. It then expires 600 seconds from now.
                if (span.TotalSeconds < settings.IdleTimeSecs - 10)  // allow 10 seconds for server responses
                {
                    DateTime timeout = DateTime.Now.AddSeconds(settings.IdleTimeSecs);
                    return GetCookie(user, timeout);
                }
            }
            return null;
        }

        private string GetHashValue(string timeAndUser)
        {
            return GetHashValue(CookieSecret, timeAndUser);
        }

        /// <summary>
        /// SHA-512 over the secret followed by time and user, written as 128 uppercase hex
        /// characters. CookieValid compares the hash text exactly (ordinal), so the case of the hex
        /// must not change.
        /// </summary>
        private string GetHashValue(string secret, string timeAndUser)
        {
            string hash = secret + timeAndUser;

            byte[] hashData = SHA512.Create().ComputeHash(Encoding.UTF8.GetBytes(hash));
            StringBuilder sb = new StringBuilder();

            foreach(var byt in  hashData){
                sb.Append(byt.ToString("X2"));
            }           

            return sb.ToString();
        }

        public bool CookieValid(string cookieData)
        {
            return CookieValid(cookieData, out string username);
        }
        public bool CookieValid(string cookieData, out string username)
        {
            username = "";
            // A null cookie counts as length 0 and is rejected here, before any Substring call.
            int cookieLength = cookieData?.Length ?? 0;
            // 10 time digits and 3 length digits are the fixed tail. Anything this short cannot
            // also hold a user and a hash.
            if (cookieLength <= 16)
            {
                Debug.WriteLine("Cookie invalid");
                return false;
            }

            // The cookie is parsed from the end: time, then length, then user. Whatever is left at
            // the front is the hash.
            int index = cookieLength - 10;
            string strTime = cookieData.Substring(index);
            if (!long.TryParse(strTime, out long cookieTime))
            {
                Debug.WriteLine("Cookie invalid");
                return false;
            }
            index -= 3;
            if (!int.TryParse(cookieData.Substring(index, 3), out int userLength) || userLength < 0)
            {
                Debug.WriteLine("Cookie invalid");
                return false;
            }
            index -= userLength;
            // Rejects cookies with no room for a hash, including a length field larger than the
            // cookie itself.
            if (index <= 0)
            {
                Debug.WriteLine("Cookie invalid");
                return false;
            }

            username = cookieData.Substring(index, userLength);

            DateTime cookieDate = new DateTime(2000, 1, 1).AddSeconds(cookieTime);

            // Expiry is checked before the hash. An expired cookie is rejected without computing a
            // hash.
            if (cookieDate < DateTime.Now)
            {
                Debug.WriteLine("Cookie invalid: expired");
                return false;
            }

            string receiveHash = cookieData.Substring(0, index);
            // The user is lowercased again so the hash matches GetCookie.
            string cookieHash = strTime + username.ToLower(CultureInfo.InvariantCulture);

            if (string.CompareOrdinal(receiveHash, GetHashValue(cookieHash)) == 0)
            {
                Debug.WriteDebug("Cookie valid");
                return true;
            }

            // A cookie signed with the previous secret is still accepted. This lets cookies
            // already issued survive a change of CookieSecret until they expire.
            if (string.CompareOrdinal(receiveHash, GetHashValue(SwivelSettings.LastCookieSecret, cookieHash)) == 0)
            {
                Debug.WriteDebug("Cookie valid using previous secret");
                return true;
            }

            Debug.WriteLine("Cookie invalid");
            return false;
        }

        /// <summary>
        /// Changes the PINsafe PIN for the specified username.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="username">The PINsafe username.</param>
        /// <param name="password">The user's current PINsafe PIN.</param>
        /// <param name="newPassword">The new PINsafe PIN value.</param>
        /// <param name="OTC">The user's one-time code.</param>
        /// <param name="newOTC">A new one-time code.</param>
        /// <returns>True if the user's PIN was successfully changed; False otherwise.</returns>
        public bool ChangePin(SwivelRequest request, string username, string password, string newPassword, string OTC, string newOTC)
        {
            try
            {
                request.CreateRequest("changepin", AdjustUsername(username), Secret, new Dictionary<string, string>
                {
                    { "password", password },
                    { "newpassword", newPassword },
                    { "otc", OTC },
                    { "newotc", newOTC }
                });
                return DoRequest(request);
            }
            catch (Exception ex)
            {
                request.Error = ex.Message;
                return false;
            }
        }
        
        /// <summary>
        /// Exceptions from the first attempt trigger failover. WebExceptions are caught inside
        /// SendRequest and do not reach here, so they lead to a failed parse instead.
        /// </summary>
        private bool DoRequest(SwivelRequest request)
        {
            try
            {
                return DoRequest(request, settings.ServerUrl);
            }
            catch (Exception ex)
            {
                 request.Error = ex.Message;

                // The current server is not pinged again, since it just failed. On success
                // CheckServers has changed ActiveServerId, and the retry reads settings.ServerUrl
                // afresh.
                if(CheckServers(false))
                {
                    // try the new server setting
                    Debug.WriteLine("Unable to connect to primary server: trying standby");
                    // An exception in the retry is not caught here; it goes up to the public
                    // caller's handler.
                    return DoRequest(request, settings.ServerUrl);
                }

                return false;
            }
        }

        private bool DoRequest(SwivelRequest request, string address)
        {
            SendRequest(request, GetServletAddress(address, "AgentXML"));
            return request.ParseResponse();
        }

        /// <summary>
        /// ServicePointManager settings are process-wide. Setting them here affects every other
        /// HTTP request in the same process. The certificate check is set on each request by
        /// SwivelWebClient instead.
        /// </summary>
        private WebClient ConfigureWebClient()
        {
            ServicePointManager.SecurityProtocol = ClientTlsVersion;
            return new SwivelWebClient(this);
        }

        private void SendRequest(SwivelRequest request, string address)
        {
            // The response is cleared first, so a failed send never leaves an earlier reply to be
            // parsed.
            request.Response = "";

            var data = Encoding.UTF8.GetBytes(request.Request);
            
            var webClient = ConfigureWebClient();
            try
            {
                var response = webClient.UploadData(address, data);
                request.Response = Encoding.UTF8.GetString(response);
                Debug.WriteDebug("Received response from Sentry: " + request.Response);

                request.Status = WebExceptionStatus.Success;
            }
            catch (WebException ex)
            {
                // The status and error are recorded rather than rethrown. The caller then sees the
                // failure through ParseResponse on an empty response.
                request.Status = ex.Status;
                request.Error = ex.Message;

                Debug.WriteLine($"Error in Sentry request: error = {request.Error}, status = {request.Status}");
            }
        }

        /// <summary>
        /// Accept certificates that are self-signed.
        /// Used for development environments with untrusted certificates.
        /// </summary>
        internal bool DummyCertificateValidator(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // No errors means the certificate is accepted as usual.
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }

            // Only chain errors are considered. A name mismatch or a missing certificate is always
            // rejected.
            if (sslPolicyErrors != SslPolicyErrors.RemoteCertificateChainErrors || chain == null)
            {
                return false;
            }

            foreach (X509ChainStatus chainStatus in chain.ChainStatus)
            {
                // The only chain problem allowed is an untrusted root. Any other status, such as
                // expiry or revocation, still rejects the certificate.
                if (chainStatus.Status != X509ChainStatusFlags.NoError && chainStatus.Status != X509ChainStatusFlags.UntrustedRoot)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A request that accepts self-signed certificates when the settings say so, leaving the
        /// rest of the process as it was.
        /// </summary>
        private HttpWebRequest CreateRequest(string url)
        {
            var request = (HttpWebRequest) WebRequest.Create(url);
            if (AcceptSelfSigned)
            {
                request.ServerCertificateValidationCallback = DummyCertificateValidator;
            }
            return request;
        }

        /// <summary>
        /// A new 1x1 white bitmap on every access. Each caller gets its own instance to use or
        /// dispose.
        /// </summary>
        public static Image BlankImage
        {
            get
            {
                var image = new Bitmap(1, 1);
                image.SetPixel(0, 0, Color.White);
                return image;
            }
        }

        private Image GetImage(SwivelRequest request, string sessionID, string username, string servletUrl, out int status)
        {
            // Without a session ID a session is started from the username. With neither, a blank
            // image is returned with status OK rather than an error.
            if (string.IsNullOrEmpty(sessionID))
            {
                if (!string.IsNullOrEmpty(username))
                {
                    sessionID = StartSession(request, username);
                }
                else
                {
                    status = (int) HttpStatusCode.OK;
                    return BlankImage;
                }
                
                // The session could not be started. This still reports OK with a blank image, so
                // the page shows nothing rather than failing.
                if (string.IsNullOrEmpty(sessionID))
                {
                    status = (int)HttpStatusCode.OK;
                    return BlankImage;
                }
            }

            StringBuilder sb = new StringBuilder(GetServletAddress(servletUrl));
            sb.Append("?sessionid=");
            sb.Append(HttpUtility.UrlEncode(sessionID));
            sb.Append("&random=");
            // The random value changes the URL on each call, so an image is not served from a
            // cache.
            sb.Append(new Random().Next());

            Image image = GetPinsafeImageResponse(sb.ToString(), out string _, out HttpStatusCode state);
            
            status = (int)state;
            return state == HttpStatusCode.OK ? image : BlankImage;
        }

        /// <summary>
        /// Gets an image (OTC or ThinClient image) from the Sentry server.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="sessionID">The PINsafe session ID.</param>
        /// <param name="username">The PINsafe username. If both sessionID and username are blank then no image is returned.</param>
        /// <param name="status">Set to the HTTP status of the operation.</param>
        /// <returns>The image.</returns>
        public Image GetImage(SwivelRequest request, string sessionID, string username, out int status)
        {
            // Any failure, including a non-200 response thrown by GetResponse, is reported as 404
            // with a blank image.
            try
            {
                return GetImage(request, sessionID, username, "SCImage", out status);
            }
            catch (Exception)
            {
                status = (int) HttpStatusCode.NotFound;
                return BlankImage;
            }
        }

        /// <summary>
        /// Gets an image containing a status message (e.g. push status image) from the Sentry server.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="sessionID">The PINsafe session ID.</param>
        /// <param name="username">The PINsafe username. If both sessionID and username are blank then no image is returned.</param>
        /// <param name="status">Set to the HTTP status of the operation.</param>
        /// <returns>The image.</returns>
        public Image GetMessage(SwivelRequest request, string sessionID, string username, out int status)
        {
            try
            {
                return GetImage(request, sessionID, username, "DCMessage", out status);
            }
            catch (Exception)
            {
                status = (int) HttpStatusCode.NotFound;
                return BlankImage;
            }
        }

        public static Image BlankPinpadImage
        {
            get
            {
                var image = new Bitmap(1, 1);
                image.SetPixel(0, 0, Color.White);
                return image;
            }
        }

        /// <summary>
        /// Gets an image containing a pin pad from the Sentry server, using the user's PINsafe username.
        /// </summary>
        /// <param name="username">The PINsafe username.</param>
        /// <param name="padno">The ID of the pad to display.</param>
        /// <param name="status">Set to the HTTP status of the operation.</param>
        /// <returns>The image.</returns>
        public Image GetPinpadImageForUsername(string username, string padno, out int status)
        {
            return GetPinpadImage(null, username, padno, out status);
        }

        /// <summary>
        /// Gets an image containing a PIN pad from the Sentry server, using a PINsafe session ID.
        /// </summary>
        /// <param name="sessionId">The PINsafe session ID.</param>
        /// <param name="padno">The pad ID.</param>
        /// <param name="status">The HTTP status code for the operation.</param>
        /// <returns>The requested image.</returns>
        public Image GetPinpadImageForSessionId(string sessionId, string padno, out int status)
        {
            return GetPinpadImage(sessionId, null, padno, out status);
        }

        private Image GetPinpadImage(string sessionId, string username, string padno, out int status)
        {
            try
            {
                // If both sessionId and username are empty, no "?" is added, and the query starts
                // at "&padno=".
                StringBuilder sb = new StringBuilder(GetServletAddress("SCPinPad"));
                if (!string.IsNullOrEmpty(sessionId))
                {
                    sb.Append("?sessionid=");
                    sb.Append(HttpUtility.UrlEncode(sessionId));
                }
                else if (!string.IsNullOrEmpty(username))
                {
                    sb.Append("?username=");
                    // A session ID takes precedence over the username when both are supplied.
                    sb.Append(HttpUtility.UrlEncode(AdjustUsername(username)));
                }
                sb.Append("&padno=");
                sb.Append(HttpUtility.UrlEncode(padno));

                sb.Append("&random=");
                sb.Append(new Random().Next());

                Image image = GetPinsafeImageResponse(sb.ToString(), out _, out HttpStatusCode state);

                status = (int) state;
                return state == HttpStatusCode.OK ? image : BlankImage;
            }
            catch (Exception)
            {
                status = (int) HttpStatusCode.NotFound;
                return BlankPinpadImage;
            }
        }

        /// <summary>
        /// The image is decoded from the stream just filled. On a non-OK status it returns null,
        /// and the callers replace that with a blank image.
        /// </summary>
        private Image GetPinsafeImageResponse(string requestUrl, out string contentType, out HttpStatusCode status)
        {
            MemoryStream strm = new MemoryStream();

            GetPinsafeResponse(requestUrl, strm, out contentType, out status);

            if (status == HttpStatusCode.OK)
            {
                // The MemoryStream is left open, since an Image loaded from a stream needs that
                // stream for its lifetime.
                return Image.FromStream(strm);
            }

            contentType = "";
            return null;
        }
        
        private void GetPinsafeResponse(string requestUrl, MemoryStream strm, out string contentType, out HttpStatusCode status)
        {
            ServicePointManager.SecurityProtocol = ClientTlsVersion;
            // Expect100Continue is turned off for the whole process, not just this request.
            ServicePointManager.Expect100Continue = false;
            // HttpWebRequest throws WebException for most non-2xx replies. The OK checks below see
            // only what gets through.
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse) CreateRequest(requestUrl).GetResponse();
            }
            catch (WebException ex)
            {
                // An unclosed error response would keep its connection from the pool.
                ex.Response?.Close();
                throw;
            }
            status = response.StatusCode;
            
            if (status == HttpStatusCode.OK)
            {
                Stream stream = response.GetResponseStream();
                if (stream != null)
                {
                    byte[] buffer = new byte[1024];
                    int size = stream.Read(buffer, 0, 1024);
                    while (size > 0)
                    {
                        strm.Write(buffer, 0, size);
                        size = stream.Read(buffer, 0, 1024);
                    }
                    strm.Flush();
                    // The stream is rewound so the reader starts at the first byte.
                    strm.Position = 0;
                }
                contentType = response.ContentType;
            }
            else
            {
                contentType = "";
            }
            response.Close();
        }

        private string GetPinsafeStringResponse(string requestUrl, out string contentType, out HttpStatusCode status)
        {
            MemoryStream strm = new MemoryStream();

            GetPinsafeResponse(requestUrl, strm, out contentType, out status);

            string result;
            
            // StreamReader detects the encoding from a byte order mark and otherwise reads UTF-8.
            if (status == HttpStatusCode.OK) {
                using (StreamReader reader = new StreamReader(strm))
                {
                    result = reader.ReadToEnd();
                }
            }
            else
            {
                contentType = "";
                return null;
            }

            return result;
        }

        /// <summary>
        /// Gets a session cookie for an Outlook Web Application (OWA) session.
        /// </summary>
        /// <param name="logonPath">Path to the OWA logon server</param>
        /// <param name="userAgent">User agent details</param>
        /// <param name="error">Returned error message</param>
        /// <returns>The OutlookSession cookie value. Returns null if the request fails or no such cookie is returned.</returns>
        public string InitialiseOutlookSession(string logonPath, string userAgent, out string error)
        {
            error = "";
            HttpWebRequest request = CreateRequest(logonPath);
            request.Method = "GET";
            request.Accept = "*/*";
            request.Headers["Accept-Language"] = "en-gb";
            request.UserAgent = userAgent;
            request.CookieContainer = new CookieContainer();

            HttpWebResponse response;
            try
            {
                // A non-success status arrives as WebException; the error body is read from
                // ex.Response when there is one.
                response = (HttpWebResponse) request.GetResponse();
            }
            catch (WebException ex)
            {
                response = (HttpWebResponse) ex.Response;
                if (response == null)
                {
                    error = ex.Message + "<br/>" + ex.StackTrace;
                }
                else
                {
                    error = "Exception thrown by authentication request: " + response.StatusCode + " - " + ex.Message;
                    try
                    {
                        using (Stream strm = response.GetResponseStream())
                        {
                            if (strm != null) {
                                String resp = new StreamReader(strm).ReadToEnd();
                                error = error + "<br/>" + resp;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        error = error + "<br/>Unable to read response";
                    }
                }

                return null;
            }

            // Only the OutlookSession cookie is returned. A missing cookie gives null with an
            // empty error.
            Cookie cookie = response.Cookies["OutlookSession"];
            response.Close();
            return cookie?.Value;

        }

        /// <summary>
        /// Gets an image containing a push request.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public Image StartPushRequest(string sessionId, out int status)
        {
            // No empty-session check is done here, unlike GetImage, so an empty session ID is sent
            // as is. Exceptions reach the caller.
            StringBuilder sb = new StringBuilder(GetServletAddress("TCImageCall"));
            sb.Append("?sessionid=");
            sb.Append(HttpUtility.UrlEncode(sessionId));
            sb.Append("&random=");
            sb.Append(new Random().Next());

            var result = GetPinsafeImageResponse(sb.ToString(), out _, out HttpStatusCode state);

            status = (int) state;
            return state == HttpStatusCode.OK ? result : BlankImage;
        }
        
        /// <summary>
        /// Gets the status of a push request.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="contentType"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public string CheckPushStatus(string sessionId, out string contentType, out int status)
        {
            StringBuilder sb = new StringBuilder(GetServletAddress("GETOtc"));
            sb.Append("?sessionid=");
            sb.Append(HttpUtility.UrlEncode(sessionId));
            sb.Append("&random=");
            sb.Append(new Random().Next());

            var result = GetPinsafeStringResponse(sb.ToString(), out contentType, out HttpStatusCode state);

            status = (int) state;
            // An empty string, not null, stands for a non-OK status.
            return state == HttpStatusCode.OK ? result : "";
        }

        /// <summary>
        /// Authenticates a user with Outlook Web Application (OWA).
        /// </summary>
        /// <param name="authPath"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="cookies"></param>       
        /// <param name="host"></param>
        /// <param name="destination"></param>
        /// <param name="flags"></param>
        /// <param name="trustLevel"></param>
        /// <param name="userAgent"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public CookieCollection LoginOWA(string authPath, string username, string password, 
            HttpCookieCollection cookies, string host, ref string destination, int flags, int trustLevel, string userAgent, out string error)
        {
            error = "";

            ServicePointManager.Expect100Continue = false;

            StringBuilder postString = new StringBuilder();
            postString.Append("destination=");
            // Every value taken from the caller is URL-encoded. Flags and trust level are integers
            // and need no encoding.
            postString.Append(HttpUtility.UrlEncode(destination));
            postString.Append("&flags=");
            postString.Append(flags);
            postString.Append("&forcedownlevel=0&trusted=");
            postString.Append(trustLevel);
            postString.Append("&username=");
            postString.Append(HttpUtility.UrlEncode(username));
            postString.Append("&password=");
            postString.Append(HttpUtility.UrlEncode(password));
            postString.Append("&isUtf8=1");

            HttpWebRequest request = CreateRequest(authPath);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.UserAgent = userAgent;
            CookieContainer cookieJar = new CookieContainer();
            request.CookieContainer = cookieJar;
            if (cookies != null)
            {
                // Cookies from the incoming browser request are copied onto the OWA request so the
                // logon continues the same session.
                foreach (string name in cookies)
                {
                    HttpCookie c = cookies[name];
                    if (c != null)
                    {
                        string value = c.Value;
                        request.CookieContainer.Add(new Uri(authPath), new Cookie(name, value));
                    }
                }
            }
                      

            // Redirects are not followed, so a 302 can be seen and its Location passed back
            // through destination.
            request.AllowAutoRedirect = false;

            // Write the logon information.
            using (Stream strm = request.GetRequestStream())
            {
                Byte[] postBytes = Encoding.UTF8.GetBytes(postString.ToString());
                strm.Write(postBytes, 0, postBytes.Length);
                strm.Close();
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse) request.GetResponse();
            }
            catch (WebException ex)
            {
                response = (HttpWebResponse) ex.Response;
                if (response == null)
                {
                    error = ex.Message + "<br/>" + ex.StackTrace;
                }
                else
                {
                    error = "Exception thrown by authentication request: " + response.StatusCode + " - " + ex.Message;
                    try
                    {
                        using (Stream strm = response.GetResponseStream())
                        {
                            if (strm != null) {
                                String resp = new StreamReader(strm).ReadToEnd();
                                error = error + "<br/>" + resp;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        error = error + "<br/>Unable to read response";
                    }
                }

                return null;
            }
            response.Close();

            // Only 200 and 302 count as success. Other statuses that do not throw still fail the
            // login.
            if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Found)
            {
                error = response.StatusCode + ": " + response.StatusDescription;
                return null;
            }

            if (response.StatusCode == HttpStatusCode.Found)
            {
                destination = response.Headers[HttpResponseHeader.Location];
            }
            
            CookieCollection serverCookies = response.Cookies;
            // Fewer than two cookies is treated as a failed logon, even when the status was OK or
            // Found.
            if (serverCookies == null || serverCookies.Count < 2)
            {
                error = "OWA login failed: insufficient cookies returned";
                return null;
            }

            return serverCookies;
        }

        /// <summary>
        /// Example: with IgnoreDomainPrefix on, "DOMAIN\\bob" becomes "bob". With
        /// IgnoreDomainSuffix on, "bob@suffix" becomes "bob".
        /// </summary>
        private string AdjustUsername(string username)
        {
            if (username == null)
            {
                return null;
            }

            if (settings.IgnoreDomainPrefix)
            {
                int index = username.IndexOf('\\');
                // Backslash takes precedence; a forward slash is looked for only when there is no
                // backslash.
                if (index < 0) index = username.IndexOf('/');
                // index > 0 keeps a leading separator. Once a prefix is removed the method returns
                // at once, so a suffix after it stays.
                if (index > 0 && index < username.Length)
                {
                    return username.Substring(index + 1);
                }
            }

            if (!settings.IgnoreDomainSuffix)
            {
                return username;
            }

            int suffixIndex = username.IndexOf('@');
            // An "@" at position 0, or none at all, leaves the name unchanged.
            if (suffixIndex <= 0)
            {
                return username;
            }

            return username.Substring(0, suffixIndex);
        }

        /// <summary>
        /// Checks whether PINsafe authentication is required for the specified username and clientIP.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="username"></param>
        /// <param name="clientIP"></param>
        /// <returns>True if PINsafe authentication should proceed; False otherwise.</returns>
        public bool CheckAuthenticationRequired(SwivelRequest request, string username, string clientIP)
        {
            // The order matters: with the filter off, nothing is checked and no server call is
            // made.
            if (!settings.FilterEnabled)
            {
                Debug.WriteLine("Filter disabled: no authentication required");
                return false;
            }

            // Without AllowNonPINsafeUsers, only the IP rule decides; the user is not looked up.
            if (!settings.AllowNonPINsafeUsers)
            {
                return CheckClientIP(clientIP);
            }

            if (settings.EnableMultipleUsernames)
            {
                // An unknown user means no authentication is required; a lookup failure still
                // requires it.
                if(string.IsNullOrEmpty(UserExistsByAttribute(request, username, settings.UserAttributes))
                   && (request.Error == null || request.Error == USER_NOT_FOUND))
                {
                    return false;
                }
            }
            else if (!UserExists(request, username) && request.Error == USER_NOT_FOUND)
            {
                return false;
            }

            return CheckClientIP(clientIP);
        }

        public bool CheckClientIP(string clientIP)
        {
            // An unparsable address gets the IncludeIPs value directly, so it is treated as
            // matching the list.
            if (!IPAddress.TryParse(clientIP, out IPAddress clientAddr))
            {
                Debug.WriteLine($@"CheckClientIP: invalid IP address ""{clientIP}"". Returning {settings.IncludeIPs}");
                return settings.IncludeIPs;
            }

            bool matches = settings.ExcludedIPs.Any(range => range.Matches(clientAddr));

            // With IncludeIPs true, the list names addresses that require authentication. With it
            // false, the list names addresses that are exempt.
            bool result = matches == settings.IncludeIPs;
            Debug.WriteDebug($@"CheckClientIP: {clientIP} {(matches ? "matches pattern" : "no match")}. Returning {result}");

            return result;
        }

        /// <summary>
        /// Tests whether the Sentry server is running/available using the specified address.
        /// </summary>
        /// <param name="address"></param>
        /// <returns>True if the server is available; False otherwise.</returns>
        public bool Ping(SwivelRequest request, string address)
        {
            // The request is built outside the try, so a failure in CreateRequest reaches the
            // caller.
            request.CreateRequest("ping");
            try
            {                
                return DoRequest(request, address);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Tests whether the Sentry server is running/available.
        /// </summary>
        /// <returns>True if the server is available; False otherwise.</returns>
        private bool TestServer(ServerSettings server)
        {
            try
            {
                // A fresh SwivelRequest is used, so pinging never overwrites the caller's request
                // state.
                return Ping(new SwivelRequest(), server.Address);
            }
            catch (WebException)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks whether the current PINsafe server is available and switches to another server if not.
        /// </summary>
        /// <returns>True if the active server was reachable or an alternative server was successfully switched; False otherwise.</returns>
        public bool CheckServers(bool checkCurrent = true)
        {
            // With checkCurrent false, the active server is skipped without being tested, as
            // DoRequest does after a failure.
            if (checkCurrent && TestServer(settings.ActiveServer))
            {
                return true;
            }

            for (int i=0; i < settings.ServerCount; i++)
            {
                var server = settings.GetServer(i);
                // Servers are compared by reference to the active server object, not by address.
                if (server == settings.ActiveServer) continue;
                if (TestServer(server))
                {
                    // Servers are tried in index order, and the first that answers becomes active
                    // for every later request through these settings.
                    settings.ActiveServerId = i;
                    return true;
                }
            }

            return false;
        }
    }
}
