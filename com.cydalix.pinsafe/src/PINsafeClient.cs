/******************************************************************************
 Implements PINsafe client calls as described in the Agent XML documentation
******************************************************************************/

using System;
using System.Drawing;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace com.cydalix.pinsafe
{
	/// <summary>
	/// Wraps the agent's XML protocol and its image servlets, and issues and checks signed login
	/// cookies locally. Each operation builds one request, sends it, and records the outcome in the
	/// request, response, error and warnings fields, which describe only the most recent call.
	/// </summary>
	public class PINsafeClient
	{
		/// <summary>
		/// The private properties below read through this object on every use, so changes made to a
		/// shared settings instance take effect on the next call.
		/// </summary>
		private readonly PINsafeSettings settings;
		
//PRIVATE
		private string request;
		/// <summary>
		/// Raw reply text from the last send. SendRequest sets it to "" before sending, so a send
		/// that throws leaves it empty.
		/// </summary>
		private string response;
		/// <summary>
		/// Only DoRequest replaces it, and StartSession reads SessionID from it straight after a
		/// successful DoRequest.
		/// </summary>
		private XmlDocument responseDoc; // parsed from response
		/// <summary>
		/// Overwritten by every public operation, either with server error text, with a login
		/// message or with an exception message; read it right after the call it describes.
		/// </summary>
		private string error;
		private string[] warnings;

/*
 *	CONSTRUCTORS
 */
		public PINsafeClient() {
			// Values come from the running application's appSettings.
			settings = new PINsafeSettings();
			settings.LoadSettings();
		}
		
		/// <summary>
		/// The reference is stored, so this client and the caller share one settings object.
		/// </summary>
		public PINsafeClient(PINsafeSettings settings) {
			this.settings = settings;
		}

//********************************
// INTERNAL PROPERTIES TO SIMPLIFY LOOK OF CLASS
//********************************
		private bool SSL
		{
			get { return settings.Ssl; }
		}
		private string Server
		{
            get { return settings.Server; }
		}
		private int Port
		{
            get { return settings.Port;}
		}
		private string Context
		{
            get { return settings.Context; }
		}
		private string Secret
		{
			get { return settings.Secret; }
		}
		private bool AcceptSelfSigned
		{
            get { return settings.AcceptSelfSigned; }
		}
        private string CookieSecret
        {
            get { return settings.CookieSecret; }
        }
        private bool AllowNonPINsafeUsers
        {
            get { return settings.AllowNonPINsafeUsers; }
        }
        private string ImageAddress
        {
            get
            {
                return GetServletAddress("SCImage");
            }
        }

//PUBLIC
		public string Address {
            get
            {
                var address = new StringBuilder();
                address.Append((SSL) ? "https://" : "http://");
                address.AppendFormat("{0}:{1}/{2}/AgentXML", Server, Port, Context);
                return address.ToString();
            }
		}

        private string GetServletAddress(string servlet)
        {
            var address = new StringBuilder();
            address.Append((SSL) ? "https://" : "http://");
            address.AppendFormat("{0}:{1}/{2}/{3}", Server, Port, Context, servlet);
            return address.ToString();
        }
        
        private string MessageAddress
        {
            get
            {
                return GetServletAddress("DCMessage");
            }
        }

        public string Error
        {
            get { return error; }
        }
        public string[] Warnings
        {
            get { return warnings; }
        }
        public string Request { get { return request; } }
        public string Response { get { return response; } }

// PUBLIC METHODS

/*
 * USER EXISTS
 */
        public bool UserExists( string username )
        {
            try
            {
                username = AdjustUsername(username);
                var output = new StringWriter();
                var xmlWriter = new XmlTextWriter(output);
                xmlWriter.WriteStartDocument();
                xmlWriter.WriteStartElement("SASRequest");
                xmlWriter.WriteElementString("action", "exists");
                xmlWriter.WriteElementString("username", username);
                xmlWriter.WriteElementString("secret", Secret);
                xmlWriter.WriteEndElement(); //SASRequest
                xmlWriter.Close();
                request = output.ToString();
                // True only when the reply holds a single Result of PASS; otherwise error carries
                // the server's Error text, and Login relies on that text after this call.
                return DoRequest();
            }
            catch (Exception e) {
                error = e.Message;
                return false;
            }
        }
/*
 * START SESSION
 * 
 * returns the sessionId (as string) from a sessionstart action or ""
 */
		public string StartSession( string username )
		{
            string sessionID;

            try {
                var output = new StringWriter();
                var xmlWriter = new XmlTextWriter(output);
                xmlWriter.WriteStartDocument();
                xmlWriter.WriteStartElement("SASRequest");
                xmlWriter.WriteElementString("action", "sessionstart");
                xmlWriter.WriteElementString("username", AdjustUsername(username));
                xmlWriter.WriteElementString("secret", Secret);
                xmlWriter.WriteEndElement(); //SASRequest
                xmlWriter.Close();
                request = output.ToString();
                if (DoRequest()) 
                {
                    // The first SessionID element wins; a PASS reply without one still yields "".
                    var sessids = responseDoc.GetElementsByTagName("SessionID");
                    sessionID = (sessids.Count > 0) ? sessids[0].InnerText : "";
                }
                else 
                {
                    sessionID = "";
                }
            }
            catch (Exception e) {
                error = e.Message;
                sessionID = "";
            }
            return sessionID;
        }

/*
 * LOGIN
 * returns login cookie if successful and NULL otherwise
 */
        public string Login(string username, string password, string OTC, DateTime expiryTime)
        {
            var success = false;
            try
            {
                var userOK = true;
                // With the flag off, every user goes through the login request below.
                if (AllowNonPINsafeUsers)
                {
                    // Only a user the server reports as unknown skips the login; a failed check logs in as usual.
                    userOK = UserExists(username) || error != SwivelClient.USER_NOT_FOUND;
                }
                if (userOK)
                {
                    var output = new StringWriter();
                    var xmlWriter = new XmlTextWriter(output);
                    xmlWriter.WriteStartDocument();
                    xmlWriter.WriteStartElement("SASRequest");
                    xmlWriter.WriteElementString("action", "login");
                    xmlWriter.WriteElementString("username", AdjustUsername(username));
                    xmlWriter.WriteElementString("password", password);
                    xmlWriter.WriteElementString("otc", OTC);
                    xmlWriter.WriteElementString("secret", Secret);
                    xmlWriter.WriteEndElement(); //SASRequest
                    xmlWriter.Close();
                    request = output.ToString();
                    success = DoRequest();
                    // This replaces any Error text from the server, so after a login call the
                    // caller sees only this success or failure message.
                    error = (success) ? "PINsafe login successful for " + username : "PINsafe login failed for " + username;
                    
                }
                else
                {
                    error = "User " + username + " not known to PINsafe";
                    // An unknown user counts as a success, so a cookie is issued without any
                    // password or one-time-code check.
                    success = true;
                }
            }
            catch (Exception e) {
                error = e.Message;
                success = false;
            }
            
            // Any failure, including an exception, returns null rather than a cookie.
            return success ? GetCookie(username, expiryTime) : null;
        }

/*
 * GetCookie
 */
        public string GetCookie(string username, DateTime expiryTime)
        {
            // Seconds since 1970-01-01, truncated to a whole number.
            var expiryTimespan = expiryTime.Subtract(new DateTime(1970, 1, 1));
            // Pads to ten digits, so 86400 seconds becomes "0000086400". The fixed cookie offsets
            // used by CookieValid and UpdateCookie rely on exactly ten digits, which holds for
            // values from 0 to 9999999999.
            var epochTime = ((long)expiryTimespan.TotalSeconds).ToString("D10");
            var timeAndUsername = epochTime + AdjustUsername(username);
            var hashValue = GetHashValue(timeAndUsername);
            // Layout is 32 hex hash characters, then 10 time digits, then the username. For user
            // "user1" and 86400 seconds, the cookie is 47 characters long and ends in
            // "0000086400user1".
            return hashValue + timeAndUsername;
        }

/*
 * UpdateCookie
 */
        public string UpdateCookie(string oldCookie)
        {
            // Invalid or expired cookies, and cookies not yet due for renewal, all return null.
            if (CookieValid(oldCookie))
            {
                var epochTimeStr = oldCookie.Substring(32, 10);
                var epochTime = new DateTime(1970, 1, 1).AddSeconds(long.Parse(epochTimeStr));
                var expiry = epochTime - DateTime.Now;
                // With IdleTimeSecs 300, a cookie with 295 seconds left is not renewed (295 is not
                // below 290), while one with 200 seconds left gets a new cookie expiring 300
                // seconds from now.
                if (expiry.TotalSeconds < settings.IdleTimeSecs - 10)
                {
                    // only update if remaining time is more than threshold below idle timeout
                    var username = oldCookie.Substring(42);
                    var newExpiry = DateTime.Now.AddSeconds(settings.IdleTimeSecs);
                    return GetCookie(username, newExpiry);
                }
            } 
            return null;
        }

        /*
 * HASH creation
 */
        private string GetHashValue(string timeAndUser)
        {
            // The cookie secret is prepended so that the hash cannot be recomputed from the
            // visible time and username alone.
            var secretTimeAndUser = CookieSecret + timeAndUser;
            var md5CSP = MD5.Create();
            var bytes = md5CSP.ComputeHash(Encoding.UTF8.GetBytes(secretTimeAndUser));
            var sb = new StringBuilder();
            foreach (var b in bytes)
            {
                // "X2" gives two uppercase hex digits per byte, so the 16 MD5 bytes become the 32
                // characters that CookieValid expects at the front of the cookie.
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

/*
 * COOKIE VALID
 * check if the cookie is valid
 * returns true if valid, false otherwise
 */
        public bool CookieValid(string cookieData)
        {
            // Exactly 42 characters means a hash and a time but an empty username, and that is
            // rejected too.
            if (cookieData == null || cookieData.Length <= 42) // insufficiant length
            {
                return false;
            }

            var epochTimeStr = cookieData.Substring(32, 10); //seconds since epoch
            long epochtime;
            if ( !long.TryParse(epochTimeStr, out epochtime) )
            {
                return false; //error parsing time
            }

            var expiry = new DateTime(1970, 1, 1).AddSeconds(epochtime);
            // Expiry is compared with local DateTime.Now, the same clock UpdateCookie uses.
            if (expiry < DateTime.Now)
            {
                return false; // expired
            }

            var initialHash = cookieData.Substring(0, 32);
            var username = cookieData.Substring(42);
            var checkHash = GetHashValue(epochTimeStr + username);
            // The comparison is ordinal and case-sensitive, so a hash rewritten in lowercase hex
            // fails.
            return string.CompareOrdinal(initialHash, checkHash) == 0;

        }


/*
 * CHANGE PIN
 */ 
        public bool ChangePin(string username, string password, string newPassword, string OTC, string newOTC)
        {
            bool success;
            try
            {
                var output = new StringWriter();
                var xmlWriter = new XmlTextWriter(output);
                xmlWriter.WriteStartDocument();
                xmlWriter.WriteStartElement("SASRequest");
                xmlWriter.WriteElementString("action", "changepin");
                xmlWriter.WriteElementString("username", AdjustUsername(username));
                xmlWriter.WriteElementString("password", password);
                xmlWriter.WriteElementString("newpassword", newPassword);
                xmlWriter.WriteElementString("otc", OTC);
                xmlWriter.WriteElementString("newotc", newOTC);
                xmlWriter.WriteElementString("secret", Secret);
                xmlWriter.WriteEndElement(); //SASRequest
                xmlWriter.Close();
                request = output.ToString();
                // Returns false both when the server rejects the change and when building or
                // sending the request throws; error holds the reason.
                success = DoRequest();
            }
            catch (Exception e) {
                error = e.Message;
                success = false;
            }
            return success;
        }
        
/*
 * CUSTOM REQUEST
 */
        public string SendRequestXml (string xml)
        {
            // The raw XML is sent unchanged and the reply is returned without parsing. Exceptions
            // are not caught here, and error and warnings keep the values from the previous call.
            request = xml;
            SendRequest();
            return response;
        }

/* 
 *	PRIVATE METHODS
 */

/*
 * DO REQUEST
 * Do a request and parse the response for Result and Error.
 * Returns from Result, but uses error member variable for error
 */
        private bool DoRequest() {
            SendRequest();
            responseDoc = new XmlDocument();
            // Throws on a reply that is not XML; every public caller catches this and stores the
            // message in error.
            responseDoc.LoadXml(response);
            // Error and warnings describe this reply alone, not an earlier one.
            error = null;
            warnings = new string[0];
            bool success;
            var resultNodes = responseDoc.GetElementsByTagName("Result");
            // Zero Result elements, or more than one, count as failure even if one of them says
            // PASS.
            if (resultNodes.Count == 1 && resultNodes[0].InnerText.Equals("PASS")) {
                success = true;
                // gather warnings
                var warningNodes = responseDoc.GetElementsByTagName("Warning");
                warnings = new string[warningNodes.Count];
                for (var i = 0; i < warningNodes.Count; i++)
                {
                    warnings[i] = warningNodes[i].InnerText;
                }
            }
            else {
                success = false;
                var errorNodes = responseDoc.GetElementsByTagName("Error");
                // A failed reply with no Error element leaves error null.
                if (errorNodes.Count > 0) {
                    error = errorNodes[0].InnerText;
                }
            }
            return success;
        }
/*
 *	SEND REQUEST
 *	Send the request assuming "request" is set up.
 */
        private void SendRequest() {
            response = "";
            // The whole XML document is URL-encoded and then sent as UTF-8 bytes in the request
            // body. UrlEncode returns null for a null request, so an empty body is sent in that
            // case.
            var bytes = Encoding.UTF8.GetBytes(HttpUtility.UrlEncode(request) ?? "");
            // A null callback leaves the platform's normal certificate validation in place.
            var client = new AgentWebClient(AcceptSelfSigned ? DummyCertificateValidator : (RemoteCertificateValidationCallback)null);
            // UploadData without a method argument posts the body, and it throws when the server
            // answers with an error status.
            var responseBytes = client.UploadData(Address, bytes);
            response = Encoding.UTF8.GetString(responseBytes);
        }

        /// <summary>
        /// WebClient whose requests alone use the given certificate check, leaving the rest of the process as it was.
        /// </summary>
        private class AgentWebClient : WebClient
        {
            private readonly RemoteCertificateValidationCallback validator;

            public AgentWebClient(RemoteCertificateValidationCallback validator)
            {
                this.validator = validator;
            }

            /// <summary>
            /// Only HTTP requests can carry the callback; any other request type is returned
            /// unchanged.
            /// </summary>
            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = base.GetWebRequest(address);
                if (validator != null && request is HttpWebRequest httpRequest)
                {
                    httpRequest.ServerCertificateValidationCallback = validator;
                }
                return request;
            }
        }

        /// <summary>
        /// The flags are compared whole, so a chain error combined with a name mismatch matches
        /// neither value and is rejected.
        /// </summary>
        private bool DummyCertificateValidator(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Accept self-signed certificates, but still reject missing certificates and name mismatches
            return sslPolicyErrors == SslPolicyErrors.None ||
                   sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors;
        }
		
        private static Image BlankImage
		{
			get
			{
                // A new 1x1 white bitmap is built on each read, and the caller owns it.
                var bmp = new Bitmap(1, 1);
			    bmp.SetPixel(0, 0, Color.White);
                return bmp;
			}
		}

        private Image GetImage(string sessionID, string username, string baseAddress, out int status)
        {
            username = AdjustUsername(username);
            // With no session, one is started from the username. With neither a session nor a
            // username, a blank image is returned with status 200 and the server is not contacted.
            if (string.IsNullOrEmpty(sessionID))
            {
                if (!string.IsNullOrEmpty(username)){
                    sessionID = StartSession(username);
                }
                else
                {
                    // return blank image
                    status = 200;
                    return BlankImage;
                }
            }

            // An empty session here means StartSession failed, for example for an unknown user.
            if (string.IsNullOrEmpty(sessionID) && settings.ShowBlankImageForUnknownUser)
            {
                // return blank image
                status = 200;
                return BlankImage;
            }

            var address = new StringBuilder(baseAddress);
            // Falls back to requesting by username when no session could be started.
            if (string.IsNullOrEmpty(sessionID))
            {
                if (string.IsNullOrEmpty(username))
                {
                    // doesn't exist, but sending junk username meanns the 
                    // return image will be a dummy one
                    address.Append("?username=_____");
                }
                else
                {
                    address.Append("?username=");
                    address.Append(HttpUtility.UrlEncode(username));
                }
            }
            else
            {
                address.Append("?sessionid=");
                address.Append(HttpUtility.UrlEncode(sessionID));
            }

            address.Append("&random=");
            // A random number is added so that each request URL differs and a cache does not hand
            // back an earlier image.
            address.Append(new Random().Next());

            string contentType;
            HttpStatusCode responseStatus;

            var scImage = GetPinsafeResponse(address.ToString(), out contentType, out responseStatus);
            // On a non-200 status the caller receives a blank image but still gets the server's
            // real status code. Network failures without any response propagate as exceptions.
            status = (int) responseStatus;
            if (responseStatus == HttpStatusCode.OK)
            {
               return scImage;
            }
            return BlankImage;
        }

        /* 
         * GET SecureCode IMAGE
         * return SecureCode HTTP(S) response if a 200 gets returned, use sessionID first, then the username if
         * it exists
         */
        public Image GetImage(string sessionID, string username, out int status)
        {
            return GetImage(sessionID, username, ImageAddress, out status);
        }

        /* 
        * GET PINsafe MESSAGE
        * return PINsafe HTTP(S) response if a 200 gets returned, use sessionID first, then the username if
        * it exists
        */
        public Image GetMessage(string sessionID, string username, out int status)
        {
            return GetImage(sessionID, username, MessageAddress, out status);
        }
        /*
         * Make the call to a PINsafe server (either for an SC Image or a message image)
         */
        private Image GetPinsafeResponse(string requestUrl, out string contentType, out HttpStatusCode status)
        {

            // Certificate handling matches SendRequest: the relaxed check is attached to this
            // request only.
            var request = (HttpWebRequest) WebRequest.Create(requestUrl);

            // Adjust so it doesn't verify this request's certificate against certain criteria
            if (AcceptSelfSigned)
            {
                request.ServerCertificateValidationCallback = DummyCertificateValidator;
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                // An error status such as 404 goes on to the status check below, which closes it.
                response = ex.Response as HttpWebResponse;
                // Only failures that carry no HTTP response at all, such as a refused connection,
                // are rethrown.
                if (response == null) throw;
            }
            status = response.StatusCode;
            if (status == HttpStatusCode.OK)
            {
                //now create a memory stream that we can copy the response into
                var outStream = new MemoryStream();

                //read the HttpResponse object and put into the memory stream
                var inStream = response.GetResponseStream();
                const int bufferSize = 1024;
                if (inStream != null)
                {
                    var buffer = new byte[bufferSize];
                    // Copies the body in 1024-byte chunks until Read returns 0.
                    var readBytes = inStream.Read(buffer, 0, bufferSize);
                    while (readBytes > 0)
                    {
                        outStream.Write(buffer, 0, readBytes);
                        readBytes = inStream.Read(buffer, 0, bufferSize);
                    }
                }
                contentType = response.ContentType;
                response.Close();
                outStream.Position = 0;
                // The memory stream is not disposed, because Image.FromStream needs its stream
                // open for the image's lifetime. A body that is not an image throws here.
                return Image.FromStream(outStream);
            }
            // Non-200 responses return null with an empty content type; the status is already set.
            response.Close();
            contentType = "";
            return null;
        }



        /*
		 * ADJUST USERNAME
         * If the username contains domain elements, try to remove it
		 */
		private string AdjustUsername(string username) {
            // Every request and cookie path calls this first, so a name is stored and compared
            // only after stripping.
            return RemoveDomain(username, settings.IgnoreDomainPrefix, settings.IgnoreDomainSuffix);
		}
        private static string RemoveDomain(string username, bool ignorePrefix, bool ignoreSuffix)
        {
            // remove domains if required (eg Windows, Yahoo)
            if (string.IsNullOrEmpty(username)) return username;

            if (ignorePrefix)
            {
                var windowsPosn = username.IndexOf(@"\", StringComparison.Ordinal);
                if (windowsPosn > 0 && windowsPosn < username.Length)
                {
                    username = username.Substring(windowsPosn + 1);
                }
            }

            if (ignoreSuffix)
            {
                var internetPosn = username.IndexOf('@');
                if (internetPosn > 0)
                {
                    username = username.Substring(0, internetPosn);
                }
            }
            return username;

        }
    }
}
