using System;
using System.Linq;
using System.Web;
using System.Diagnostics;
using System.IO;
using com.cydalix.pinsafe;

namespace com.cydalix.filter
{
    /// <summary>
    /// ASP.net module to filter request and check authentication.
    /// </summary>
    public class PINsafeHttpModule : IHttpModule
    {
        /// <summary>
        /// The cookie to use for logging into PINsafe.
        /// </summary>
        public const string COOKIE_NAME = "PINSAFE";

        /// <summary>
        /// Whether we can log to the event log.
        /// </summary>
        private static bool logExists;

        /// <summary>
        /// Settings
        /// </summary>
        private PINsafeSettings settings;

        /// <summary>
        /// The name of the event source.
        /// </summary>
        private const string LOG_EVENT_SOURCE = "PINsafeHttpFilter";

        /// <summary>
        /// The path where the text log will be written.
        /// </summary>
        private const string TEXT_LOG_PATH = @"C:\Users\Public\Documents\PINsafe_Filter.log";

        /// <summary>
        /// Lets one request at a time write the text log.
        /// </summary>
        private static readonly object textLogLock = new object();

        /// <summary>
        /// Create the event source if needed.
        /// </summary>
        private static void InitLogger()
        {
            try
            {
                if (!EventLog.SourceExists(LOG_EVENT_SOURCE))
                {
                    EventLog.CreateEventSource(LOG_EVENT_SOURCE, "Application");
                }
                logExists = true;
            }
            catch (Exception)
            {
                /*
                 * Might not be able to read the event source properly. Try creating the
                 * event source anyway to make it better
                 */
                try
                {
                    EventLog.CreateEventSource(LOG_EVENT_SOURCE, "Application");
                    logExists = true;
                }
                catch (Exception)
                {
                    /*
                     * We probably don't have permission to log to the event log. We'll
                     * write to a text file instead.
                     */
                }
            }
        }

        /// <summary>
        /// Log the event using either the windows log or the text log.
        /// </summary>
        /// <param name="message">Message to log</param>
        /// <param name="args">Arguments to format into message</param>
        private static void LogEvent(string message, params string[] args)
        {
            if (logExists)
            {
                EventLog.WriteEntry(LOG_EVENT_SOURCE, String.Format(message, args));
                return;
            }

            lock (textLogLock)
            {
                using (var stream = new StreamWriter(TEXT_LOG_PATH, true))
                {
                    stream.WriteLine(String.Format("{0:s} - {1}", DateTime.Now, String.Format(message, args)));
                }
            }
        }
        /// <summary>
        /// Dispose of this module - does nothing!
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Initalise this module, and register for the AuthenticateRequest event.
        /// </summary>
        /// <param name="context"></param>
        public void Init(HttpApplication context)
        {
            InitLogger();

            settings = new PINsafeSettings();
            context.AuthenticateRequest += AuthenticateRequest;
        }

        /// <summary>
        /// Authenticate this request
        /// </summary>
        /// <param name="sender">The source of the event</param>
        /// <param name="e">Event arguments</param>
        private void AuthenticateRequest(object sender, EventArgs e)
        {
            if (!settings.FilterEnabled)
            {
                LogEvent("Filter disabled");
                return;
            }

            var application = (HttpApplication)sender;
            var context = application.Context;
            var request = context.Request;

            var logonUrl = settings.LogonUrl;
            var path = request.Path;
            var rawUrl = request.RawUrl;
            var checkAuthRequired = CheckAuthenticationRequired(path);

            if (checkAuthRequired)
            {
                LogEvent("Authentication required for {0}", path);

                var cookie = request.Cookies[COOKIE_NAME];
                var valid = false;

                var client = new PINsafeClient(settings);

                if (cookie != null)
                {
                    valid = client.CookieValid(cookie.Value);
                }

                if (!valid)
                {
                    LogEvent("Invalid cookie: redirecting");
                    context.Response.Redirect(logonUrl + "?Source=" + path);
                }
                else
                {
                    LogEvent("Already authenticated");
                    var newCookieValue = client.UpdateCookie(cookie.Value);
                    if (newCookieValue != null)
                    {
                        // A request cookie carries no domain or expiry, so both come from the settings, as at login.
                        cookie = new HttpCookie(COOKIE_NAME, newCookieValue)
                        {
                            Expires = DateTime.Now.AddSeconds(settings.IdleTimeSecs),
                            Path = "/",
                            Domain = settings.AuthenticationDomain
                        };
                        context.Response.Cookies.Add(cookie);
                    }
                }
                return;
            }

            var isAuthenticated = context.User != null && context.User.Identity.IsAuthenticated;
            var isLoginPage = CheckPath(path.ToLower(), logonUrl);
            var posting = String.Compare(request.HttpMethod, "POST", true);

            if (!isLoginPage && posting == 0)
            {
                //if we're posting to the logon URL, then this is the data from the login
                LogEvent("Attempting to log in");
                var expireTime = System.DateTime.Now.AddSeconds(settings.IdleTimeSecs);
                string newCookieValue = null;

                try
                {
                    var username = request[settings.UsernameField];
                    var otc = request[settings.OTCField];
                    var client = new PINsafeClient(settings);
                    newCookieValue = client.Login(username, "", otc, expireTime);

                }
                catch (Exception exception)
                {
                    LogEvent("Exception thrown authenticating to PINsafe: {0}\n{1}", exception.Message, exception.StackTrace);
                }

                if (newCookieValue != null)
                {
                    //successfully logged in, update cookie
                    LogEvent("Login successful");
                    var cookie = new HttpCookie(COOKIE_NAME, newCookieValue)
                    {
                        Expires = expireTime,
                        Domain = settings.AuthenticationDomain,
                        Path = "/"
                    };
                    context.Response.Cookies.Add(cookie);
                }
                else
                {
                    LogEvent("Login failed");
                    context.Response.Redirect(rawUrl);
                }
            }
            else
            {
                LogEvent("Authentication not required for {0}", path);
                if (!isAuthenticated)
                {
                    LogEvent("Not authenticated to Windows");
                }
                if (isLoginPage)
                {
                    LogEvent("Not the logon URL");
                }
                if (posting != 0)
                {
                    LogEvent("Not post data");
                }
            }
        }

        /// <summary>
        /// Check whether the requested URL requires the user to authenticate with PINsafe.
        /// </summary>
        /// <param name="requestUrl">Requested URL</param>
        /// <returns>Whether to challenge</returns>
        private Boolean CheckAuthenticationRequired(String requestUrl)
        {
            requestUrl = requestUrl.ToLower();

            //If on one of the excluded paths, we don't need to authenticate
            if (settings.ExcludedPaths.Any(path => !CheckPath(requestUrl, path))) 
                return false;

            //if pointing at the logon URL, then we don't require auth
            bool checkAuth = CheckPath(requestUrl, settings.LogonUrl);
            if (!checkAuth) return false;

            
            if (settings.LogoffUrl != null) 
                checkAuth = CheckPath(requestUrl, settings.LogoffUrl);

            //Secured pages require authentication
            return checkAuth;
        }

        /// <summary>
        /// Checks whether the path corresponds to the request URL
        /// </summary>
        /// <param name="requestUrl">Lower case URL that was requested by the user</param>
        /// <param name="path">Path to the resource, beginning with ./ for relative path, otherwise it's relative to the application root directory</param>
        /// <returns>False if the path corresponds to the request URL</returns>
        private static bool CheckPath(string requestUrl, string path)
        {
            var filterPath = path.ToLower();
            if (filterPath.StartsWith("./"))
            {
                /*
                 * Relative paths - need to compare in reverse order to ensure correct
                 * matching for relative paths
                 */
                string[] requestParts = requestUrl.Split('/');
                string[] pathParts = filterPath.Split('/');

                for (int requestIndex = requestParts.Length - 1, pathIndex = pathParts.Length - 1; requestIndex >= 0 && pathIndex >= 0; requestIndex--, pathIndex--)
                {
                    if (pathIndex == 0)
                    {
                        return false;
                    }
                    if (!requestParts[requestIndex].Equals(pathParts[pathIndex]))
                    {
                        break;
                    }
                }
            }
            else if (requestUrl.StartsWith(filterPath))
            {
                return false;
            }
            return true;
        }
    }
}
