/*
 * Exercises the chat client's sign-in, messaging, status, uploads and notifications against a
 * local chat server built from a users file. The constructor points HTTPWorker's private static
 * serviceBase at that server and clears the shared cookie jar; Dispose logs every client out and
 * restores both. SignIn records each client's chat messages in got under a lock, since events
 * arrive on client threads. Listen and Serve answer a fixed list of scripted replies and keep each
 * raw request, for tests that inspect exactly what the client sends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Valnerel.HTTP;
using Valnerel.Types;
using Xunit;

namespace Valnerel.Tests
{
    // Each job of the client against the chat-service stand-in on 127.0.0.1; a second client signed in as a friend
    // plays the other side. Every test runs in a fresh folder, so pictures come from the stand-in, not the thumbs cache.
    public class FacebookClientTests : IDisposable
    {
        /// <summary>
        /// The users file is expected beside the server's assembly.
        /// </summary>
        static string users = Path.Combine(Path.GetDirectoryName(typeof(ChatServer.Server).Assembly.Location), "users.txt");
        FieldInfo setting = typeof(HTTPWorker).GetField("serviceBase", BindingFlags.NonPublic | BindingFlags.Static);
        object oldSetting;
        /// <summary>
        /// A fresh folder per test instance; making it the current directory keeps relative file
        /// writes, such as cached pictures, out of other tests.
        /// </summary>
        string oldDir = Environment.CurrentDirectory, dir = Path.Combine(Path.GetTempPath(), "fim-" + Guid.NewGuid().ToString("N"));
        ChatServer.Server server;
        List<FacebookClient> clients = new List<FacebookClient>();
        Dictionary<FacebookClient, List<ChatMessageEventArgs>> got = new Dictionary<FacebookClient, List<ChatMessageEventArgs>>();

        public FacebookClientTests()
        {
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
            // Saved before Start overwrites the setting, so Dispose can put back the value in
            // force before the test.
            oldSetting = setting.GetValue(null);
            server = Start(0);
            // The cookie jar is static, so sessions left by an earlier test would otherwise carry
            // over.
            HTTPWorker.cookies.cookies.Clear();
        }

        public void Dispose()
        {
            // Every client made through SignIn is logged out, including ones a test already logged
            // out.
            foreach (FacebookClient c in clients) c.Logout(true);
            server.Stop();
            setting.SetValue(null, oldSetting);
            HTTPWorker.cookies.cookies.Clear();
            Environment.CurrentDirectory = oldDir;
            // Any failure to delete the folder is ignored.
            try { Directory.Delete(dir, true); } catch { }
        }

        ChatServer.Server Start(int port)
        {
            // A 1-second pull hold and a 2-second online window keep long polls short and let a
            // silent client turn away within the test timeouts.
            var s = new ChatServer.Server(users) { PullHold = TimeSpan.FromSeconds(1), OnlineWindow = TimeSpan.FromSeconds(2) };
            // Port 0 lets the system choose a free port, which is read back from s.Port.
            s.Start(port);
            setting.SetValue(null, "http://127.0.0.1:" + s.Port + "/");
            return s;
        }

        // Signs in as the form does (its handlers first) and waits for the first buddy-list refresh; without the list,
        // with the chat handler alone.
        FacebookClient SignIn(string name, bool statusFeed = false, bool list = true)
        {
            var c = new FacebookClient(name + "@example.com", name + "123") { statusFeed = statusFeed };
            var refreshed = new ManualResetEvent(false);
            lock (got) got[c] = new List<ChatMessageEventArgs>();
            c.GotChatMessage += (s, e) => { lock (got) got[c].Add(e); };
            // A FriendUpdated event with no Friend marks a completed buddy-list refresh.
            if (list) c.FriendUpdated += (s, e) => { if (e.Friend == null) refreshed.Set(); };
            c.OwnerUpdated += delegate { };
            clients.Add(c);
            Assert.NotNull(c.Login());
            // With list false the wait is skipped; otherwise the list must arrive within 10
            // seconds.
            Assert.True(!list || refreshed.WaitOne(10000), name + "'s buddy list never came");
            return c;
        }

        /// <summary>
        /// Polls every 50 ms for up to 10 seconds, then asserts once more, so a condition met at
        /// the last moment still passes.
        /// </summary>
        static void Until(Func<bool> done)
        {
            for (DateTime end = DateTime.Now.AddSeconds(10); !done() && DateTime.Now < end; ) Thread.Sleep(50);
            Assert.True(done());
        }

        string Texts(FacebookClient c)
        {
            // Two messages from user 1002 read "1002:hi owen|1002:back"; a message with no Friend,
            // such as a wall story, appears as bare text.
            lock (got) return string.Join("|", got[c].Select(e => (e.Friend == null ? "" : e.Friend.UserID + ":") + e.Text));
        }

        string Picture(int side)
        {
            string f = Path.Combine(dir, "pic" + side + ".png");
            // A blank square PNG; its side is later checked as a picture width.
            using (var b = new Bitmap(side, side)) b.Save(f, ImageFormat.Png);
            return f;
        }

        [Fact]
        public void SignInGivesOwnerAndOnlineAwayOfflineFriendsWithPicturesAndLists()
        {
            SignIn("alice");
            FacebookClient bob = SignIn("bob");
            // Logging out stops the polling, so once the 2-second online window passes the server
            // reports this user as away.
            bob.Logout(true);                                    // bob stops polling: away after the online window
            FacebookClient owen = SignIn("owen");

            Assert.Equal("Owen Parker", owen.Owner.Name);
            Assert.Equal(1001, owen.Owner.UserID);
            Until(() => owen.GetFriend(1003) != null && owen.GetFriend(1003).ChatStatus == ChatStatus.Away);
            Assert.Equal(ChatStatus.Online, owen.GetFriend(1002).ChatStatus);
            Assert.Equal(ChatStatus.Offline, owen.GetFriend(1004).ChatStatus);
            Assert.Equal(ChatStatus.Offline, owen.GetFriend(1005).ChatStatus);
            // Pictures arrive after sign-in, so the test waits until the owner and every friend
            // have one.
            Until(() => owen.Owner.Picture != null && owen.Friends.Cast<FriendInformation>().All(f => f.Picture != null));
            Assert.Equal(50, owen.GetFriend(1002).Picture.Width);

            // Friends in no list are kept under key -1.
            Assert.Equal("Other Friends", owen.lists[-1].name);
            Assert.Equal("Family", owen.lists[2001].name);
            Assert.Equal("Work", owen.lists[2002].name);
            Assert.Equal(2001, owen.GetFriend(1003).FriendListId);
            Assert.Equal(2002, owen.GetFriend(1004).FriendListId);
            Assert.Equal(-1, owen.GetFriend(1005).FriendListId);
        }

        [Fact]
        public void MessagesGoBothWaysAndTheHistoryLoadsAndClearsButAnOfflineFriendIsRefused()
        {
            FacebookClient alice = SignIn("alice"), owen = SignIn("owen");
            string error;
            Assert.True(owen.SendChatMessage(1002, "hello alice", out error));
            Until(() => Texts(alice) == "1001:hello alice");
            Assert.True(alice.SendChatMessage(1001, "hi owen", out error));
            Until(() => Texts(owen) == "1002:hi owen");
            // The time must fall within the last minute in UTC, which checks the conversion from
            // the milliseconds the server sends.
            lock (got) Assert.InRange(got[owen][0].Time, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);   // sent as ms since 1970

            // The history holds both directions, oldest first.
            Assert.Equal(new[] { "hello alice", "hi owen" }, owen.LoadChatHistory(1002).Cast<ChatMessageEventArgs>().Select(e => e.Text));
            owen.clearChatHistory(1002);
            Assert.Empty(owen.LoadChatHistory(1002));

            // Sending to an offline friend returns false and puts the service's reason in error.
            Assert.False(owen.SendChatMessage(1004, "hello carol", out error));
            Assert.Equal("Carol White is offline. Your message was not sent.", error);

            // With the chat handler alone the buddy-list changes in a batch don't lose its messages.
            FacebookClient dan = SignIn("dan", list: false);
            Until(() => owen.GetFriend(1005).ChatStatus == ChatStatus.Online);
            Assert.True(owen.SendChatMessage(1005, "hello dan", out error));
            Until(() => Texts(dan) == "1001:hello dan");

            // The network gone for a second: the long polls wait before they ask again, and go on from where they were.
            int port = server.Port, asked = 0;
            server.Stop();
            var down = new TcpListener(IPAddress.Loopback, port);
            down.Start();
            new Thread(() => { try { for (;;) { down.AcceptTcpClient().Close(); asked++; } } catch { } }) { IsBackground = true }.Start();
            Thread.Sleep(1000);
            down.Stop();
            server.Start(port);
            // At most 10 attempts in that second: the polls pause between failed requests instead
            // of retrying at once.
            Assert.InRange(asked, 0, 10);
            Assert.True(alice.SendChatMessage(1001, "back", out error));
            // The message sent after the restart arrives after the earlier one, with nothing lost
            // or repeated.
            Until(() => Texts(owen) == "1002:hi owen|1002:back");
        }

        [Fact]
        public void StatusSetReachesTheFriend()
        {
            FacebookClient owen = SignIn("owen");
            owen.SetStatusText("writing tests");
            // Checked at once, without Until, so SetStatusText has reached the server by the time
            // it returns.
            Assert.Equal("writing tests", server.StatusOf(1001));
            FacebookClient alice = SignIn("alice");
            Until(() => alice.GetFriend(1001).StatusText == "writing tests");
        }

        [Fact]
        public void LikeOfAFriendsStatusAndAnAttachedPhotoShowAsTheFriendsCountsUntilRead()
        {
            // With statusFeed on, friends' statuses load along with the feedback_params that Like
            // needs.
            FacebookClient owen = SignIn("owen", true);
            Until(() => owen.GetFriend(1003).Status != null && owen.GetFriend(1003).Status.feedback_params != null);
            Assert.Contains("\"likes\":1", owen.Like(owen.GetFriend(1003)));
            Assert.True(owen.AttachPhoto(Picture(8), 1003));

            FacebookClient bob = SignIn("bob");
            // User 1003 signs in after the like and the photo, and sees one notification and one
            // inbox item.
            Assert.Equal(1, bob.Owner.Notifications);
            Assert.Equal(1, bob.Owner.Inbox);
            bob.NotificationsRead();
            // A new sign-in reads the counts afresh, showing that NotificationsRead cleared them
            // on the server.
            Assert.Equal(0, SignIn("bob").Owner.Notifications);
        }

        [Fact]
        public void ProfilePictureGetsANewUrlWithTheUploadedImage()
        {
            FacebookClient owen = SignIn("owen");
            string before = server.PictureOf(1001);
            Assert.True(owen.UploadProfilePicture(Picture(7)));
            Assert.NotEqual(before, server.PictureOf(1001));
            // The new picture is fetched through its new URL, and its width 7 matches the uploaded
            // image.
            Assert.Equal(7, owen.GetPictureFromURL(server.PictureOf(1001)).Width);

            server.Stop();
            // With the server stopped the upload returns false.
            Assert.False(owen.UploadProfilePicture(Picture(7)));
        }

        [Fact]
        public void WallPhotoIsKeptAndTheFriendIsNotified()
        {
            FacebookClient alice = SignIn("alice"), owen = SignIn("owen");
            Assert.True(owen.PostPicture(Picture(9), 1002));
            Assert.Equal(1, server.PhotosOn(1002));
            Until(() => alice.Owner.Notifications == 1);
            // The notification count can arrive before the story message, so the test waits for
            // each separately.
            Until(() => Texts(alice) != "");                    // the story comes after the count
            Assert.Equal("Owen Parker posted a photo on your wall.", Texts(alice));

            // With the service gone the upload fails, and says so.
            server.Stop();
            Assert.False(owen.PostPicture(Picture(9), 1002));
        }

        [Fact]
        public void VideoUploadReportsProgressUpTo100()
        {
            FacebookClient owen = SignIn("owen");
            var progress = new List<int>();
            owen.ProgressBarUpdate += (s, e) => { lock (progress) progress.Add(e.value); };
            string clip = Path.Combine(dir, "clip.3gp");
            // 300000 zero bytes; the server must report that exact byte count for the video's id.
            File.WriteAllBytes(clip, new byte[300000]);
            Assert.True(owen.PostVideo(clip));
            Until(() => { lock (progress) return progress.Contains(100); });
            Assert.Equal(300000, server.VideoBytes(owen.VideoMsg.videoId));

            // A progress it cannot read counts as a poll: asked again after 2 seconds, not at once.
            owen.Logout();
            var requests = new List<string>();
            string odd = "<script>window.top.VideoUploadProgress.getInstance().update_progress(50);</script>";
            // Three identical replies, so a poll repeated at once would be answered and recorded.
            TcpListener listener = Listen(requests, odd, odd, odd);
            var poll = new Thread(owen.motionUpload);
            poll.Start();
            Thread.Sleep(1000);
            // After one second the listener stops before the thread is aborted; with a 2-second
            // wait, only the first poll can have been made.
            listener.Stop();
            poll.Abort();
            // Only this video's polls count: another test's upload may still be polling.
            Assert.Single(requests, r => r.Contains("?v=" + owen.VideoMsg.videoId + "&"));
        }

        [Fact]
        public void WrongPasswordThrowsTheServicesReason()
        {
            var c = new FacebookClient("owen@example.com", "wrong");
            var e = Assert.ThrowsAny<Exception>(() => c.Login());
            Assert.Equal("The password you entered is incorrect. Please try again.", e.Message);
            // A failed login leaves the client marked as not connected.
            Assert.False(c.ConnectedToWebsite);
        }

        [Fact]
        public void SessionForgottenByTheServiceSignsInAgain()
        {
            FacebookClient owen = SignIn("owen");
            Until(() => owen.Owner.Picture != null);            // its heartbeat is past the owner's picture
            string old = owen.fb_dtsg;
            int port = server.Port;
            server.Stop();
            // The same port with a new server that knows no session, so the client's next pull
            // forces a full sign-in and a new fb_dtsg.
            server = Start(port);                               // a new service: the pull answers fullReload
            Until(() => owen.fb_dtsg != null && owen.fb_dtsg != old);
            owen.SetStatusText("back");                         // the new session is the service's
            // The status reaches the new server, so the client switched to its new session.
            Assert.Equal("back", server.StatusOf(1001));

            owen.Logout(true);                                  // closed, the session signs in anew
            // After Logout(true) the same client object can sign in again.
            Assert.NotNull(owen.Login());
            owen.SetStatusText("again");
            Assert.Equal("again", server.StatusOf(1001));
        }

        [Fact]
        public void LocationIsSentWithDecimalPointsInAnyCulture()
        {
            var requests = new List<string>();
            TcpListener listener = Listen(requests, "");
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // German formatting writes 52.5 as "52,5"; the request must still carry points.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            new FacebookClient().UpdateLocation(52.5, 13.25);
            // The culture is restored before any assertion, so a failure cannot leave it changed.
            Thread.CurrentThread.CurrentCulture = culture;
            listener.Stop();
            // The client never signed in, so fb_dtsg is sent empty.
            Assert.EndsWith("latitude=52.5&longitude=13.25&fb_dtsg=", requests[0]);
        }

        [Fact]
        public void BirthdayAskedAtSignInIsPostedWithTheLogin()
        {
            var requests = new List<string>();
            string form = "<form><input name=\"email\"><input name=\"pass\" type=\"password\"><input type=\"hidden\" name=\"lsd\" value=\"x\"></form>";
            // Four scripted replies: the first two carry the login form with a hidden lsd field,
            // and the last two let the client finish.
            TcpListener listener = Listen(requests, form, form, "ok", "");
            // A Windows Forms timer ticks on the test thread, so it can only fire while Login
            // pumps messages, such as while the birthday form is shown.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                bdForm f = Application.OpenForms.OfType<bdForm>().FirstOrDefault();
                if (f == null) return;
                timer.Stop();
                f.birthDay.Value = 17;
                f.birthMonth.Value = 3;
                f.birthYear.Value = 1990;
                f.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
            };
            timer.Start();
            // The scripted replies never give a successful sign-in, so Login throws; only the
            // request it posted is checked.
            Assert.Throws<LoginException>(() => new FacebookClient("owen@example.com", "owen123").Login());
            timer.Dispose();
            listener.Stop();

            // The third request is the login post, made after the birthday form was filled in.
            Assert.StartsWith("POST /login.php?login_attempt=1 ", requests[2]);
            // The @ is encoded as %40, the hidden lsd value is carried over from the form, and the
            // three birthday fields follow it.
            Assert.EndsWith("email=owen%40example.com&pass=owen123&lsd=x&birthday_captcha_day=17&birthday_captcha_month=3&birthday_captcha_year=1990", requests[2]);
        }

        // A service of its own for the client: answers each request with the next reply and keeps the requests.
        TcpListener Listen(List<string> requests, params string[] replies)
        {
            // Port 0 takes a free port; Dispose later restores serviceBase.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            setting.SetValue(null, "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
            new Thread(() => Serve(listener, requests, replies)) { IsBackground = true }.Start();
            return listener;
        }

        static void Serve(TcpListener listener, List<string> requests, params string[] replies)
        {
            try
            {
                // One connection per reply; once the replies run out no further connection is
                // accepted.
                foreach (string reply in replies)
                    using (TcpClient c = listener.AcceptTcpClient())
                    {
                        NetworkStream s = c.GetStream();
                        requests.Add(HTTPWorkerTests.ReadRequest(s));
                        // Content-Length counts UTF-8 bytes, not characters, and Connection: close
                        // makes the client open a new connection for each request.
                        byte[] r = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + Encoding.UTF8.GetByteCount(reply) + "\r\nConnection: close\r\n\r\n" + reply);
                        s.Write(r, 0, r.Length);
                    }
            }
            catch { }
        }
    }
}
