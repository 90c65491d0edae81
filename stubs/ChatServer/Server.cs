// Stand-in for the social network's chat service, written from the client's code (src/Valnerel/FacebookClient.cs)
// and shared/protocol.md. It keeps its own state (the users of users.txt, sessions, a chat channel per user with a
// message queue, chat history, statuses and their stories, notifications, pictures, uploads) and computes every
// answer from it. Run: mono ChatServer.exe [port (8089)] [users file (users.txt beside the program)].
// Requests are told apart by path (and the Host header the client's HTTP layer keeps); anything unknown is
// answered 200 with an empty payload, never 4xx.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ChatServer
{
    public class Server
    {
        class User
        {
            public long Id;
            public string Email, Password, Name, Status = "";
            public long StatusTime;
            public List<long> Friends = new List<long>();
            public List<FList> Lists = new List<FList>();
            public bool OthersOn = true, Visible = true, Idle;
            public int PicVersion = 1, CountNew, Held;
            public string PicExt = "png";
            public DateTime LastPoll = DateTime.MinValue;
            public List<object> Channel = new List<object>();
            public List<Msg> History = new List<Msg>();
            public List<Msg> Inbox = new List<Msg>();
            public Dictionary<long, int> Told = new Dictionary<long, int>();  // the state each friend last heard of
        }
        class FList { public long Id; public string Name; public bool On = true; public List<long> Members = new List<long>(); }
        class Session { public string Token, Dtsg, Pfi, LastBuddy; public User User; }
        class Msg { public string Id, Text; public long From, To, Time; public bool Read; }
        class Story { public long Fbid, Owner, Time; public string Text; public HashSet<long> Likes = new HashSet<long>(); public int Comments; }
        class Photo { public long From, Wall; public byte[] Data; }
        class Video { public string Id; public long Owner; public long Got, Total = 1; public byte[] Data; public bool Notify; }

        // How long a pull is held, and how long after its last pull a user still counts as online, then as away.
        public TimeSpan PullHold = TimeSpan.FromSeconds(20);
        public TimeSpan OnlineWindow = TimeSpan.FromSeconds(30);
        public TimeSpan AwayWindow = TimeSpan.FromMinutes(3);

        private readonly object L = new object();
        private readonly Dictionary<long, User> users = new Dictionary<long, User>();
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private readonly List<Story> stories = new List<Story>();
        private readonly List<Photo> photos = new List<Photo>();
        private readonly Dictionary<string, Video> videos = new Dictionary<string, Video>();
        private readonly Dictionary<string, byte[]> pictures = new Dictionary<string, byte[]>();
        private readonly Random random = new Random();
        private HttpHost http;
        private bool stopping;
        private long counter = 5000;

        public Server() : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.txt")) { }

        public Server(string usersFile)
        {
            foreach (string raw in File.ReadAllLines(usersFile))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] f = line.Split('|');
                var u = new User { Id = long.Parse(f[0]), Email = f[1].Trim(), Password = f[2], Name = f[3].Trim() };
                u.Friends.AddRange(Ids(f[4]));
                if (f.Length > 5)
                    foreach (string l in f[5].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int colon = l.IndexOf(':'), eq = l.IndexOf('=');
                        var list = new FList { Id = long.Parse(l.Substring(0, colon)), Name = l.Substring(colon + 1, eq - colon - 1) };
                        list.Members.AddRange(Ids(l.Substring(eq + 1)));
                        u.Lists.Add(list);
                    }
                if (f.Length > 6 && f[6].Trim().Length > 0) SetStatus(u, f[6].Trim());
                users[u.Id] = u;
            }
            foreach (User u in users.Values)
                foreach (long id in u.Friends)
                    if (users.ContainsKey(id) && !users[id].Friends.Contains(u.Id)) users[id].Friends.Add(u.Id);
        }

        private static IEnumerable<long> Ids(string s)
        {
            return s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => long.Parse(x.Trim()));
        }

        public int Port { get { return http.Port; } }

        public void Start(int port)
        {
            stopping = false;
            http = new HttpHost(Handle, BodyProgress);
            http.Start(port);
            new Thread(Presence) { IsBackground = true, Name = "ChatServer presence" }.Start();
        }

        public void Stop()
        {
            lock (L) { stopping = true; Monitor.PulseAll(L); }
            http.Stop();
        }

        // What the tests may look at: the state the client's jobs change.
        public string StatusOf(long uid) { lock (L) return users[uid].Status; }
        public string PictureOf(long uid) { lock (L) return PicUrl(users[uid]); }
        public int PhotosOn(long wall) { lock (L) return photos.Count(p => p.Wall == wall); }
        public int VideoBytes(string videoId) { lock (L) return videos.TryGetValue(videoId, out var v) && v.Data != null ? v.Data.Length : -1; }

        public static void Main(string[] args)
        {
            var s = args.Length > 1 ? new Server(args[1]) : new Server();
            s.Start(args.Length > 0 ? int.Parse(args[0]) : 8089);
            Console.WriteLine("Chat service stand-in listening on http://127.0.0.1:" + s.Port + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        // ---------------------------------------------------------------- dispatch

        private Response Handle(Request r)
        {
            string p = r.Path;
            if (p.StartsWith("/pics/")) return Picture(p);
            lock (L)
            {
                Session s = Find(r);
                switch (p)
                {
                    case "/login.php": return r.Method == "POST" ? SignIn(r) : LoginPage("", null);
                    case "/":
                    case "/home.php": return s == null ? LoginPage("", null) : Home(s.User, s);
                    case "/profile.php": return Profile(r);
                    case "/pull": return Pull(r);
                    case "/ajax/chat/user_info.php": return UserInfo(r);
                    case "/video/upload_popup.php":
                        return new Response("<html><body><form action=\"http://vupload.facebook.com/video/upload_receiver.php?v=" + H(r["video_id"]) + "\" method=\"post\" enctype=\"multipart/form-data\">" +
                            Input("video_id", r["video_id"]) + "<input type=\"file\" name=\"file_baby\"></form></body></html>");
                    case "/video/upload_progress.php":
                        if (!videos.TryGetValue(r["v"] ?? "", out var pv)) break;
                        return new Response("<script>window.top.VideoUploadProgress.getInstance().update_progress(" + pv.Got + "," + pv.Total + ",0,0);</script>");
                }
                if (s == null) return p.StartsWith("/ajax/") ? new Response("for (;;);{\"error\":1357001,\"errorSummary\":\"Not Logged In\",\"errorDescription\":\"Please log in to continue.\",\"payload\":null}") : LoginPage("", null);
                User u = s.User;
                switch (p)
                {
                    case "/ajax/chat/privacy/visibility.php": u.Visible = r["visibility"] != "0"; break;
                    case "/ajax/presence/reconnect.php": return Reconnect(u);
                    case "/ajax/presence/update.php": return Ajax(D("notifications", D("countNew", u.CountNew.ToString(), "inboxCount", u.Inbox.Count(m => !m.Read).ToString()), "buddy_list", D("listChanged", J(BuddyList(u)) != s.LastBuddy)));
                    case "/ajax/chat/buddy_list.php": return BuddyList(s);
                    case "/ajax/mercury/send_messages.php": return Send(u, r);
                    case "/ajax/mercury/thread_info.php": return ThreadInfo(u, r);
                    case "/ajax/chat/settings.php":
                        if (long.TryParse(r["clear_history_id"], out long other)) u.History.RemoveAll(m => m.From == other || m.To == other);
                        break;
                    case "/a/home.php":
                        if (r["clear"] == "1") SetStatus(u, "");
                        else if (!string.IsNullOrEmpty(r["status"])) SetStatus(u, r["status"]);
                        return new Response("<html><body><div id=\"status\">" + H(u.Status) + "</div></body></html>");
                    case "/ajax/chat/privacy/settings_dialog.php": return ListsDialog(u);
                    case "/ajax/chat/buddy_list_settings.php":
                        foreach (FList l in u.Lists.Where(l => l.Id.ToString() == r["flids[0]"])) l.On = r["online_to_list"] == "1";
                        break;
                    case "/ajax/chat/privacy/list_based_settings.php": return ListBased(u, r);
                    case "/ajax/chat/privacy/online_policy.php":
                        if (r["online_policy"] == "0" && u.OthersOn) u.Lists.ForEach(l => l.On = false);  // an empty whitelist came before
                        u.OthersOn = r["online_policy"] != "0";
                        break;
                    case "/ajax/intent.php": return Intent(u, r);
                    case "/ajax/ufi/modify.php": return Modify(u, r);
                    case "/ajax/presence/notifications_read.php": u.CountNew = 0; break;
                    case "/editprofile.php":
                        return new Response("<html><body><img id=\"profile_pic\" src=\"" + PicUrl(u) + "\"><form action=\"http://upload.facebook.com/pic_upload.php\" method=\"post\" enctype=\"multipart/form-data\">" +
                            Input("fb_dtsg", s.Dtsg) + Input("post_form_id", s.Pfi) + Input("id", u.Id.ToString()) + Input("type", "profile") + "<input type=\"file\" name=\"pic\"></form></body></html>");
                    case "/pic_upload.php": return PicUpload(u, r);
                    case "/photos_upload.php": return PhotoUpload(u, r);
                    case "/ajax/motion_upload.php":
                        var v = new Video { Id = (++counter).ToString(), Owner = u.Id, Notify = r["enable_process_notification"] == "1" };
                        videos[v.Id] = v;
                        return Ajax(D("video_id", v.Id));
                    case "/video/upload_receiver.php": return VideoUpload(u, r);
                    case "/ajax/messaging/upload.php": return Attachment(u, r);
                    case "/ajax/messaging/send.php": return InboxSend(u, r);
                    case "/inbox/":
                        var rows = u.Inbox.Select(m => "<div class=\"msg\"><b>" + H(users[m.From].Name) + "</b> " + H(m.Text) + "</div>");
                        u.Inbox.ForEach(m => m.Read = true);
                        return new Response("<html><body><h1>Inbox</h1>" + string.Concat(rows) + "</body></html>");
                }
                return Empty();
            }
        }

        // The session a request belongs to: its fb_dtsg or post_form_id, else its session cookie, else __user.
        private Session Find(Request r)
        {
            string v;
            Session s = null;
            if ((v = r["fb_dtsg"]) != null) s = sessions.Values.FirstOrDefault(x => x.Dtsg == v);
            if (s == null && (v = r["post_form_id"]) != null) s = sessions.Values.FirstOrDefault(x => x.Pfi == v);
            if (s == null && (v = r.Cookie("xs")) != null) sessions.TryGetValue(v, out s);
            if (s == null && (v = r["__user"]) != null) s = sessions.Values.LastOrDefault(x => x.User.Id.ToString() == v);
            return s;
        }

        // ---------------------------------------------------------------- sign in

        private Response LoginPage(string email, string error)
        {
            return new Response("<html><head><title>Log In</title></head><body>" +
                (error == null ? "" : "<div id=\"standard_error\">" + H(error) + "</div>") +
                "<form id=\"login_form\" method=\"post\" action=\"https://login.facebook.com/login.php?login_attempt=1\">" +
                Input("lsd", Token(5)) + "<input type=\"text\" name=\"email\" value=\"" + H(email) + "\">" +
                "<input type=\"password\" name=\"pass\" value=\"\"><input type=\"checkbox\" name=\"persistent\" value=\"1\">" +
                "<input type=\"submit\" name=\"login\" value=\"Log In\"></form></body></html>");
        }

        private Response SignIn(Request r)
        {
            string email = (r["email"] ?? "").Trim();
            User u = users.Values.FirstOrDefault(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase));
            if (u == null) return LoginPage(email, "The email address you entered does not belong to any account.");
            if (u.Password != r["pass"]) return LoginPage(email, "The password you entered is incorrect. Please try again.");
            var s = new Session { Token = Token(16), Dtsg = "AQ" + Token(6), Pfi = Token(16), User = u };
            sessions[s.Token] = s;
            var resp = new Response("<html><body><script>window.location.replace(\"/home.php\");</script>Welcome, " + H(u.Name) + ".</body></html>");
            resp.Cookies.Add("xs=" + s.Token + "; path=/; domain=.facebook.com; httponly");
            return resp;
        }

        private Response Home(User u, Session s)
        {
            return new Response("<html><head><title>Home</title></head><body><div id=\"blueBar\">" + H(u.Name) + "</div>" +
                "<form id=\"composer\" method=\"post\" action=\"/ajax/updatestatus.php\">" + Input("fb_dtsg", s.Dtsg) + Input("post_form_id", s.Pfi) +
                Input("targetid", u.Id.ToString()) + "</form><script>Env={user:" + u.Id + "};new Presence(\"" + u.Id + "\");" +
                "window.ChatUserInfos = " + J(D(u.Id.ToString(), D("name", u.Name, "thumbSrc", PicUrl(u)))) + ";</script></body></html>");
        }

        private Response Profile(Request r)
        {
            if (!long.TryParse(r["id"], out long id) || !users.TryGetValue(id, out User u)) return Empty();
            return new Response("<html><body><h1>" + H(u.Name) + "</h1><img id=\"profile_pic\" src=\"" + PicUrl(u) + "\" alt=\"" + H(u.Name) + "\"></body></html>");
        }

        // ---------------------------------------------------------------- presence and the chat channel

        // 2 online, 1 away, 0 offline: online while it polls, away for a while after, or while its pull says idle.
        private int State(User u)
        {
            TimeSpan since = DateTime.UtcNow - u.LastPoll;
            if (u.Held > 0 || since < OnlineWindow) return u.Idle ? 1 : 2;
            return since < AwayWindow ? 1 : 0;
        }

        // f shows itself to v: v is in one of f's lists that is on, or in none and f is on to other friends.
        private bool Shows(User f, User v)
        {
            if (!f.Visible) return false;
            var lists = f.Lists.Where(l => l.Members.Contains(v.Id)).ToList();
            return lists.Count == 0 ? f.OthersOn : lists.Any(l => l.On);
        }

        // The state of friend f as viewer v sees it (hiding from someone hides them too).
        private int StateFor(User v, User f)
        {
            return Shows(f, v) && Shows(v, f) ? State(f) : 0;
        }

        private IEnumerable<User> FriendsOf(User u)
        {
            return u.Friends.Where(users.ContainsKey).Select(id => users[id]);
        }

        private void Push(User to, object element)
        {
            to.Channel.Add(element);
            Monitor.PulseAll(L);
        }

        private static object Overlay(long uid, int state)
        {
            return D("type", "buddylist_overlay", "overlay", D(uid.ToString(), D("a", state.ToString())));
        }

        // Tells the friends who are on of every change in how they see a user (its state or its list settings).
        private void Presence()
        {
            HttpHost mine = http;
            while (!stopping && http == mine)
            {
                lock (L)
                    foreach (User u in users.Values)
                        foreach (User f in FriendsOf(u))
                        {
                            int st = StateFor(f, u);
                            if (State(f) == 0 || u.Told.TryGetValue(f.Id, out int told) && told == st) continue;
                            u.Told[f.Id] = st;
                            Push(f, Overlay(u.Id, st));
                        }
                Thread.Sleep(1000);
            }
        }

        private Response Reconnect(User u)
        {
            int seq = u.Channel.Count;
            var overlay = new Dictionary<string, object>();
            foreach (User f in FriendsOf(u)) overlay[f.Id.ToString()] = D("a", (f.Told[u.Id] = StateFor(u, f)).ToString());
            if (overlay.Count > 0) Push(u, D("type", "buddylist_overlay", "overlay", overlay));
            return Ajax(D("host", "pull", "port", Port.ToString(), "user_channel", "p_" + u.Id, "partition", "0", "seq", seq.ToString()));
        }

        // The long-poll: answers what the channel holds from seq on, else waits for it up to PullHold.
        private Response Pull(Request r)
        {
            string ch = r["channel"] ?? "";
            User u = null;
            if (ch.StartsWith("p_") && long.TryParse(ch.Substring(2), out long id)) users.TryGetValue(id, out u);
            if (u == null || !sessions.Values.Any(x => x.User == u)) return new Response("for (;;);{\"t\":\"fullReload\"}");
            if (!long.TryParse(r["seq"], out long seq) || seq < 0) seq = u.Channel.Count;
            u.Idle = r["state"] != null && r["state"] != "active";
            u.LastPoll = DateTime.UtcNow;
            if (seq > u.Channel.Count) return Continue(u.Channel.Count);
            DateTime until = DateTime.UtcNow + PullHold;
            u.Held++;
            try
            {
                while (seq >= u.Channel.Count && !stopping)
                {
                    TimeSpan left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) break;
                    Monitor.Wait(L, left);
                }
            }
            finally
            {
                u.Held--;
                u.LastPoll = DateTime.UtcNow;
            }
            if (seq >= u.Channel.Count) return Continue(seq);
            return new Response("for (;;);" + J(D("t", "msg", "s", u.Channel.Count.ToString(), "ms", u.Channel.Skip((int)seq).ToList())));
        }

        private static Response Continue(long seq)
        {
            return new Response("for (;;);{\"t\":\"continue\",\"seq\":\"" + seq + "\"}");
        }

        // ---------------------------------------------------------------- buddy list and lists

        private Dictionary<string, object> BuddyList(User u)
        {
            var avail = new Dictionary<string, object>();
            var infos = new Dictionary<string, object>();
            foreach (User f in FriendsOf(u))
            {
                int st = StateFor(u, f);
                if (st > 0) avail[f.Id.ToString()] = D("i", st == 1, "fl", u.Lists.Where(l => l.Members.Contains(f.Id)).Select(l => l.Id.ToString()).ToList());
                var info = D("name", f.Name, "thumbSrc", PicUrl(f), "status", f.Status);
                if (f.StatusTime > 0) info["statusTime"] = f.StatusTime.ToString();
                infos[f.Id.ToString()] = info;
            }
            var fl = new Dictionary<string, object>();
            foreach (FList l in u.Lists) fl[l.Id.ToString()] = D("n", l.Name, "o", l.On ? "1" : "0");
            return D("nowAvailableList", avail, "userInfos", infos, "flData", fl, "mobile_friends", new List<object>());
        }

        private Response BuddyList(Session s)
        {
            var b = BuddyList(s.User);
            string text = J(b);
            b["listChanged"] = text != s.LastBuddy;
            s.LastBuddy = text;
            return Ajax(D("buddy_list", b));
        }

        private Response ListsDialog(User u)
        {
            var lists = new Dictionary<string, object>();
            foreach (FList l in u.Lists) lists[l.Id.ToString()] = D("name", l.Name, "members", l.Members.ToDictionary(m => m.ToString(), m => (object)1));
            var on = u.Lists.Where(l => l.On).Select(l => l.Id.ToString()).ToList();
            var off = u.Lists.Where(l => !l.On).Select(l => l.Id.ToString()).ToList();
            return Ajax(D("lists", lists, "blacklist", u.OthersOn ? off : new List<string>(), "whitelist", u.OthersOn ? new List<string>() : on));
        }

        private Response ListBased(User u, Request r)
        {
            var black = r.Fields.Where(kv => kv.Key.StartsWith("blacklist_ids[")).Select(kv => kv.Value).ToList();
            var white = r.Fields.Where(kv => kv.Key.StartsWith("whitelist_ids[")).Select(kv => kv.Value).ToList();
            u.OthersOn = white.Count == 0;
            foreach (FList l in u.Lists) l.On = white.Count > 0 ? white.Contains(l.Id.ToString()) : !black.Contains(l.Id.ToString());
            var avail = new Dictionary<string, object>();
            foreach (User f in FriendsOf(u)) avail[f.Id.ToString()] = StateFor(u, f) > 0 ? 1 : 0;
            return Ajax(D("user_availabilities", avail));
        }

        private Response UserInfo(Request r)
        {
            var profiles = new Dictionary<string, object>();
            foreach (var kv in r.QueryFields.Concat(r.Fields))
                if (kv.Key.StartsWith("ids[") && long.TryParse(kv.Value, out long id) && users.TryGetValue(id, out User f))
                    profiles[kv.Value] = D("name", f.Name, "thumbSrc", PicUrl(f), "type", "user");
            return Ajax(D("profiles", profiles));
        }

        // ---------------------------------------------------------------- messages

        private Response Send(User u, Request r)
        {
            string text = r["message_batch[0][body]"] ?? "";
            string to = (r["message_batch[0][specific_to_list][0]"] ?? "").Replace("fbid:", "");
            if (!long.TryParse(to, out long tid) || !users.TryGetValue(tid, out User t) || !u.Friends.Contains(tid))
                return Refuse("You can only chat with your friends.");
            if (StateFor(u, t) == 0) return Refuse(t.Name + " is offline. Your message was not sent.");
            if (text.Length == 0) return Ajax(D("actions", new List<object>()));
            var m = new Msg { Id = "mid." + (++counter), From = u.Id, To = t.Id, Text = text, Time = Now() };
            u.History.Add(m);
            t.History.Add(m);
            Push(t, D("type", "msg", "from", u.Id.ToString(), "from_name", u.Name, "to", t.Id.ToString(), "to_name", t.Name,
                "msg", D("text", text, "time", m.Time.ToString(), "msgID", m.Id)));
            return Ajax(D("actions", new List<object> { D("message_id", m.Id, "timestamp", m.Time.ToString()) }));
        }

        private static Response Refuse(string why)
        {
            return new Response("for (;;);" + J(D("error", 1356003, "errorSummary", "Message not sent", "errorDescription", why, "payload", null)));
        }

        private Response ThreadInfo(User u, Request r)
        {
            long.TryParse(r["threads[user_ids][0]"], out long other);
            if (!int.TryParse(r["messages[user_ids][" + other + "][limit]"], out int limit)) limit = 50;
            int.TryParse(r["messages[user_ids][" + other + "][offset]"], out int offset);
            var thread = u.History.Where(m => m.From == other || m.To == other).ToList();
            int end = Math.Max(0, thread.Count - offset), start = Math.Max(0, end - limit);
            var actions = thread.Skip(start).Take(end - start).Select(m => (object)D("message_id", m.Id, "author", "fbid:" + m.From, "body", m.Text, "timestamp", m.Time.ToString())).ToList();
            return Ajax(D("actions", actions));
        }

        private Response Attachment(User u, Request r)
        {
            if (!r.Files.TryGetValue("attachment", out HttpFile file)) return Empty();
            var p = new Photo { From = u.Id, Wall = 0, Data = file.Data };
            photos.Add(p);
            return Ajax(D("metadata", D("fbid", (++counter).ToString(), "filename", file.FileName, "size", file.Data.Length.ToString()), "uploadID", counter.ToString()));
        }

        private Response InboxSend(User u, Request r)
        {
            if (!long.TryParse(r["recipients[0]"], out long to) || !users.TryGetValue(to, out User t)) return Empty();
            string text = r["body"] ?? "";
            Match file = Regex.Match(r["files[0]"] ?? "", "\"filename\":\"([^\"]*)\"");
            if (file.Success) text = (text + " [" + file.Groups[1].Value + "]").Trim();
            t.Inbox.Add(new Msg { Id = "mid." + (++counter), From = u.Id, To = to, Text = text, Time = Now() });
            return Empty();
        }

        // ---------------------------------------------------------------- statuses, stories, notifications

        private void SetStatus(User u, string text)
        {
            u.Status = text;
            u.StatusTime = text.Length == 0 ? 0 : Now() / 1000;
            // The story is published a second after the status is set, so the client's feed takes it as newer.
            if (text.Length > 0) stories.Add(new Story { Fbid = ++counter, Owner = u.Id, Time = u.StatusTime + 1, Text = text });
        }

        private void Notify(User to, string markup)
        {
            to.CountNew++;
            Push(to, D("type", "notification", "markup", markup));
        }

        private Response Intent(User u, Request r)
        {
            long.TryParse(r["newest"], out long newest);
            var html = new StringBuilder();
            var shown = stories.Where(st => (st.Owner == u.Id || u.Friends.Contains(st.Owner)) && st.Time > newest)
                .OrderByDescending(st => st.Fbid).Take(40).ToList();
            foreach (Story st in shown)
            {
                User o = users[st.Owner];
                DateTime when = DateTime.SpecifyKind(new DateTime(1970, 1, 1), DateTimeKind.Utc).AddSeconds(st.Time);
                html.Append("<div class=\"storyContent\"><img class=\"profilePic img\" src=\"" + PicUrl(o) + "\" alt=\"" + H(o.Name) + "\">" +
                    "<h6><div class=\"actorName actorDescription\">" + H(o.Name) + "</div> <span class=\"messageBody\">" + H(st.Text) + "</span></h6><form>" + Input("feedback_params", J(D("target_fbid", st.Fbid.ToString(), "actor", o.Id.ToString()))) +
                    "<abbr data-date=\"" + when.ToString("u") + "\" title=\"" + when.ToString("R") + "\">" + st.Likes.Count + " likes</abbr>" +
                    Input("view_all", st.Comments.ToString()) + "</form></div>");
            }
            return Ajax(D("html", html.ToString(), "newestStoryTime", shown.Count > 0 ? shown.Max(st => st.Time) : newest));
        }

        private Response Modify(User u, Request r)
        {
            Match m = Regex.Match(r["feedback_params"] ?? "", "\"target_fbid\"\\s*:\\s*\"?(\\d+)");
            Story st = m.Success ? stories.FirstOrDefault(x => x.Fbid.ToString() == m.Groups[1].Value) : null;
            if (st == null) return Empty();
            User owner = users[st.Owner];
            string comment = r["add_comment_text"];
            if (!string.IsNullOrEmpty(comment))
            {
                st.Comments++;
                if (owner != u) Notify(owner, u.Name + " commented on your status: \"" + comment + "\"");
            }
            else if (r["like"] != null && st.Likes.Add(u.Id) && owner != u) Notify(owner, u.Name + " likes your status.");
            return Ajax(D("likes", st.Likes.Count, "comments", st.Comments));
        }

        // ---------------------------------------------------------------- pictures and uploads

        private string PicUrl(User u)
        {
            return "http://www.facebook.com/pics/q" + u.Id + "_" + u.PicVersion + "." + u.PicExt;
        }

        // /pics/q<uid>_<n>.<ext> (thumbnail) or n<uid>_<n>.<ext> (large); a user's first picture is a coloured square.
        private Response Picture(string path)
        {
            Match m = Regex.Match(path, "^/pics/([qn])(\\d+)_(\\d+)\\.(\\w+)$");
            if (!m.Success) return Empty();
            string key = m.Groups[2].Value + "_" + m.Groups[3].Value;
            lock (L)
            {
                if (!pictures.TryGetValue(key, out byte[] data) && m.Groups[3].Value == "1" && users.ContainsKey(long.Parse(m.Groups[2].Value)))
                {
                    int size = m.Groups[1].Value == "q" ? 50 : 100;
                    var rnd = new Random(int.Parse(m.Groups[2].Value));
                    using (var bmp = new Bitmap(size, size))
                    using (var g = Graphics.FromImage(bmp))
                    using (var ms = new MemoryStream())
                    {
                        g.Clear(Color.FromArgb(rnd.Next(40, 220), rnd.Next(40, 220), rnd.Next(40, 220)));
                        bmp.Save(ms, ImageFormat.Png);
                        return new Response(ms.ToArray(), "image/png");
                    }
                }
                if (data == null) return Empty();
                string ext = m.Groups[4].Value.ToLower();
                return new Response(data, ext == "png" ? "image/png" : ext == "gif" ? "image/gif" : "image/jpeg");
            }
        }

        private Response PicUpload(User u, Request r)
        {
            if (!r.Files.TryGetValue("pic", out HttpFile file) || file.Data.Length == 0) return Empty();
            string ext = Path.GetExtension(file.FileName ?? "").TrimStart('.').ToLower();
            u.PicExt = Regex.IsMatch(ext, "^(jpg|jpeg|png|gif|bmp)$") ? ext : "jpg";
            u.PicVersion++;
            // The upload is kept exactly as sent. The same bytes answer both the q and n sizes
            // because the key leaves out the size letter; the real service scales pictures to its
            // sizes instead.
            pictures[u.Id + "_" + u.PicVersion] = file.Data;
            return new Response("<html><body><img id=\"profile_pic\" src=\"" + PicUrl(u) + "\"></body></html>");
        }

        private Response PhotoUpload(User u, Request r)
        {
            if (!long.TryParse(r["profile_id"], out long wall)) wall = u.Id;
            if (!r.Files.TryGetValue("file1", out HttpFile file) || file.Data.Length == 0 || wall != u.Id && !u.Friends.Contains(wall))
                return new Response("<script>window.location.href=\"/?success=0&failure=1\";</script>");
            photos.Add(new Photo { From = u.Id, Wall = wall, Data = file.Data });
            if (wall != u.Id) Notify(users[wall], u.Name + " posted a photo on your wall.");
            return new Response("<script>window.location.href=\"/?success=1&failure=0&photos=" + photos.Count(p => p.Wall == wall) + "\";</script>");
        }

        private Response VideoUpload(User u, Request r)
        {
            if (!videos.TryGetValue(r["v"] ?? "", out Video v) || !r.Files.TryGetValue("file_baby", out HttpFile file)) return Empty();
            v.Data = file.Data;
            // The video counts as ready once its bytes are stored, with no processing step, so
            // progress jumps to complete and the ready notice goes out at once; the real service
            // processes a video before it can be watched.
            v.Got = v.Total = Math.Max(1, file.Data.Length);
            if (v.Notify) Notify(u, "Your video is ready to watch.");
            return new Response("<html><body><script>window.parent.location.href=\"/video/video.php?v=" + v.Id + "\";</script></body></html>");
        }

        // While a video's body arrives its progress counts up, short of 100 until the file is stored.
        private void BodyProgress(Request r, long got, long total)
        {
            if (!r.Path.EndsWith("/upload_receiver.php") || !r.QueryFields.TryGetValue("v", out string id)) return;
            lock (L)
                if (videos.TryGetValue(id, out Video v) && v.Data == null)
                {
                    v.Got = got;
                    v.Total = Math.Max(got, total) + 1;
                }
        }

        // ---------------------------------------------------------------- helpers

        private static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }

        private string Token(int bytes)
        {
            var b = new byte[bytes];
            lock (random) random.NextBytes(b);
            return string.Concat(b.Select(x => x.ToString("x2")));
        }

        private static Response Ajax(object payload) { return new Response("for (;;);" + J(D("error", 0, "payload", payload))); }

        private static Response Empty() { return Ajax(null); }

        private static string Input(string name, string value)
        {
            return "<input type=\"hidden\" name=\"" + name + "\" value=\"" + H(value) + "\">";
        }

        private static string H(string s)
        {
            return WebUtility.HtmlEncode(s ?? "");
        }

        private static Dictionary<string, object> D(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        private static string J(object o)
        {
            switch (o)
            {
                case null: return "null";
                case string s:
                    var sb = new StringBuilder("\"");
                    foreach (char c in s)
                        if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                        else if (c < ' ') sb.AppendFormat("\\u{0:x4}", (int)c);
                        else sb.Append(c);
                    return sb.Append('"').ToString();
                case bool b: return b ? "true" : "false";
                case int _:
                case long _: return o.ToString();
                case Dictionary<string, object> d: return "{" + string.Join(",", d.Select(kv => J(kv.Key) + ":" + J(kv.Value))) + "}";
                case System.Collections.IEnumerable e: return "[" + string.Join(",", e.Cast<object>().Select(J)) + "]";
            }
            return J(o.ToString());
        }
    }
}
