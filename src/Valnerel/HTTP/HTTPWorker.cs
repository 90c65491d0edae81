/*
 * Sends one HTTP request at a time and buffers the whole reply, with all workers sharing a single
 * cookie session. SetTarget resets the worker and opens a request, and AddValue and AddFile queue
 * form fields. Reading ResponseText, or calling SendRequest or SendRequestAndGetResponseStream,
 * sends once; later calls reuse the buffered bytes. Redirects are followed by hand, so each hop
 * goes through the same ServiceBase rewriting and picks up cookies. Any failure leaves the body
 * null, which the readers turn into null text or an empty stream.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Valnerel.HTTP
{
    public class HTTPWorker
    {
        public class CookieJar
        {
            public List<string> cookies = new List<string>();
        }

        public static string protocol = "http";
        // One session for every worker: "name=value" strings, sent with each request and filled from each reply.
        public static CookieJar cookies = new CookieJar();
        // fim.exe.config ServiceBase: when set, every request goes there with its own path and Host header.
        private static string serviceBase = ConfigurationManager.AppSettings["ServiceBase"];

        public HttpWebRequest req;
        private string url = "";
        private HTTPRequestType type;
        /// <summary>
        /// Each entry is {name, value, file path}: form values have a non-null value and a null
        /// path, while files have a null value and a path.
        /// </summary>
        private List<string[]> values = new List<string[]>();
        private byte[] body;
        /// <summary>
        /// Set as soon as sending starts, so a failed send is not retried until the next SetTarget.
        /// </summary>
        private bool sent;

        public HTTPWorker()
        {
        }

        // The session lives in the static cookie jar, so a copy shares it as it is.
        public HTTPWorker(HTTPWorker other)
        {
        }

        public string Url
        {
            get { return url; }
        }

        public void SetTarget(string url, HTTPRequestType type)
        {
            this.type = type;
            // Clearing fields, body and the sent flag lets one worker be reused for a new request.
            values.Clear();
            body = null;
            sent = false;
            Open(url);
        }

        public void AddValue(string name, string value)
        {
            // A null value becomes empty, so the form encoder never receives null.
            values.Add(new string[] { name, value ?? "", null });
        }

        public void AddFile(string fieldName, string filePath)
        {
            values.Add(new string[] { fieldName, null, filePath });
        }

        public string ResponseText
        {
            get
            {
                SendRequest();
                // Decoded as UTF-8 whatever charset the reply declares; null when the send failed.
                return body == null ? null : Encoding.UTF8.GetString(body);
            }
        }

        public void SendRequest()
        {
            if (!sent) Send();
        }

        public Stream SendRequestAndGetResponseStream()
        {
            SendRequest();
            return body == null || body.Length == 0 ? Stream.Null : new MemoryStream(body);
        }

        public void CancelRequest()
        {
            // Aborting makes a pending GetResponse throw, which Send catches, leaving the body
            // null.
            if (req != null) req.Abort();
        }

        public static Dictionary<string, string> GetInputs(string html)
        {
            // Null html gives null, not an empty map. Only input tags with a name attribute count;
            // a missing value gives "" and a later tag with the same name overwrites an earlier
            // one.
            if (html == null) return null;
            Dictionary<string, string> inputs = new Dictionary<string, string>();
            foreach (Match tag in Regex.Matches(html, @"<input\b[^>]*>", RegexOptions.IgnoreCase))
            {
                string name = Attribute(tag.Value, "name");
                if (name != null) inputs[name] = Attribute(tag.Value, "value") ?? "";
            }
            return inputs;
        }

        private static string Attribute(string tag, string name)
        {
            // Only one of the double-quoted, single-quoted or bare groups can match, so joining
            // the three yields the value; the leading \s keeps data-name from matching name. For
            // value='x&amp;y' this returns x&y.
            Match m = Regex.Match(tag, @"\s" + name + @"\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]*))", RegexOptions.IgnoreCase);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value) : null;
        }

        private void Open(string target)
        {
            url = target;
            Uri u = new Uri(target);
            if (string.IsNullOrEmpty(serviceBase)) req = (HttpWebRequest)WebRequest.Create(u);
            else
            {
                // With ServiceBase B/ and a target whose path and query are /a?b=1, the request
                // goes to B/a?b=1 while Host keeps the target's authority.
                req = (HttpWebRequest)WebRequest.Create(serviceBase.TrimEnd('/') + u.PathAndQuery);
                req.Host = u.Authority;
            }
            // Send follows redirects itself so that each hop is rewritten the same way.
            req.AllowAutoRedirect = false;
        }

        // Sends once per SetTarget, following redirects itself so that each hop is rewritten and its cookies kept.
        private void Send()
        {
            sent = true;
            try
            {
                byte[] data = Body();
                for (int hop = 0; ; hop++)
                {
                    lock (cookies.cookies)
                        if (cookies.cookies.Count > 0) req.Headers["Cookie"] = string.Join("; ", cookies.cookies.ToArray());
                    if (data != null)
                    {
                        req.Method = "POST";
                        using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                    }
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    {
                        Keep(resp.Headers.GetValues("Set-Cookie"));
                        string location = resp.Headers["Location"];
                        // A 3xx reply with a Location is followed at most ten times (hops 0 to 9);
                        // at hop 10 the reply's own body is kept instead.
                        if ((int)resp.StatusCode / 100 == 3 && location != null && hop < 10)
                        {
                            // The Location is resolved against the current url, and Open replaces
                            // url, so Url reports the last hop; dropping data sends the next hop
                            // as a GET with no body.
                            Open(new Uri(new Uri(url), location).ToString());
                            data = null;
                            continue;
                        }
                        MemoryStream m = new MemoryStream();
                        // The whole reply is read into memory before the response is closed.
                        resp.GetResponseStream().CopyTo(m);
                        body = m.ToArray();
                        return;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, including an abort or the WebException thrown for error statuses,
                // ends with a null body.
                body = null;
            }
        }

        private byte[] Body()
        {
            // A GET has no body and keeps the request's default method.
            if (type == HTTPRequestType.Get) return null;
            if (type == HTTPRequestType.Post)
            {
                req.ContentType = "application/x-www-form-urlencoded";
                List<string> fields = new List<string>();
                foreach (string[] v in values) fields.Add(HttpUtility.UrlEncode(v[0]) + "=" + HttpUtility.UrlEncode(v[1]));
                return Encoding.UTF8.GetBytes(string.Join("&", fields.ToArray()));
            }
            // Any other type is sent as multipart; the boundary is built from the current time's
            // ticks in hex.
            string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
            req.ContentType = "multipart/form-data; boundary=" + boundary;
            MemoryStream m = new MemoryStream();
            foreach (string[] v in values)
            {
                string head = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + v[0] + "\"";
                if (v[2] != null) head += "; filename=\"" + Path.GetFileName(v[2]) + "\"\r\nContent-Type: application/octet-stream";
                // For a file part v[1] is null, which concatenates as empty, so the file bytes
                // follow the blank line directly.
                Write(m, Encoding.UTF8.GetBytes(head + "\r\n\r\n" + v[1]));
                if (v[2] != null) Write(m, File.ReadAllBytes(v[2]));
                Write(m, Encoding.UTF8.GetBytes("\r\n"));
            }
            // The closing boundary ends with two dashes after the last part.
            Write(m, Encoding.UTF8.GetBytes("--" + boundary + "--\r\n"));
            return m.ToArray();
        }

        private static void Write(Stream s, byte[] data)
        {
            s.Write(data, 0, data.Length);
        }

        // Keeps name=value of each Set-Cookie, replacing a cookie of the same name.
        private static void Keep(string[] setCookies)
        {
            if (setCookies == null) return;
            lock (cookies.cookies)
                foreach (string set in setCookies)
                {
                    // For "sid=abc; path=/" this keeps "sid=abc" and first removes any stored
                    // "sid=..."; attributes are dropped, and a cookie with no name or no '=' is
                    // skipped because eq < 1.
                    string c = set.Split(';')[0].Trim();
                    int eq = c.IndexOf('=');
                    if (eq < 1) continue;
                    cookies.cookies.RemoveAll(delegate(string o) { return o.StartsWith(c.Substring(0, eq + 1)); });
                    cookies.cookies.Add(c);
                }
        }
    }
}
