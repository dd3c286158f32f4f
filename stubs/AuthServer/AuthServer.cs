/*
 * STAND-IN, not the real product: a small authentication server and web-mail (Outlook Web App)
 * logon, written from what com.cydalix.pinsafe's clients send and read, for running and testing
 * them where the outside servers cannot be had. It serves on 127.0.0.1 only and checks every
 * request against the users of its data file (users.xml beside it).
 *
 *   POST /<context>/AgentXML     SASRequest XML, raw or URL-encoded; answers a SASResponse
 *   GET  /<context>/SCImage, DCMessage, SCPinPad, TCImageCall   PNG drawn from the user/session
 *   GET  /<context>/GETOtc       push status of a session
 *   GET  /owa/auth/logon.aspx    web-mail logon page with an OutlookSession cookie
 *   POST /owa/auth.owa           web-mail logon form: 302 and session cookies on a right password
 *   POST /stop                   stops this instance (to show a primary going down)
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;

namespace Stubs
{
    /// <summary>One user of the data file.</summary>
    public class User
    {
        public string Name, Otc, Password, Warning, Push;
        public Dictionary<string, string> Attributes = new Dictionary<string, string>();
    }

    /// <summary>Users and sessions, shared by every instance (a primary and its standby).</summary>
    public class UserStore
    {
        private static readonly string[] Reserved = { "name", "otc", "password", "warning", "push" };
        public string Secret;
        public readonly Dictionary<string, User> Users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> Sessions = new Dictionary<string, string>();
        public readonly Dictionary<string, string> SecurityStrings = new Dictionary<string, string>();
        public readonly HashSet<string> PushSent = new HashSet<string>();
        public readonly object Lock = new object();

        public static UserStore Load(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            var store = new UserStore { Secret = doc.DocumentElement.GetAttribute("secret") };
            foreach (XmlElement elem in doc.DocumentElement.GetElementsByTagName("user"))
            {
                var user = new User
                {
                    Name = elem.GetAttribute("name"), Otc = elem.GetAttribute("otc"), Password = elem.GetAttribute("password"),
                    Warning = elem.GetAttribute("warning"), Push = elem.GetAttribute("push")
                };
                user.Attributes["username"] = user.Name;
                foreach (XmlAttribute attr in elem.Attributes)
                {
                    if (!Reserved.Contains(attr.Name)) user.Attributes[attr.Name] = attr.Value;
                }
                store.Users[user.Name] = user;
            }
            return store;
        }

        public User Find(string name)
        {
            return name != null && Users.TryGetValue(name, out var user) ? user : null;
        }

        /// <summary>The first user and attribute name whose value is the given one; the name is empty for none.</summary>
        public User FindByAttribute(string value, string attribute, out string attributeName)
        {
            foreach (var user in Users.Values)
            {
                foreach (var attr in user.Attributes)
                {
                    if ((string.IsNullOrEmpty(attribute) || attr.Key == attribute) && string.Equals(attr.Value, value, StringComparison.OrdinalIgnoreCase))
                    {
                        attributeName = attr.Key;
                        return user;
                    }
                }
            }
            attributeName = "";
            return null;
        }
    }

    /// <summary>One listening instance on one port.</summary>
    public class AuthServer
    {
        private readonly UserStore store;
        private readonly string context;
        private readonly HttpListener listener = new HttpListener();
        private static readonly Random random = new Random();

        public AuthServer(UserStore store, int port, string context)
        {
            this.store = store;
            this.context = context;
            Port = port;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public int Port { get; }
        public event Action Stopped;

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var ctx = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            if (!listener.IsListening) return;
            listener.Close();
            Stopped?.Invoke();
        }

        private void Handle(HttpListenerContext ctx)
        {
            var path = ctx.Request.Url.AbsolutePath;
            try
            {
                var prefix = "/" + context + "/";
                if (path.Equals("/stop", StringComparison.OrdinalIgnoreCase) && ctx.Request.HttpMethod == "POST")
                {
                    Send(ctx, 200, "text/plain", Encoding.UTF8.GetBytes("stopping"));
                    Stop();
                }
                else if (path.StartsWith("/owa/", StringComparison.OrdinalIgnoreCase))
                {
                    HandleOwa(ctx, path.ToLowerInvariant());
                }
                else if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    var servlet = path.Substring(prefix.Length);
                    if (servlet == "AgentXML" && ctx.Request.HttpMethod == "POST")
                    {
                        string body;
                        using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                        Send(ctx, 200, "text/xml", Encoding.UTF8.GetBytes(Agent(body)));
                    }
                    else
                    {
                        HandleServlet(ctx, servlet);
                    }
                }
                else
                {
                    Send(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
                }
            }
            catch (Exception ex)
            {
                try { Send(ctx, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); } catch (Exception) { }
            }
        }

        private static void Send(HttpListenerContext ctx, int status, string contentType, byte[] body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }

        /// <summary>Answers one SASRequest, sent raw (SwivelClient) or URL-encoded (PINsafeClient).</summary>
        public string Agent(string body)
        {
            body = body.Trim();
            if (!body.StartsWith("<")) body = HttpUtility.UrlDecode(body);
            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(body);
            string Field(string name) => doc.DocumentElement[name]?.InnerText ?? "";
            var action = Field("action");
            if (action == "ping") return Pass();
            if (Field("secret") != store.Secret) return Fail("AGENT_ERROR_BAD_SECRET");
            lock (store.Lock)
            {
                User user;
                switch (action)
                {
                    case "exists":
                        return store.Find(Field("username")) != null ? Pass() : Fail("AGENT_ERROR_NO_USER");
                    case "existsbyattribute":
                        return store.FindByAttribute(Field("username"), null, out var attributeName) != null
                            ? Pass("AttributeName", attributeName) : Fail("AGENT_ERROR_NO_USER");
                    case "getusernamebyattribute":
                        user = store.FindByAttribute(Field("AttributeValue"), Field("AttributeName"), out _);
                        return user != null ? Pass("Username", user.Name) : Fail("AGENT_ERROR_NO_USER");
                    case "sessionstart":
                        user = store.Find(Field("username"));
                        return user != null ? Pass("SessionID", NewSession(user)) : Fail("AGENT_ERROR_NO_USER");
                    case "login":
                        return Login(store.Find(Field("username")), Field("password"), Field("otc"));
                    case "loginbyattribute":
                        return Login(store.FindByAttribute(Field("username"), Field("attribute"), out _), Field("password"), Field("otc"));
                    case "checkpassword":
                        user = store.Find(Field("username"));
                        if (user == null) return Fail("AGENT_ERROR_NO_USER");
                        return user.Password == Field("password") ? Pass() : Fail("AGENT_ERROR_BAD_PASSWORD");
                    case "changepin":
                        user = store.Find(Field("username"));
                        var result = Login(user, Field("password"), Field("otc"));
                        if (user == null || !result.Contains("PASS")) return result;
                        if (Field("newotc") != "") user.Otc = Field("newotc");
                        if (Field("newpassword") != "") user.Password = Field("newpassword");
                        user.Warning = "";
                        return result;
                    default:
                        return Fail("AGENT_ERROR_UNKNOWN_ACTION");
                }
            }
        }

        /// <summary>Passes with the right one-time code, and the right password where one is given.</summary>
        private static string Login(User user, string password, string otc)
        {
            if (user == null) return Fail("AGENT_ERROR_NO_USER");
            if (otc != user.Otc) return Fail("AGENT_ERROR_BAD_OTC");
            if (password != "" && password != user.Password) return Fail("AGENT_ERROR_BAD_PASSWORD");
            return string.IsNullOrEmpty(user.Warning) ? Pass() : Pass("Warning", user.Warning);
        }

        private string NewSession(User user)
        {
            var bytes = new byte[16];
            lock (random) random.NextBytes(bytes);
            var id = string.Concat(bytes.Select(b => b.ToString("x2")));
            store.Sessions[id] = user.Name;
            store.SecurityStrings[id] = string.Concat(bytes.Take(10).Select(b => (char)('0' + b % 10)));
            return id;
        }

        private static string Pass(params string[] fields)
        {
            var sb = new StringBuilder("<Result>PASS</Result>");
            for (var i = 0; i < fields.Length; i += 2)
            {
                sb.Append($"<{fields[i]}>{SecurityElement.Escape(fields[i + 1])}</{fields[i]}>");
            }
            return Response(sb.ToString());
        }

        private static string Fail(string error)
        {
            return Response($"<Result>FAIL</Result><Error>{error}</Error>");
        }

        private static string Response(string inner)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SASResponse><Version>1.0</Version>" + inner + "</SASResponse>";
        }

        /// <summary>The image and push servlets, by session ID or username.</summary>
        private void HandleServlet(HttpListenerContext ctx, string servlet)
        {
            var query = ctx.Request.QueryString;
            string sessionId = query["sessionid"], username = query["username"], text;
            lock (store.Lock)
            {
                User user = null;
                if (!string.IsNullOrEmpty(sessionId))
                {
                    user = store.Sessions.TryGetValue(sessionId, out var name) ? store.Find(name) : null;
                }
                else if (!string.IsNullOrEmpty(username))
                {
                    user = store.Find(username);
                    if (user != null) sessionId = NewSession(user);
                }
                if (user == null)
                {
                    Send(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("unknown user or session"));
                    return;
                }
                switch (servlet)
                {
                    case "SCImage":
                        text = store.SecurityStrings[sessionId];
                        break;
                    case "DCMessage":
                        text = string.IsNullOrEmpty(user.Warning) ? "Welcome " + user.Name : user.Warning;
                        break;
                    case "SCPinPad":
                        var seed = (sessionId + query["padno"]).GetHashCode();
                        text = string.Concat("0123456789".OrderBy(c => new Random(seed + c).Next()));
                        break;
                    case "TCImageCall":
                        store.PushSent.Add(sessionId);
                        text = "Push sent to " + user.Name;
                        break;
                    case "GETOtc":
                        text = !store.PushSent.Contains(sessionId) ? "NOTSTARTED" : user.Push == "accept" ? user.Otc : "REJECTED";
                        Send(ctx, 200, "text/plain", Encoding.UTF8.GetBytes(text));
                        return;
                    default:
                        Send(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
                        return;
                }
            }
            Send(ctx, 200, "image/png", Draw(text));
        }

        private static byte[] Draw(string text)
        {
            using (var font = new Font(FontFamily.GenericSansSerif, 14))
            using (var bitmap = new Bitmap(12 * text.Length + 20, 30))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var stream = new MemoryStream())
            {
                graphics.Clear(Color.White);
                graphics.DrawString(text, font, Brushes.Black, 10, 5);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>The web-mail logon page and its form post.</summary>
        private void HandleOwa(HttpListenerContext ctx, string path)
        {
            if (ctx.Request.HttpMethod == "GET" && path == "/owa/auth/logon.aspx")
            {
                ctx.Response.Headers.Add("Set-Cookie", "OutlookSession=" + Guid.NewGuid().ToString("N"));
                Send(ctx, 200, "text/html", Encoding.UTF8.GetBytes("<html><body><form method='post' action='/owa/auth.owa'></form></body></html>"));
                return;
            }
            if (ctx.Request.HttpMethod == "POST" && path == "/owa/auth.owa")
            {
                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                var form = HttpUtility.ParseQueryString(body);
                User user;
                lock (store.Lock) user = store.Find(form["username"]);
                // A wrong name or password is answered here with 401, whereas Outlook Web App
                // answers a failed forms logon with a 302 back to its logon page, giving the
                // reason in the query string.
                if (user == null || user.Password != form["password"])
                {
                    Send(ctx, 401, "text/plain", Encoding.UTF8.GetBytes("logon failed"));
                    return;
                }
                ctx.Response.Headers.Add("Set-Cookie", "sessionid=" + Guid.NewGuid().ToString("N"));
                // This cookie carries only the user name in Base64, whereas Outlook Web App fills
                // its cadata cookies with encrypted data that a client cannot read.
                ctx.Response.Headers.Add("Set-Cookie", "cadata=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(user.Name)));
                ctx.Response.Headers["Location"] = string.IsNullOrEmpty(form["destination"]) ? "/owa/" : form["destination"];
                Send(ctx, 302, "text/plain", new byte[0]);
                return;
            }
            Send(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
        }
    }

    public static class Program
    {
        /// <summary>AuthServer.exe [--data users.xml] [--context pinsafe] port [port ...]: one instance a port.</summary>
        public static int Main(string[] args)
        {
            var data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.xml");
            var context = "pinsafe";
            var ports = new List<int>();
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data") data = args[++i];
                else if (args[i] == "--context") context = args[++i];
                else ports.Add(int.Parse(args[i]));
            }
            if (ports.Count == 0)
            {
                Console.Error.WriteLine("usage: AuthServer.exe [--data users.xml] [--context pinsafe] port [port ...]");
                return 2;
            }
            var store = UserStore.Load(data);
            var running = ports.Count;
            var done = new ManualResetEvent(false);
            foreach (var port in ports)
            {
                var server = new AuthServer(store, port, context);
                server.Stopped += () => { if (Interlocked.Decrement(ref running) == 0) done.Set(); };
                server.Start();
                Console.WriteLine($"authentication server stand-in on http://127.0.0.1:{port}/{context}/");
            }
            done.WaitOne();
            return 0;
        }
    }
}
