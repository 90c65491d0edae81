/*
 * Checks what HTTPWorker sends on the wire, using a raw TCP server on a loopback port that handles
 * one connection at a time. The constructor points the private static serviceBase at that port, so
 * requests for any host arrive here, and starts Serve on a background thread. Each test queues its
 * replies first, in order. Serve answers every accepted connection with the next queued reply and
 * records the raw request. Dispose stops the listener, which ends Serve through its catch, and
 * clears the shared cookie jar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Valnerel.HTTP;
using Xunit;

namespace Valnerel.Tests
{
    // The ServiceBase setting points every worker at a small HTTP server on 127.0.0.1 that records each request.
    public class HTTPWorkerTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
        /// </summary>
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        List<string> requests = new List<string>();
        Queue<string> replies = new Queue<string>();
        FieldInfo setting = typeof(HTTPWorker).GetField("serviceBase", BindingFlags.NonPublic | BindingFlags.Static);
        object oldSetting;

        public HTTPWorkerTests()
        {
            // With Expect: 100-continue off, a POST sends its body at once. ReadRequest never
            // sends an interim 100.
            ServicePointManager.Expect100Continue = false;
            listener.Start();
            oldSetting = setting.GetValue(null);
            setting.SetValue(null, "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
            // The jar is static, so it is cleared to keep cookies from earlier tests out.
            HTTPWorker.cookies.cookies.Clear();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
            setting.SetValue(null, oldSetting);
            HTTPWorker.cookies.cookies.Clear();
        }

        void Reply(string statusAndHeaders, string body)
        {
            // Content-Length counts UTF-8 bytes, so "é" counts 2. Connection: close matches
            // Serve's one reply per connection.
            replies.Enqueue("HTTP/1.1 " + statusAndHeaders + "\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\nConnection: close\r\n\r\n" + body);
        }

        // One request as it arrived: its head and its body.
        internal static string ReadRequest(NetworkStream s)
        {
            string head = "";
            int b;
            while (!head.EndsWith("\r\n\r\n") && (b = s.ReadByte()) >= 0) head += (char)b;
            // A request without Content-Length is taken to have an empty body.
            Match len = Regex.Match(head, @"Content-Length: (\d+)", RegexOptions.IgnoreCase);
            byte[] body = new byte[len.Success ? int.Parse(len.Groups[1].Value) : 0];
            // Read may return fewer bytes than asked for, so it loops until the whole body has
            // arrived.
            for (int n = 0; n < body.Length; ) n += s.Read(body, n, body.Length - n);
            return head + Encoding.UTF8.GetString(body);
        }

        void Serve()
        {
            try
            {
                // When Stop runs, or no reply is queued, an exception leaves the loop and the
                // catch ends the thread.
                while (true)
                    using (TcpClient c = listener.AcceptTcpClient())
                    {
                        NetworkStream s = c.GetStream();
                        requests.Add(ReadRequest(s));
                        byte[] reply = Encoding.UTF8.GetBytes(replies.Dequeue());
                        s.Write(reply, 0, reply.Length);
                    }
            }
            catch { }
        }

        [Fact]
        public void PostGoesToTheStandInWithItsHostAndFieldsAndTheCookiesComeBackOnACopy()
        {
            // Only the name=value pairs of these cookies come back in the next Cookie header.
            Reply("200 OK\r\nSet-Cookie: c_user=1001; expires=Thu, 01 Jan 2037 00:00:00 GMT; path=/; domain=.facebook.com\r\nSet-Cookie: xs=a; httponly", "ok");
            Reply("200 OK\r\nSet-Cookie: c_user=1002; path=/", "home");
            HTTPWorker http = new HTTPWorker();
            http.SetTarget("https://www.facebook.com/ajax/mercury/send_messages.php?__a=1", HTTPRequestType.Post);
            http.AddValue("message_batch[0][body]", "hé & co");
            http.AddValue("lsd", null);
            Assert.Equal("ok", http.ResponseText);
            HTTPWorker copy = new HTTPWorker(http);
            copy.SetTarget("http://www.facebook.com/home.php", HTTPRequestType.Get);
            Assert.Equal("home", copy.ResponseText);

            Assert.StartsWith("POST /ajax/mercury/send_messages.php?__a=1 HTTP/1.1\r\n", requests[0]);
            Assert.Contains("\r\nHost: www.facebook.com\r\n", requests[0]);
            // Brackets become %5b and %5d, é its UTF-8 bytes %c3%a9, a space +, and & %26. The
            // null value goes out empty.
            Assert.EndsWith("\r\n\r\nmessage_batch%5b0%5d%5bbody%5d=h%c3%a9+%26+co&lsd=", requests[0]);
            Assert.Contains("\r\nCookie: c_user=1001; xs=a\r\n", requests[1]);
            // c_user=1002 replaces the old entry and is added at the end, after xs=a.
            Assert.Equal(new[] { "xs=a", "c_user=1002" }, HTTPWorker.cookies.cookies);
        }

        [Fact]
        public void RedirectIsFollowedThroughTheStandInOnceWithItsCookie()
        {
            Reply("302 Found\r\nLocation: http://www.facebook.com/home.php\r\nSet-Cookie: lu=1", "");
            Reply("200 OK", "<html>home</html>");
            HTTPWorker http = new HTTPWorker();
            http.SetTarget("https://login.facebook.com/login.php?login_attempt=1", HTTPRequestType.Post);
            http.AddValue("email", "a@b.c");
            // The 302 is followed once, as a GET carrying the new cookie.
            http.SendRequest();
            Assert.Equal("http://www.facebook.com/home.php", http.Url);
            Assert.Equal("<html>home</html>", http.ResponseText);

            Assert.Equal(2, requests.Count);
            Assert.Contains("\r\nHost: login.facebook.com\r\n", requests[0]);
            Assert.StartsWith("GET /home.php HTTP/1.1\r\n", requests[1]);
            Assert.Contains("\r\nHost: www.facebook.com\r\n", requests[1]);
            Assert.Contains("\r\nCookie: lu=1\r\n", requests[1]);
        }

        [Fact]
        public void MultipartPostCarriesFieldsAndFile()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "JPEGDATA");
            Reply("200 OK", "done");
            HTTPWorker http = new HTTPWorker();
            http.SetTarget("http://upload.facebook.com/pic_upload.php", HTTPRequestType.MultipartPost);
            http.AddValue("fb_dtsg", "AQ1");
            http.AddFile("pic", file);
            Assert.Equal("done", http.ResponseText);
            File.Delete(file);

            // The boundary is read from the request's own header.
            string boundary = Regex.Match(requests[0], "Content-Type: multipart/form-data; boundary=(.+)\r\n").Groups[1].Value;
            Assert.EndsWith("\r\n\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"fb_dtsg\"\r\n\r\nAQ1\r\n--" + boundary
                + "\r\nContent-Disposition: form-data; name=\"pic\"; filename=\"" + Path.GetFileName(file) + "\"\r\nContent-Type: application/octet-stream\r\n\r\nJPEGDATA\r\n--"
                + boundary + "--\r\n", requests[0]);
        }

        [Fact]
        public void FailedReplyGivesNullAndEmptyImageGivesStreamNull()
        {
            Reply("500 Internal Server Error", "oops");
            Reply("200 OK", "");
            HTTPWorker http = new HTTPWorker();
            http.SetTarget("http://www.facebook.com/ajax/chat/buddy_list.php?__a=1", HTTPRequestType.Post);
            Assert.Null(http.ResponseText);
            http.SetTarget("http://profile.ak.fbcdn.net/q1001.jpg", HTTPRequestType.Get);
            // Assert.Same requires the shared Stream.Null instance itself.
            Assert.Same(Stream.Null, http.SendRequestAndGetResponseStream());
        }

        [Fact]
        public void GetInputsReadsNameAndValueOfEachInput()
        {
            // Covers double, single and missing quotes, an upper-case tag and &amp; decoding. An
            // input with no value gives "", and one with no name is skipped.
            Dictionary<string, string> inputs = HTTPWorker.GetInputs("<form><input type=\"hidden\" name=\"fb_dtsg\" value=\"AQ&amp;1\" autocomplete=\"off\" />"
                + "<INPUT value='x' name='lsd'><input name=email><input type=submit value=Go></form>");
            Assert.Equal(new Dictionary<string, string> { { "fb_dtsg", "AQ&1" }, { "lsd", "x" }, { "email", "" } }, inputs);
            Assert.Null(HTTPWorker.GetInputs(null));
        }
    }
}
