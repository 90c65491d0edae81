/*
 * Drives a chat and presence session with Facebook's web endpoints by reading HTML forms and
 * posting the same fields the site's own pages send. Login gets the fb_dtsg and post_form_id
 * tokens through one shared HTTPWorker. A heartbeat thread then keeps the session alive and starts
 * a long-poll chat thread and a periodic buddy-list thread once handlers are registered. Those
 * threads fill the shared friends dictionary and raise the events, while the public methods post
 * messages, statuses and uploads with the same tokens. A null fb_dtsg marks the session as lost
 * and makes the heartbeat log in again.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using Valnerel.HTTP;
using NetServ.Net.Json;
using Valnerel.Types;
using System.Globalization;

namespace Valnerel
{
    public class FacebookClient
    {
        public static string protocol = "http";
        /// <summary>
        /// While true, FriendThread refreshes the buddy list as soon as more than 60 seconds have
        /// passed since the last refresh. While false, it waits until more than 250 seconds have
        /// passed.
        /// </summary>
        public bool NeedFriendsUpdate
        {
            set
            {
                needFriendsUpdate = value;
            }
            get
            {
                return needFriendsUpdate;
            }
        }

        /// <summary>
        /// One generator for all instances. rand32 draws from it for the per-instance clientid and
        /// for each pull request's cb value.
        /// </summary>
        private static Random random = new Random();
        /// <summary>
        /// Set by HeartbeatThread and by Logout(true) so the next Login runs the full form login
        /// even when an owner is already cached. Login clears it before doing so.
        /// </summary>
        private bool forceReconnect;
        /// <summary>
        /// Only read together with fb_dtsg, for the quick session test at the start of Login. No
        /// code in this class assigns it, so a caller that wants the quick path must restore it
        /// along with a saved fb_dtsg.
        /// </summary>
        public string ownerId;
        /// <summary>
        /// Set by PostVideo before its upload threads start. motionUpload reads videoId from it, so
        /// it always refers to the most recent upload.
        /// </summary>
        public videoMsg VideoMsg;
        /// <summary>
        /// UTC epoch base for EpochToDate and for the millisecond phstamp that SendChatMessage
        /// sends.
        /// </summary>
        private static DateTime unixZero = DateTime.SpecifyKind(new DateTime(1970, 1, 1, 0, 0, 0), DateTimeKind.Utc);
        /// <summary>
        /// Login builds chatHttp and sendHttp from http after logging in. ChatThread and
        /// SendChatMessage use them instead of http, so the long poll and message sends do not
        /// queue behind lock(http). Logout(true) cancels them and sets them to null.
        /// </summary>
        public HTTPWorker chatHttp;
        public HTTPWorker sendHttp;
        /// <summary>
        /// Null until Login runs. Login, GetOwner and the chat thread fill in UserID, and nearly
        /// every request builder reads owner.UserID, so those methods need a completed Login first.
        /// </summary>
        private OwnerInformation owner;
        public string username;
        /// <summary>
        /// Kept so HeartbeatThread can log in again without the caller. addElements puts it into
        /// the form's pass field.
        /// </summary>
        private string password;
        public string gender = "";
        /// <summary>
        /// Main worker shared by most requests. Each use is wrapped in lock(http) because
        /// SetTarget, the AddValue calls and ResponseText together build and send one request, and
        /// another thread must not interleave its own fields into it.
        /// </summary>
        public HTTPWorker http = new HTTPWorker();
        private static Regex htmlMatcher = new Regex("<.*?>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        /// <summary>
        /// Each thread field is null while its thread is not running. HeartbeatThread checks
        /// chatThread and friendThread for null and starts a replacement, and the threads set their
        /// own field to null when they end.
        /// </summary>
        private Thread chatThread;
        private Thread friendThread;
        private Thread uploadThread;
        public Thread heartbeatThread;
        /// <summary>
        /// Hidden form token read from the home page. It is reset to null when the page lacks it,
        /// and every request builder then leaves the field out.
        /// </summary>
        public string postFormId;
        /// <summary>
        /// Session token read from the home page. ConnectedToWebsite is true exactly when it is
        /// non-null. Any thread that sees the session end sets it to null, which makes
        /// HeartbeatThread log in again.
        /// </summary>
        public string fb_dtsg;
        /// <summary>
        /// Backing field for AppMinimized.
        /// </summary>
        private bool appMinimized;
        /// <summary>
        /// Gates titleEvent and the ticker and story-feed polls that FriendThread makes after each
        /// buddy-list refresh.
        /// </summary>
        public bool statusFeed;
        public DateTime birthday;

        /// <summary>
        /// Starts true, so the first buddy-list refresh happens as soon as FriendThread sees 60
        /// seconds elapsed.
        /// </summary>
        private bool needFriendsUpdate = true;
        /// <summary>
        /// True until the first non-empty reply to presence/update. After that, FriendThread skips
        /// that request and goes straight to buddy_list.php.
        /// </summary>
        private bool needNotifications = true;
        /// <summary>
        /// When false, friends reported offline are removed from the friends dictionary, and
        /// unknown actors in ticker stories are not looked up.
        /// </summary>
        public bool showOffline = true;
        /// <summary>
        /// Controls whether FriendThread loads the buddy list's mobile_friends array through
        /// getUserInfosToList.
        /// </summary>
        public bool showMobile = true;
        /// <summary>
        /// When true, the first buddy list also triggers getListsFromServer. When false,
        /// FriendThread switches every list that is off back on and pushes that to the server.
        /// </summary>
        public bool useLists = true;
        /// <summary>
        /// Ensures getListsFromServer runs only after the first successful buddy list.
        /// </summary>
        private bool firstBuddyList = true;
        /// <summary>
        /// Called on the chat thread for typing notices from friends already in the dictionary,
        /// after their typing flag and Online status are set.
        /// </summary>
        public Typing userTyping;
        /// <summary>
        /// Edge length in pixels of the square thumbnail. fetchImage shrinks any picture taller
        /// than this with ResizeImage.
        /// </summary>
        public int imageSize = 50;

        public delegate void Typing(FriendInformation friend);

        /// <summary>
        /// Lowers the friend thread to the lowest priority while minimized and restores Normal
        /// otherwise. The setting only affects a thread that already exists, so a friend thread
        /// started later runs at default priority.
        /// </summary>
        public bool AppMinimized
        {
            set
            {
                if (value)
                {
                    //lower priority if minimized to reduce overhead
                    if (friendThread != null) friendThread.Priority = System.Threading.ThreadPriority.Lowest;
                }
                else if (friendThread != null) friendThread.Priority = System.Threading.ThreadPriority.Normal;
                appMinimized = value;
            }
            get
            {
                return appMinimized;
            }
        }

        /// <summary>
        /// Events are raised on the background threads, mostly through SendEvent, so subscribers
        /// run off the UI thread. Registering handlers on GotChatMessage and FriendUpdated is what
        /// makes HeartbeatThread start the chat and friend threads.
        /// </summary>
        public event EventHandler<OwnerEventArgs> OwnerUpdated;
        public event EventHandler<FriendChatInfoEventArgs> UpdateChatInfo;
        public event EventHandler<FriendUpdatedEventArgs> FriendUpdated;
        /// <summary>
        /// Invoked directly, not through SendEvent, by PostVideo and motionUpload. A value of -1
        /// signals a failed upload.
        /// </summary>
        public event EventHandler<ProgressBarEventArgs> ProgressBarUpdate;
        public event EventHandler<ChatMessageEventArgs> GotChatMessage;

        /// <summary>
        /// Friend cache keyed by user id and shared by all threads. Adds and removes are done under
        /// lock(friends), and the Friends property copies it under the same lock.
        /// </summary>
        private Dictionary<long, FriendInformation> friends = new Dictionary<long, FriendInformation>();
        /// <summary>
        /// Friend lists keyed by list id. The -1 entry, "Other Friends", is created by
        /// getListsFromServer, and updateLists uses its state to choose between blacklist and
        /// whitelist mode.
        /// </summary>
        public Dictionary<long, FriendList> lists = new Dictionary<long, FriendList>();
        /// <summary>
        /// True until the first tickerHeartBeat. FriendThread passes it as that call's fullpoll
        /// flag.
        /// </summary>
        private bool firstPoll = true;

        /// <summary>
        /// Folder of cached thumbnails beside the executable. fetchImage reads and writes it,
        /// HeartbeatThread saves the owner's picture there, and ClearThumbs prunes it.
        /// </summary>
        public string thumbPath;

        /// <summary>
        /// Builds the thumbs folder path from the executing assembly's CodeBase, which is a file
        /// URI, so the combined path starts with "file:". When that folder does not exist, the
        /// prefix and leading backslashes are stripped before the folder is created; for example
        /// "file:\C:\App\thumbs" becomes "C:\App\thumbs". ClearThumbs then deletes stale cached
        /// pictures.
        /// </summary>
        public FacebookClient()
        {
            thumbPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase), "thumbs");

            if (!Directory.Exists(thumbPath))
            {
                if (thumbPath.IndexOf("file:") != -1) thumbPath = thumbPath.Substring(5).TrimStart('\\');
                Directory.CreateDirectory(thumbPath);
            }

            ClearThumbs();
        }

        /// <summary>
        /// Stores the credentials for the parameterless Login and for later re-logins by the
        /// heartbeat.
        /// </summary>
        public FacebookClient(string User, string Password)
            : this()
        {
            username = User;
            password = Password;
        }

        /// <summary>
        /// Random clientid sent with every pull request of this instance. rand32 draws it once,
        /// when the object is built.
        /// </summary>
        private double magicNumber = rand32();

        /// <summary>
        /// Calls the handler with this client as sender and swallows any exception a subscriber
        /// throws, so a failing handler cannot end the background thread that raised the event. A
        /// null handler is skipped.
        /// </summary>
        private void SendEvent<TEventArgs>(EventHandler<TEventArgs> handler, TEventArgs args) where TEventArgs : EventArgs
        {
            try
            {
                if (handler != null) handler(this, args);
            }
            catch { }
        }

        /// <summary>
        /// Logs in with the credentials given to the constructor or to an earlier Login call.
        /// </summary>
        public OwnerInformation Login()
        {
            return Login(username, password);
        }

        /// <summary>
        /// Returns the owner after making sure a session and its background threads exist. It
        /// throws LoginException when the form login or the home page fails, and returns null when
        /// the home page has no input fields. The work runs under lock(this), so a heartbeat
        /// re-login and a caller's login cannot overlap. Failures after the session is set up are
        /// swallowed, and the current owner is returned.
        /// </summary>
        public OwnerInformation Login(string username, string password)
        {
            // Process-wide settings: up to five concurrent connections per host, so the long poll,
            // sends and buddy-list requests can run side by side, and no Expect: 100-continue
            // handshake on POST requests.
            ServicePointManager.DefaultConnectionLimit = 5;
            ServicePointManager.Expect100Continue = false;

            lock (this)
            {
                // Recycle cached sessions for save time
                if (ConnectedToWebsite)
                {
                    // While fb_dtsg is still set, a cached owner is returned at once. Only a
                    // missing heartbeat is restarted.
                    if (owner != null && heartbeatThread == null)
                    {
                        heartbeatThread = new Thread(new ThreadStart(HeartbeatThread));
                        heartbeatThread.IsBackground = true;
                        heartbeatThread.Start();
                    }
                    if (owner != null) return owner;
                }

                string resp = null;
                this.username = username;
                this.password = password;
                try
                {
                    // Stops the old chat and friend threads and cancels in-flight requests on all
                    // three workers before they are replaced. Errors here are ignored.
                    if (chatThread != null) chatThread.Abort();
                    if (friendThread != null) friendThread.Abort();
                    if (http != null) lock (http) http.CancelRequest();
                    if (chatHttp != null) lock (chatHttp) chatHttp.CancelRequest();
                    if (sendHttp != null) lock (sendHttp) sendHttp.CancelRequest();
                    sendHttp = null;
                    chatHttp = null;
                    chatThread = null;
                    friendThread = null;

                }
                catch { };

                // Quick path when a saved fb_dtsg and ownerId exist: the visibility request tests
                // the old session. An empty reply, one of the listed error codes, the
                // not-logged-in text or the generic error text clears fb_dtsg. Otherwise the owner
                // is rebuilt from getUserInfo, and if that gives nothing, fb_dtsg is cleared too.
                if (!string.IsNullOrEmpty(fb_dtsg) && !string.IsNullOrEmpty(ownerId))
                {
                    string test = reconnect();
                    if (string.IsNullOrEmpty(test))
                    {
                        fb_dtsg = null;
                    }
                    else if (test.IndexOf("1357001") > -1)
                    {
                        fb_dtsg = null;
                    }
                    else if (test.IndexOf("1357004") > -1)
                    {
                        fb_dtsg = null;
                    }
                    else if (test.IndexOf("Not Logged In") > -1)
                    {
                        fb_dtsg = null;
                    }
                    else if (test.IndexOf("something went wrong") > -1)
                    {
                        fb_dtsg = null;
                    }
                    else if (!string.IsNullOrEmpty(ownerId))
                    {
                        FriendInformation fi = getUserInfo(long.Parse(ownerId));
                        if (fi != null)
                        {
                            owner = new OwnerInformation(fi.UserID, fi.Name, null, fi.PictureURL, null, DateTime.Now);
                        }
                    }
                    if (owner == null) fb_dtsg = null;
                }

                Dictionary<string, string> parsedResponse = null;
                // Full login, run when it is forced or when the quick path produced no owner.
                // Login(null) walks the login form, then home.php supplies post_form_id and
                // fb_dtsg from its inputs. A request that ends on an https URL switches both this
                // class's protocol and HTTPWorker's to https for all later requests.
                if (forceReconnect || owner == null)
                {
                    forceReconnect = false;
                    if (http == null) http = new HTTPWorker();
                    if (Login(null) == null) throw new LoginException("Failed logging in to Facebook");
                    resp = GetTarget(protocol + "://www.facebook.com/home.php", "/home.php");
                    if (string.IsNullOrEmpty(resp))
                    {
                        throw new LoginException("Failed connecting to chat");
                    }
                    if (http.Url.IndexOf("https://") > -1) HTTPWorker.protocol = protocol = "https";
                    try
                    {
                        parsedResponse = HTTPWorker.GetInputs(resp);
                        if (parsedResponse.Count > 0)
                        {
                            // An absent post_form_id is reset to null. An absent fb_dtsg keeps
                            // whatever value it had before.
                            if (parsedResponse.ContainsKey("post_form_id"))
                                this.postFormId = parsedResponse["post_form_id"];
                            else this.postFormId = null;
                            if (parsedResponse.ContainsKey("fb_dtsg"))
                                this.fb_dtsg = parsedResponse["fb_dtsg"];
                        }
                        else return null;
                    }
                    catch (Exception ey)
                    {
                        string erx = ey.Message;
                    }
                }

                try
                {
                    // Creates a placeholder owner named after the login when none exists. UserID 0
                    // means the id is not yet known.
                    if (owner == null) owner = new OwnerInformation(0, this.username, null, null, null, DateTime.Now);
                    JsonObject jInfos = null;
                    // The id comes from the targetid input if present. Otherwise it is the text
                    // after "new Presence(\"" (14 characters) up to the next quote. Otherwise it
                    // is the text after "{user:" up to the next comma, with quotes removed; for
                    // example "{user:\"42\",..." gives 42.
                    if (owner.UserID == 0)
                    {
                        try
                        {
                            int a = -1;
                            if (parsedResponse != null && parsedResponse.ContainsKey("targetid"))
                            {
                                owner.UserID = long.Parse(parsedResponse["targetid"]);
                            }
                            else if ((a = resp.IndexOf("new Presence(\"")) != -1)
                            {
                                string r = resp.Substring(a + 14);
                                r = r.Substring(0, r.IndexOf('"'));
                                owner.UserID = long.Parse(r);
                            }
                            else if ((a = resp.IndexOf("{user:")) != -1)
                            {
                                string r = resp.Substring(a + 6);
                                r = r.Substring(0, r.IndexOf(','));
                                r = r.Replace("\"", "");
                                owner.UserID = long.Parse(r);
                            }

                            // The ChatUserInfos block is cut out with backslashes removed and
                            // ended at "};", or at "}]," when that fails. ParseJSON starts at the
                            // first brace, so the prefix added here is skipped. The owner's entry
                            // supplies name, picture URL and gender, and a changed picture URL
                            // clears the cached picture.
                            if ((a = resp.IndexOf("ChatUserInfos")) != -1)
                            {
                                string r = resp.Substring(a + 15);
                                r = r.Replace(@"\", "");
                                try
                                {
                                    r = "\"userInfos\\\":" + r.Substring(0, r.IndexOf("};")) + "}";
                                }
                                catch
                                {
                                    try
                                    {
                                        r = "\"userInfos\\\":" + r.Substring(0, r.IndexOf("}],")) + "}";
                                    }
                                    catch { }
                                }
                                jInfos = ParseJSON(r) as JsonObject;
                                if (jInfos != null)
                                {
                                    JsonObject friendObject = null;
                                    foreach (string t in jInfos.Keys)
                                    {
                                        if (owner.UserID == long.Parse(t))
                                        {
                                            friendObject = (jInfos[t] as JsonObject);
                                            if (friendObject == null) break;
                                            IJsonType jt;
                                            if (friendObject.TryGetValue("name", out jt) && jt.JsonTypeCode != JsonTypeCode.Null)
                                                owner.Name = jt.ToString();
                                            if (friendObject.TryGetValue("thumbSrc", out jt) && jt.JsonTypeCode != JsonTypeCode.Null)
                                            {
                                                if (owner.PictureURL != jt.ToString()) Owner.Picture = null;
                                                owner.PictureURL = jt.ToString();
                                            }
                                            if (!friendObject.ContainsKey("gender")) break;
                                            gender = friendObject["gender"].ToString();
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                        // The visibility request is sent again whether or not the id was found,
                        // and its reply replaces resp.
                        resp = reconnect();
                    }

                    // From here on, ChatThread uses chatHttp and SendChatMessage uses sendHttp.
                    chatHttp = new HTTPWorker(http);
                    sendHttp = new HTTPWorker(http);

                    // The heartbeat is started only once. It in turn starts the chat and friend
                    // threads.
                    if (heartbeatThread == null)
                    {
                        heartbeatThread = new Thread(new ThreadStart(HeartbeatThread));
                        heartbeatThread.IsBackground = true;
                        heartbeatThread.Start();
                    }


                    // Copies the session cookies into the WinINet store on a separate foreground
                    // thread, so Login returns without waiting for it.
                    Thread tc = new Thread(new ThreadStart(cookiesThread));
                    tc.Start();

                    return owner;
                }
                catch (Exception e2)
                {
                    string ert = e2.Message;
                }
            }

            return owner;
        }

        /// <summary>
        /// Background supervisor that loops every five seconds. It ends with an OwnerUpdated(null)
        /// event when internetPresent fails and a handler is registered. It starts the chat and
        /// friend threads when their events have handlers and the threads are not running, loads
        /// and caches the owner's picture, and logs in again whenever fb_dtsg has been cleared. A
        /// session-ended exception clears fb_dtsg and loops again. An abort ends quietly. Any other
        /// exception shows a message box, clears fb_dtsg and ends the heartbeat.
        /// </summary>
        private void HeartbeatThread()
        {
            while (true)
            {
                try
                {
                    if (!internetPresent() && OwnerUpdated != null)
                    {
                        SendEvent(OwnerUpdated, new OwnerEventArgs(null, false));
                        break;
                    }

                    if (GotChatMessage != null && chatThread == null)
                    {
                        chatThread = new Thread(new ThreadStart(ChatThread));
                        chatThread.IsBackground = true;
                        chatThread.Name = "MessageReceiver";
                        chatThread.Start();
                        Thread.Sleep(1000);
                    }

                    if (FriendUpdated != null && friendThread == null)
                    {
                        friendThread = new Thread(new ThreadStart(FriendThread));
                        friendThread.IsBackground = true;
                        friendThread.Start();
                        Thread.Sleep(1000);
                    }

                    // The owner's picture is fetched under lock(owner). The saved copy in
                    // thumbPath is named after the login, and save errors are ignored.
                    if (owner.Picture == null && owner.PictureURL != null)
                    {
                        lock (owner)
                        {
                            owner.Picture = fetchImage(owner);
                        }
                        if (owner.Picture != null)
                        {
                            if (OwnerUpdated != null) SendEvent(OwnerUpdated, new OwnerEventArgs(owner, false));
                            try
                            {
                                owner.Picture.Save(Path.Combine(thumbPath, username + ".jpg"), ImageFormat.Jpeg);
                            }
                            catch { }
                        }
                    }
                    // Any thread that clears fb_dtsg ends up here. forceReconnect makes Login redo
                    // the form login even though an owner is already set.
                    if (fb_dtsg == null)
                    {
                        forceReconnect = true;
                        Login(username, password);
                    }
                    Thread.Sleep(5000);
                }
                catch (Exception e)
                {
                    if (e is ThreadAbortException)
                    {
                        heartbeatThread = null;
                        break;
                    }
                    else if (e is SessionTerminatedException)
                    {
                        fb_dtsg = null;
                        continue;
                    }
                    heartbeatThread = null;
                    fb_dtsg = null;
                    MessageBox.Show(e.Message);
                    break;
                }
            }
        }

        /// <summary>
        /// Tells the server the notifications have been read. The reply is ignored, failures are
        /// swallowed, and owner must already be set.
        /// </summary>
        public void NotificationsRead()
        {
            try
            {
                lock (http)
                {
                    http.SetTarget(protocol + "://www.facebook.com/ajax/presence/notifications_read.php?__a=1", HTTPRequestType.Post);
                    if (!string.IsNullOrEmpty(postFormId)) http.AddValue("post_form_id", postFormId);
                    http.AddValue("fb_dtsg", fb_dtsg);
                    http.AddValue("post_form_id_source", "AsyncRequest");
                    http.AddValue("__user", owner.UserID.ToString());
                    string s = http.ResponseText;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Posts visibility=1 with the saved tokens and ownerId and returns the raw reply. Login
        /// uses it both as a session test and after finding the owner's id. It has no exception
        /// handling of its own, so request failures reach the caller.
        /// </summary>
        private string reconnect()
        {
            string resp;
            lock (http)
            {
                http.SetTarget(protocol + "://www.facebook.com/ajax/chat/privacy/visibility.php?__a=1", HTTPRequestType.Post);
                http.AddValue("visibility", "1");
                if (!string.IsNullOrEmpty(postFormId)) http.AddValue("post_form_id", postFormId);
                http.AddValue("fb_dtsg", fb_dtsg);
                http.AddValue("lsd", null);
                http.AddValue("post_form_id_source", "AsyncRequest");
                http.AddValue("__user", ownerId);
                resp = http.ResponseText;
            }
            return resp;
        }

        /// <summary>
        /// Polls the ticker once and turns each story in its content array into a status update
        /// through titleEvent. Each item is either an object carrying __html or a plain string. The
        /// actor id follows "%5Bactor_id%5D=" (15 characters), or "actor_id%5D=" (12) when the
        /// first form is missing, and runs up to the next '&amp;'; for example
        /// "...%5Bactor_id%5D=42&amp;x=1" gives "42". Parse errors are swallowed.
        /// </summary>
        private void tickerHeartBeat(bool pull, bool fullpoll)
        {
            firstPoll = false;

            string response = null;
            lock (http)
            {
                http.SetTarget(protocol + "://www.facebook.com/ajax/ticker.php?__a=1", HTTPRequestType.Post);
                http.AddValue("heartbeat", "true");
                http.AddValue("pull", pull.ToString().ToLower());
                http.AddValue("fullpoll", fullpoll.ToString().ToLower());
                http.AddValue("needcustomstory", "false");
                http.AddValue("fb_dtsg", fb_dtsg);
                http.AddValue("lsd", null);
                http.AddValue("__user", owner.UserID.ToString());
                response = http.ResponseText;
            }

            // A null reply means no stories this round.
            if (response == null) return;

            try
            {
                JsonObject jsonm = ParseJSON(response) as JsonObject;
                if (jsonm != null)
                {
                    JsonArray jAm = jsonm["content"] as JsonArray;

                    string str = "";
                    foreach (IJsonType gg in jAm)
                    {
                        if (gg is JsonObject)
                        {
                            if ((gg as JsonObject).ContainsKey("__html")) str = (gg as JsonObject)["__html"].ToString();
                        } else if (gg is JsonString) str = gg.ToString();

                        string part = str;
                        string actor = null;
                        try
                        {
                            actor = part.Substring(part.IndexOf("%5Bactor_id%5D=")).Substring(15);
                        }
                        catch
                        {
                            actor = part.Substring(part.IndexOf("actor_id%5D=") + 12);
                        }
                        if (actor != null)
                        {
                            actor = actor.Substring(0, actor.IndexOf('&'));
                            titleEvent(part, actor);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Sets a friend's status text from a ticker story, but only while statusFeed is on. The
        /// actor is looked up in friends, or fetched with getUserInfo and added when showOffline is
        /// on; with it off, unknown actors are ignored. Tags are stripped and entities decoded. If
        /// the text then starts with the friend's name, every occurrence of the name is removed, so
        /// "Ann likes this" for Ann becomes " likes this".
        /// </summary>
        private void titleEvent(string message, string actor)
        {
            if (!statusFeed) return;
            message = message.Replace("&gt;", ">");
            FriendInformation fi = null;
            if (friends.ContainsKey(long.Parse(actor)))
            {
                fi = friends[long.Parse(actor)];
            }
            else if(showOffline)
            {
                fi = getUserInfo(long.Parse(actor));
                if (fi != null) lock (friends) friends.Add(fi.UserID, fi);
            }
            message = decode(Regex.Replace(message, "<[^>]*>", string.Empty));
            if (fi != null)
            {
                if (message.IndexOf(fi.Name) == 0) message = message.Replace(fi.Name, "");
                fi.Status = new StatusItem() { StatusText = message };
            }
        }

        /// <summary>
        /// WinINet import that stores a cookie for a URL in the per-user cookie store that Internet
        /// Explorer and WebBrowser controls read.
        /// </summary>
        [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool InternetSetCookie(string lpszUrl, string lpszCookieName, string lpszCookieData);

        /// <summary>
        /// WinINet import that reads all cookies for a URL into the given buffer. lpdwSize is the
        /// buffer size in and the required size out.
        /// </summary>
        [DllImport("wininet.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern bool InternetGetCookie(string lpszUrlName, string lpszCookieName, System.Text.StringBuilder lpszCookieData, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] ref int lpdwSize);

        /// <summary>
        /// Uses the two-call WinINet pattern. The first call, with no buffer, reports the needed
        /// size in datasize. The second fills a StringBuilder of that capacity with every cookie
        /// for url as one string.
        /// </summary>
        private static String RetrieveIECookiesForUrl(String url)
        {
            // Determine the size of the cookie
            int datasize = 0;
            System.Text.StringBuilder cookieData = null;
            if (false == InternetGetCookie(url, null, null, ref datasize))
            {
                if (datasize < 0) return String.Empty;

                // Allocate stringbuilder large enough to hold the cookie
                cookieData = new System.Text.StringBuilder(datasize);
                InternetGetCookie(url, null, cookieData, ref datasize);
            }
            return cookieData.ToString();
        }

        /// <summary>
        /// Undoes the few HTML entities and URL escapes found in ticker text. "&amp;amp;" is
        /// replaced after the others, so "&amp;amp;quot;" becomes "&amp;quot;" and is not decoded a
        /// second time.
        /// </summary>
        private string decode(string s)
        {
            return s.Replace("&#039;", "'").Replace("&quot;", "\"").Replace("&#64;", "@").Replace("&amp;", "&").Replace("%5B", "[").Replace("%5D", "]");
        }

        /// <summary>
        /// Caller-side version of cookiesThread. Each stored "name=value" entry is split at its
        /// first '=', so "a=b=c" gives name "a" and value "b=c". The text "httponly" is removed
        /// from the value, and the pair is set for five Facebook URLs. Unlike cookiesThread, it
        /// keeps "secure" and does not take lock(http).
        /// </summary>
        public void setCookies2Ie()
        {
            foreach (string c in HTTPWorker.cookies.cookies)
            {
                string name = c.Substring(0, c.IndexOf('='));
                string value = c.Substring(c.IndexOf('=') + 1);
                if (name != null && name != "" && value != null && value != "")
                {
                    try
                    {
                        value = value.Replace("httponly", String.Empty);
                        InternetSetCookie("http://facebook.com", name, value);
                        InternetSetCookie("http://m.facebook.com", name, value);
                        InternetSetCookie("https://m.facebook.com", name, value);
                        InternetSetCookie("https://facebook.com", name, value);
                        InternetSetCookie("https://www.facebook.com", name, value);
                    }
                    catch (Exception e) { string r = e.Message; }
                }
            }
        }

        /// <summary>
        /// Same cookie copy as setCookies2Ie, started by Login on its own thread. It holds
        /// lock(http) while reading the shared cookie list, also strips "secure" from each value,
        /// and ignores all errors.
        /// </summary>
        private void cookiesThread()
        {
            try
            {

                lock (http)
                {
                    foreach (string c in HTTPWorker.cookies.cookies)
                    {
                        string name = c.Substring(0, c.IndexOf('='));
                        string value = c.Substring(c.IndexOf('=') + 1);
                        if (name != null && name != "" && value != null && value != "")
                        {
                            try
                            {
                                value = value.Replace("httponly", String.Empty).Replace("secure", String.Empty);
                                bool bSuccess = InternetSetCookie("http://facebook.com", name, value);
                                bSuccess = InternetSetCookie("http://m.facebook.com", name, value);
                                bSuccess = InternetSetCookie("https://m.facebook.com", name, value);
                                bSuccess = InternetSetCookie("https://facebook.com", name, value);
                                bSuccess = InternetSetCookie("https://www.facebook.com", name, value);
                            }
                            catch (Exception e) { string r = e.Message; }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Walks the login form; a null response first loads login.php. A page that is only a
        /// script redirect to the home page means already logged in and is returned as is.
        /// Otherwise the page must contain email or init together with pass, and its inputs are
        /// posted with the stored credentials. A checkpoint page throws LoginException with the
        /// page in uri. Network failures, empty replies, a missing form or an error text in the
        /// reply throw plain exceptions.
        /// </summary>
        private string Login(string response)
        {

            if (response == null) {
                http.SetTarget(string.Format(protocol + "://www.facebook.com/login.php?m2w", 1), HTTPRequestType.Get);
                response = http.ResponseText;
            }
            if (response == null)
            {
                throw new Exception("Failed using the internet connection. Try to restart your data connection");
            }
            if (response.IndexOf("<script>window.location.href = \"http://www.facebook.com/\"</script>") > -1)
                return response;
            if (response.IndexOf("<script>window.location.href = \"https://www.facebook.com/\"</script>") > -1)
                return response;

            Dictionary<string, string> parsedResponse = HTTPWorker.GetInputs(response);
            if (parsedResponse.ContainsKey("email") || parsedResponse.ContainsKey("init"))
            {
                if (parsedResponse.ContainsKey("pass"))
                {
                    http.SetTarget("https://login.facebook.com/login.php?login_attempt=1", HTTPRequestType.Post);
                    addElements(parsedResponse);
                    response = http.ResponseText;
                    if (response == null || response == "")
                    {
                        throw new Exception("Secured connection (HTTPS) failed, please check your network and try again");
                    }
                    if (response.IndexOf("facebook.com/checkpoint") > -1)
                    {
                        LoginException LE = new LoginException("Please confirm FIM from desktop then sign in again");
                        LE.uri = response;
                        throw LE;
                    }
                    // A machine-registration page is answered by posting its own form back with
                    // remembercomputer forced to 1 and a fixed machinename in place of the page's.
                    if (response.IndexOf("setup_machine.php") > -1)
                    {
                        http.SetTarget("https://login.facebook.com/loginnotify/setup_machine.php?persistent=1", HTTPRequestType.Get);
                        response = http.ResponseText;
                        parsedResponse = HTTPWorker.GetInputs(response);
                        Dictionary<string, string>.Enumerator enumerator = parsedResponse.GetEnumerator();
                        http.SetTarget("https://www.facebook.com/loginnotify/setup_machine.php?persistent=1", HTTPRequestType.Post);
                        while (enumerator.MoveNext())
                        {
                            string key = enumerator.Current.Key;
                            string value = enumerator.Current.Value;
                            if (key != "machinename")
                            {
                                if (key == "remembercomputer")
                                {
                                    value = "1";
                                }
                                http.AddValue(key, value);
                            }
                        }
                        http.AddValue("machinename", "FIM");
                        response = http.ResponseText;
                    }
                    parsedResponse = HTTPWorker.GetInputs(response);
                    if (parsedResponse == null)
                    {
                        throw new Exception("Cant login, parsing error");
                    }

                    // If the reply still contains the email or pass fields, the form came back. An
                    // element with id standard_error supplies the text of the thrown exception.
                    // Without one, a modal bdForm dialog is shown on the calling thread, and its
                    // day, month and year values are posted with the form again.
                    if (parsedResponse.ContainsKey("email") || parsedResponse.ContainsKey("pass"))
                    {
                        addElements(parsedResponse);
                        string message = null;

                        HTML.ParseHTML parser = new HTML.ParseHTML();
                        parser.Source = response;
                        while (!parser.Eof())
                        {
                            char ch = parser.Parse();
                            switch (ch)
                            {
                                case (char)0:
                                    HTML.AttributeList tag = parser.GetTag();
                                    string strTo = null;
                                    if (tag["id"] != null) strTo = tag["id"].Value;


                                    if (strTo != null)
                                    {
                                        if (strTo == "standard_error")
                                        {
                                            message = Valnerel.HTML.ParseHTML.GetTag(parser, tag);
                                        }
                                        else if (strTo == "standard_explanation")
                                        {
                                            Valnerel.HTML.ParseHTML.GetTag(parser, tag);
                                        }
                                    }
                                    break;
                            }
                        }
                        if (message != null && message != "") throw new Exception(message);

                        bdForm f = new bdForm();
                        f.ShowDialog();
                        http.SetTarget("https://login.facebook.com/login.php?login_attempt=1", HTTPRequestType.Post);
                        addElements(parsedResponse);
                        http.AddValue("birthday_captcha_day", ((int)f.birthDay.Value).ToString());
                        http.AddValue("birthday_captcha_month", ((int)f.birthMonth.Value).ToString());
                        http.AddValue("birthday_captcha_year", ((int)f.birthYear.Value).ToString());
                        f.Dispose();
                        response = http.ResponseText;
                    }
                    return response;
                }
            }
            // Reached when the page has neither email nor init, or has no pass field.
            throw new Exception("Problem getting Facebook login page. Please make sure you have access to facebook.com in this network.");
        }

        /// <summary>
        /// Copies every parsed input into the pending request. persistent is forced to "1", and the
        /// stored username and password replace the values of email and pass. All other fields,
        /// hidden tokens included, are sent as the page had them.
        /// </summary>
        private void addElements(Dictionary<string, string> parsedResponse)
        {
            Dictionary<string, string>.Enumerator enumerator = parsedResponse.GetEnumerator();
            while (enumerator.MoveNext())
            {
                string key = enumerator.Current.Key;
                string value = enumerator.Current.Value;
                if (key == "persistent")
                {
                    value = "1";
                }
                else if (key == "email")
                {
                    value = this.username;
                }
                else if (key == "pass")
                {
                    value = this.password;
                }
                http.AddValue(key, value);
            }
        }

        /// <summary>
        /// Stops the threads but keeps fb_dtsg and the workers. A later Login therefore takes the
        /// cached-owner path and only restarts the heartbeat, which restarts the others.
        /// </summary>
        public void Logout()
        {
            Logout(false);
        }

        /// <summary>
        /// closeSession also cancels and drops all three workers, clears fb_dtsg and sets
        /// forceReconnect. The next Login then recreates http and does the full form login. The
        /// finally block sets the thread fields to null whatever happened in the try.
        /// </summary>
        public void Logout(bool closeSession)
        {
            try{
                if (heartbeatThread !=null) heartbeatThread.Abort();
                if (chatThread != null) chatThread.Abort();
                if (friendThread != null) friendThread.Abort();
                if (closeSession) 
                {
                    if (http != null) lock (http) {
                        http.CancelRequest();
                        http = null;
                    };
                    if (chatHttp != null) lock (chatHttp) {
                        chatHttp.CancelRequest();
                        chatHttp = null;
                    };
                    if (sendHttp != null) lock (sendHttp) {
                        sendHttp.CancelRequest();
                        sendHttp = null;
                    };
                    fb_dtsg = null;
                    forceReconnect = true;
                }

            }
            catch { }
            finally{
            heartbeatThread = null;
            friendThread = null;
            chatThread = null;
            }
        }

        /// <summary>
        /// True exactly while a session token is held. Most threads treat a false value as the
        /// signal to log in again.
        /// </summary>
        public bool ConnectedToWebsite
        {
            get { return fb_dtsg != null; }
        }

        /// <summary>
        /// Guard used by the public readers. It throws a plain Exception, not LoginException.
        /// </summary>
        private void CheckWebsiteConnection()
        {
            if (!ConnectedToWebsite) throw new Exception("Not logged in to Facebook!");
        }

        /// <summary>
        /// Checks the connection, then returns a new HTTPWorker constructed from http while holding
        /// its lock.
        /// </summary>
        private HTTPWorker HTTPWorker
        {
            get
            {
                CheckWebsiteConnection();

                lock (http)
                {
                    return new HTTPWorker(http);
                }
            }
        }

        public OwnerInformation Owner
        {
            get { return owner; }
        }

        /// <summary>
        /// Returns a snapshot sorted by ChatStatus, then by Name within each run of equal status.
        /// ArrayList.Sort is not stable, which is why names need the second pass. For statuses
        /// A,A,B,B,B, j walks to 2 and range (0,2) is sorted; then ix becomes 2, j walks to 5 and
        /// range (2,3) is sorted. Lists with fewer than two items come back as they are.
        /// </summary>
        public ArrayList Friends
        {
            get
            {
                ArrayList al = null;
                lock (friends) al = new ArrayList(friends.Values);

                if (al.Count < 2) return al;
                CompareNames compareNames = new CompareNames();
                CompareStatus compareStatus = new CompareStatus();

                al.Sort(compareStatus);

                int j = 1;
                int ix = 0;
                while (j < al.Count)
                {
                    while (j < al.Count && ((FriendInformation)al[j]).ChatStatus == ((FriendInformation)al[j - 1]).ChatStatus) j++;
                    al.Sort(ix, j - ix, compareNames);
                    ix = j;
                    j++;
                }
                
                return al;
            }
        }

        /// <summary>
        /// Returns the friends whose ChatStatus matches any of the given values, each friend once.
        /// With no arguments the result is empty, and a live session is required.
        /// </summary>
        public FriendInformation[] GetFriends(params ChatStatus[] status)
        {
            CheckWebsiteConnection();

            List<FriendInformation> fs;
            lock (friends)
            {
                fs = new List<FriendInformation>();

                foreach (FriendInformation fi in friends.Values)
                {
                    foreach (ChatStatus s in status)
                    {
                        if (fi.ChatStatus == s)
                        {
                            fs.Add(fi);
                            break;
                        }
                    }
                }
            }
            return fs.ToArray();
        }

        /// <summary>
        /// Returns null for an unknown id, and needs a live session.
        /// </summary>
        public FriendInformation GetFriend(long id)
        {
            CheckWebsiteConnection();
            FriendInformation fi = null;
            friends.TryGetValue(id, out fi);
            return fi;
        }

        /// <summary>
        /// Posts a status through the mobile site's home form. Null or empty text sends nothing,
        /// and CRLF pairs become spaces. A status of exactly one space is sent as clear=1 instead
        /// of a status. The charset_test field carries fixed characters along with the form.
        /// </summary>
        public void SetStatusText(string status)
        {
            CheckWebsiteConnection();
            if (!string.IsNullOrEmpty(status))
            {
                status = status.Replace("\r\n", " ");
                lock (http)
                {
                http.SetTarget(protocol + "://m.facebook.com/a/home.php?r7d9d8893&refid=7&r59f7bf6c", HTTPRequestType.Post);
                http.AddValue("charset_test", "&euro;,&acute;,€,´,水,Д,Є");
                http.AddValue("fb_dtsg", fb_dtsg);
                if (status != null && status.Length > 0 && status != " ")
                    http.AddValue("status", status);
                else http.AddValue("clear", "1");
                http.AddValue("update", "Share");
                if (!string.IsNullOrEmpty(postFormId)) http.AddValue("post_form_id", postFormId);
                string response = http.ResponseText;
                }
            }
        }

        /// <summary>
        /// Tells the server to show (on) or hide (off) the buddy list with l.listId in chat. The
        /// reply is ignored. FriendThread calls it to push the local on flag when it differs from
        /// the server's.
        /// </summary>
        public void listSettings(FriendList l)
        {
            lock (http)
            {
                http.SetTarget(protocol + "://www.facebook.com/ajax/chat/buddy_list_settings.php?__a=1", HTTPRequestType.Post);
                if (!l.on)
                {
                    http.AddValue("offline_to_list", "1");
                }
                else
                {
                    http.AddValue("online_to_list", "1");
                    http.AddValue("read_only", "false");
                }
                http.AddValue("flids[0]", l.listId.ToString());
                http.AddValue("user", owner.UserID.ToString());
                if (!string.IsNullOrEmpty(postFormId)) http.AddValue("post_form_id", postFormId);
                http.AddValue("fb_dtsg", fb_dtsg);
                http.AddValue("lsd", null);
                http.AddValue("post_form_id_source", "AsyncRequest");
                string response = http.ResponseText;
                response = response ?? "";
            }
        }

        /// <summary>
        /// Likes a friend's current status. feedback_params, stored by getIntent, is JSON; its
        /// target_fbid goes into the link_data JSON built here next to fixed source fields, and the
        /// raw value is posted too. Returns the server reply, or an empty string when the friend
        /// has no status or no parameters.
        /// </summary>
        public string Like(FriendInformation f)
        {
            string like = "";
            if (f == null || f.Status == null || f.Status.feedback_params == null || f.Status.feedback_params == "") return "";
            JsonParser p = new JsonParser(new StringReader(f.Status.feedback_params), false);
            JsonObject fjs = p.ParseObject();
            string feedback_params = f.Status.feedback_params;
            string lD = "{\"src\":\"9\",\"sty\":\"22\",\"actrs\":\"" + f.UserID.ToString() + "\",\"fbid\":\"" + fjs["target_fbid"].ToString() + "\",\"s_obj\":\"11\",\"s_edge\":\"1\",\"s_prnt\":\"11\"}";
            lock (http)
            {
                http.SetTarget(protocol + "://www.facebook.com/ajax/ufi/modify.php?__a=1", HTTPRequestType.Post);
                http.AddValue("charset_test", "&euro;,&acute;,€,´,水,Д,Є");
                http.AddValue("fb_dtsg", fb_dtsg);
                http.AddValue("feedback_params", feedback_params);
                if (!string.IsNullOrEmpty(postFormId)) http.AddValue("post_form_id", postFormId);
                http.AddValue("add_comment_text", "");
                http.AddValue("link_data", lD);
                http.AddValue("like", "");
                http.AddValue("post_form_id_source", "AsyncRequest");
                like = http.ResponseText;
            }
            return like;
        }

        /// <summary>
        /// Loads the picture edit page first, then posts the image as a multipart form with the
        /// owner's id. Returns false on a null reply or any exception.
        /// </summary>
        public bool UploadProfilePicture(string image)
        {
            try
            {
                string response = GetTarget(protocol + "://www.facebook.com/editprofile.php?sk=picture", "/editprofile.php");
                HTTPWorker.GetInputs(response);

                lock (http)
                {
                    http.SetTarget(protocol + "://upload.facebook.com/pic_upload.php", HTTPRequestType.MultipartPost);
                    if (!string.IsNullOrEmpty(postFormId)) http.AddValue("post_form_id", postFormId);
                    http.AddValue("fb_dtsg", fb_dtsg);
                    http.AddValue("id", owner.UserID.ToString());
                    http.AddValue("type", "profile");
                    http.AddValue("return", "/ajax/profile/picture/upload_iframe.php?pic_type=1&id=" + owner.UserID.ToString());
                    http.AddFile("pic", image);
                    if (http.ResponseText == null) return false;
                }
            } catch { return false; };
                  
            return true;
        }

        /// <summary>
        /// Works in two steps on a separate worker built from http, so the long upload does not
        /// hold lock(http). It uploads the file to the attachment endpoint, then sends uid a
        /// message whose files[0] is the metadata object returned. Timeouts are raised to 500,000
        /// ms, a little over eight minutes. Any failure returns false.
        /// </summary>
        public bool AttachPhoto(string imageFile, long uid)
        {
            string response = null;
            HTTPWorker myHttp = null;

            try
            {
                lock(http)
                    myHttp = new HTTPWorker(http);

                myHttp.SetTarget(protocol + "://attachments.facebook.com/ajax/messaging/upload.php", HTTPRequestType.MultipartPost);
                myHttp.req.Timeout = 500000;
                myHttp.req.ReadWriteTimeout = 500000;
                myHttp.req.KeepAlive = true;
                if (!string.IsNullOrEmpty(postFormId)) myHttp.AddValue("post_form_id", postFormId);
                myHttp.AddValue("fb_dtsg", fb_dtsg);
                myHttp.AddValue("id", "MessagingInlineComposer");
                myHttp.AddValue("uploadbutton", "Upload");
                myHttp.AddFile("attachment", imageFile);
                response = myHttp.ResponseText;
                if (response == null || response == "") return false;
                // Cuts the object after {"metadata": (12 characters) up to the first "}," and
                // keeps the closing brace. For example ...{"metadata":{"id":7},"x":1} gives
                // {"id":7}.
                response = response.Substring(response.IndexOf("{\"metadata\":") + 12);
                response = response.Substring(0, response.IndexOf("},") + 1);

                myHttp.SetTarget(protocol + "://www.facebook.com/ajax/messaging/send.php?__a=1", HTTPRequestType.Post);
                myHttp.AddValue("forward_msgs", null);
                myHttp.AddValue("body", "");
                myHttp.AddValue("action", "send");
                myHttp.AddValue("recipients[0]", uid.ToString());
                myHttp.AddValue("force_sms", "false");
                myHttp.AddValue("files[0]", response);
                if (!string.IsNullOrEmpty(postFormId)) myHttp.AddValue("post_form_id", postFormId);
                myHttp.AddValue("fb_dtsg", fb_dtsg);
                myHttp.AddValue("lsd", null);
                myHttp.AddValue("post_form_id_source", "AsyncRequest");
                myHttp.AddValue("__user", owner.UserID.ToString());

                response = myHttp.ResponseText;
                if (response == null) return false;
                response = response + "kimo";
            }
            catch (Exception e)
            {
                string err = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uploads a photo as a post. It goes to the owner's own feed when uid is the owner,
        /// otherwise to uid's profile with the extra targeting fields. A null reply is failure; an
        /// empty reply or any other text counts as success. When the reply contains success=1, the
        /// home page is fetched as well.
        /// </summary>
        public bool PostPicture(string Image, long uid)
        {
            string response = null;
            HTTPWorker myHttp = null;
            string profilePage;
            
            try
            {
                lock(http)
                    myHttp = new HTTPWorker(http);
                
                myHttp.SetTarget(protocol + "://upload.facebook.com/photos_upload.php", HTTPRequestType.MultipartPost);
                myHttp.req.Timeout = 500000;
                myHttp.req.ReadWriteTimeout = 500000;
                myHttp.req.KeepAlive = true;
                if (!string.IsNullOrEmpty(postFormId)) myHttp.AddValue("post_form_id", postFormId);
                myHttp.AddValue("fb_dtsg", fb_dtsg);
                myHttp.AddValue("composer_id", "c4aa527a704cbf1e17727632");
                myHttp.AddValue("aid", "-4");
                myHttp.AddValue("profile_id", uid.ToString());
                myHttp.AddValue("id", owner.UserID.ToString());
                myHttp.AddValue("source", "composer");
                myHttp.AddValue("comment", "");
                if (uid != owner.UserID)
                {
                    myHttp.AddValue("xhpc_targetid", uid.ToString());
                    myHttp.AddValue("xhpc_context", "profile");
                    myHttp.AddValue("display_context", "profile");
                    myHttp.AddValue("album_type", "128");
                    myHttp.AddValue("xhpc_fbx", "1");
                    myHttp.AddValue("qn", "1111111111");
                    myHttp.AddValue("ismeta", null);
                    myHttp.AddValue("xhpc_message", null);
                }
                else myHttp.AddValue("display_context", "home");
                myHttp.AddFile("file1", Image);
                
                response = myHttp.ResponseText;
                if (response == null) return false;
                if (response == "") return true;
                if (response.IndexOf("success=1") > -1)
                {
                    profilePage = GetTarget(protocol + "://www.facebook.com/?success=1&failure=0", "");
                    profilePage = profilePage + "alex";
                }
                return true;
            }
            catch (Exception e)
            {
                string err = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Starts a video upload and returns true as soon as it is under way, not when it finishes.
        /// It asks for a video_id, records it in VideoMsg and opens the upload popup. It then runs
        /// the multipart post on uploadThread through SendRequest, while motionUpload polls
        /// progress on another background thread. Any exception reports -1 through
        /// ProgressBarUpdate and returns false.
        /// </summary>
        public bool PostVideo(string video)
        {
            string response = null;
            string video_id = null;
            HTTPWorker vUploadHttp = null;
            JsonObject jsonResponse;

            try
            {
                lock (http)
                    vUploadHttp = new HTTPWorker(http);
                if (vUploadHttp == null) return false;
                vUploadHttp.SetTarget(protocol + "://www.facebook.com/ajax/motion_upload.php?__a=1", HTTPRequestType.Post);
                vUploadHttp.AddValue("action", "get_id");
                vUploadHttp.AddValue("enable_process_notification", "1");
                if (!string.IsNullOrEmpty(postFormId)) vUploadHttp.AddValue("post_form_id", postFormId);
                vUploadHttp.AddValue("fb_dtsg", fb_dtsg);
                vUploadHttp.AddValue("post_form_id_source", "AsyncRequest");

                response = vUploadHttp.ResponseText;
                if (response == null || response == "") return false;

                // Adds a fixed cookie entry to the shared cookie list before the upload requests
                // that follow.
                HTTPWorker.cookies.cookies.Add("made_write_conn=1289246318");

                jsonResponse = (JsonObject)ParseJSON(response);
                video_id = jsonResponse["video_id"].ToString();
                if (video_id == null) return false;
                VideoMsg = new videoMsg();
                VideoMsg.videoId = video_id;
                lock(vUploadHttp)
                {
                    vUploadHttp.SetTarget(protocol + "://www.facebook.com/video/upload_popup.php?video_id=" + video_id + "&qn=1289241906&composer_id=c4cd8452c31c715647078112&profile_id=" + owner.UserID.ToString(), HTTPRequestType.Get);
                    response = vUploadHttp.ResponseText;
                }
                            
                lock (vUploadHttp)
                {
                    vUploadHttp.SetTarget(protocol + "://vupload.facebook.com/video/upload_receiver.php?v=" + video_id + "&popup", HTTPRequestType.MultipartPost);
                    vUploadHttp.req.Timeout = 500000;
                    vUploadHttp.req.ReadWriteTimeout = 500000;
                    vUploadHttp.req.KeepAlive = true;
                    vUploadHttp.AddValue("composer_id", "c4cd8452c31c715647078112");
                    vUploadHttp.AddValue("app_id", "2392950137");
                    vUploadHttp.AddValue("qn", "1289241906");
                    if (!string.IsNullOrEmpty(postFormId)) vUploadHttp.AddValue("post_form_id", postFormId);
                    vUploadHttp.AddValue("display_context", "home");
                    vUploadHttp.AddValue("video_ptoken", video_id);
                    vUploadHttp.AddValue("video_id", video_id);
                    vUploadHttp.AddValue("fb_dtsg", fb_dtsg);
                    vUploadHttp.AddValue("desc", "");
                    vUploadHttp.AddFile("file_baby", video);
                    vUploadHttp.AddValue("post_form_id_source", "AsyncRequest");
                    vUploadHttp.AddValue("__a", "1");

                    uploadThread = new Thread(new ThreadStart(vUploadHttp.SendRequest));
                    uploadThread.IsBackground = true;
                    uploadThread.Start();
                }

                Thread upload = new Thread(new ThreadStart(this.motionUpload));
                upload.IsBackground = true;
                upload.Start();
            }
            catch (Exception e)
            {
                e.Message.ToString();
                if (ProgressBarUpdate != null) ProgressBarUpdate(this, new ProgressBarEventArgs(-1));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Polls upload_progress every two seconds and raises ProgressBarUpdate with a percentage,
        /// returning once it reaches 100. The reply holds update_progress(a,b,c,d): the text is cut
        /// at ')', the last two fields are dropped, and a/b*100 is reported, so
        /// update_progress(512,2048,x,y) gives 25. A missing marker or a parse failure counts a
        /// try; after about 200 tries, roughly 400 seconds, it reports -1. An abort or an
        /// ArgumentNullException ends it silently.
        /// </summary>
        public void motionUpload()
        {
            if (VideoMsg == null) return;
            string video_id = VideoMsg.videoId;
            if (video_id == null) return;

            string response = null;
            int tries = 0;
            while (true)
            {
                try
                {
                    lock (http)
                    {
                        http.SetTarget(protocol + "://vupload.facebook.com/video/upload_progress.php?v=" + video_id + "&s=2", HTTPRequestType.Get);
                        response = http.ResponseText;
                    }
                   
                    if (response == null || response.IndexOf("window.top.VideoUploadProgress.getInstance().update_progress(") == -1) { if (tries >= 200) break; else { tries++; Thread.Sleep(2000); continue; } }

                    response = response.Substring(response.IndexOf("window.top.VideoUploadProgress.getInstance().update_progress(") + "window.top.VideoUploadProgress.getInstance().update_progress(".Length);
                    response = response.Substring(0, response.IndexOf(')'));
                    response = response.Substring(0, response.LastIndexOf(','));
                    response = response.Substring(0, response.LastIndexOf(','));
                    float ratio = float.Parse(response.Substring(0, response.IndexOf(','))) / float.Parse(response.Substring(response.IndexOf(',') + 1));
                    ratio *= 100;
                    if (ProgressBarUpdate != null) ProgressBarUpdate(this, new ProgressBarEventArgs((int)ratio));
                    if (ratio >= 100)
                    {
                        return;
                    }
                }
                catch (Exception e1)
                {
                    if (e1 is ThreadAbortException || e1 is ArgumentNullException) return;
                    if (tries >= 200) break;
                    tries++;
                }
                Thread.Sleep(2000);
            }
            if (ProgressBarUpdate != null) ProgressBarUpdate(this, new ProgressBarEventArgs(-1));
        }

        /// <summary>
        /// Holds the id of the upload that motionUpload tracks.
        /// </summary>
        public class videoMsg
        {
            public string videoId;
            public int progress = -1;
        }

        /// <summary>
        /// Carries the upload percentage, or -1 when an upload failed.
        /// </summary>
        public class ProgressBarEventArgs : EventArgs
        {
            public int value;

            public ProgressBarEventArgs(int Value)
            {
                this.value = Value;
            }
        }

        /// <summary>
        /// Orders friends by Name using string.CompareTo, which is culture-sensitive. The Friends
        /// property uses it for the second sorting pass.
        /// </summary>
        public class CompareNames : IComparer
        {
            public int Compare(object x, object y)
            {
                FriendInformation a = (FriendInformation)x;
                FriendInformation b = (FriendInformation)y;
                return a.Name.CompareTo(b.Name);
            }
        }

        /// <summary>
        /// Orders friends by the numeric value of their ChatStatus enum. The Friends property uses
        /// it for the first sorting pass.
        /// </summary>
        public class CompareStatus : IComparer
        {
            public int Compare(object x, object y)
            {
                FriendInformation a = (FriendInformation)x;
                FriendInformation b = (FriendInformation)y;
                return a.ChatStatus.CompareTo(b.ChatStatus);
            }
        }

        /// <summary>
        /// Orders friends by FriendListId, which parseAvailFriends and getListsFromServer fill in.
        /// </summary>
        public class CompareList : IComparer
        {
            public int Compare(object x, object y)
            {
                FriendInformation a = (FriendInformation)x;
                FriendInformation b = (FriendInformation)y;
                return a.FriendListId.CompareTo(b.FriendListId);
            }
        }

        /// <summary>
        /// Self-contained one-shot video post. The constructor captures the file, id, worker and
        /// form id. uploadVideo sends them as a multipart post under the worker's lock, keeps the
        /// reply in response and swallows any failure.
        /// </summary>
        internal class UploadClass
        {
            private string response;
            private string video;
            private string video_id;
            private string FormId;
            private HTTPWorker http;

            public UploadClass(string Video, string Video_id, HTTPWorker Http, string PostFormId)
            {
                video = Video;
                video_id = Video_id;
                http = Http;
                FormId = PostFormId;
            }

            public void uploadVideo()
            {
                try
                {
                    lock (http)
                    {
                        http.SetTarget(FacebookClient.protocol + "://vupload.facebook.com/video/upload_receiver.php?v=" + video_id, HTTPRequestType.MultipartPost);
                        http.AddValue("charset_test", "&euro;,&acute;,€,´,水,Д,Є");
                        http.AddValue("post_form_id", FormId);
                        http.AddValue("video_ptoken", video_id);
                        http.AddValue("video_id", video_id);
                        http.AddFile("file_baby", video);
                        response = http.ResponseText;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Posts a location update. The invariant culture keeps the decimal point a '.', so 51.5 is
        /// sent as "51.5" even where the local culture writes "51,5". Failures are ignored.
        /// </summary>
        public void UpdateLocation(double lat, double lon)
        {
            try
            {
                lock (http)
                {
                    http.SetTarget(protocol + "://touch.facebook.com/ajax/places/update_location.php", HTTPRequestType.Post);
                    http.AddValue("latitude", lat.ToString(CultureInfo.InvariantCulture));
                    http.AddValue("longitude", lon.ToString(CultureInfo.InvariantCulture));
                    http.AddValue("fb_dtsg", fb_dtsg);
                    string response = http.ResponseText;
                }
            }
            catch { };
        }

        public bool SendChatMessage(long to, string message, out string error)
        {
            error = null;
            // Sending is allowed only while the chat thread exists. Otherwise the caller gets the
            // not-connected error.
            if (chatThread != null)
            {
                // CRLF and lone CR become LF, and each non-empty line is sent as its own message,
                // so "a\r\n\r\nb" sends "a" and then "b". A message made only of line breaks sends
                // nothing and returns true.
                message = message.Replace("\r\n", "\n");
                message = message.Replace('\r', '\n');
                foreach (string s in message.Split('\n'))
                {
                    if (s.Length > 0)
                    {
                        // phstamp is the current time in milliseconds since the Unix epoch.
                        TimeSpan timeSinceNYE = DateTime.UtcNow - unixZero;
                        long l = (long)timeSinceNYE.TotalMilliseconds;
                        try
                        {
                                sendHttp.SetTarget(protocol + "://www.facebook.com/ajax/mercury/send_messages.php?__a=1", HTTPRequestType.Post);

                                sendHttp.AddValue("message_batch[0][action_type]", "ma-type:user-generated-message");
                                sendHttp.AddValue("message_batch[0][author]", "fbid:" + owner.UserID.ToString());
                                sendHttp.AddValue("message_batch[0][body]", s);
                                sendHttp.AddValue("message_batch[0][source]", "source:chat:web");
                                sendHttp.AddValue("message_batch[0][specific_to_list][0]", "fbid:" + to.ToString());
                                sendHttp.AddValue("message_batch[0][specific_to_list][1]", "fbid:" + owner.UserID.ToString());
                                sendHttp.AddValue("fb_dtsg", fb_dtsg);
                                sendHttp.AddValue("phstamp", l.ToString());
                                sendHttp.AddValue("__user", owner.UserID.ToString());
                                string response = sendHttp.ResponseText;
                                if (response == null || response == "")
                                {
                                    error = "Error sending message";
                                    return false;
                                }
                                // Reply text before the first brace is dropped before parsing. For
                                // error 1356003, the description, either a plain string or an
                                // object's __html, becomes the error and the recipient is marked
                                // Offline. Any other nonzero error throws
                                // SessionTerminatedException, which the catch below turns into a
                                // cleared fb_dtsg so the heartbeat logs in again.
                                response = response.Substring(response.IndexOf('{'));
                                JsonParser p = new JsonParser(new StringReader(response), false);
                                JsonObject o = p.ParseObject();
                                if (o.ContainsKey("error") && o["error"].ToString() != "0")
                                {
                                    if (o["error"].ToString() == "1356003")
                                    {
                                        if (o["errorDescription"].JsonTypeCode == JsonTypeCode.Object)
                                        {
                                            JsonObject error2 = (JsonObject)o["errorDescription"];
                                            if (error2.ContainsKey("__html")) error = error2["__html"].ToString();
                                        }
                                        else error = o["errorDescription"].ToString();
                                        friends[to].ChatStatus = ChatStatus.Offline;
                                    }
                                    else throw new SessionTerminatedException();
                                    return false;
                                }
                        }
                        catch (Exception e1)
                        {
                            // Any failure stops at the current line, and lines already sent stay
                            // sent. The error text quotes the whole message, not just the line
                            // that failed.
                            error = "Error. The following message was not sent: "+message ;
                            if (e1 is SessionTerminatedException) fb_dtsg = null;
                            return false;
                        }
                    }
                }
            }
            else
            {
                error = "You're not connected to Facebook.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends a GET under lock(http) and returns the body, or null after a WebException; other
        /// exceptions reach the caller. On a WebException with fb_dtsg still set, it calls Login,
        /// which with an owner present only restarts a missing heartbeat and returns.
        /// </summary>
        private string GetTarget(string url, string mustContain)
        {
            string response = null;
            try
            {
                lock (http)
                {
                    http.SetTarget(url, HTTPRequestType.Get);
                    response = http.ResponseText;
                }
                return response;
            }
            catch (WebException)
            {
                if (ConnectedToWebsite) Login(username, password);
            }
            return null;
        }

        /// <summary>
        /// Returns a user's picture. With later set, only the cached Picture is returned, null
        /// until the friend thread has loaded it, and a FriendUpdated handler is required.
        /// Otherwise the picture of a known user or the owner is downloaded once from PictureURL
        /// and cached on the object. An id that is not known falls back to reading the profile
        /// page.
        /// </summary>
        public Image GetPicture(long id, bool later)
        {
            CheckWebsiteConnection();

            BaseUserInformation bui = null;

            if (id == owner.UserID) bui = owner;
            else
            {
                lock (friends)
                {
                    FriendInformation fi = null;
                    friends.TryGetValue(id, out fi);
                    bui = fi;
                }
            }

            if (later)
            {
                if (FriendUpdated == null) throw new Exception("Please register a handler on the FriendUpdated event before calling GetPicture with later set true");
                if (bui != null)
                {
                    return bui.Picture;
                }
                else throw new Exception("Cannot fetch the Picture of a user that's not in the Friends list.");
            }

            if (bui != null)
            {
                if (bui.PictureURL != null)
                {
                    if (bui.Picture != null){
                        return bui.Picture;
                    }else{
                        bui.Picture = GetPictureFromURL(bui.PictureURL);
                    }
                }
                else bui.Picture = null;
                return bui.Picture;
            }

            string response = GetTarget(protocol + "://www.facebook.com/profile.php?id=" + id, "?id=" + id);

            HTML.ParseHTML parser = new HTML.ParseHTML();
            parser.Source = response;
            while (!parser.Eof())
            {
                char ch = parser.Parse();
                switch (ch)
                {
                    case (char)0:
                        HTML.AttributeList tag = parser.GetTag();
                        if (tag.Name == "img" && tag["src"] != null)
                        {
                            // && binds tighter than ||, so either an img with id profile_pic or
                            // one with class photo matches. The first match is downloaded and
                            // returned.
                            if (tag["id"] != null && tag["id"].Value=="profile_pic" || tag["class"] != null && tag["class"].Value == "photo")
                            {
                                string src = tag["src"].Value;
                                return GetPictureFromURL(src);
                            }
                        }
                        break;
                }
            }
            return null;
        }

        /// <summary>
        /// Downloads under lock(http) and returns a copy of the decoded bitmap. A GDI+ Bitmap built
        /// from a stream needs that stream for its whole lifetime, so the copy is what survives the
        /// closed response. A null or empty URL, Stream.Null or any error gives null.
        /// </summary>
        public Image GetPictureFromURL(string pictureURL)
        {        
            Image i = null;

            if (pictureURL != null && pictureURL.Length > 0)
            {
                try
                {
                    lock (http)
                    {
                        http.SetTarget(pictureURL, HTTPRequestType.Get);
                        using (Stream s = http.SendRequestAndGetResponseStream())
                        {
                            if (s != Stream.Null) using (Bitmap b = new Bitmap(s)) i = new Bitmap(b);
                            s.Close();
                        }
                    }
                }
                catch { i = null; }
            }
            return i;
        }

        /// <summary>
        /// Asks the server to clear the chat history with uid. phstamp is the current tick count,
        /// and the reply and any failure are ignored.
        /// </summary>
        public void clearChatHistory(long uid)
        {
            try
            {
                lock (http)
                {
                    http.SetTarget(protocol + "://www.facebook.com/ajax/chat/settings.php?__a=1", HTTPRequestType.Post);
                    http.AddValue("clear_history_id", uid.ToString());
                    if (!string.IsNullOrEmpty(postFormId)) http.AddValue("post_form_id", postFormId);
                    http.AddValue("fb_dtsg", fb_dtsg);
                    http.AddValue("__user", owner.UserID.ToString());
                    http.AddValue("phstamp", DateTime.Now.Ticks.ToString());
                    string response = http.ResponseText;
                    response = response + "a";
                }
            }
            catch { }
        }

        private static string DecodeEncodedNonAsciiCharacters(string value)
        {
            return Regex.Replace(
                value,
                @"\\u(?<Value>[a-zA-Z0-9]{4})",
                m =>
                {
                    return ((char)int.Parse(m.Groups["Value"].Value, NumberStyles.HexNumber)).ToString();
                });
        }

        /// <summary>
        /// Reads the status-story feed and writes each story's text, time and feedback parameters
        /// into the poster's StatusItem. It returns the server's newestStoryTime, or the given
        /// newest when the request or parsing fails. FriendThread passes the result back as newest
        /// on its next call.
        /// </summary>
        public long getIntent(long newest)
        {
            JsonObject content = null;
            bool newStatus = false;
            string res = "";
            try
            {
                lock (http)
                {
                    string target = protocol + "://www.facebook.com/ajax/intent.php?__a=1&filter=app_2915120374&delay_load_count=40";
                    if (!string.IsNullOrEmpty(postFormId)) target += "&post_form_id=" + postFormId;
                    if (newest > 0) target += "&newest=" + newest.ToString();
                    http.SetTarget(target, HTTPRequestType.Get);
                    res = http.ResponseText;
                }

                if (string.IsNullOrEmpty(res)) { return newest; }

                content = ParseJSON(res) as JsonObject;
                JsonString statuses = (content["html"] as JsonString);
                // The story HTML arrives with its '<' characters escaped, and they are restored
                // before parsing.
                res = statuses.Value.Replace(@"\u003c", "<");

                Valnerel.HTML.ParseHTML parser = new Valnerel.HTML.ParseHTML();
                parser.Source = res;
                while (!parser.Eof())
                {
                    char ch = parser.Parse();
                    switch (ch)
                    {
                        case (char)0:
                            HTML.AttributeList tag = parser.GetTag();
                            if (tag.Name == "img" && tag["class"] != null)
                            {
                                // A story starts at a profile-picture img with one of these
                                // classes. The poster's id is cut from the src: after the first
                                // '_' when it contains "_q.jpg" (".../abc_123_q.jpg" gives 123),
                                // otherwise after "/q" (".../q123_4.jpg" gives 123), in both cases
                                // up to the next '_'. Pictures matching neither pattern are
                                // skipped.
                                if (tag["class"].Value == "profilePic img" || tag["class"].Value == "GenericStory_Pic" || tag["class"].Value == "UIProfileImage UIProfileImage_LARGE" || tag["class"].Value == "uiProfilePhoto profilePic uiProfilePhotoLarge img")
                                {
                                    BaseUserInformation fi = null;
                                    string src = tag["src"].Value;
                                    string idText;
                                    int lastID = -1;
                                    if (src.IndexOf("_q.jpg") > 0)
                                        idText = src.Substring(src.IndexOf('_') + 1);
                                    else if (src.IndexOf("/q") != -1)
                                    {
                                        lastID = src.IndexOf("/q");
                                        idText = src.Substring(lastID + 2);
                                    }
                                    else continue;
                                    idText = idText.Substring(0, idText.IndexOf('_'));
                                    long id = long.Parse(idText);

                                    string title = tag["alt"].Value;

                                    string feedback_params = "";

                                    // The story is attached to a known friend, to the owner, or,
                                    // when showOffline is on, to a new Offline friend built from
                                    // the img's alt and src; a new friend causes one FriendUpdated
                                    // event at the end. Any other id is skipped.
                                    lock (friends)
                                    {
                                        if (friends.ContainsKey(id))
                                        {
                                            fi = friends[id];
                                            if (fi.Status == null) fi.Status = new StatusItem();
                                        }
                                        else if (id != owner.UserID && showOffline)
                                        {
                                            StatusItem s = new StatusItem();

                                            FriendInformation newFriend = new FriendInformation(id, title, null, src, null, DateTime.MinValue, ChatStatus.Offline);
                                            newFriend.Status = s;
                                            friends.Add(id, newFriend);
                                            fi = newFriend;
                                            newStatus = true;
                                        }
                                        else if (id == owner.UserID)
                                        {
                                            fi = owner;
                                            if (fi.Status == null) fi.Status = new StatusItem();
                                        }

                                        else continue;
                                    }

                                    // The next h6 holds the story text. When the user has no name
                                    // yet, the name comes from the actorName div and the text from
                                    // the messageBody span instead.
                                    while (!parser.Eof())
                                    {
                                        if (parser.Parse() != (char)0) continue;
                                        tag = parser.GetTag();
                                        if (tag.Name != "h6") continue;

                                        bool tagEnded = true;
                                        string text = "";
                                        if (fi.Name == null || fi.Name == "")
                                        {
                                            tagEnded = false;
                                            while (!parser.Eof())
                                            {
                                                char t = parser.Parse();
                                                if (t == (char)0)
                                                {
                                                    tag = parser.GetTag();
                                                    if (tag.Name == "div" && tag["class"].Value == "actorName actorDescription")
                                                    {
                                                        if (fi.Name == null || fi.Name == "")
                                                        {
                                                            string name = HTML.ParseHTML.GetInnerText(parser, tag, ref tagEnded);
                                                            fi.Name = name;
                                                        }
                                                    }
                                                    if (tag.Name == "span" && tag["class"].Value == "messageBody")
                                                    {
                                                        text = HTML.ParseHTML.GetInnerText(parser, tag, ref tagEnded);
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        else text = HTML.ParseHTML.GetInnerText(parser, tag, ref tagEnded);

                                        // Reads on until the end of the form. A feedback_params
                                        // input is kept, view_all supplies the comment count and
                                        // ends the scan, and an abbr supplies the story time from
                                        // data-date, else title, else the current time. The status
                                        // changes only when that time is newer and the text
                                        // differs. The stored feedback_params gets &quot; and
                                        // &#125; decoded so Like can parse it as JSON.
                                        while (!parser.Eof())
                                        {
                                            if (parser.Parse() != (char)0) continue;
                                            tag = parser.GetTag();
                                            if (tag.Name == "input")
                                            {
                                                try
                                                {
                                                    if (tag["name"].Value == "feedback_params")
                                                    {
                                                        feedback_params = tag["value"].Value;
                                                    }
                                                    if (tag["name"].Value == "view_all")
                                                    {
                                                        fi.Status.commentsCount = tag["value"].Value;
                                                        break;
                                                    }
                                                }
                                                catch { }
                                                continue;
                                            }
                                            if (tag.Name == "abbr")
                                            {
                                                try
                                                {
                                                    DateTime stime;
                                                    try
                                                    {
                                                        stime = DateTime.Parse(tag["data-date"].Value, System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat).ToLocalTime();
                                                    }
                                                    catch (Exception d)
                                                    {
                                                        d.ToString();
                                                        stime = DateTime.Parse(tag["title"].Value);
                                                    }
                                                    catch { stime = DateTime.Now; }
                                                    if (stime > fi.Status.StatusTime && fi.Status.StatusText != text)
                                                    {
                                                        fi.Status.StatusText = text;
                                                        fi.Status.StatusTime = stime;
                                                        fi.Status.feedback_params = feedback_params.Replace("&quot;", "\"").Replace("&#125;","}");
                                                    }
                                                    continue;
                                                }
                                                catch { fi.Status.StatusTime = DateTime.Now; continue; }
                                            }
                                            if (tag.Name == "/form") break;
                                        }
                                        break;
                                    }
                                }
                            }
                            break;
                    }
                }
                if (newStatus && FriendUpdated != null) SendEvent(FriendUpdated, new FriendUpdatedEventArgs(null, UserField.ChatStatus));
             
                // The feed's newest story time becomes the marker for the next call.
                if (content.ContainsKey("newestStoryTime"))
                    return long.Parse(((JsonNumber)content["newestStoryTime"]).Value.ToString());

            }
            catch (Exception e) { res = e.Message; }
            return newest;
        }

        /// <summary>
        /// Handles the buddy list's mobile_friends array. Known ids become Online and mobile at
        /// once. Unknown ids go into one user_info request of at most 52 ids, since the loop stops
        /// right after index 51 is added, and are added or updated as Online mobile friends. Ids
        /// after that cutoff, known or not, are left untouched this round, and errors are
        /// swallowed.
        /// </summary>
        public void getUserInfosToList(JsonArray ids)
        {
            string query = "";
            string data = null;
            int todo = -1;
            try
            {
                for (int i = 0; i < ids.Count; i++)
                {
                    if (!friends.ContainsKey(long.Parse(ids[i].ToString())))
                    {
                        query += "&ids[" + (++todo) + "]=" + ids[i];
                        if (todo > 50) break;
                    }
                    else{ 
                        friends[long.Parse(ids[i].ToString())].ChatStatus = ChatStatus.Online;
                        friends[long.Parse(ids[i].ToString())].isMobile = true;
                    }
                }

                if (todo < 0) return;

                query += "&__user=" + owner.UserID;

                lock (http)
                {
                    http.SetTarget(protocol + "://www.facebook.com/ajax/chat/user_info.php?__a=1" + query, HTTPRequestType.Get);
                    data = http.ResponseText;

                }

                if (string.IsNullOrEmpty(data)) return;

                JsonObject j = ParseJSON(data) as JsonObject;
                if (j.ContainsKey("profiles")) j = j["profiles"] as JsonObject;
                foreach (string k in j.Keys)
                {
                    long id = long.Parse(k);
                    FriendInformation friend = null;
                    string name = (j[k] as JsonObject)["name"].ToString();
                    string src = (j[k] as JsonObject)["thumbSrc"].ToString();
                    if (friends.ContainsKey(id))
                    {
                        friend = friends[id];
                        friend.Name = name;
                        friend.isMobile = true;
                        friend.PictureURL = src;
                        friend.ChatStatus = ChatStatus.Online;
                    }
                    else
                    {
                        friend = new FriendInformation(id, name, null, src, null, DateTime.Now, ChatStatus.Online);
                        friend.isMobile = true;
                        lock (friends) friends.Add(id, friend);
                    }
                }
            }
            catch (Exception e) { string err = e.Message; }
        }

        /// <summary>
        /// Looks up one user through user_info. It returns a FriendInformation with Unknown status
        /// and no picture loaded, or null for an empty reply, a page account, a missing name or any
        /// parse error. Failures of the request itself reach the caller.
        /// </summary>
        public FriendInformation getUserInfo(long uid)
        {
            string data = null;
            lock (http)
            {
                http.SetTarget(protocol + "://www.facebook.com/ajax/chat/user_info.php?__a=1&ids[0]=" + uid.ToString(), HTTPRequestType.Get);
                data = http.ResponseText;

            }
                if (data == null || data == "") return null;
            try
            {
                JsonObject j = ParseJSON(data) as JsonObject;
                if (j.ContainsKey("profiles")) j = j["profiles"] as JsonObject;
                JsonObject info = j[uid.ToString()] as JsonObject;
                if (info.ContainsKey("type") && info["type"].ToString() == "page") return null;
                if (info.ContainsKey("name")) return new FriendInformation(uid, info["name"].ToString(), null, info["thumbSrc"].ToString(), null, DateTime.MinValue, ChatStatus.Unknown);
            }
            catch { }
            return null;
        }

        public ArrayList LoadChatHistory(long uid)
        {
            return LoadChatHistory(uid, false);
        }

        /// <summary>
        /// Fetches the latest 50 messages, from offset 0, of the one-to-one thread with uid, and
        /// returns them as ChatMessageEventArgs in the server's order. An author string containing
        /// uid marks the friend's messages; everything else is treated as the owner's. Millisecond
        /// timestamps are divided by 1000 and converted to local time. An error ends the list early
        /// and returns what was built so far.
        /// </summary>
        public ArrayList LoadChatHistory(long uid, bool isGroup)
        {
            string response = null;
            JsonObject joData = null;
            ArrayList ReturnArray = new ArrayList();
            try
            {
                lock (http)
                {
                    http.SetTarget(protocol + "://www.facebook.com/ajax/mercury/thread_info.php?__a=1", HTTPRequestType.Post);
                    http.AddValue("threads[user_ids][0]", uid.ToString());
                    http.AddValue("messages[user_ids][" + uid.ToString() + "][offset]", "0");
                    http.AddValue("messages[user_ids][" + uid.ToString() + "][limit]", "50");
                    if (!string.IsNullOrEmpty(postFormId)) http.AddValue("post_form_id", postFormId);
                    http.AddValue("fb_dtsg", fb_dtsg);
                    http.AddValue("lsd", null);
                    http.AddValue("post_form_id_source", "AsyncRequest");
                    http.AddValue("__user", owner.UserID.ToString());
                    http.AddValue("phstamp", DateTime.Now.Ticks.ToString());
                    response = http.ResponseText;
                }
                
                if (string.IsNullOrEmpty(response))
                    return ReturnArray;
                
                joData = ParseJSON(response) as JsonObject;
                JsonArray conv = joData["actions"] as JsonArray;

                foreach (IJsonType cur in conv)
                {

                    JsonObject o = cur as JsonObject;
                    string msgID = o["message_id"].ToString();
                    long fromid;
                    if (o["author"].ToString().IndexOf(uid.ToString())>-1) fromid = uid; else fromid = owner.UserID;
                    string body = o["body"].ToString();
                    FriendInformation fr = null;
                    if (friends.ContainsKey(fromid))
                    {
                        fr = friends[fromid];
                    }
                    else if(fromid == owner.UserID)
                    {
                        // The owner is not kept in friends, so a placeholder entry carrying the
                        // owner's id stands in for their side of the thread.
                        fr = new FriendInformation(owner.UserID, "Me Me", null, null, null, DateTime.Now, ChatStatus.Online);
                    }else
                    {
                        fr = getUserInfo(fromid);
                    }
                    ReturnArray.Add(new ChatMessageEventArgs(fr, body, EpochToDate(long.Parse(o["timestamp"].ToString()) / 1000).ToLocalTime(), fr.UserID));
                }
            }
            catch (Exception e) { string err = e.Message; }
            return ReturnArray;
        }

        /// <summary>
        /// Reads the owner from a home page. The id is the digits between "/profile.php?id=" (16
        /// characters) and the next '&amp;' in the first link ending in ref=name, and that link's
        /// text is the name. The picture is the first img after an element with class
        /// home_status_editor_photo. With a page the owner is always replaced; without one, a
        /// placeholder is made only if no owner exists. It always returns null.
        /// </summary>
        private List<UserField> GetOwner(string home)
        {
            if (home == null)
            {
                if (owner == null)
                {
                    owner = new OwnerInformation(0, username, null, null, null, DateTime.Now);
                }
                return null;
            }
            HTML.ParseHTML parser = new HTML.ParseHTML();

            parser.Source = home;

            long id = 0;
            string name = null;
            string src = null;
            System.Drawing.Image pic = null;
            bool inProfPic = false;
            while (!parser.Eof())
            {
                char ch = parser.Parse();
                switch (ch)
                {
                    case (char)0:
                        HTML.AttributeList tag = parser.GetTag();
                        if (tag.Name == "a")
                        {
                            if (id == 0 && tag["href"] != null)
                            {
                                string href = tag["href"].Value;
                                int x = href.IndexOf("/profile.php?id=");
                                if (x != -1 && href.EndsWith("ref=name"))
                                {
                                    x += 16;
                                    int y = href.IndexOf('&', x);
                                    id = long.Parse(href.Substring(x, y - x));
                                    name = Valnerel.HTML.ParseHTML.GetTag(parser, tag);
                                }
                            }
                            if (tag["class"] != null)
                            {
                                string c = tag["class"].Value;
                                if (c == "home_status_editor_photo")
                                {
                                    inProfPic = true;
                                }
                            }
                        }
                        else if (inProfPic && tag.Name == "img")
                        {
                            if (tag["src"] != null)
                            {
                                src = tag["src"].Value;
                                pic = GetPictureFromURL(src);
                                inProfPic = false;
                            }
                        }
                        else if (tag["class"] != null)
                        {
                            string c = tag["class"].Value;
                            if (c == "home_status_editor_photo")
                            {
                                inProfPic = true;
                            }
                            else if (c == "status_text")
                            {
                                Valnerel.HTML.ParseHTML.GetTag(parser, tag);
                            }
                        }
                        break;
                }
            }

            owner = new OwnerInformation(id, name, pic, src, null, DateTime.Now);

            return null;
        }

        /// <summary>
        /// Makes a random whole number below 2^32. The digits of random.Next() become a fraction,
        /// so 12345 gives 0.12345, which is scaled by 4294967296 and floored to about 530,213,700.
        /// A parse error gives 0.
        /// </summary>
        private static double rand32()
        {
            double staticTime = 0;
            try
            {
                float f = float.Parse("0." + random.Next().ToString());
                staticTime = Math.Floor(f * 4294967296f);
            }
            catch { }
            return staticTime;
        }

        /// <summary>
        /// Drops everything before the first '{', parses the object, and returns payload when it is
        /// present and not null, otherwise the whole object. A nonzero error returns null, except
        /// the not-logged-in cases, which throw SessionTerminatedException so the calling thread
        /// clears the session. A reply with no brace at all makes Substring throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private IJsonType ParseJSON(string response)
        {
            response = response.Substring(response.IndexOf('{'));
            JsonParser p = new JsonParser(new StringReader(response), true);
            JsonObject o = p.ParseObject();
            if (o.ContainsKey("error") && o["error"].ToString() != "0")
            {
                // 1357001 : not logged in
                if (o["error"].ToString() == "1357001" || o.ContainsKey("errorSummary") && o["errorSummary"].ToString() == "Not Logged In") throw new SessionTerminatedException();
                else return null;
            }

            if (!o.ContainsKey("payload")) return o;
            if (o["payload"] is JsonNull) return o;
            return o["payload"];
        }

        /// <summary>
        /// Deletes cached thumbnails that have not been accessed for 30 days. Errors, such as a
        /// missing folder, are ignored.
        /// </summary>
        private void ClearThumbs()
        {
            try
            {
                foreach (string f in Directory.GetFiles(thumbPath))
                {
                    DateTime last = File.GetLastAccessTime(f);
                    if (last < DateTime.Now.AddDays(-30)) File.Delete(f);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns a user's thumbnail from the thumbPath cache when a file named after the URL's
        /// last segment exists. Otherwise it downloads the picture through GetPicture, shrinks it
        /// to imageSize when it is taller, and saves it as JPEG, falling back to BMP under the same
        /// name. A URL with no usable file name is downloaded but never cached.
        /// </summary>
        private Image fetchImage(BaseUserInformation friend)
        {
            string filename = ThumbFileName(friend.PictureURL);
            if (filename.Length > 0)
            {
                try
                {
                    if (Directory.GetFiles(thumbPath, filename).Length > 0)
                    {
                        return new Bitmap(Path.Combine(thumbPath, filename));
                    }
                }
                catch { }
            }
            Image image = GetPicture(friend.UserID, false);
            if (image != null)
            {
                if (image.Height > imageSize) image = ResizeImage(image);
                if (filename.Length == 0) return image;
                try
                {
                    image.Save(Path.Combine(thumbPath, filename), ImageFormat.Jpeg);
                }
                catch
                {
                    image.Save(Path.Combine(thumbPath, filename), ImageFormat.Bmp);
                }
            }
            return image;
        }

        /// <summary>
        /// Takes the text after the last slash or backslash, so ".../v/abc_q.jpg" gives
        /// "abc_q.jpg". ".", ".." or a name containing ':' gives an empty string, which fetchImage
        /// treats as not cacheable.
        /// </summary>
        private static string ThumbFileName(string pictureURL)
        {
            string name = pictureURL.Substring(pictureURL.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
            if (name == "." || name == ".." || name.IndexOf(':') != -1) return "";
            return name;
        }

        /// <summary>
        /// Fits the image inside a white imageSize square, keeping its aspect ratio and centring
        /// it. For a 200x100 original and imageSize 50, ratio = min(0.25, 0.5) = 0.25, the target
        /// is 50x25, and it is drawn at (0, 12).
        /// </summary>
        private Image ResizeImage(Image original)
        {
            int canvasWidth = imageSize;
            int canvasHeight = imageSize;

            Bitmap result = new Bitmap(canvasWidth, canvasHeight);
            
            float ratio;
            
            ratio = Math.Min(canvasWidth / (float)original.Size.Width, canvasHeight / (float)original.Size.Height);
            int targetWidth = (int)Math.Floor(ratio * original.Size.Width);
            int targetHeight = (int)Math.Floor(ratio * original.Size.Height);
            

            Graphics g = Graphics.FromImage(result);

            Brush paperBrush = new SolidBrush(Color.White);
            g.FillRectangle(paperBrush, 0, 0, canvasWidth, canvasHeight);

            g.DrawImage(original, new Rectangle((canvasWidth - targetWidth) / 2, (canvasHeight - targetHeight) / 2, targetWidth, targetHeight), new Rectangle(0, 0, original.Size.Width, original.Size.Height), GraphicsUnit.Pixel);
            g.Dispose();
            paperBrush.Dispose();
            return result;
        }

        private enum TaskType
        {
            Profile, Picture, Friends
        }

        /// <summary>
        /// Long-poll receiver. It first asks reconnect.php for the pull channel's host, port,
        /// channel id, partition and starting seq, and quits, clearing chatThread, if that fails.
        /// Each loop then sends a GET to the pull URL for the current seq and handles the reply.
        /// The for loop's increment moves to the next seq, so every path that must retry a seq or
        /// adopt the server's seq first subtracts one.
        /// </summary>
        private void ChatThread()
        {
            string response = "";
            string lastSeen = "";
            bool reload = false;

            JsonObject json = null;
            string user = null;
            string partition = null;
            string host = null;
            string port = null;
            string id = null;
            int readErrors = 0;
            string url;
            try
            {
                lock (chatHttp)
                {
                    url = protocol + "://www.facebook.com/ajax/presence/reconnect.php?";
                    url += "reason=6";
                    url += "&fb_dtsg=" + fb_dtsg;
                    url += "&__a=1";
                    url += "&__user=" + owner.UserID;
                    if (!string.IsNullOrEmpty(postFormId)) url += "&post_form_id=" + postFormId;
                    chatHttp.SetTarget(url, HTTPRequestType.Get);
                    response = chatHttp.ResponseText;
                }
                json = ParseJSON(response) as JsonObject;
                //info about the host of the pull channel for the current session - also contains the sequence number

                host = json["host"].ToString();
                port = json["port"].ToString();
                id = (json["user_channel"].ToString());
                partition = (json["partition"].ToString());
                json["seq"].ToString();
                // A missing owner id is taken from the channel's last '_' segment, so a channel
                // "p_42" gives 42.
                if (id != null && owner != null && owner.UserID == 0)
                {
                    owner.UserID = long.Parse(id.Substring(id.LastIndexOf('_') + 1));
                }

                user = owner.UserID.ToString();
                if (user == "0")
                {
                    chatThread = null;
                    return;
                }
            }
            catch
            {
                chatThread = null;
                return;
            }

            long currentSequence = long.Parse(json["seq"].ToString());
            for (; ; currentSequence++)
            {
                try
                {
                    try
                    {
                        // After a refresh reply or an unexpected error, the channel data are
                        // fetched again and seq restarts from the server's value.
                        if (reload)
                        {

                            lock (chatHttp)
                            {
                                url = protocol + "://www.facebook.com/ajax/presence/reconnect.php?";
                                url += "reason=6";
                                url += "&fb_dtsg=" + fb_dtsg;
                                url += "&__a=1";
                                url += "&__user=" + owner.UserID;
                                if (!string.IsNullOrEmpty(postFormId)) url += "&post_form_id=" + postFormId;
                                chatHttp.SetTarget(url, HTTPRequestType.Get);
                                response = chatHttp.ResponseText;
                            }
                            json = ParseJSON(response) as JsonObject;
                            host = json["host"].ToString();
                            port = json["port"].ToString();
                            partition = (json["partition"].ToString());
                            id = (json["user_channel"].ToString());
                            currentSequence = long.Parse(json["seq"].ToString());
                            reload = false;
                        }
                        int s;
                        try { s = int.Parse(port); }
                        catch { port = null; }
                        StringBuilder sb = new StringBuilder();
                        sb.Append("http://");
                        sb.Append("0-" + host);
                        sb.Append(".facebook.com");
                        if (port != null) sb.Append(":" + port);
                        sb.Append("/pull?channel=");
                        sb.Append(id);
                        sb.Append("&seq=" + currentSequence);
                        sb.Append("&partition=" + partition);
                        sb.Append("&clientid=" + magicNumber);
                        sb.Append("&cb=" + rand32().ToString());
                        sb.Append("&state=active");
                        lock (chatHttp)
                        {
                            chatHttp.SetTarget(sb.ToString(), HTTPRequestType.Get);
                            chatHttp.req.Referer = protocol + "://www.facebook.com/";
                            response = chatHttp.ResponseText;
                        }

                        // An empty reply counts a read error and retries the same seq after two
                        // seconds.
                        if (response == null || response == "") { readErrors++; currentSequence--; Thread.Sleep(2000); continue; }
                        readErrors = 0;

                        json = ParseJSON(response) as JsonObject;
                    } // end try
                    catch (Exception e)
                    {
                        // Web errors retry the same seq. Out-of-memory errors and aborts stop the
                        // thread. A session-ended error is rethrown to the outer handler, and
                        // anything else forces a reload of the channel.
                        if (e is SessionTerminatedException)
                        {
                            throw new SessionTerminatedException(e);
                        }
                        else if (e is WebException) { currentSequence--; Thread.Sleep(2000); continue; }
                        else if (e is OutOfMemoryException)
                        {
                            chatThread = null;
                            break;
                        }
                        else if (e is ThreadAbortException) break;
                        reload = true;
                        continue;
                    }


                    // continue and refresh replies carry no messages. When they include seq, the
                    // next poll uses it, and refresh also reloads the channel. A fullReload reply
                    // ends the session.
                    if (json["t"].ToString() == "continue" || json["t"].ToString() == "refresh")
                    {
                        // Don't fetch new messages
                        if (json.ContainsKey("seq")) currentSequence = long.Parse(json["seq"].ToString()) - 1;
                        if (json["t"].ToString() == "refresh") reload = true;

                        continue;
                    }
                    else if (json["t"].ToString() == "fullReload")
                    {
                        throw new SessionTerminatedException();
                    }
                    else if (json["t"].ToString() == "msg")
                    {
                        // A msg reply gives the next seq in s and, when present, a new channel id
                        // in c, followed by a list of events handled by type.
                        if (json.ContainsKey("s")) currentSequence = long.Parse(json["s"].ToString()) - 1;
                        if (json.ContainsKey("c")) id = json["c"].ToString();
                        JsonArray ja = json["ms"] as JsonArray;
                        Dictionary<string, ChatMessageEventArgs> ims = new Dictionary<string, ChatMessageEventArgs>();
                        foreach (IJsonType t in ja)
                        {
                            JsonObject j1 = t as JsonObject;
                            // Direct messages: a message id (msgID, else messageId) equal to
                            // lastSeen means everything collected so far in this reply was already
                            // delivered, so the batch is cleared. The other party is from when
                            // someone else sent it, the id field for a message to oneself, and to
                            // otherwise. Unknown users are added as Online with a FriendUpdated
                            // event.
                            if (j1["type"].ToString() == "msg" || j1["type"].ToString() == "offline_msg")
                            {
                                JsonObject im = j1["msg"] as JsonObject;
                                IJsonType msgId = null;
                                im.TryGetValue("msgID", out msgId);

                                if (msgId == null || msgId.ToString().ToLower() == "null") im.TryGetValue("messageId", out msgId);

                                if (msgId.ToString() == lastSeen)
                                {
                                    ims.Clear();
                                    continue;
                                }
                                long uid;
                                string fromName;
                                if (j1["from"].ToString() != user)
                                {
                                    uid = long.Parse(j1["from"].ToString());
                                    fromName = j1["from_name"].ToString();
                                }
                                else if (j1["from"].ToString() == j1["to"].ToString() && j1.ContainsKey("id"))
                                {
                                    uid = long.Parse(j1["id"].ToString());
                                    fromName = "";
                                }
                                else
                                {
                                    uid = long.Parse(j1["to"].ToString());
                                    fromName = j1["to_name"].ToString();
                                }
                                FriendInformation fr = null;
                                if (friends.ContainsKey(uid))
                                {
                                    fr = friends[uid];
                                    friends[uid].ChatStatus = ChatStatus.Online;
                                }
                                else { fr = new FriendInformation(uid, fromName, null, null, null, DateTime.Now.ToLocalTime(), ChatStatus.Online); lock (friends) friends.Add(uid, fr); if (FriendUpdated != null) SendEvent(FriendUpdated, new FriendUpdatedEventArgs(fr, UserField.Name)); }
                                friends[uid].typing = false;
                                ims.Add(msgId.ToString(), new ChatMessageEventArgs(fr, im["text"].ToString(), EpochToDate(long.Parse(im["time"].ToString()) / 1000), long.Parse(j1["from"].ToString())));
                            }
                            else if (j1["type"].ToString() == "group_msg")
                            {
                                JsonObject im = j1["msg"] as JsonObject;
                                IJsonType msgId = null;
                                im.TryGetValue("msgID", out msgId);

                                if (msgId.ToString() == lastSeen)
                                {
                                    ims.Clear();
                                    continue;
                                }

                                // Group messages use the thread id in to as a temporary friend
                                // that is never added to friends. The sender's id and name go into
                                // GroupMessageEventArgs.
                                long uid = long.Parse(j1["to"].ToString());
                                string fromName = j1["to_name"].ToString();
                                FriendInformation fr = new FriendInformation(uid, fromName, null, null, null, DateTime.Now.ToLocalTime(), ChatStatus.Online);
                                ims.Add(msgId.ToString(),
                                    new GroupMessageEventArgs(fr, im["text"].ToString(), EpochToDate(long.Parse(im["time"].ToString()) / 1000), long.Parse(j1["from"].ToString()), j1["from_name"].ToString(), long.Parse(j1["to"].ToString())));
                            }
                            else if (j1["type"].ToString() == "typ")
                            {
                                // Typing notices are handled only when userTyping is set and the
                                // sender is already known. st "1" sets the typing flag and any
                                // other value clears it.
                                if (userTyping != null)
                                {
                                    long uid = long.Parse(j1["from"].ToString());
                                    if (friends.ContainsKey(uid))
                                    {
                                        friends[uid].ChatStatus = ChatStatus.Online;
                                        if (j1["st"].ToString() == "1")
                                        {
                                            friends[uid].typing = true;
                                        }
                                        else
                                        {
                                            friends[uid].typing = false;
                                        }
                                        userTyping(friends[uid]);
                                    }
                                }

                            }
                            else if (j1["type"].ToString() == "notification")
                            {
                                try
                                {
                                    // Each notification bumps the owner's counter and is passed on
                                    // as a chat message with no friend and the notification markup
                                    // as its text.
                                    owner.Notifications++;
                                    string markup = j1["markup"].ToString();
                                    if (OwnerUpdated != null) SendEvent(OwnerUpdated, new OwnerEventArgs(owner, false));
                                    if (GotChatMessage != null) SendEvent(GotChatMessage, new ChatMessageEventArgs(null, markup, DateTime.Now, 0));
                                }
                                catch (Exception) { }
                            }
                            else if (j1["type"].ToString().IndexOf("ticker_update") > -1)
                            {
                                try
                                {
                                    // The story markup is cut before the timestamp span, and
                                    // closing tags are appended before titleEvent strips all tags.
                                    string part = j1["story_xhp"].ToString();
                                    part = part.Substring(0, part.IndexOf("<span class=\"ticker_timestamp\">"));
                                    part += "</span></span></div></div></div>";
                                    titleEvent(part, j1["actor"].ToString());
                                }
                                catch { }

                            }
                            else if (j1["type"].ToString() == "buddylist_overlay")
                            {
                                // In each overlay entry, a is 1 for Away, 2 for Online, and 0 for
                                // Offline unless the friend is marked mobile. Offline friends are
                                // removed when showOffline is off. Unknown ids are looked up
                                // first, and every friend handled raises FriendUpdated.
                                JsonObject bo = j1["overlay"] as JsonObject;
                                foreach (string key in bo.Keys)
                                {
                                    JsonObject jk = bo[key] as JsonObject;

                                    FriendInformation fr = null;
                                    if (friends.ContainsKey(long.Parse(key)))
                                    {
                                        fr = friends[long.Parse(key)];
                                    }
                                    else
                                    {
                                        fr = getUserInfo(long.Parse(key));
                                        if (fr != null) lock (friends) friends.Add(fr.UserID, fr);
                                    }
                                    if (fr != null)
                                    {
                                        if (jk["a"].ToString() == "1")
                                        {
                                            fr.ChatStatus = ChatStatus.Away;
                                        }
                                        else if (jk["a"].ToString() == "2")
                                        {
                                            fr.ChatStatus = ChatStatus.Online;
                                        }
                                        else if (jk["a"].ToString() == "0" && !fr.isMobile)
                                        {
                                            fr.ChatStatus = ChatStatus.Offline;
                                            if (!showOffline) lock (friends) friends.Remove(long.Parse(key));
                                        }
                                        fr.LastUpdated = DateTime.Now;
                                        SendEvent(FriendUpdated, new FriendUpdatedEventArgs(fr, null));
                                    }

                                }
                            }
                            else if (j1["type"].ToString() == "messaging")
                            {
                                try
                                {
                                    // A message with location_text produces an UpdateChatInfo
                                    // "Sent from" note for the sender. A read_receipt produces a
                                    // "Seen" note when its time differs from the friend's
                                    // LastUpdated, which it then replaces.
                                    if (j1.ContainsKey("message"))
                                    {
                                        JsonObject jobj = j1["message"] as JsonObject;
                                        FriendInformation fi = friends[long.Parse(jobj["sender_fbid"].ToString())];

                                        if (fi != null && jobj.ContainsKey("location_text"))
                                        {
                                            string location = jobj["location_text"].ToString();

                                            if (UpdateChatInfo != null)
                                            {
                                                FriendChatInfoEventArgs fa = new FriendChatInfoEventArgs(fi);
                                                fa.chatInfo = "Sent from " + location;
                                                UpdateChatInfo(this, fa);
                                            }
                                        }
                                    }
                                    if (j1.ContainsKey("event") && j1["event"].ToString() == "read_receipt")
                                    {
                                        FriendInformation fi = friends[long.Parse(j1["reader"].ToString())];
                                        if (fi != null)
                                        {
                                            DateTime seen = EpochToDate(long.Parse(j1["time"].ToString()) / 1000).ToLocalTime();
                                            if (seen != fi.LastUpdated)
                                            {

                                                fi.LastUpdated = EpochToDate(long.Parse(j1["time"].ToString()) / 1000).ToLocalTime();
                                                if (UpdateChatInfo != null)
                                                {
                                                    FriendChatInfoEventArgs fa = new FriendChatInfoEventArgs(fi);
                                                    fa.chatInfo = "Seen " + fi.LastUpdated.ToShortTimeString();
                                                    UpdateChatInfo(this, fa);
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception) { }
                            }

                            // Any event carrying status marks its sender Online and stores the
                            // text as their status, adding unknown senders first.
                            if (j1.ContainsKey("status"))
                            {
                                long uid = long.Parse(j1["from"].ToString());
                                FriendInformation fi = null;
                                if (friends.ContainsKey(uid))
                                {
                                    fi = friends[uid];
                                    friends[uid].ChatStatus = ChatStatus.Online;
                                }
                                else { string fromName = j1["from_name"].ToString(); fi = new FriendInformation(uid, fromName, null, null, null, DateTime.Now, ChatStatus.Online); lock (friends) friends.Add(uid, fi); if (FriendUpdated != null) SendEvent(FriendUpdated, new FriendUpdatedEventArgs(fi, UserField.Name)); }
                                if (fi.Status == null) fi.Status = new StatusItem();
                                fi.Status.StatusText = j1["status"].ToString();
                            }
                        }
                        // Collected messages are raised in the dictionary's enumeration order
                        // after the whole list has been read. Messages from others bump the
                        // friend's msgCount, and lastSeen becomes the last id raised.
                        foreach (string messageId in ims.Keys)
                        {
                            if (ims[messageId].fromUid != owner.UserID)
                            {
                                ims[messageId].Friend.msgCount++;
                            }
                            SendEvent(GotChatMessage, ims[messageId]);
                            lastSeen = messageId;
                        }
                    }

                }
                catch (Exception e)
                {
                    // A session end clears fb_dtsg so the heartbeat logs in again, and this thread
                    // ends; the heartbeat starts a new chat thread once chatThread is null. Other
                    // errors force a reload.
                    if (e is SessionTerminatedException)
                    {
                        fb_dtsg = null;
                        break;
                    }
                    else if (e is OutOfMemoryException)
                    {
                        chatThread = null;
                        break;
                    }
                    else if (e is ThreadAbortException)
                    {
                        chatThread = null;
                        break;
                    }
                    reload = true;
                }
            }

            chatThread = null;
        }

        /// <summary>
        /// Completes an asynchronous response begun on chatHttp.req, discarding the response.
        /// </summary>
        private void FinishWebRequest(IAsyncResult result)
        {
            chatHttp.req.EndGetResponse(result);
        }

        /// <summary>
        /// Periodic buddy-list refresher that wakes every 20 seconds. Time is kept in seconds since
        /// midnight, and t is the time of the last refresh, reset when the clock wraps past
        /// midnight. A refresh runs after more than 60 seconds when NeedFriendsUpdate is set, or
        /// after more than 250 seconds regardless. The thread waits while the owner id or fb_dtsg
        /// is missing.
        /// </summary>
        private void FriendThread()
        {
            string resp = "";

            long t = -1;
            long lastIntent = 0;
            while (true)
            {
                if (owner.UserID == 0 || fb_dtsg == null)
                {
                    Thread.Sleep(5000);
                    continue;
                }

                JsonObject response = null;
                JsonObject resp2 = null;
                JsonObject jInfos = null;
                JsonObject notifications = null;
                JsonObject groupedInfos = null;
                try
                {
                    // For example, t=100 and n=170 passes the 60-second test, and n=30 just after
                    // midnight resets t to 30.
                    long n = (long)DateTime.Now.TimeOfDay.TotalSeconds;
                    if (n < t) t = n;
                    if ((n - t) > 60)
                    {
                        if (needFriendsUpdate || ((n - t) > 250))
                        {
                            bool relayNotification = false;
                            // The first presence/update also refreshes the notification and inbox
                            // counts, flagging an OwnerUpdated event when either changes. If
                            // friends are already loaded and the server says the list has not
                            // changed, the round ends here, except on the first round, when t is
                            // still -1.
                            if (needNotifications)
                            {
                                lock (http)
                                {

                                    http.SetTarget(protocol + "://www.facebook.com/ajax/presence/update.php?__a=1", HTTPRequestType.Post);
                                    http.AddValue("user", owner.UserID.ToString());
                                    http.AddValue("notifications", "1");
                                    http.AddValue("buddy_list", "1");
                                    http.AddValue("status", "1");
                                    if (!string.IsNullOrEmpty(postFormId)) http.AddValue("post_form_id", postFormId);
                                    http.AddValue("fb_dtsg", fb_dtsg);
                                    http.AddValue("lsd", null);
                                    http.AddValue("post_form_id_source", "AsyncRequest");
                                    http.AddValue("__user", owner.UserID.ToString());
                                    resp = http.ResponseText;
                                }
                                if (resp != null && resp != "")
                                {
                                    try
                                    {
                                        resp2 = ParseJSON(resp) as JsonObject;
                                    }
                                    catch { resp2 = null; }
                                    try
                                    {
                                        notifications = (resp2["notifications"] as JsonObject);
                                        if (notifications != null)
                                        {
                                            foreach (string notification in notifications.Keys)
                                            {
                                                switch (notification)
                                                {
                                                    case "countNew":
                                                        int old = owner.Notifications;
                                                        owner.Notifications = int.Parse(notifications[notification].ToString());
                                                        if (old != owner.Notifications) relayNotification = true;
                                                        break;
                                                    case "inboxCount":
                                                        int old2 = owner.Inbox;
                                                        owner.Inbox = int.Parse(notifications[notification].ToString());
                                                        if (old2 != owner.Inbox) relayNotification = true;
                                                        break;
                                                }
                                            }
                                        }
                                    }
                                    catch { notifications = null; }
                                    if (friends.Count > 0)
                                    {
                                        try
                                        {
                                            JsonBoolean changed = ((JsonObject)resp2["buddy_list"])["listChanged"] as JsonBoolean;
                                            if (changed.Value == false && t > -1)
                                            {
                                                t = n;
                                                continue;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            string wer = ex.Message;
                                        }
                                    }
                                    needNotifications = false;
                                }
                            }

                            lock (http)
                            {
                                http.SetTarget(protocol + "://www.facebook.com/ajax/chat/buddy_list.php?__a=1", HTTPRequestType.Post);
                                http.AddValue("user", owner.UserID.ToString());
                                http.AddValue("force_render", "true");
                                http.AddValue("fetch_mobile", "true");
                                if (!string.IsNullOrEmpty(postFormId)) http.AddValue("post_form_id", postFormId);
                                http.AddValue("fb_dtsg", fb_dtsg);
                                http.AddValue("lsd", null);
                                http.AddValue("post_form_id_source", "AsyncRequest");
                                http.AddValue("__user", owner.UserID.ToString());
                                resp = http.ResponseText;
                            }
                            if (string.IsNullOrEmpty(resp)) continue;
                            try
                            {
                                resp2 = ParseJSON(resp) as JsonObject;
                            }
                            catch { resp2 = null; }


                            // A reply without buddy_list ends the round, and so does an unchanged
                            // list once friends are loaded.
                            if (!resp2.ContainsKey("buddy_list"))
                            {
                                t = n;
                                continue;
                            }
                            if (friends.Count > 0)
                            {
                                try
                                {
                                    JsonBoolean changed = ((JsonObject)resp2["buddy_list"])["listChanged"] as JsonBoolean;
                                    if (changed.Value == false && t > -1)
                                    {
                                        t = n;
                                        continue;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    string wer = ex.Message;
                                }
                            }
                            try
                            {
                                response = (((JsonObject)resp2["buddy_list"])["nowAvailableList"] as JsonObject);
                            }
                            catch { response = null; }

                            try
                            {
                                jInfos = (((JsonObject)resp2["buddy_list"])["userInfos"] as JsonObject);
                            }
                            catch { jInfos = null; }

                            try
                            {
                                groupedInfos = (((JsonObject)resp2["buddy_list"])["flData"] as JsonObject);
                            }
                            catch { groupedInfos = null; }

                            // flData has one entry per friend list: n is the title, and o is "1"
                            // when the list is shown. A new list is recorded. For a known list
                            // whose on flag differs from the server's, the local flag is pushed
                            // back with listSettings and the rest of the loop body is skipped.
                            // With useLists off, any list still off is switched on and pushed.
                            if (groupedInfos != null)
                            {
                                foreach (string key in groupedInfos.Keys)
                                {
                                    long uid = long.Parse(key);
                                    JsonObject group = groupedInfos[key] as JsonObject;
                                    string title = "";
                                    string bm = "";
                                    if (group != null && group.JsonTypeCode != JsonTypeCode.Null)
                                    {
                                        IJsonType ms;
                                        if (group.TryGetValue("n", out ms) && ms.JsonTypeCode != JsonTypeCode.Null)
                                            title = ms.ToString();
                                        if (group.TryGetValue("o", out ms) && ms.JsonTypeCode != JsonTypeCode.Null)
                                            bm = ms.ToString();
                                    }

                                    if (!lists.ContainsKey(uid))
                                    {
                                        FriendList l = new FriendList(uid, title, bm == "1");
                                        lists.Add(uid, l);
                                    }
                                    else
                                    {
                                        if(lists[uid].on != (bm=="1")){
                                            listSettings(lists[uid]);
                                            continue;
                                        }else lists[uid].fetching = false;
                                    }
                                    if (!useLists && !lists[uid].on)
                                    {
                                        lists[uid].on = true;
                                        listSettings(lists[uid]);
                                    }
                                }
                            }

                            // Every friend is first marked Offline and not mobile. The mobile list
                            // and the available list then mark the ones still present, so anyone
                            // missing from both stays Offline.
                            lock (friends)
                            foreach (FriendInformation fi in friends.Values)
                            {
                                fi.ChatStatus = ChatStatus.Offline;
                                fi.isMobile = false;
                            }
                            if (showMobile)
                            {
                                try
                                {
                                    getUserInfosToList(((JsonObject)resp2["buddy_list"])["mobile_friends"] as JsonArray);
                                }
                                catch (Exception ex) { string err = ex.Message; }
                            }
                            parseAvailFriends(response, jInfos);
                            if (useLists && firstBuddyList)
                            {
                                firstBuddyList = false;
                                getListsFromServer();
                            }
                            if (relayNotification && OwnerUpdated != null) SendEvent(OwnerUpdated, new OwnerEventArgs(owner, false));
                            // With showOffline off, everyone still Offline after this round is
                            // removed. This happens only when a FriendUpdated handler exists.
                            if (FriendUpdated != null && !showOffline)
                            {
                                lock (friends)
                                {
                                    List<FriendInformation> rem = new List<FriendInformation>();
                                    foreach (FriendInformation fi in friends.Values)
                                    {
                                        if (fi.ChatStatus == ChatStatus.Offline) rem.Add(fi);
                                    }
                                    foreach (FriendInformation fi in rem)
                                    {
                                        friends.Remove(fi.UserID);
                                    }
                                    rem.Clear();
                                    rem = null;
                                }
                            }
                            if (FriendUpdated != null) SendEvent(FriendUpdated, new FriendUpdatedEventArgs(null, UserField.ChatStatus));
                            t = n;
                            // With statusFeed on, the ticker and the story feed run after each
                            // refresh, and lastIntent carries the newest story time from one round
                            // to the next.
                            if (statusFeed) tickerHeartBeat(false,firstPoll);
                            if (statusFeed) lastIntent = getIntent(lastIntent);
                            try
                            {
                                // Missing pictures are fetched one at a time on this thread, and
                                // an error stops the pass for this round.
                                foreach (FriendInformation f in friends.Values)
                                {
                                    if (f.Picture == null && f.PictureURL != null)
                                        f.Picture = fetchImage(f);
                                }
                            }
                            catch { }
                        }
                    }
                    Thread.Sleep(20000);
                }
                catch (Exception ex)
                {
                    // A session end clears fb_dtsg. InvalidOperationException retries the loop at
                    // once. Anything else ends the thread, and the heartbeat starts a new one
                    // because friendThread is then null.
                    if (ex is SessionTerminatedException)
                    {
                        fb_dtsg = null;
                        break;
                    }
                    else if (ex is InvalidOperationException) continue;
                    else if (ex is OutOfMemoryException)
                    {
                        friendThread = null;
                        break;
                    }
                    string err = ex.Message;
                    break;
                }
            }
            friendThread = null;
        }


        /// <summary>
        /// Applies the buddy list's nowAvailableList, using userInfos for details, all under
        /// lock(friends); only ids present in userInfos are handled. New ids are added with their
        /// name and picture URL. Known ones get status text, status time in epoch seconds, picture
        /// URL and name updated, and lose the mobile flag; a missing name becomes an empty string.
        /// The available entry's i flag gives Away when true and Online otherwise, and the first id
        /// in fl becomes FriendListId.
        /// </summary>
        public void parseAvailFriends(JsonObject jsonAvail, JsonObject jInfos)
        {
            lock (friends)
            {
                DateTime time = DateTime.MinValue;
                if (jsonAvail != null)
                {
                    foreach (string id in jsonAvail.Keys)
                    {
                        long uid = long.Parse(id);

                        if (jInfos.ContainsKey(id))
                        {
                            JsonObject info = (jInfos[id] as JsonObject);
                            IJsonType jt;
                            string status = "";
                            string thumbUrl = status;
                            string name = status;
                            time = DateTime.MinValue;
                            if (info != null && info.JsonTypeCode != JsonTypeCode.Null)
                            {
                                if (info.TryGetValue("status", out jt))
                                {
                                    if (jt.JsonTypeCode != JsonTypeCode.Null) status = jt.ToString();
                                }
                                else status = null;
                                if (info.TryGetValue("name", out jt) && jt.JsonTypeCode != JsonTypeCode.Null)
                                    name = jt.ToString();
                                if (info.TryGetValue("thumbSrc", out jt))
                                {
                                    if (jt.JsonTypeCode != JsonTypeCode.Null) thumbUrl = jt.ToString();
                                }
                                else thumbUrl = null;
                                if (info.TryGetValue("statusTime", out jt) && jt.JsonTypeCode != JsonTypeCode.Null)
                                {
                                    try { time = EpochToDate(long.Parse(jt.ToString())); }
                                    catch { time = DateTime.MinValue; }
                                }
                                if (!friends.ContainsKey(uid))
                                {
                                    friends.Add(uid, new FriendInformation(uid, name, null, thumbUrl, null, DateTime.Now, ChatStatus.Unknown));
                                }
                                else
                                {
                                    if (status != null && status != "")
                                    {
                                        if (friends[uid].Status == null) friends[uid].Status = new StatusItem();
                                        friends[uid].Status.StatusText = status;
                                    }
                                    if (time > DateTime.MinValue)
                                    {
                                        if (friends[uid].Status == null) friends[uid].Status = new StatusItem();
                                        friends[uid].Status.StatusTime = time;
                                    }
                                    if (thumbUrl != null) friends[uid].PictureURL = thumbUrl;
                                    friends[uid].Name = name;

                                    friends[uid].LastUpdated = DateTime.Now;
                                    friends[uid].isMobile = false;
                                }
                                JsonBoolean status2 = (jsonAvail[id] as JsonObject)["i"] as JsonBoolean;
                                friends[uid].ChatStatus = status2.Value ? ChatStatus.Away : ChatStatus.Online;
                            }
                            try
                            {
                                JsonArray jlist = ((JsonObject)jsonAvail[id])["fl"] as JsonArray;
                                friends[uid].FriendListId = long.Parse(jlist[0].ToString());
                            }
                            catch (Exception e3)
                            {
                                string err3 = e3.Message;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes seconds, not milliseconds, since the Unix epoch and returns a UTC time, so 86400
        /// gives one day after the epoch. Callers that hold millisecond values divide by 1000
        /// first.
        /// </summary>
        public static DateTime EpochToDate(long secFromEpoch)
        {
            return unixZero.AddSeconds(secFromEpoch);
        }

        public bool internetPresent()
        {
            bool InternetCheck = false;
            try
            {
                String hostname = Dns.GetHostName();
                IPHostEntry ipHostInfo = Dns.GetHostEntry(hostname);
                String IPadd = ipHostInfo.AddressList[0].ToString();
                InternetCheck = IPadd != IPAddress.Parse("127.0.0.1").ToString();
            }
            catch
            {
                return false;
            }
            return InternetCheck;
        }

        /// <summary>
        /// Depth-first search that returns the value of the first key equal to key, or null when
        /// there is none. It checks each object's keys in order and searches a key's value before
        /// moving to the next key; arrays are searched element by element.
        /// </summary>
        private IJsonType recursiveJsonKeySearch(IJsonType obj, string key)
        {
            if (obj is JsonObject)
            {
                foreach (string k in (obj as JsonObject).Keys)
                {
                    if (key == k) return (obj as JsonObject)[k];
                    IJsonType i = recursiveJsonKeySearch((obj as JsonObject)[k], key);
                    if (i != null) return i;
                }
            }
            if (obj is JsonArray)
            {
                for(int i = 0; i<(obj as JsonArray).Count; i++){
                    IJsonType j = recursiveJsonKeySearch((obj as JsonArray)[i], key);
                    if (j != null) return j;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds to addto every object that directly contains key, stored under the key it has in
        /// its parent. A matching object is not searched further. Objects that sit directly in an
        /// array are never added themselves; only the objects inside them are checked.
        /// </summary>
        private void recursiveJsonObjectWithKeySearch(IJsonType obj, string key, JsonObject addto)
        {
            if (obj is JsonObject)
            {
                foreach (string k in (obj as JsonObject).Keys)
                {
                    if ((obj as JsonObject)[k] is JsonObject)
                    {
                        if (((obj as JsonObject)[k] as JsonObject).ContainsKey(key))
                            addto.Add(k, (obj as JsonObject)[k]);
                        else recursiveJsonObjectWithKeySearch((obj as JsonObject)[k], key, addto);
                    }
                    else if ((obj as JsonObject)[k] is JsonArray) recursiveJsonObjectWithKeySearch((obj as JsonObject)[k], key, addto);
                }
            }
            if (obj is JsonArray)
            {
                for (int i = 0; i < (obj as JsonArray).Count; i++)
                {
                    recursiveJsonObjectWithKeySearch((obj as JsonArray)[i], key, addto);
                }
            }
        }

        /// <summary>
        /// Reads the chat privacy settings and records each friend list's on state and members.
        /// Objects with a name field are taken as lists, and the blacklist and whitelist arrays
        /// decide which are on. Members already in friends get that list's id as FriendListId. All
        /// errors are swallowed.
        /// </summary>
        private void getListsFromServer()
        {
            try
            {
                string resp;
                lock (http)
                {
                    http.SetTarget(protocol + "://www.facebook.com/ajax/chat/privacy/settings_dialog.php?__a=1&__d=1&__user=" + owner.UserID, HTTPRequestType.Get);
                    resp = http.ResponseText;
                }
                if (resp == null || resp == "") return;
                JsonObject response = ParseJSON(resp) as JsonObject;
                if (response != null)
                {

                    JsonArray blist = recursiveJsonKeySearch(response, "blacklist") as JsonArray;
                    JsonArray wlist = recursiveJsonKeySearch(response, "whitelist") as JsonArray;
                    JsonObject n = new JsonObject();
                    recursiveJsonObjectWithKeySearch(response, "name", n);
                    if (n.Count < 1) return;
                    bool turnedOn = true;
                    if (wlist.Count > 0) //if the server has a whitelist, then it has all OFF
                    {
                        turnedOn = false;
                    }
                    if (!lists.ContainsKey(-1))
                    {
                        FriendList l = new FriendList(-1, "Other Friends", turnedOn);
                        lists.Add(-1, l);
                    }
                    // Each list is on unless it appears in a non-empty blacklist. Without a
                    // blacklist but with a whitelist, a list is on only if the whitelist names it.
                    // Lists already recorded keep their stored state.
                    foreach (string j in n.Keys)
                    {
                        turnedOn = true;
                        if (blist.Count > 0)
                        {
                            for (int i = 0; i < blist.Count; i++)
                                if (((JsonString)blist[i]).ToString() == j)
                                {
                                    turnedOn = false;
                                }
                        }
                        else if (wlist.Count > 0)
                        {
                            turnedOn = false;
                            for (int i = 0; i < wlist.Count; i++)
                                if (((JsonString)wlist[i]).ToString() == j)
                                {
                                    turnedOn = true;
                                }
                        }

                        JsonObject list = null;
                        try
                        {
                            list = (n[j] as JsonObject)["members"] as JsonObject;
                            if (!lists.ContainsKey(long.Parse(j)))
                            {

                                FriendList l = new FriendList(long.Parse(j), (n[j] as JsonObject)["name"].ToString(), turnedOn);
                                lists.Add(long.Parse(j), l);
                            }
                        }
                        catch { continue; }
                        // Members that are not in friends are skipped.
                        foreach (string k in list.Keys)
                        {
                            try
                            {
                                FriendInformation fi = friends[long.Parse(k)];
                                if (fi != null)
                                {
                                    fi.FriendListId = long.Parse(j);

                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Pushes the local on and off list states to the server, then applies the availability the
        /// server returns and sets the matching online policy. The first request runs under
        /// lock(http) as one unit, because it may be cancelled and rebuilt before it is sent.
        /// </summary>
        public void updateLists()
        {
            bool allOff = false;
            int c;
            string resp;
            lock(http){
                http.SetTarget(protocol + "://www.facebook.com/ajax/chat/privacy/list_based_settings.php?__a=1", HTTPRequestType.Post);
                c = 0;
                // Blacklist mode: every list that is off is sent as blacklist_ids[0], [1] and so
                // on. Reaching the -1 list while it is off stops this loop.
                foreach(long k in lists.Keys){
                    if(!lists[k].on){
                        if(k == -1){
                            allOff = true;
                            break;
                        }else http.AddValue("blacklist_ids["+(c++)+"]", k.ToString());
                    }
                }
                // When the -1 list is off, the pending blacklist request is cancelled and rebuilt
                // as a whitelist of the lists that are on. For example, lists -1 off, 5 on and 7
                // off send only whitelist_ids[0]=5.
                if (allOff)
                {
                    http.CancelRequest();
                    http.SetTarget(protocol + "://www.facebook.com/ajax/chat/privacy/list_based_settings.php?__a=1", HTTPRequestType.Post);
                    c = 0;
                    foreach (long k in lists.Keys)
                    {
                        if (lists[k].on && k!=-1) http.AddValue("whitelist_ids[" + (c++) + "]", k.ToString());
                    }
                }
                if (!string.IsNullOrEmpty(postFormId)) http.AddValue("post_form_id", postFormId);
                http.AddValue("fb_dtsg", fb_dtsg);
                http.AddValue("lsd", null);
                http.AddValue("post_form_id_source", "AsyncRequest");
                http.AddValue("__user", owner.UserID.ToString());
                http.AddValue("phstamp", DateTime.Now.Ticks.ToString());
                resp = http.ResponseText;
            }
            if (resp == null || resp == "") return;
            try
            {
                // In user_availabilities, "0" marks a known friend Offline and any other value
                // marks them Online. Unknown ids that are not "0" are looked up and added as
                // Online.
                JsonObject response = ParseJSON(resp) as JsonObject;
                JsonObject dict = response["user_availabilities"] as JsonObject;
                foreach (string k in dict.Keys)
                {
                    FriendInformation f = null;
                    friends.TryGetValue(long.Parse(k), out f);
                    if (f != null)
                    {
                        if (dict[k].ToString() == "0")
                        {
                            f.ChatStatus = ChatStatus.Offline;
                        }
                        else
                        {
                            f.ChatStatus = ChatStatus.Online;
                        }
                    }
                    else if (dict[k].ToString() != "0")
                    {
                        FriendInformation ff = getUserInfo(long.Parse(k));
                        if (ff != null)
                        {
                            ff.ChatStatus = ChatStatus.Online;
                            lock (friends) friends.Add(long.Parse(k), ff);
                        }
                    }
                }
            }catch{}
            // online_policy 0 goes with whitelist mode and 1 with blacklist mode. The reply is
            // ignored.
            lock(http){
                http.SetTarget(protocol + "://www.facebook.com/ajax/chat/privacy/online_policy.php?__a=1", HTTPRequestType.Post);
                try{
                    if (allOff) http.AddValue("online_policy", "0");
                    else http.AddValue("online_policy", "1");
                    if (!string.IsNullOrEmpty(postFormId)) http.AddValue("post_form_id", postFormId);
                    http.AddValue("fb_dtsg", fb_dtsg);
                    http.AddValue("lsd", null);
                    http.AddValue("post_form_id_source", "AsyncRequest");
                    http.AddValue("__user", owner.UserID.ToString());
                    http.AddValue("phstamp", DateTime.Now.Ticks.ToString());
                    resp = http.ResponseText;
                }catch(Exception){}
            }
        }



    }
}
