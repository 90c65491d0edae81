// Stand-in for the social network's chat service (stubs/ChatServer), HTTP part: a small HTTP/1.1 server on
// 127.0.0.1 over a TcpListener (a thread per connection, keep-alive, long-polls held freely), written from what the
// client's HTTP layer sends: plain http, the original host name in the Host header, url-encoded UTF-8 or
// multipart/form-data bodies, cookies as name=value pairs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ChatServer
{
    /// <summary>
    /// Each connection's requests are read in turn into a Request (the request line, the headers,
    /// then a body split into url-encoded or multipart fields and files), passed to the handler and
    /// answered with status 200 and a Content-Length, until the client sends Connection: close or
    /// the stream ends; a handler that throws gets a fixed error payload instead. Start must run
    /// before Port or Stop, because the listener is only created there.
    /// </summary>
    public class HttpFile
    {
        public string FileName;
        public byte[] Data;
    }

    public class Request
    {
        public string Method, Host = "", Path, Query = "";
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Fields = new Dictionary<string, string>();
        public Dictionary<string, HttpFile> Files = new Dictionary<string, HttpFile>();

        // A field of the body, else of the query.
        public string this[string name]
        {
            get { return Fields.TryGetValue(name, out var v) ? v : QueryFields.TryGetValue(name, out v) ? v : null; }
        }

        public Dictionary<string, string> QueryFields = new Dictionary<string, string>();

        // The value of a cookie; when the jar sends a name twice the last one wins.
        public string Cookie(string name)
        {
            string found = null;
            if (Headers.TryGetValue("Cookie", out var all))
                foreach (string part in all.Split(';'))
                {
                    int eq = part.IndexOf('=');
                    if (eq > 0 && part.Substring(0, eq).Trim() == name) found = part.Substring(eq + 1).Trim();
                }
            return found;
        }
    }

    public class Response
    {
        public string ContentType = "text/html; charset=utf-8";
        public byte[] Body;
        public List<string> Cookies = new List<string>();

        public Response(string text) { Body = Encoding.UTF8.GetBytes(text); }
        public Response(byte[] data, string type) { Body = data; ContentType = type; }
    }

    public class HttpHost
    {
        private readonly Func<Request, Response> handler;
        private readonly Action<Request, long, long> bodyProgress;
        private readonly List<TcpClient> open = new List<TcpClient>();
        private TcpListener listener;

        public HttpHost(Func<Request, Response> handler, Action<Request, long, long> bodyProgress)
        {
            this.handler = handler;
            this.bodyProgress = bodyProgress;
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "ChatServer accept" }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (open) foreach (TcpClient c in open.ToArray()) c.Close();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); }
                catch { return; }
                lock (open) open.Add(c);
                new Thread(() => Serve(c)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient c)
        {
            try
            {
                NetworkStream net = c.GetStream();
                Stream input = new BufferedStream(net);
                while (true)
                {
                    Request req = Read(input, net);
                    if (req == null) break;
                    Response resp;
                    try { resp = handler(req); }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(req.Host + req.Path + ": " + e);
                        resp = new Response("for (;;);{\"error\":0,\"payload\":null}");
                    }
                    bool close = req.Headers.TryGetValue("Connection", out var conn) && conn.ToLower() == "close";
                    var head = new StringBuilder("HTTP/1.1 200 OK\r\n");
                    head.Append("Content-Type: " + resp.ContentType + "\r\nContent-Length: " + resp.Body.Length + "\r\n");
                    head.Append("Cache-Control: no-cache\r\n");
                    foreach (string k in resp.Cookies) head.Append("Set-Cookie: " + k + "\r\n");
                    head.Append(close ? "Connection: close\r\n\r\n" : "Connection: keep-alive\r\n\r\n");
                    byte[] h = Encoding.ASCII.GetBytes(head.ToString());
                    byte[] all = new byte[h.Length + resp.Body.Length];
                    h.CopyTo(all, 0);
                    resp.Body.CopyTo(all, h.Length);
                    net.Write(all, 0, all.Length);
                    if (close) break;
                }
            }
            catch { }
            finally
            {
                c.Close();
                lock (open) open.Remove(c);
            }
        }

        private static string ReadLine(Stream s)
        {
            var b = new List<byte>();
            int ch;
            while ((ch = s.ReadByte()) != -1 && ch != '\n') b.Add((byte)ch);
            if (ch == -1 && b.Count == 0) return null;
            return Encoding.UTF8.GetString(b.ToArray()).TrimEnd('\r');
        }

        private Request Read(Stream s, NetworkStream net)
        {
            string line;
            do { line = ReadLine(s); if (line == null) return null; } while (line.Length == 0);
            string[] first = line.Split(' ');
            var req = new Request { Method = first[0].ToUpper() };
            string target = first.Length > 1 ? first[1] : "/";
            while (!string.IsNullOrEmpty(line = ReadLine(s)))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) req.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            if (req.Headers.TryGetValue("Host", out var host)) req.Host = host.Split(':')[0].ToLower();
            if (target.StartsWith("http://") || target.StartsWith("https://"))
            {
                var u = new Uri(target);
                req.Host = u.Host.ToLower();
                target = u.PathAndQuery;
            }
            int q = target.IndexOf('?');
            req.Path = q < 0 ? target : target.Substring(0, q);
            if (q >= 0) ParseForm(req.Query = target.Substring(q + 1), req.QueryFields);

            if (req.Headers.TryGetValue("Expect", out var expect) && expect.ToLower().Contains("100-continue"))
                net.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"), 0, 25);
            byte[] body = ReadBody(s, req);
            string type = req.Headers.TryGetValue("Content-Type", out var t) ? t : "";
            if (type.ToLower().StartsWith("multipart/")) ParseMultipart(body, type, req);
            else if (body.Length > 0) ParseForm(Encoding.UTF8.GetString(body), req.Fields);
            return req;
        }

        private byte[] ReadBody(Stream s, Request req)
        {
            var body = new MemoryStream();
            var buf = new byte[65536];
            if (req.Headers.TryGetValue("Transfer-Encoding", out var te) && te.ToLower().Contains("chunked"))
            {
                while (true)
                {
                    int size = Convert.ToInt32(ReadLine(s).Split(';')[0].Trim(), 16);
                    if (size == 0) { while (!string.IsNullOrEmpty(ReadLine(s))) { } break; }
                    Copy(s, body, size, buf, req, -1);
                    ReadLine(s);
                }
            }
            else if (req.Headers.TryGetValue("Content-Length", out var len))
                Copy(s, body, long.Parse(len), buf, req, long.Parse(len));
            return body.ToArray();
        }

        private void Copy(Stream s, MemoryStream to, long count, byte[] buf, Request req, long total)
        {
            while (count > 0)
            {
                int n = s.Read(buf, 0, (int)Math.Min(buf.Length, count));
                if (n <= 0) throw new IOException("connection closed");
                to.Write(buf, 0, n);
                count -= n;
                if (bodyProgress != null) bodyProgress(req, to.Length, total);
            }
        }

        public static void ParseForm(string s, Dictionary<string, string> into)
        {
            foreach (string pair in s.Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                into[Unescape(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : Unescape(pair.Substring(eq + 1));
            }
        }

        private static string Unescape(string s)
        {
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }

        private static void ParseMultipart(byte[] body, string type, Request req)
        {
            Match m = Regex.Match(type, "boundary=\"?([^\";]+)\"?", RegexOptions.IgnoreCase);
            if (!m.Success) return;
            byte[] delim = Encoding.ASCII.GetBytes("--" + m.Groups[1].Value);
            byte[] gap = { 13, 10, 13, 10 };
            int pos = IndexOf(body, delim, 0);
            while (pos >= 0)
            {
                int start = pos + delim.Length;
                if (start + 1 >= body.Length || body[start] == '-' && body[start + 1] == '-') break;
                start += 2;
                int next = IndexOf(body, delim, start);
                int headEnd = IndexOf(body, gap, start);
                if (next < 0 || headEnd < 0 || headEnd > next) break;
                string head = Encoding.UTF8.GetString(body, start, headEnd - start);
                int dataStart = headEnd + 4, dataEnd = Math.Max(dataStart, next - 2);
                byte[] data = new byte[dataEnd - dataStart];
                Array.Copy(body, dataStart, data, 0, data.Length);
                Match name = Regex.Match(head, "\\bname=\"([^\"]*)\"", RegexOptions.IgnoreCase);
                Match file = Regex.Match(head, "\\bfilename=\"([^\"]*)\"", RegexOptions.IgnoreCase);
                if (name.Success)
                {
                    if (file.Success) req.Files[name.Groups[1].Value] = new HttpFile { FileName = file.Groups[1].Value, Data = data };
                    else req.Fields[name.Groups[1].Value] = Encoding.UTF8.GetString(data);
                }
                pos = next;
            }
        }

        private static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            for (int i = from; i <= hay.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
