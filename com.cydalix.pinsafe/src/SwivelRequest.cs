/*
 * Builds a SASRequest XML message from name/value pairs and reads the XML reply. Every
 * CreateRequest overload ends in the dictionary form, which sets Request. Response is then set
 * from outside, and ParseResponse loads it and decides pass or fail. GetResponseField reads from
 * the document that ParseResponse loaded, so it must be called after it.
 */
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Xml;

namespace com.cydalix.pinsafe
{
    public class SwivelRequest
    {
        public string Error { get; set; }
        public WebExceptionStatus Status { get; set; }
        public string[] Warnings { get; set; }
        public string Request { get; private set; }
        public string Response { get; set; }
        private XmlDocument responseDoc;

        public void CreateRequest(string action)
        {
            CreateRequest(new Dictionary<string, string>() { { "action", action } });
        }
        public void CreateRequest(string action, string secret)
        {
            CreateRequest(new Dictionary<string, string>() { { "action", action }, { "secret", secret } });
        }
        public void CreateRequest(string action, string username, string secret)
        {
            CreateRequest(new Dictionary<string, string>() { { "action", action }, { "username", username }, { "secret", secret } });
        }
        /// <summary>
        /// Writes secret and action into the caller's dictionary, replacing any existing entries
        /// with those keys, so the passed dictionary itself is changed. A null dictionary falls
        /// back to the two-field request.
        /// </summary>
        public void CreateRequest(string action, string secret, Dictionary<string, string> values)
        {
            if (values == null)
            {
                CreateRequest(action, secret);
            }
            else
            {
                values["secret"] = secret;
                values["action"] = action;
                CreateRequest(values);
            }
        }
        public void CreateRequest(string action, string username, string secret, Dictionary<string, string> values)
        {
            if (values == null)
            {
                CreateRequest(action, username, secret);
            }
            else
            {
                values["secret"] = secret;
                values["username"] = username;
                values["action"] = action;
                CreateRequest(values);
            }
        }
        /// <summary>
        /// Each pair becomes a child element of SASRequest, written in the dictionary's enumeration
        /// order.
        /// </summary>
        public void CreateRequest(Dictionary<string, string> values)
        {
            StringBuilder requestBuilder = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = Encoding.UTF8;
            XmlWriter xw = XmlWriter.Create(requestBuilder, settings);
            xw.WriteStartDocument();
            xw.WriteStartElement("SASRequest");
            foreach (var element in values)
            {
                xw.WriteElementString(element.Key, element.Value);
            }
            xw.WriteEndElement();
            // Close flushes the writer into the StringBuilder, so the builder is only read after
            // it.
            xw.Close();
            Request = requestBuilder.ToString();
        }

        public bool ParseResponse()
        {
            bool ret = false;
            responseDoc = new XmlDocument();
            // A null resolver keeps the parser from fetching external DTDs or entities.
            responseDoc.XmlResolver = null;
            responseDoc.LoadXml(Response);
            // Error and Warnings describe this reply alone, not an earlier one.
            Error = null;
            Warnings = new string[0];
            var resultNode = responseDoc.GetElementsByTagName("Result");
            // A pass needs exactly one Result element whose text is exactly "PASS". The match is
            // case-sensitive, and the element may sit at any depth in the document.
            if (resultNode.Count == 1 && resultNode[0].InnerText.Equals("PASS"))
            {
                ret = true;
                var warningNodes = responseDoc.GetElementsByTagName("Warning");
                Warnings = new string[warningNodes.Count];
                for (int i = 0; i < warningNodes.Count; i++)
                {
                    Warnings[i] = warningNodes[i].InnerText;
                }
            }
            else
            {
                var errorNode = responseDoc.GetElementsByTagName("Error");
                if (errorNode.Count > 0)
                {
                    Error = errorNode[0].InnerText;
                }
                // When no Error text was found, one is built from the Result elements instead. For
                // example, Results "PASS" and "FAIL" give: Results: "PASS, FAIL".
                if (string.IsNullOrEmpty(Error))
                {
                    if (resultNode.Count == 0)
                    {
                        Error = "No result given";
                    }
                    else
                    {
                        var builder = new StringBuilder(resultNode[0].InnerText);
                        for (int i = 1; i < resultNode.Count; i++)
                        {
                            builder.Append(", ");
                            builder.Append(resultNode[i].InnerText);
                        }
                        Error = "Results: \"" + builder + "\"";
                    }
                }
            }
            return ret;
        }
        public string GetResponseField(string name)
        {
            // Takes the first element with this name anywhere in the reply. A missing field and an
            // empty one both return "".
            var nodes = responseDoc.GetElementsByTagName(name);
            if (nodes.Count > 0)
            {
                return nodes[0].InnerText;
            }
            return "";
        }
    }
}
