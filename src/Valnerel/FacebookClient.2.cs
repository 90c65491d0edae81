/*
 * Signs in to Facebook by scraping its login and chat pages through HTTPWorker sessions, then
 * keeps background threads that poll chat, the buddy list and notifications and report what they
 * find as events. Login fetches and posts the login form, opens the chat popout to read the
 * post_form_id that the AJAX requests here send, and starts the heartbeat thread. The heartbeat
 * thread starts the chat and friend threads once handlers are attached to GotChatMessage and
 * FriendUpdated, fills in missing pictures, and logs in again whenever postFormId has been
 * cleared. The friends dictionary, owner and postFormId are shared by these threads and the public
 * methods, and http doubles as the lock that keeps each SetTarget, AddValue and ResponseText
 * sequence on that worker from interleaving. A SessionTerminatedException seen by a worker thread
 * clears postFormId, which is what ConnectedToWebsite reports and what the heartbeat watches.
 */
namespace Valnerel
{
    using HTML;
    using Microsoft.Win32;
    using Valnerel.HTTP;
    using Valnerel.Types;
    using NetServ.Net.Json;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows.Forms;

    public class FacebookClient
    {
        /// <summary>
        /// Set by PostVideo to the id of the video being uploaded and read by motionUpload to poll
        /// its progress; being a single field, a second PostVideo replaces the id the first poller
        /// reads only if that poller has not started yet.
        /// </summary>
        public videoMsg VideoMsg;

        /// <summary>
        /// Shared by all instances; ChatThread puts one of its values into each long-poll URL so
        /// that consecutive polls have different paths.
        /// </summary>
        private static Random random = new Random();

        private static Regex htmlMatcher = new Regex("<.*?>", RegexOptions.IgnoreCase | RegexOptions.Multiline);

        private EventHandler<FriendUpdatedEventArgs> friendUpdated;
        /// <summary>
        /// Friends keyed by user id, filled by FriendThread, ChatThread and getIntent and read by
        /// the public getters and HeartbeatThread. Additions take the dictionary's own lock, but
        /// several readers (GetFriend, LoadChatHistory, HeartbeatThread) and the ChatStatus updates
        /// in ChatThread do not.
        /// </summary>
        private Dictionary<long, FriendInformation> friends = new Dictionary<long, FriendInformation>();

        /// <summary>
        /// When true, FriendThread calls getIntent after each buddy-list refresh and keeps the
        /// returned story time for the next call.
        /// </summary>
        public bool statusFeed = false;
        public DateTime birthday;


        /// <summary>
        /// 0x7b2 is 1970, so this is 1 January 1970 UTC; EpochToDate adds seconds to it and
        /// SendChatMessage measures milliseconds from it.
        /// </summary>
        private static DateTime unixZero = DateTime.SpecifyKind(new DateTime(0x7b2, 1, 1), DateTimeKind.Utc);

        private EventHandler<OwnerEventArgs> ownerUpdated;

        /// <summary>
        /// Friend lists keyed by the list id from the buddy list's flData; FriendThread creates and
        /// updates entries, and listSettings pushes an entry's on flag back to the server.
        /// </summary>
        public Dictionary<long, FriendList> lists = new Dictionary<long, FriendList>();

        /// <summary>
        /// Main session worker made by Login; its cookies carry the session, and the other workers
        /// are made as copies of it. Methods lock on this object around each request because a
        /// request is built in several calls on the same worker.
        /// </summary>
        private HTTPWorker http;


        /// <summary>
        /// Used by ChatThread for its settings, reconnect and long-poll requests, so a poll that
        /// waits for a reply does not hold the lock on http.
        /// </summary>
        private HTTPWorker chatHttp;

        //to send chat messages
        private HTTPWorker sendHttp;

        /// <summary>
        /// Built during Login with user id 0 and filled from the popout page, ChatThread's channel
        /// name and FriendThread's userInfos; methods such as SetStatusText and GetPicture
        /// dereference it, so they need a completed Login.
        /// </summary>
        private OwnerInformation owner;

        public string username;

        /// <summary>
        /// Kept so that HeartbeatThread and GetTarget can call Login again after the session ends.
        /// </summary>
        private string password;

        public Thread heartbeatThread;

        private Thread chatThread,
            friendThread,
            uploadThread;

        /// <summary>
        /// Form token read from the chat popout page and posted with the AJAX requests; a non-null
        /// value is what ConnectedToWebsite reports, and setting it to null makes the next
        /// heartbeat pass log in again.
        /// </summary>
        private string postFormId;

        /// <summary>
        /// When true, FriendThread refreshes the buddy list once 60 seconds have passed since the
        /// last refresh; when false it waits 180 seconds.
        /// </summary>
        private bool needFriendsUpdate = true;

        private bool appMinimized;

        /// <summary>
        /// Starts true so FriendThread asks for notification counts on its first refresh;
        /// ChatThread sets it again whenever a notification item arrives, and FriendThread clears
        /// it after a non-empty reply that goes on to the buddy list.
        /// </summary>
        private bool needNotifications = true;

        /// <summary>
        /// showOffline false makes FriendThread drop offline friends after each refresh (when a
        /// FriendUpdated handler exists) and makes getIntent skip story authors not already known;
        /// useLists false makes FriendThread switch every friend list on.
        /// </summary>
        public bool showOffline = true,
            useLists = true;

        /// <summary>
        /// Side in pixels of the square thumbnails; fetchImage shrinks downloaded pictures taller
        /// than this with ResizeImage.
        /// </summary>
        public int imageSize = 50;

        /// <summary>
        /// Folder where fetchImage caches thumbnails by the file name at the end of the picture
        /// URL, and where HeartbeatThread saves the owner's picture as &lt;username&gt;.jpg.
        /// </summary>
        public string thumbPath;

        private EventHandler<ChatMessageEventArgs> gotChatMessage;

        /// <summary>
        /// CodeBase is a URI, so the directory name built from it starts with "file:\"; that prefix
        /// is removed only inside the branch, so thumbPath keeps it when Directory.Exists reports
        /// the folder as present. ClearThumbs then prunes old files from the folder.
        /// </summary>
        public FacebookClient()
        {
            thumbPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase) + "\\thumbs";
            if (!Directory.Exists(thumbPath))
            {
                if (thumbPath.IndexOf("file:\\") != -1)
                    thumbPath = thumbPath.Replace("file:\\", "");
                Directory.CreateDirectory(thumbPath);
            }

            ClearThumbs();
        }

        /// <summary>
        /// Stores the credentials that the parameterless Login and the re-login paths use; no
        /// request is made here.
        /// </summary>
        public FacebookClient(string User, string Password)
            : this()
        {
            username = User;
            password = Password;
        }

        /// <summary>
        /// Calls the handler with this client as sender and discards any exception it throws, so a
        /// failing subscriber does not end the polling thread that raised the event. A null handler
        /// makes this a no-op.
        /// </summary>
        private void SendEvent<TEventArgs>(EventHandler<TEventArgs> handler, TEventArgs args) where TEventArgs : EventArgs
        {
            try
            {
                if (handler != null)
                    handler(this, args);
            }
            catch { }
        }

        /// <summary>
        /// WinINet call that stores a cookie for a URL in the per-process WinINet cookie store;
        /// cookiesThread uses it to copy the session cookies there.
        /// </summary>
        [DllImport("wininet.dll", SetLastError=true, CharSet=CharSet.Auto)]
        private static extern bool InternetSetCookie(string lpszUrl, string lpszCookieName, string lpszCookieData);

        /// <summary>
        /// The three custom events add and remove handlers under lock(this), the same lock Login
        /// holds, so subscribing waits while a login is in progress. The threads test the backing
        /// fields for null to decide whether to start.
        /// </summary>
        public event EventHandler<OwnerEventArgs> OwnerUpdated
        {
            add
            {
                lock (this)
                {
                    ownerUpdated += value;
                }
            }
            remove
            {
                lock (this)
                {
                    ownerUpdated -= value;
                }
            }
        }

        public event EventHandler<FriendUpdatedEventArgs> FriendUpdated
        {
            add
            {
                lock (this)
                {
                    friendUpdated += value;
                }
            }
            remove
            {
                lock (this)
                {
                    friendUpdated -= value;
                }
            }
        }

        /// <summary>
        /// Raised directly by PostVideo and motionUpload with a percentage from 0 to 100, or -1
        /// when the upload or the progress polling fails.
        /// </summary>
        public event EventHandler<ProgressBarEventArgs> ProgressBarUpdate; 

        public event EventHandler<ChatMessageEventArgs> GotChatMessage
        {
            add
            {
                lock (this)
                {
                    gotChatMessage += value;
                }
            }
            remove
            {
                lock (this)
                {
                    gotChatMessage -= value;
                }
            }
        }

        /// <summary>
        /// Read by FriendThread to choose between the 60-second and the 180-second refresh
        /// interval.
        /// </summary>
        public bool NeedFriendsUpdate
        {
            get
            {
                return needFriendsUpdate;
            }

            set
            {
                needFriendsUpdate = value;
            }
        }

        public bool AppMinimized
        {
            get
            {
                return appMinimized;
            }

            set
            {
                appMinimized = value;
            }
        }

        /// <summary>
        /// Logs in with the credentials given to the constructor or kept from the last Login call.
        /// </summary>
        public OwnerInformation Login()
        {
            return Login(username, password);
        }

        /// <summary>
        /// Runs under lock(this), so concurrent calls serialise. When already connected it only
        /// makes sure the heartbeat runs and returns the known owner; otherwise it stops the old
        /// chat and friend threads, cancels pending requests, signs in on a new worker, opens the
        /// chat popout and reads the owner's id, name and picture URL from it. It throws
        /// LoginException when the login page or popout cannot be loaded, and returns null when the
        /// popout has no form inputs or its parsing fails.
        /// </summary>
        public OwnerInformation Login(string username, string password)
        {
            lock (this)
            {
                if (ConnectedToWebsite)
                {
                    if (heartbeatThread == null)
                    {
                        this.heartbeatThread = new Thread(new ThreadStart(this.HeartbeatThread));
                        this.heartbeatThread.IsBackground = true;
                        this.heartbeatThread.Priority = ThreadPriority.Lowest;
                        this.heartbeatThread.Start();
                    }
                    if (this.owner != null)
                        return this.owner;
                    // Connected but without an owner, postFormId is cleared first; with
                    // ConnectedToWebsite now false, a WebException inside GetTarget during this
                    // login is rethrown instead of starting a nested Login.
                    postFormId = null;
                }
                this.username = username;
                this.password = password;
                try
                {
                    // The old threads and workers belong to the session being replaced; aborting
                    // and cancelling them here keeps them from using stale cookies or postFormId
                    // while the new session is set up. Any failure in this cleanup is ignored.
                    if (chatThread != null)
                        chatThread.Abort();
                    if (friendThread != null)
                        friendThread.Abort();
                    if (this.http != null)
                        lock (this.http)
                            this.http.CancelRequest();
                    if (this.chatHttp != null)
                        lock (this.chatHttp)
                            this.chatHttp.CancelRequest();
                    if (this.sendHttp != null)
                        lock (this.sendHttp)
                            this.sendHttp.CancelRequest();
                    this.sendHttp = null;
                    this.chatHttp = null;
                    this.chatThread = null;
                    this.friendThread = null;
                }
                catch { }

                // A new worker starts the session with none of the previous cookies; Login(null)
                // then loads the login page into it.
                http = new HTTPWorker();
                string html;
                if ((html = this.Login(null)) == null)
                    throw new LoginException("Failed logging in to Facebook");

                // GetTarget checks that the final URL still contains "/popout.php", so a redirect
                // (for example back to the login page) surfaces as SessionTerminatedException
                // rather than as an empty page.
                string resp = GetTarget("http://www.facebook.com/presence/popout.php", "/popout.php");
                if (resp == null || resp == "")
                    throw new LoginException("Failed connecting to chat");

                try
                {
                    // post_form_id must be among the popout's inputs; if it is missing the indexer
                    // throws, the outer catch swallows it, and Login returns null with postFormId
                    // still unset.
                    Dictionary<string, string> dictionary = HTTPWorker.GetInputs(resp);
                    if (dictionary.Count > 0)
                    {
                        postFormId = dictionary["post_form_id"];

                        if (this.owner == null)
                        {
                            // Placeholder with id 0 and the login name; the parsing below,
                            // ChatThread and FriendThread fill in the real values.
                            this.owner = new OwnerInformation(0, this.username, null, null, null, DateTime.Now);
                        }

                        try
                        {
                            int index = -1;
                            // "new Presence(\"" is 14 characters, so index + 14 is the first
                            // character of the quoted id, which runs up to the next quote; for
                            // example new Presence("12345", ...) gives 12345.
                            if ((index = resp.IndexOf("new Presence(\"")) != -1)
                            {
                                String ID = resp.Substring(index + 14);
                                ID = ID.Substring(0, ID.IndexOf('"'));
                                owner.UserID = long.Parse(ID);
                            }
                            JsonObject friendsObjects = null;
                            // index + 15 skips the 13-character name and the two characters after
                            // it; the text is cut before the first "};" and a "}" is appended to
                            // close the object again. ParseJSON starts at the first '{', so the
                            // prefix added here is dropped and the object of user entries keyed by
                            // id is what comes back.
                            if( (index = resp.IndexOf("ChatUserInfos")) != -1 )
                            {
                                String infos = resp.Substring(index + 15);
                                infos = "\"userInfos\\\":" + infos.Substring(0, infos.IndexOf("};")) + "}";
                                friendsObjects = (JsonObject)ParseJSON(infos);
                            }
                            if( friendsObjects != null )
                            {
                                JsonObject friendObject = null;
                                // Only the owner's entry is used: other ids are skipped once the
                                // owner id is known, and with the id still 0 the first entry is
                                // taken. The loop breaks after that entry whether or not it has a
                                // thumbSrc.
                                foreach(string key in friendsObjects.Keys)
                                {
                                    if (owner.UserID > 0 && owner.UserID != long.Parse(key))
                                        continue;

                                    friendObject = (JsonObject)friendsObjects[key];
                                    if (friendObject == null)
                                        break;
                                    
                                    IJsonType friendProp;
                                    
                                    if (friendObject.TryGetValue("name", out friendProp) && friendProp.JsonTypeCode != JsonTypeCode.Null)
                                        owner.Name = friendProp.ToString();
                                    if( !friendObject.TryGetValue("thumbSrc", out friendProp) || friendProp.JsonTypeCode == JsonTypeCode.Null )
                                        break;

                                    // Clearing the cached picture when the URL has changed lets
                                    // HeartbeatThread download the new one on its next pass.
                                    if( owner.PictureURL != friendProp.ToString())
                                        this.Owner.Picture = null;
                                    owner.PictureURL = friendProp.ToString();

                                    break;
                                }
                            }

                        }
                        catch { }

                        // Both workers are copies of http made after the session exists;
                        // ChatThread and SendChatMessage use them without taking http's lock.
                        chatHttp = new HTTPWorker(http);
                        sendHttp = new HTTPWorker(http);
                        if (heartbeatThread == null)
                        {
                            this.heartbeatThread = new Thread(new ThreadStart(this.HeartbeatThread));
                            this.heartbeatThread.IsBackground = true;
                            this.heartbeatThread.Priority = ThreadPriority.Lowest;
                            this.heartbeatThread.Start();
                        }
                        // Copying the cookies runs on its own thread after each successful login,
                        // so Login does not wait on it.
                        new Thread(cookiesThread).Start();
                        return this.owner;
                    }
                    return null;
                }
                catch (Exception e)
                {
                    System.String s;
                    s = e.Message;
                }
                return null;
            }
        }

        /// <summary>
        /// Each cookie string is split at its first '='; for "c_user=123" the name is c_user and
        /// the value 123, and pairs with an empty side are skipped. A string without '=' makes
        /// Substring throw, and the outer catch then ends the loop for the remaining cookies. The
        /// http lock is held for the whole copy.
        /// </summary>
        private void cookiesThread()
        {
            try
            {
                lock (http)
                    foreach (string c in http.cookies.cookies)
                    {
                        string name = c.Substring(0, c.IndexOf('='));
                        string value = c.Substring(c.IndexOf('=') + 1);
                        if (name != null && name != "" && value != null && value != "")
                        {
                            try
                            {
                                bool success = InternetSetCookie("http://facebook.com", name, value);
                            }
                            catch (Exception e)
                            {
                                String s = e.Message;
                            }
                        }
                    }
            }
            catch { }
        }

        /// <summary>
        /// With a null response it first GETs the login page. The page must offer an email or init
        /// input and a pass input; the form is then posted with the stored credentials. If the
        /// reply shows the login form again, any standard_error text is thrown, and otherwise the
        /// user is asked for their birthday and the form is posted again. Returns the HTML of the
        /// last reply.
        /// </summary>
        private string Login(string response)
        {
            if (response == null)
            {
                // string.Format with no arguments returns the URL unchanged.
                http.SetTarget(string.Format("http://www.facebook.com/login.php", new object[0]), HTTPRequestType.Get);
                response = http.ResponseText;
            }
            if (response == null)
                throw new Exception("Failed using the internet connection. Try to restart your data connection");
            Dictionary<string, string> dictionary = HTTPWorker.GetInputs(response);
            if (dictionary.ContainsKey("email") || dictionary.ContainsKey("init"))
            {
                if (dictionary.ContainsKey("pass"))
                {
                    http.SetTarget("https://login.facebook.com/login.php?login_attempt=1", HTTPRequestType.Post);
                    addElements(dictionary);
                    
                    response = http.ResponseText;

                    if (response == null || response == "")
                        throw new Exception("Cant login, please report https problem");

                    dictionary = HTTPWorker.GetInputs(response);
                    if (dictionary == null)
                        throw new Exception("Cant login, parsing error");
                    
                    // A reply that still contains both email and pass inputs means the login was
                    // not accepted; the page is scanned for its error text before deciding what to
                    // do.
                    if (dictionary.ContainsKey("email") && dictionary.ContainsKey("pass"))
                    {
                        addElements(dictionary);

                        //need more info
                        string error = null;
                        ParseHTML parser = new ParseHTML();
                        parser.Source = response;
                        while (!parser.Eof())
                        {
                            if (parser.Parse() == 0)
                            {
                                AttributeList tagAttrs = parser.GetTag();
                                string id = null;
                                if (tagAttrs["id"] != null)
                                    id = tagAttrs["id"].Value;
                                if (id != null)
                                {
                                    // The inner text of the element with id standard_error becomes
                                    // the message of the exception thrown after the scan.
                                    if (id == "standard_error")
                                    {
                                        error = ParseHTML.GetTag(parser, tagAttrs);
                                    }
                                    else if (id == "standard_explanation")
                                    {
                                        String explanation = ParseHTML.GetTag(parser, tagAttrs);
                                    }
      
                                }
                            }
                        }

                        if (error != null && error != "")
                            throw new Exception(error);

                        // With no error text on the page, a modal dialog asks for the birthday,
                        // and its three values are posted as birthday_captcha_day, _month and
                        // _year with the refreshed form inputs. The dialog runs on whichever
                        // thread called Login, including the heartbeat thread when it logs in
                        // again.
                        bdForm form = new bdForm();
                        form.ShowDialog();
                        http.SetTarget("https://login.facebook.com/login.php?login_attempt=1", HTTPRequestType.Post);
                        addElements(dictionary);
                        http.AddValue("birthday_captcha_day", ((int)form.birthDay.Value).ToString());
                        http.AddValue("birthday_captcha_month", ((int)form.birthMonth.Value).ToString());
                        http.AddValue("birthday_captcha_year", ((int)form.birthYear.Value).ToString());
                        form.Dispose();

                        // The reply to this second post is returned without another check; the
                        // popout request that follows in Login is what detects a failed login.
                        response = http.ResponseText;
                    }

                    return response;
                }
            }
            throw new Exception("Problem getting Facebook login page. Please make sure you have access to facebook.com in this network.");
        }

        /// <summary>
        /// Copies every input of the parsed form into the pending request, so hidden tokens go back
        /// unchanged; persistent is forced to "1" and email and pass are replaced by the stored
        /// credentials. For inputs {email:"", pass:"", lsd:"x"} the request gets email=username,
        /// pass=password and lsd=x.
        /// </summary>
        private void addElements(Dictionary<string, string> parsedResponse)
        {
            Dictionary<string, string>.Enumerator enumerator = parsedResponse.GetEnumerator();
            while (enumerator.MoveNext())
            {
                string key, value;
                key = enumerator.Current.Key;
                value = enumerator.Current.Value;
                if (key == "persistent")
                    value = "1";
                else if (key == "email")
                    value = username;
                else if (key == "pass")
                    value = password;
                http.AddValue(key, value);
            }
        }

        /// <summary>
        /// Stops the threads but keeps the HTTP workers and postFormId, so ConnectedToWebsite stays
        /// true.
        /// </summary>
        public void Logout()
        {
            Logout(false);
        }

        /// <summary>
        /// Without closeSession only the threads are aborted and the HTTP workers are kept. With
        /// closeSession, pending requests are cancelled, the workers dropped and the form id
        /// cleared, so methods that lock http will then fail until the next Login signs in anew.
        /// </summary>
        public void Logout(bool closeSession)
        {
            try
            {
                if (heartbeatThread != null)
                    heartbeatThread.Abort();
                if (chatThread != null)
                    chatThread.Abort();
                if (friendThread != null)
                    friendThread.Abort();
                if (closeSession)
                {
                    if (http != null)
                    {
                        lock (http)
                        {
                            http.CancelRequest();
                            http = null;
                        }
                    }
                    if (chatHttp != null)
                    {
                        lock (chatHttp)
                        {
                            chatHttp.CancelRequest();
                            chatHttp = null;
                        }
                    }
                    if (sendHttp != null)
                    {
                        lock (sendHttp)
                        {
                            sendHttp.CancelRequest();
                            sendHttp = null;
                        }
                    }
                    postFormId = null;
                }
            }
            catch { }
            finally
            {
                // Cleared even when an Abort call throws, so that the next Login sees no heartbeat
                // thread and starts a new one.
                this.heartbeatThread = null;
                this.friendThread = null;
                this.chatThread = null;
            }
        }

        /// <summary>
        /// True from a successful Login until a logout that closes the session or a
        /// SessionTerminatedException clears the form id.
        /// </summary>
        public bool ConnectedToWebsite
        {
            get
            {
                return (postFormId != null);
            }
        }

        private void CheckWebsiteConnection()
        {
            if (!ConnectedToWebsite)
                throw new Exception("Not logged in to Facebook!");
        }

        /// <summary>
        /// Each read returns a new worker copied from http under its lock, after throwing when not
        /// connected.
        /// </summary>
        private HTTPWorker HTTPWorker
        {
            get
            {
                CheckWebsiteConnection();
                HTTPWorker ret;
                lock (this.http)
                    ret = new HTTPWorker(this.http);
                return ret;
            }
        }

        public OwnerInformation Owner
        {
            get
            {
                return this.owner;
            }
        }
        /// <summary>
        /// Returns a new ArrayList copied under the friends lock, ordered by the numeric value of
        /// ChatStatus and by name within each status. The loop finds each run of equal status and
        /// sorts just that range: for statuses [A, A, B] it sorts indices 0 to 1 and then the
        /// single index 2. The FriendInformation objects themselves are shared with the dictionary.
        /// </summary>
        public ArrayList Friends
        {
            get
            {
                ArrayList fi = null;
                lock (friends)
                    fi = new ArrayList(friends.Values);

                // Zero or one friend needs no sorting.
                if (fi.Count < 2)
                    return fi;
                CompareNames CompareNames = new CompareNames();
                CompareStatus CompareStatus = new CompareStatus();
                fi.Sort(CompareStatus);
                int i = 1, start = 0;
                while (i < fi.Count )
                {
                    while (i < fi.Count && ((FriendInformation)fi[i]).ChatStatus == ((FriendInformation)fi[i - 1]).ChatStatus)
                        i++;
                    fi.Sort(start, i - start, CompareNames);
                    start = i;
                    i++;
                }

                return fi;
            }
        }

        /// <summary>
        /// A friend is included when its status matches any of the given ones; the break stops a
        /// friend from being added twice when a status is repeated, and passing no statuses gives
        /// an empty array. Throws when not connected.
        /// </summary>
        public FriendInformation[] GetFriends(params ChatStatus[] status)
        {
            CheckWebsiteConnection();
            List<FriendInformation> list;
            lock (friends)
            {
                list = new List<FriendInformation>();
                foreach (FriendInformation friend in friends.Values)
                    foreach (ChatStatus stat in status)
                        if (friend.ChatStatus == stat)
                        {
                            list.Add(friend);
                            break;  
                        }
                return list.ToArray();
            }
        }

        /// <summary>
        /// Returns null for an unknown id; the lookup is made without the friends lock.
        /// </summary>
        public FriendInformation GetFriend(long id)
        {
            CheckWebsiteConnection();
            FriendInformation fb = null;
            friends.TryGetValue(id, out fb);
            return fb;
        }

        /// <summary>
        /// Line breaks become spaces first; a status that is empty or a single space after that
        /// posts clear=1 instead of status text, so "\r\n" clears the status. Throws when not
        /// connected.
        /// </summary>
        public void SetStatusText(string status)
        {
            CheckWebsiteConnection();
            status = status.Replace("\r\n", " ");
            lock (http)
            {
                http.SetTarget("http://www.facebook.com/ajax/updatestatus.php", HTTPRequestType.Post);

                http.AddValue("profile_id", owner.UserID.ToString());
                if (status != null && status.Length > 0 && status != " ")
                    http.AddValue("status", status);
                else
                    http.AddValue("clear", "1");
                http.AddValue("home_tab_id", "1");
                http.AddValue("target_id", "0");
                http.AddValue("post_form_id", postFormId);
                http.AddValue("post_form_id_source", "AsyncRequest");
                http.AddValue("__a", "1");
                String s = http.ResponseText;
                s += "jordan";
            }
        }

        /// <summary>
        /// Posts the list's local on flag: an off list sends offline_to_list, an on list sends
        /// online_to_list with read_only false, and the list id goes as flids[0]. FriendThread
        /// calls this to push local settings back to the server.
        /// </summary>
        public void listSettings(FriendList l)
        {
            lock (http)
            {
                http.SetTarget("http://www.facebook.com/ajax/chat/buddy_list_settings.php", HTTPRequestType.Post);
                if (!l.on)
                    http.AddValue("offline_to_list", "1");
                else
                {
                    http.AddValue("online_to_list", "1");
                    http.AddValue("read_only", "false");
                }
                http.AddValue("flids[0]", l.listId.ToString());
                http.AddValue("user", owner.UserID.ToString());
                http.AddValue("post_form_id", postFormId);
                http.AddValue("post_form_id_source", "AsyncRequest");
                http.AddValue("__a", "1");
                String s = http.ResponseText;
                s = s ?? "";
            }
        }

        /// <summary>
        /// Does nothing unless the friend's status has feedback_params that parse as a JSON object
        /// with check_hash. The posted feedback_params replaces each '}' in that text with a
        /// link_data object and an actor field, so for a flat object such as
        /// {"target_fbid":"5","check_hash":"h"} the members are followed by
        /// ,"link_data":{...},"actor":"&lt;friend id&gt;"} with the target_fbid copied into
        /// link_data.
        /// </summary>
        public void Like(FriendInformation f)
        {
            if (f == null || f.Status == null || f.Status.feedback_params == null || f.Status.feedback_params == "")
                return;

            JsonParser parser = new JsonParser(new StringReader(f.Status.feedback_params), false);
            JsonObject json = parser.ParseObject();
            if (!json.ContainsKey("check_hash"))
                return;

            string link_data;
            link_data = f.Status.feedback_params;
            link_data = link_data.Replace("}", ",\"link_data\":{\"sty\":\"46\",\"actrs\":\"" + f.UserID.ToString() + "\",\"pub_time\":\"1253454696\",\"fbid\":\"" + json["target_fbid"].ToString() + "\",\"filter\":\"app_YOUR_STATUS_APP_ID\",\"src\":\"10\"},\"actor\":\"" + f.UserID.ToString() + "\"}");

            lock (http)
            {
                http.SetTarget("http://www.facebook.com/ajax/like/like.php", HTTPRequestType.Post);
                http.AddValue("feedback_params", link_data);
                http.AddValue("should_delete", "false");
                http.AddValue("check_hash", json["check_hash"].ToString());
                http.AddValue("post_form_id", postFormId);
                http.AddValue("post_form_id_source", "AsyncRequest");
                http.AddValue("__a", "1");
                String s = http.ResponseText;
                s += "a";
            }
        }

        /// <summary>
        /// Reads the inputs of the picture edit page and posts them with the image file as a
        /// multipart upload; every input with a non-empty name is sent. True only means no
        /// exception was thrown, as the reply is not examined.
        /// </summary>
        public bool UploadProfilePicture(string image)
        {
            try
            {
                string text = this.GetTarget("http://www.facebook.com/editpicture.php", "/editpicture.php");
                Dictionary<string, string> inputs = HTTPWorker.GetInputs(text);
                lock (http)
                {
                    http.SetTarget("http://upload.facebook.com/pic_upload.php", HTTPRequestType.MultipartPost);
                    foreach (string key in inputs.Keys)
                        if (key.Length > 0)
                            http.AddValue(key, inputs[key]);
                    http.AddFile("pic", image);
                    http.SendRequest();
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uploads on a copy of http, so the long upload does not hold http's lock; the 500000 ms
        /// timeouts give it about 8 minutes 20 seconds. display_context is profile when posting to
        /// another user's id and home for the owner's own. Returns false on an empty reply or any
        /// exception.
        /// </summary>
        public bool PostPicture(string Image, long uid)
        {
            string response = null;
            HTTPWorker uploadhttp = null;
            try
            {
                lock (http)
                    uploadhttp = new HTTPWorker(http);

                uploadhttp.SetTarget("http://upload.facebook.com/photos_upload.php", HTTPRequestType.MultipartPost);
                uploadhttp.req.Timeout = 500000;
                uploadhttp.req.ReadWriteTimeout = 500000;
                uploadhttp.req.KeepAlive = true;

                uploadhttp.AddValue("composer_id", "c4aa527a704cbf1e17727632");
                uploadhttp.AddValue("aid", "-4");
                uploadhttp.AddValue("profile_id", uid.ToString());
                uploadhttp.AddValue("id", owner.UserID.ToString());
                uploadhttp.AddValue("source", "composer");
                if (uid != owner.UserID)
                    uploadhttp.AddValue("display_context", "profile");
                else
                    uploadhttp.AddValue("display_context", "home");
                uploadhttp.AddValue("comment", "");
                uploadhttp.AddFile("file1", Image);

                response = uploadhttp.ResponseText;
                if (response == null || response == "")
                    return false;
            }
            catch (Exception e)
            {
                String s;
                s = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Asks motion_upload for a new video_id, then starts the multipart upload on uploadThread
        /// and progress polling on a second thread, and returns true as soon as both have started.
        /// The outcome of the upload is reported only through ProgressBarUpdate.
        /// </summary>
        public bool PostVideo(string video)
        {
            string response = null;
            string video_id = null;
            JsonObject video_idObject;
            Thread upload;
            HTTPWorker uploadhttp = null;
            try
            {
                lock (http)
                    uploadhttp = new HTTPWorker(http);

                if (uploadhttp == null)
                    return false;
                
                uploadhttp.SetTarget("http://www.facebook.com/ajax/motion_upload.php", HTTPRequestType.Post);

                uploadhttp.AddValue("action", "get_id");
                uploadhttp.AddValue("enable_process_notification", "1");
                uploadhttp.AddValue("post_form_id", postFormId);
                uploadhttp.AddValue("post_form_id_source", "AsyncRequest");
                uploadhttp.AddValue("__a", "1");

                response = uploadhttp.ResponseText;

                if (response == null || response == "")
                    return false;

                // ParseJSON returns the payload object; a missing video_id key makes the indexer
                // throw, which the catch reports as -1 progress and false.
                video_idObject = (JsonObject)ParseJSON(response);
                video_id = video_idObject["video_id"].ToString();

                if(video_id == null)
                    return false;

                // Stored before the polling thread starts because motionUpload reads the id from
                // this field rather than from a parameter.
                VideoMsg = new videoMsg();
                VideoMsg.videoId = video_id;

                lock (uploadhttp)
                {
                    uploadhttp.SetTarget("http://vupload.facebook.com/video/upload_receiver.php?v=" + video_id +"&popup", HTTPRequestType.MultipartPost);
                    uploadhttp.req.Timeout = 500000;
                    uploadhttp.req.ReadWriteTimeout = 500000;
                    uploadhttp.req.KeepAlive = true;
                    uploadhttp.AddValue("composer_id", "c4aa527a704cbf1e17727632");
                    uploadhttp.AddValue("app_id", "YOUR_VIDEO_APP_ID");
                    uploadhttp.AddValue("post_form_id", postFormId);
                    uploadhttp.AddValue("display_context", "home");
                    uploadhttp.AddValue("video_ptoken", video_id);
                    uploadhttp.AddValue("video_id", video_id);
                    uploadhttp.AddValue("desc", "");
                    uploadhttp.AddFile("file_baby", video);

                    uploadhttp.AddValue("post_form_id_source", "AsyncRequest");
                    uploadhttp.AddValue("__a", "1");
                    // The upload runs on a background thread, and the reply of SendRequest is not
                    // read back here.
                    uploadThread = new Thread(new ThreadStart(uploadhttp.SendRequest));
                    uploadThread.IsBackground = true;
                    uploadThread.Start();
                }

                // The poller reads VideoMsg set above and reports progress from the server while
                // the upload thread is still sending.
                upload = new Thread(new ThreadStart(this.motionUpload));
                upload.IsBackground = true;
                upload.Start();
            }
            catch (Exception e)
            {
                e.Message.ToString();
                if (ProgressBarUpdate != null)
                    ProgressBarUpdate(this, new ProgressBarEventArgs(-1));

                return false;
            }
            return true;
        }

        /// <summary>
        /// Progress is polled every 2 seconds. A missing or unreadable progress counts as a try, and
        /// after 200 misses (about 400 seconds) -1 is reported. Reaching 100 returns without a -1.
        /// </summary>
        public void motionUpload()
        {
            if (VideoMsg == null)
                return;
            string id = VideoMsg.videoId;
            if (id == null)
                return;
            string response = null;
            int tries = 0;
            while (true)
            {
                try
                {
                    // Polls on the shared http worker under its lock, so the progress requests
                    // take turns with the other requests on http while the upload itself uses its
                    // own worker.
                    lock (http)
                    {
                        http.SetTarget("http://vupload.facebook.com/video/upload_progress.php?v=" + id + "&s=2", HTTPRequestType.Get);
                        response = http.ResponseText;
                    }
                    if (response == null || response.IndexOf("window.top.VideoUploadProgress.getInstance().update_progress(") == -1)
                    {
                        if (tries >= 200)
                            break;
                        tries++;
                        Thread.Sleep(2000);
                        continue;
                    }
                    // The numbers inside update_progress(...) are cut at the ')' and the last two
                    // comma-separated values are dropped, leaving "done,total";
                    // update_progress(512,2048,x,y) becomes "512,2048" and reports 25. A reply
                    // that parses does not count as a try.
                    string progress = response.Substring(response.IndexOf("window.top.VideoUploadProgress.getInstance().update_progress(") + "window.top.VideoUploadProgress.getInstance().update_progress(".Length);
                    progress = progress.Substring(0, progress.IndexOf(')'));
                    progress = progress.Substring(0, progress.LastIndexOf(','));
                    progress = progress.Substring(0, progress.LastIndexOf(','));

                    float complete = float.Parse(progress.Substring(0, progress.IndexOf(','))) / float.Parse(progress.Substring(progress.IndexOf(',') + 1));
                    complete *= 100f;
                    if (ProgressBarUpdate != null)
                        ProgressBarUpdate(this, new ProgressBarEventArgs((int)complete));
                    // A complete upload ends the polling without raising the -1 failure value.
                    if (complete >= 100f)
                        return;

                }
                catch(Exception e)
                {
                    // ArgumentNullException ends polling silently. Other parse errors count as a
                    // miss.
                    if (e is ThreadAbortException || e is ArgumentNullException)
                        return;
                    if (tries >= 200)
                        break;
                    tries++;
                }
                Thread.Sleep(2000);
            }
            if (ProgressBarUpdate != null)
                ProgressBarUpdate(this, new ProgressBarEventArgs(-1));
        }

        /// <summary>
        /// Needs a running chat thread; lines are normalised to '\n' and each non-empty line is
        /// posted as its own message, so "hi\r\n\r\nyo" sends "hi" and "yo". Sending stops at the
        /// first failing line and returns false with error set. The message id and client time are
        /// milliseconds since 1970 UTC.
        /// </summary>
        public bool SendChatMessage(long to, string message, out string error)
        {
            error = null;
            if (this.chatThread != null)
            {
                message = message.Replace("\r\n", "\n");
                message = message.Replace('\r', '\n');
                foreach (string text in message.Split('\n'))
                {
                    if (text.Length > 0)
                    {
                        TimeSpan span = DateTime.UtcNow - unixZero;
                        long millis = (long)span.TotalMilliseconds;
                        try
                        {
                            // sendHttp is used without a lock, so concurrent calls to this method
                            // share the one worker.
                            sendHttp.SetTarget("http://www.facebook.com/ajax/chat/send.php", HTTPRequestType.Post);

                            sendHttp.AddValue("msg_id", millis.ToString());
                            sendHttp.AddValue("client_time", millis.ToString());
                            sendHttp.AddValue("to", to.ToString());
                            sendHttp.AddValue("num_tabs", "1");
                            sendHttp.AddValue("pvs_time", "");
                            sendHttp.AddValue("msg_text", text);
                            sendHttp.AddValue("msg_id", millis.ToString());
                            sendHttp.AddValue("post_form_id", this.postFormId);
                            sendHttp.AddValue("post_form_id_source", "AsyncRequest");
                            sendHttp.AddValue("__a", "1");

                            string response = this.sendHttp.ResponseText;
                            if (response == null || response == "")
                            {
                                error = "Error sending message";
                                return false;
                            }
                            // The reply has text before its JSON, so parsing starts at the first
                            // '{'.
                            response = response.Substring(response.IndexOf('{'));
                            JsonParser parser = new JsonParser(new StringReader(response), false);
                            JsonObject attrs = parser.ParseObject();
                            if (attrs.ContainsKey("error") && attrs["error"].ToString() != "0")
                            {
                                // Error 1356003 returns the server's description and marks the
                                // recipient Offline; any other non-zero error is thrown as
                                // SessionTerminatedException, which the catch below turns into a
                                // cleared form id and a generic error text.
                                if (attrs["error"].ToString() == "1356003")
                                {
                                    error = attrs["errorDescription"].ToString();
                                    friends[to].ChatStatus = ChatStatus.Offline;
                                }
                                else
                                {
                                    throw new SessionTerminatedException();
                                }
                                return false;
                            }
                        }
                        catch (Exception exception)
                        {
                            // The error text quotes the whole message, including lines that may
                            // already have been sent.
                            error = "Error. The following message was not sent: " + message;
                            if (exception is SessionTerminatedException)
                                postFormId = null;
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
        /// GETs the URL on http and checks that the final URL after any redirects still contains
        /// mustContain; otherwise the session is treated as ended. Callers get the response text or
        /// an exception, never an empty result from a redirect.
        /// </summary>
        private string GetTarget(string url, string mustContain)
        {
            lock (http)
            {
                try
                {
                    http.SetTarget(url, HTTPRequestType.Get);
                    http.SendRequest();
                    if (http.Url.IndexOf(mustContain) == -1)
                        throw new SessionTerminatedException();
                    return http.ResponseText;
                }
                catch (WebException)
                {
                    // A WebException triggers one new login and one retry. A second failure
                    // propagates, as does one while not connected (Login itself is asking).
                    if (!ConnectedToWebsite)
                        throw;
                    // Login replaces this.http with a new worker, so the retry below uses the new
                    // session while the lock taken above is still held on the old worker object.
                    Login(username, password);
                    http.SetTarget(url, HTTPRequestType.Get);
                    http.SendRequest();
                    if (http.Url.IndexOf(mustContain) == -1)
                        throw new SessionTerminatedException(new Exception("Redirected to URL " + http.Url));
                    return http.ResponseText;
                }
            }
        }
        
        /// <summary>
        /// The owner or a known friend is served from the cached Picture or downloaded from
        /// PictureURL on first use; a user with no PictureURL gets a null Picture. An unknown id
        /// falls back to scraping the profile page for an img with id profile_pic or class photo.
        /// Throws when not connected.
        /// </summary>
        public Image GetPicture(long id, bool later)
        {
            CheckWebsiteConnection();
            BaseUserInformation user = null;
            if (id == owner.UserID)
                user = owner;
            else
                lock (friends)
                {
                    FriendInformation friend = null;
                    friends.TryGetValue(id, out friend);
                    user = friend;
                }
            // With later set, only the cached picture is returned, which may be null until
            // HeartbeatThread fills it in; this mode requires a FriendUpdated handler and a known
            // user.
            if (later)
            {
                if (friendUpdated == null)
                    throw new Exception("Please register a handler on the FriendUpdated event before calling GetPicture with later set true");
                if (user != null)
                    return user.Picture;
                throw new Exception("Cannot fetch the Picture of a user that's not in the Friends list.");
            }
            if (user != null)
            {
                if (user.PictureURL != null)
                {
                    if (user.Picture == null)
                    {
                        user.Picture = GetPictureFromURL(user.PictureURL);
                    }
                }
                else
                    user.Picture = null;
                return user.Picture;
            }
            string html = GetTarget("http://www.facebook.com/profile.php?id=" + id, "?id=" + id);
            ParseHTML parser = new ParseHTML();
            parser.Source = html;
            while (!parser.Eof())
            {
                if (parser.Parse() == 0)
                {
                    AttributeList tagAttrs = parser.GetTag();
                    if (tagAttrs.Name == "img" && tagAttrs["src"] != null)
                        if ((tagAttrs["id"] != null && tagAttrs["id"].Value == "profile_pic") || (tagAttrs["class"] != null && tagAttrs["class"].Value == "photo"))
                        {
                            String url = tagAttrs["src"].Value;
                            return GetPictureFromURL(url);
                        }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null for a null or empty URL and for any failure during download or decoding.
        /// </summary>
        public Image GetPictureFromURL(string pictureURL)
        {
            Image image = null;
            if (pictureURL != null && pictureURL.Length > 0)
            {
                try
                {
                    lock (http)
                    {
                        http.SetTarget(pictureURL, HTTPRequestType.Get);
                        Stream responseStream = http.SendRequestAndGetResponseStream();
                        using (responseStream)
                        {
                            // Stream.Null means the response had no body, so no Bitmap is made.
                            // The Bitmap is copied, as one read from a stream needs that stream for
                            // its whole life.
                            if (responseStream != Stream.Null)
                                using (Image loaded = new Bitmap(responseStream))
                                    image = new Bitmap(loaded);
                        }
                    }
                }
                catch 
                {
                    image = null; 
                }
            }
            return image;
        }

        /// <summary>
        /// Any failure is swallowed, so the caller cannot tell whether the history was cleared.
        /// </summary>
        public void clearChatHistory(long uid)
        {
            try
            {
                lock (http)
                {
                    http.SetTarget("http://www.facebook.com/ajax/chat/settings.php", HTTPRequestType.Post);
                    http.AddValue("clear_history_id", uid.ToString());
                    http.AddValue("post_form_id", postFormId);
                    http.AddValue("post_form_id_source", "AsyncRequest");
                    http.AddValue("__a", "1");
                    String response = http.ResponseText;
                    response += "a";
                }
            }
            catch { }

        }

        /// <summary>
        /// Loads status stories: newest 0 asks for the first page (request_type=1), a positive
        /// value asks for stories newer than it (request_type=4). Each story image gives a user id,
        /// the following h3 gives the text, an input gives feedback_params and an abbr gives the
        /// time. Returns the reply's newestStoryTime, or the value passed in when the request or
        /// parsing fails.
        /// </summary>
        public long getIntent(long newest)
        {
            JsonObject attrs =null;
            bool found = false;
            string response = "";
            try
            {
                lock (http)
                {
                    string url = "http://www.facebook.com/ajax/intent.php?filter=app_YOUR_STATUS_APP_ID&request_type=";
                    if (newest > 0)
                    {
                        url += "4&hidden_count=0";
                        url += "&newest=" + newest.ToString();
                        url += "&ignore_self=true";
                        url += "&load_newer=true";
                    }
                    else
                        url += "1";
                    url += "&__a=1";
                    http.SetTarget(url, HTTPRequestType.Get);
                    response = http.ResponseText;
                }
                if (response == "" || response == null)
                    return newest;

                attrs = (JsonObject)ParseJSON(response);
                JsonString statuses = (JsonString)attrs["html"];

                // The story HTML comes as a JSON string with escaping backslashes; all backslashes
                // are removed before the HTML parser reads it.
                response = statuses.Value.Replace("\\", String.Empty);

                ParseHTML parser = new ParseHTML();
                parser.Source = response;

                while (!parser.Eof())
                {
                    if (parser.Parse() == 0)
                    {
                        AttributeList tagAttrs = parser.GetTag();
                        if (tagAttrs.Name == "img" && tagAttrs["class"] != null)
                            if (tagAttrs["class"].Value == "GenericStory_Pic" || tagAttrs["class"].Value == "UIProfileImage UIProfileImage_LARGE")
                            {
                                BaseUserInformation user = null;

                                string url = tagAttrs["src"].Value;
                                int index = -1;
                                // The user id is the text after "/q" in the image URL up to the
                                // next '_', so a src ending in "/q12345_6789.jpg" gives 12345.
                                if ((index = url.IndexOf("/q")) != -1)
                                {
                                    String ID = url.Substring(index + 2);
                                    ID = ID.Substring(0, ID.IndexOf('_'));
                                    long uid = long.Parse(ID);
                                    
                                    String name = tagAttrs["alt"].Value;
                                    String feedback = "";
                                    lock (friends)
                                    {
                                        // Known friends and the owner get an empty StatusItem if
                                        // they have none; an unknown author is added as an offline
                                        // friend only when showOffline is true, and otherwise the
                                        // continue moves on to the next tag.
                                        if (friends.ContainsKey(uid))
                                        {
                                            user = friends[uid];
                                            if (user.Status == null)
                                                user.Status = new StatusItem();
                                        }
                                        else if (uid != owner.UserID && showOffline)
                                        {
                                            StatusItem status = new StatusItem();

                                            user = new FriendInformation(uid, name, null, url, null, DateTime.MinValue, ChatStatus.Offline);
                                            user.Status = status;
                                            friends.Add(uid, (FriendInformation)user);
                                            found = true;
                                        }
                                        else if (uid == owner.UserID)
                                        {
                                            user = owner;
                                            if (user.Status == null)
                                                user.Status = new StatusItem();
                                        }
                                        else
                                            continue;
                                    }

                                    // After a story image, the parser scans forward to that
                                    // story's h3; a story whose text is empty uses the user's name
                                    // instead.
                                    while (!parser.Eof())
                                    {
                                        if (parser.Parse() != 0)
                                            continue;
                                        AttributeList tagAttrs2 = parser.GetTag();

                                        if (tagAttrs2.Name != "h3")
                                            continue;

                                        bool getText = true;
                                        
                                        string text = ParseHTML.GetInnerText(parser, tagAttrs2, ref getText);
                                        if (text == "")
                                            text += user.Name;
                                        // Within the story, inputs are checked for feedback_params
                                        // until the first abbr, whose title holds the story time;
                                        // the scan stops at that abbr.
                                        while (!parser.Eof())
                                        {
                                            if (parser.Parse() != 0)
                                                continue;
                                            tagAttrs2 = parser.GetTag();
                                            if (tagAttrs2.Name == "input")
                                            {
                                                try
                                                {
                                                    if (tagAttrs2["name"].Value == "feedback_params")
                                                        feedback = tagAttrs2["value"].Value;
                                                }
                                                catch { }
                                                continue;
                                            }
                                            if (tagAttrs2.Name == "abbr")
                                            {
                                                try
                                                {
                                                    // The title is parsed with the current culture and
                                                    // converted to local time, and the status is
                                                    // replaced only when this story is newer than the
                                                    // stored one. Any failure in parsing sets the user's
                                                    // Status to null.
                                                    DateTime dt = DateTime.Parse(tagAttrs2["title"].Value, CultureInfo.CurrentCulture.DateTimeFormat).ToLocalTime();
                                                    if (dt > user.Status.StatusTime)
                                                    {
                                                        user.Status.StatusText = text;
                                                        user.Status.StatusTime = dt;
                                                        // Quotes come HTML-encoded in the input value and
                                                        // are restored so the text parses as JSON;
                                                        // num_comments, when present, becomes the comment
                                                        // count.
                                                        user.Status.feedback_params = feedback.Replace("&quot;", "\"");
                                                        if (user.Status.feedback_params != null && user.Status.feedback_params != "")
                                                        {
                                                            JsonParser p = new JsonParser(new StringReader(user.Status.feedback_params), false);
                                                            JsonObject json = p.ParseObject();
                                                            if (json.ContainsKey("num_comments"))
                                                                user.Status.commentsCount = int.Parse(json["num_comments"].ToString());
                                                        }
                                                    }
                                                }
                                                catch
                                                {
                                                    user.Status = null;
                                                }
                                                break;
                                            }
                                        }
                                        break;
                                    }
                                }
                            }
                    }
                }

                // One FriendUpdated event with a null friend is raised when any new author was
                // added.
                if (found && friendUpdated != null)
                    SendEvent(friendUpdated, new FriendUpdatedEventArgs(null, UserField.ChatStatus));

                if (attrs.ContainsKey("newestStoryTime"))
                    return long.Parse(((JsonNumber)attrs["newestStoryTime"]).Value.ToString());
            }
            catch (Exception e)
            {
                response = e.Message;
            }

            return newest;
        }

        /// <summary>
        /// Returns the conversation with uid as ChatMessageEventArgs in the server's order,
        /// skipping entries whose type is not msg. A sender who is neither a known friend nor the
        /// owner gets a null friend, and times come in milliseconds and are divided by 1000. On
        /// failure the entries read so far are returned.
        /// </summary>
        public ArrayList LoadChatHistory(long uid)
        {
            string response = null;
            JsonObject json = null;
            ArrayList ReturnArray = new ArrayList();

            try
            {
                lock (http)
                {
                    http.SetTarget("http://www.facebook.com/ajax/chat/history.php?id=" + uid.ToString() + "&__a=1", HTTPRequestType.Get);
                    response = http.ResponseText;
                }
                if (response == "" || response == null)
                    return ReturnArray;
                json = (JsonObject)ParseJSON(response);

                JsonArray history = (JsonArray)json["history"];

                List<chatMsg> ReturnList = new List<chatMsg>();

                foreach (IJsonType his in history)
                {
                    JsonObject o = (JsonObject)his;
                    if (o["type"].ToString() == "msg")
                    {
                        JsonObject im = (JsonObject)o["msg"];
                        FriendInformation friend = null;
                        Int64 fromid = long.Parse(o["from"].ToString());
                        if (friends.ContainsKey(fromid))
                            friend = friends[fromid];
                        else if(fromid == owner.UserID)
                            friend = new FriendInformation(owner.UserID, "Me Me", null, null, null, DateTime.Now, ChatStatus.Online);
                        ReturnArray.Add(new ChatMessageEventArgs(friend, im["text"].ToString(), EpochToDate(long.Parse(o["time"].ToString()) / 1000)));
                        continue;
                    }

                    string text = o["type"].ToString();
                    text += ":";
                }
                
            }
            catch (Exception exception)
            {
                String s;
                s = exception.Message;
            }
            return ReturnArray;
        }

        private List<UserField> GetOwner(string home)
        {
            if (home == null)
            {
                if (this.owner == null)
                {
                    this.owner = new OwnerInformation(0, this.username, null, null, null, DateTime.Now);
                }
                return null;
            }
            ParseHTML parser = new ParseHTML();
            parser.Source = home;
            long userID = 0L;
            string name = null;
            string pictureURL = null;
            Image picture = null;
            bool foundPicture = false;
            while (!parser.Eof())
            {
                if (parser.Parse() == 0)
                {
                    AttributeList tagAttrs = parser.GetTag();
                    if (tagAttrs.Name == "a")
                    {
                        if ((userID == 0L) && (tagAttrs["href"] != null))
                        {
                            string s = tagAttrs["href"].Value;
                            int start = s.IndexOf("/profile.php?id=");
                            if ((start != -1) && s.EndsWith("ref=name"))
                            {
                                start += 0x10;
                                int end = s.IndexOf('&', start);
                                userID = long.Parse(s.Substring(start, end - start));
                                name = ParseHTML.GetTag(parser, tagAttrs);
                            }
                        }
                        if (tagAttrs["class"] != null)
                        {
                            string cls = tagAttrs["class"].Value;
                            if (cls == "home_status_editor_photo")
                                foundPicture = true;
                        }
                        continue;
                    }
                    if (foundPicture && tagAttrs.Name == "img")
                    {
                        if (tagAttrs["src"] != null)
                        {
                            pictureURL = tagAttrs["src"].Value;
                            picture = GetPictureFromURL(pictureURL);
                            foundPicture = false;
                        }
                        continue;
                    }
                    if (tagAttrs["class"] != null)
                    {
                        string cls = tagAttrs["class"].Value;
                        if (cls == "home_status_editor_photo")
                            foundPicture = true;
                        else if (cls == "status_text")
                        {
                            string status = ParseHTML.GetTag(parser, tagAttrs);
                        }
                    }
                }
            }
            this.owner = new OwnerInformation(userID, name, picture, pictureURL, null, DateTime.Now);
            return null;
        }

        /// <summary>
        /// Parsing starts at the first '{', so a prefix before the JSON is ignored, and a reply
        /// with no '{' makes Substring throw. A non-zero error of 1357001, or an errorSummary of
        /// "Not Logged In", throws SessionTerminatedException; other errors return null. Without an
        /// error, the payload is returned, null when the payload is JSON null, or the whole object
        /// when there is no payload key.
        /// </summary>
        private IJsonType ParseJSON(string response)
        {
            response = response.Substring(response.IndexOf('{'));
            JsonParser parser = new JsonParser(new StringReader(response), true);
            JsonObject json = parser.ParseObject();
            if (json.ContainsKey("error") && json["error"].ToString() != "0")
            {
                if (json["error"].ToString() == "1357001" || (json.ContainsKey("errorSummary") && json["errorSummary"].ToString() == "Not Logged In"))
                    throw new SessionTerminatedException();
                return null;
            }
            if (!json.ContainsKey("payload"))
                return json;
            if (json["payload"] is JsonNull)
                return null;
            return json["payload"];
        }
        
        /// <summary>
        /// Deletes cached thumbnails not accessed in the last 30 days; any failure, such as a
        /// missing folder, ends the pruning silently.
        /// </summary>
        private void ClearThumbs()
        {
            try
            {
                foreach (string file in Directory.GetFiles(thumbPath))
                {
                    DateTime last = File.GetLastAccessTime(file);
                    if (last < DateTime.Now.AddDays(-30))
                        File.Delete(file);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The cache file name is the last path segment of PictureURL. A cached file is returned as
        /// loaded; otherwise the picture is fetched with GetPicture, shrunk to imageSize when
        /// taller, and saved as JPEG, with BMP as the format tried when the JPEG save throws.
        /// </summary>
        private Image fetchImage(BaseUserInformation friend)
        {
            string localFile = friend.PictureURL.Substring(friend.PictureURL.LastIndexOf('/') + 1);
            if (localFile.Length > 0)
            {
                try
                {
                    if (Directory.GetFiles(thumbPath, localFile).Length > 0)
                        return new Bitmap(thumbPath + "\\" + localFile);
                }
                catch
                {
                }
            }
            Image im = GetPicture(friend.UserID, false);
            if (im != null)
            {
                if (im.Height > imageSize)
                    im = this.ResizeImage(im);
                try
                {
                    im.Save(thumbPath + "\\" + localFile, ImageFormat.Jpeg);
                }
                catch
                {
                    im.Save(thumbPath + "\\" + localFile, ImageFormat.Bmp);
                }
            }
            return im;
        }

        /// <summary>
        /// Loops about every 10 seconds until aborted: starts the chat and friend threads when
        /// their events have handlers and the threads are not running, fills in missing friend and
        /// owner pictures, and logs in again when postFormId is null.
        /// </summary>
        private void HeartbeatThread()
        {
            while (true)
            {
                try
                {
                    // ChatThread and FriendThread set their fields back to null when they end, so
                    // a later pass starts them again; the one-second sleep spaces out their first
                    // requests.
                    if (gotChatMessage != null && chatThread == null)
                    {
                        chatThread = new Thread(new ThreadStart(this.ChatThread));
                        chatThread.IsBackground = true;
                        chatThread.Name = "MessageReceiver";
                        chatThread.Priority = ThreadPriority.Lowest;
                        chatThread.Start();
                        Thread.Sleep(1000);
                    }
                    if (friendUpdated != null && friendThread == null)
                    {
                        friendThread = new Thread(new ThreadStart(this.FriendThread));
                        friendThread.IsBackground = true;
                        friendThread.Priority = ThreadPriority.Lowest;
                        friendThread.Start();
                        Thread.Sleep(1000);
                    }

                    try
                    {
                        // Enumerated without the friends lock; when another thread adds a friend
                        // meanwhile, the enumeration throws and the remaining pictures wait for
                        // the next pass.
                        foreach (FriendInformation friend in friends.Values)
                        {
                            if (friend.Picture == null && friend.PictureURL != null)
                                friend.Picture = fetchImage(friend);
                        }
                    }
                    catch
                    {
                    }

                    if (this.Owner.Picture == null && this.Owner.PictureURL != null)
                    {
                        // After the owner's picture is fetched, OwnerUpdated is raised and a JPEG
                        // copy named after the login name is written to the thumbnail folder.
                        lock (owner)
                            this.Owner.Picture = fetchImage(this.Owner);
                        if (this.Owner.Picture != null)
                        {
                            if (ownerUpdated != null)
                                this.SendEvent(ownerUpdated, new OwnerEventArgs(this.Owner, false));
                            try
                            {
                                this.Owner.Picture.Save(thumbPath + "\\" + this.username + ".jpg", ImageFormat.Jpeg);
                            }
                            catch
                            {
                            }
                        }
                    }
                    // A cleared form id means the session ended; Login runs on this thread and
                    // restarts the worker sessions.
                    if (this.postFormId == null)
                        this.Login(this.username, this.password);
                    Thread.Sleep(10000);
                }
                catch (Exception exception)
                {
                    // Abort clears heartbeatThread so a later Login starts a new one.
                    // SessionTerminatedException only clears the form id, so the next pass logs in
                    // again. A failed pass, such as a login while the network is down, waits as a
                    // whole pass does.
                    if (exception is ThreadAbortException)
                    {
                        this.heartbeatThread = null;
                        break;
                    }
                    if (exception is SessionTerminatedException)
                    {
                        this.postFormId = null;
                    }
                    Thread.Sleep(10000);
                }
            }

        }

        /// <summary>
        /// Posts only when a worker exists and the form id is set, checked under http's lock; any
        /// failure is swallowed.
        /// </summary>
        public void NotificationsRead()
        {
            try
            {
                if (http != null)
                {
                    lock (http)
                    {
                        if (postFormId != null)
                        {
                            http.SetTarget("http://www.facebook.com/ajax/presence/notifications_read.php", HTTPRequestType.Post);
                            http.AddValue("post_form_id", this.postFormId);
                            http.AddValue("post_form_id_source", "AsyncRequest");
                            http.AddValue("__a", "1");
                            String s = http.ResponseText;
                            s += "a";
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scales the picture to fit an imageSize square without changing its aspect ratio and
        /// centres it on white. With imageSize 50 and a 100x200 original, ratio is min(50/100,
        /// 50/200) = 0.25, giving 25x50 drawn at (12, 0).
        /// </summary>
        private Image ResizeImage(Image original)
        {
            int height = imageSize;
            int width = imageSize;

            Bitmap newImage = new Bitmap(width, height);

            float hRatio = height;
            float vRatio = width;

            float imgWidth = original.Size.Width;
            float imgHeight = original.Size.Height;

            float ratio = Math.Min(hRatio / imgWidth, vRatio / imgHeight);

            int newWidth = (int)Math.Floor(ratio * imgWidth);
            int newHeight = (int)Math.Floor(ratio * imgHeight);

            Graphics g = Graphics.FromImage(newImage);

            System.Drawing.Brush bg = new SolidBrush(Color.White);
            g.FillRectangle(bg, 0, 0, width, height);

            g.DrawImage(original, new Rectangle((width - newWidth) / 2, (height - newHeight) / 2, newWidth, newHeight),
                        new Rectangle(0, 0, original.Size.Width, original.Size.Height),
                        GraphicsUnit.Pixel);
            g.Dispose();
            bg.Dispose();

            return newImage;
        }

        /// <summary>
        /// Starts chat with a settings post and a reconnect request that give the host, port,
        /// channel and starting seq, then long-polls one seq at a time. The loop advances seq after
        /// each pass, so paths that retry the same seq decrement it first. Messages, notifications
        /// and status texts are turned into events and friend updates; the thread ends on session
        /// termination, out of memory or abort and then clears chatThread.
        /// </summary>
        private void ChatThread()
        {
            string response = "";
            string idAck = "";
            bool connectionFail = false;
            JsonObject json = null;
            string uid = null;
            string host = null;
            string port = null;
            string channel = null;
            long seq;
            string url;
            try
            {
                lock (chatHttp)
                {
                    chatHttp.SetTarget("http://www.facebook.com/ajax/chat/settings.php", HTTPRequestType.Post);
                    if (owner != null)
                        chatHttp.AddValue("focus_chat", this.owner.UserID.ToString());
                    chatHttp.AddValue("window_id", "1");
                    chatHttp.AddValue("post_form_id", postFormId);
                    chatHttp.AddValue("post_form_id_source", "AsyncRequest");
                    chatHttp.AddValue("__a", "1");
                    response = chatHttp.ResponseText;
                }
                lock (chatHttp)
                {
                    url = "http://www.facebook.com/ajax/presence/reconnect.php?";
                    url += "reason=6";
                    url += "&iframe_loaded=false";
                    url += "&post_form_id=" + postFormId;
                    url += "&__a=1";
                    chatHttp.SetTarget(url, HTTPRequestType.Get);

                    response = chatHttp.ResponseText;
                }

                json = (JsonObject)ParseJSON(response);

                host = json["host"].ToString();
                port = json["port"].ToString();
                channel = json["user_channel"].ToString();
                String seqID = json["seq"].ToString();

                // With the owner id still 0 it is taken from the digits after the last '_' of the
                // channel, so a channel ending in "_12345" gives 12345.
                if (channel != null && owner != null && owner.UserID == 0)
                    owner.UserID = long.Parse(channel.Substring(channel.LastIndexOf('_') + 1));
                uid = owner.UserID.ToString();
                // Without an owner id the poller could not tell its own messages apart, so the
                // thread ends and the heartbeat will try again.
                if (uid == "0")
                {
                    chatThread = null;
                    return;
                }

            }
            catch
            {
                this.chatThread = null;
                return;
            }

            // The poll starts at the seq given by the reconnect reply.
            seq = long.Parse(json["seq"].ToString());

            for (; ; seq++)
            {
                try
                {
                    try
                    {
                        // After a failed pass the channel is re-established with a reconnect post
                        // (reason 3), which replaces host, port, channel and seq before polling
                        // again.
                        if (connectionFail)
                        {
                            lock (chatHttp)
                            {
                                chatHttp.SetTarget("http://www.facebook.com/ajax/presence/reconnect.php", HTTPRequestType.Post);
                                chatHttp.AddValue("reason", "3");
                                chatHttp.AddValue("iframe_loaded", "true");
                                chatHttp.AddValue("post_form_id", postFormId);
                                chatHttp.AddValue("post_form_id_source", "AsyncRequest");
                                chatHttp.AddValue("__a", "1");
                                response = chatHttp.ResponseText;
                            }
                            json = (JsonObject)ParseJSON(response);

                            host = json["host"].ToString();
                            port = json["port"].ToString();
                            channel = json["user_channel"].ToString();
                            seq = long.Parse(json["seq"].ToString());

                            connectionFail = false;   
                        }
                        StringBuilder sb = new StringBuilder();
                        sb.Append("http://0.");
                        sb.Append(host);
                        sb.Append(".facebook.com:");
                        sb.Append(port);
                        sb.Append("/x/");
                        sb.Append(random.Next());
                        sb.Append("/false/");
                        sb.Append(channel);
                        sb.Append('=');
                        sb.Append(seq);
                        sb.Append('&');

                        lock(chatHttp)
                        {                    
                            chatHttp.SetTarget(sb.ToString(), HTTPRequestType.Get);

                            response = chatHttp.ResponseText;
                        }

                        if (response == "" || response == null)
                        {
                            // An empty reply asks for the same seq again after two seconds.
                            seq--;
                            Thread.Sleep(2000);
                            continue;
                        }

                        json = (JsonObject)ParseJSON(response);
                    }
                    catch (Exception fetchException)
                    {
                        // SessionTerminatedException is wrapped and rethrown so the outer catch
                        // clears the form id and ends the thread.
                        if (fetchException is SessionTerminatedException)
                            throw new SessionTerminatedException(fetchException);
                        // A WebException, as a poll without a reply, asks for the same seq again
                        // after 2 seconds, without calling reconnect.
                        if (fetchException is WebException)
                        {
                            seq--;
                            Thread.Sleep(2000);
                            continue;
                        }
                        if (fetchException is OutOfMemoryException)
                        {
                            chatThread = null;
                            break;
                        }
                        if (fetchException is ThreadAbortException)
                            break;
                        // Any other failure reconnects on the next pass.
                        connectionFail = true;
                        continue;
                    }

                    // "continue" and "refresh" replies that carry a seq set it one below that
                    // value, since the loop adds one before the next poll; a refresh without seq
                    // reconnects instead.
                    if (json["t"].ToString() == "continue" || json["t"].ToString() == "refresh")
                    {
                        if (json.ContainsKey("seq"))
                            seq = long.Parse(json["seq"].ToString()) - 1;
                        else if (json["t"].ToString() == "refresh")
                            connectionFail = true;
                    }
                    else if (json["t"].ToString() == "msg")
                    {
                        JsonArray ja = (JsonArray)json["ms"];
                        Dictionary<string, chatMsg> msg = new Dictionary<string, chatMsg>();

                        foreach (IJsonType t in ja)
                        {
                            JsonObject j1 = (JsonObject)t;
                            // Only messages from other users are collected; the owner's own
                            // echoes, whose from equals uid, are skipped.
                            if (j1["type"].ToString() == "msg")
                            {
                                if (j1["from"].ToString() != uid)
                                {
                                    JsonObject im = (JsonObject)j1["msg"];
                                    IJsonType msgId = null;
                                    im.TryGetValue("msgID", out msgId);

                                    // When an item has the id of the last message already raised,
                                    // the messages gathered so far in this batch are dropped and
                                    // the scan goes on, so only messages after that one are
                                    // raised.
                                    if (idAck == msgId.ToString())
                                    {
                                        msg.Clear();
                                        continue;
                                    }

                                    long fromid = long.Parse(j1["from"].ToString());
                                    FriendInformation friend;
                                    // A sender seen in chat is marked Online; an unknown sender is
                                    // added under the friends lock and FriendUpdated is raised
                                    // with a null friend.
                                    if (friends.ContainsKey(fromid))
                                    {
                                        friend = friends[fromid];
                                        friends[fromid].ChatStatus = ChatStatus.Online;
                                    }
                                    else 
                                    {
                                        String name = j1["from_name"].ToString();
                                        friend = new FriendInformation(fromid, name, null, null, null, DateTime.Now.ToLocalTime(), ChatStatus.Online);
                                        lock (friends)
                                            friends.Add(fromid, friend);
                                        if (friendUpdated != null)
                                            SendEvent(friendUpdated, new FriendUpdatedEventArgs(null, UserField.Name));
                                    }
                                        
                                    // Messages are keyed by msgID; a msgID repeated within one
                                    // batch makes Add throw, and the outer catch then reconnects
                                    // without raising any message of that batch. Times arrive in
                                    // milliseconds.
                                    msg.Add(msgId.ToString(), new chatMsg(friend, im["text"].ToString(), EpochToDate(long.Parse(im["time"].ToString()) / 1000)));
                                }
                            }
                            else if(j1["type"].ToString() == "notification")
                            {
                                try
                                {
                                    // A notification is raised as a chat message with a null
                                    // friend and the notification markup as text, and FriendThread
                                    // is told to fetch notification counts.
                                    String mark = j1["markup"].ToString();
                                    if(gotChatMessage != null)
                                        SendEvent(gotChatMessage, new ChatMessageEventArgs(null, mark, DateTime.Now));
                                }
                                catch (Exception)
                                {
                                }
                                needNotifications = true;
                            }

                            // Any item with a status field sets the sender's status text and marks
                            // them Online, adding them to the friends if unknown.
                            if (j1.ContainsKey("status"))
                            {
                                long fromid = long.Parse(j1["from"].ToString());
                                FriendInformation friend;
                                if (friends.ContainsKey(fromid))
                                {
                                    friend = friends[fromid];
                                    friends[fromid].ChatStatus = ChatStatus.Online;
                                }
                                else
                                {
                                    string name = j1["from_name"].ToString();
                                    friend = new FriendInformation(fromid, name, null, null, null, DateTime.Now, ChatStatus.Online);
                                    lock (friends)
                                        friends.Add(fromid, friend);
                                    if (friendUpdated != null)
                                        SendEvent(friendUpdated, new FriendUpdatedEventArgs(null, UserField.Name));
                                }
                                if (friend.Status == null)
                                    friend.Status = new StatusItem();

                                friend.Status.StatusText = j1["status"].ToString();
                            }
                        }
                        
                        // The batch's messages are raised in the dictionary's enumeration order;
                        // each raises the friend's message count, and idAck ends as the id of the
                        // last one raised.
                        foreach (String messageId in msg.Keys)
                        {
                            msg[messageId].friend.msgCount++;
                            SendEvent(gotChatMessage, new ChatMessageEventArgs(msg[messageId].friend, msg[messageId].text, msg[messageId].Time));
                            idAck = messageId;
                        }
                    }
                }
                catch (Exception exception)
                {
                    if (exception is SessionTerminatedException)
                    {
                        // The form id is cleared so the heartbeat logs in again; the thread then
                        // ends and is restarted by a later heartbeat pass.
                        this.postFormId = null;
                        break;
                    }
                    if (exception is OutOfMemoryException)
                    {
                        chatThread = null;
                        break;
                    }
                    if (exception is ThreadAbortException)
                    {
                        chatThread = null;
                        break;
                    }
                    // Any other failure, including a missing key or a bad cast in the reply,
                    // reconnects on the next pass.
                    connectionFail = true;
                }
            }
            chatThread = null;
        }

        /// <summary>
        /// Refreshes notification counts and the buddy list on a timer, about every 20 seconds it
        /// checks whether a refresh is due. It rebuilds friend chat statuses, friend lists and the
        /// owner's fields, raises OwnerUpdated and FriendUpdated, and optionally pulls status
        /// stories. Ends on session termination or an unexpected error, after which the heartbeat
        /// restarts it.
        /// </summary>
        private void FriendThread()
        {
            string response = "";
            JsonObject jsonAvail, json, jInfos, notifications, groupedInfos;
            long lastOnline = 0;
            long lastIntent = 0;
            while (true)
            {
                // Waits until Login or ChatThread has set the owner id, as both requests send it.
                if (owner.UserID == 0)
                {
                    Thread.Sleep(2000);
                    continue;
                }

                jsonAvail = null; json = null; jInfos = null; notifications = null; groupedInfos = null;
                try
                {
                    // now is seconds since local midnight; when it wraps past midnight it falls
                    // below lastOnline, and lastOnline is reset to now, so the next refresh waits
                    // at least another 60 seconds (at 00:00:10 lastOnline becomes 10).
                    long now = (long)DateTime.Now.TimeOfDay.TotalSeconds;
                    if (now < lastOnline)
                        lastOnline = now;
                    // A refresh is due when more than 60 seconds have passed and either an update
                    // was requested or more than 180 seconds have passed. The continue statements
                    // below skip the 20-second sleep, but after setting lastOnline the next pass
                    // finds too little time elapsed and sleeps.
                    if (now - lastOnline > 60 && (needFriendsUpdate || now - lastOnline > 180))
                    {
                        bool changed = false;

                        if (needNotifications)
                        {
                            lock (http)
                            {
                                http.SetTarget("http://www.facebook.com/ajax/presence/update.php", HTTPRequestType.Post);
                                http.AddValue("user", owner.UserID.ToString());
                                http.AddValue("notifications", "1");
                                http.AddValue("force_render", "false");
                                http.AddValue("buddy_list", "1");
                                http.AddValue("post_form_id", postFormId);
                                http.AddValue("post_form_id_source", "AsyncRequest");
                                http.AddValue("__a", "1");
                                response = http.ResponseText;
                            }
                            if (response != null && response != "")
                            {
                                try
                                {
                                    json = (JsonObject)ParseJSON(response);
                                }
                                catch
                                {
                                    json = null;
                                }
                                try
                                {                                    
                                    // When parsing failed json is null and this throws, which the
                                    // catch turns into no notification update.
                                    notifications = (JsonObject)json["notifications"];
                                    if (notifications != null)
                                        foreach (string key in notifications.Keys)
                                        {
                                            switch (key)                                        
                                            {
                                                // countNew and inboxCount update the owner and mark
                                                // it changed when they differ from the stored
                                                // counts.
                                                case "countNew":
                                                    int oldNotifications = owner.Notifications;        
                                                    owner.Notifications = int.Parse(notifications[key].ToString());
                                                    if (oldNotifications != owner.Notifications)
                                                        changed = true;
                                                    break;
                                                case "inboxCount":
                                                    int oldInbox = owner.Inbox;
                                                    owner.Inbox = int.Parse(notifications[key].ToString());
                                                    if (oldInbox != owner.Inbox)
                                                        changed = true;
                                                    break;
                                            }
                                        }
                                }
                                catch
                                {
                                    notifications = null;
                                }
                                // Once friends are known, a listChanged of false skips the
                                // buddy-list fetch for this round; needNotifications then stays
                                // true, so the next refresh asks for the counts again.
                                if (friends.Count > 0)
                                {
                                    try
                                    {
                                        bool listChanged = ((JsonBoolean)((JsonObject)json["buddy_list"])["listChanged"]).Value;
                                        if (!listChanged)
                                        {
                                            lastOnline = now;
                                            continue;
                                        }
                                    }
                                    catch { }
                                }
   
                                needNotifications = false;
                            }
                        }

                        {
                            lock (http)
                            {
                            http.SetTarget("http://www.facebook.com/ajax/chat/buddy_list.php", HTTPRequestType.Post);
                            http.AddValue("user", owner.UserID.ToString());
                            http.AddValue("popped_out", "false");
                            http.AddValue("force_render", "true");
                            http.AddValue("buddy_list", "1");
                            http.AddValue("post_form_id", postFormId);
                            http.AddValue("fb_dtsg", "YOUR_FB_DTSG");
                            http.AddValue("post_form_id_source", "AsyncRequest");
                            http.AddValue("__a", "1");
                            response = http.ResponseText;
                            }

                            // An empty reply goes straight to the next pass without setting
                            // lastOnline or sleeping, so the refresh is attempted again at once.
                            if (response == "" || response == null)
                                continue;

                            try
                            {
                                json = (JsonObject)ParseJSON(response);
                            }
                            catch
                            {
                                json = null;
                            }
                            // If json is null because parsing failed, this line throws a
                            // NullReferenceException. The outer catch then ends the thread.
                            if (!json.ContainsKey("buddy_list"))
                            {
                                lastOnline = now;
                                continue;
                            }
                            if (friends.Count > 0)
                            {
                                try
                                {
                                    bool listChanged = ((JsonBoolean)((JsonObject)json["buddy_list"])["listChanged"]).Value;
                                    if (!listChanged)
                                    {
                                        lastOnline = now;
                                        continue;
                                    }
                                }
                                catch { }
                            }


                            try
                            {
                                jsonAvail = (JsonObject)((JsonObject)json["buddy_list"])["nowAvailableList"];
                            }
                            catch
                            {
                                jsonAvail = null;
                            }

                            try
                            {
                                jInfos = (JsonObject)((JsonObject)json["buddy_list"])["userInfos"];
                            }
                            catch
                            {
                                jInfos = null;
                            }
                            try
                            {
                                groupedInfos = (JsonObject)((JsonObject)json["buddy_list"])["flData"];
                            }
                            catch
                            {
                                groupedInfos = null;
                            }

                            // Each flData entry gives a list's name (n) and online flag (o, "1"
                            // for on). A new list is recorded as sent; for a known list whose
                            // server flag differs, the locally stored flag is posted back and the
                            // rest of this entry is skipped.
                            if (groupedInfos != null)
                                foreach (string flID in groupedInfos.Keys)
                                {
                                    Int64 l_id = long.Parse(flID);
                                    JsonObject group = (JsonObject)groupedInfos[flID];
                                    string name = ""; string online = "";
                                    if (group != null && group.JsonTypeCode != JsonTypeCode.Null)
                                    {
                                        IJsonType prop;
                                        if (group.TryGetValue("n", out prop) && prop.JsonTypeCode != JsonTypeCode.Null)
                                            name = prop.ToString();
                                        if (group.TryGetValue("o", out prop) && prop.JsonTypeCode != JsonTypeCode.Null)
                                            online = prop.ToString();
                                        
                                    }

                                    if (!lists.ContainsKey(l_id))
                                    {
                                        FriendList fl = new FriendList(l_id, name, online == "1");
                                        lists.Add(l_id, fl);
                                    }
                                    else
                                    {
                                        if (lists[l_id].on != (online == "1"))
                                        {
                                            this.listSettings(lists[l_id]);
                                            continue;
                                        }
                                        else
                                            lists[l_id].fetching = false;
                                    }

                                    // With useLists false, every list found off is switched on
                                    // locally and on the server.
                                    if (!useLists && !lists[l_id].on)
                                    {
                                        lists[l_id].on = true;
                                        this.listSettings(lists[l_id]);
                                    }     
                                }

                            lock(friends)
                            {
                                DateTime time = DateTime.MinValue;
     
                                // Every friend starts the refresh Offline; only those in
                                // nowAvailableList are set back to Online or OnilneOnMobile, by
                                // its i flag (true means Online).
                                foreach (FriendInformation friend in friends.Values)
                                    friend.ChatStatus = ChatStatus.Offline;
                                if (jsonAvail != null)
                                {
                                    foreach (string idStr in jsonAvail.Keys)
                                    {
                                        long id = long.Parse(idStr);
                                        // jInfos (userInfos) must not be null here. If it is, the
                                        // exception leaves this lock and the outer catch ends the
                                        // thread.
                                        if (jInfos.ContainsKey(idStr))
                                        {
                                            JsonObject otherInfo = (JsonObject)jInfos[idStr];
                                            String pictureURL = "", name = "", status = "" ; ;
                                            time = DateTime.MinValue;
                                            if (otherInfo != null && otherInfo.JsonTypeCode != JsonTypeCode.Null)
                                            {
                                                IJsonType otherInfItem;

                                                // A missing status key gives null and a JSON null
                                                // gives "", and both leave the stored text alone; a
                                                // missing thumbSrc keeps the old URL while a JSON
                                                // null one stores "".
                                                if (otherInfo.TryGetValue("status", out otherInfItem))
                                                {
                                                    if (otherInfItem.JsonTypeCode != JsonTypeCode.Null)
                                                        status = otherInfItem.ToString();
                                                }
                                                else
                                                    status = null;
                                                if (otherInfo.TryGetValue("name", out otherInfItem) && otherInfItem.JsonTypeCode != JsonTypeCode.Null)
                                                    name = otherInfItem.ToString();
                                                if (otherInfo.TryGetValue("thumbSrc", out otherInfItem))
                                                {
                                                    if (otherInfItem.JsonTypeCode != JsonTypeCode.Null)
                                                        pictureURL = otherInfItem.ToString();
                                                }
                                                else
                                                    pictureURL = null;
                                                if (otherInfo.TryGetValue("statusTime", out otherInfItem) && otherInfItem.JsonTypeCode != JsonTypeCode.Null)
                                                {
                                                    try
                                                    {
                                                        time = EpochToDate(long.Parse(otherInfItem.ToString()));
                                                    }
                                                    catch
                                                    {
                                                        time = DateTime.MinValue;
                                                    }
                                                }
                                                // A friend seen for the first time is added with its
                                                // name and picture URL only; status text and time
                                                // are recorded from the following refreshes.
                                                if (!friends.ContainsKey(id))
                                                {
                                                    FriendInformation info = new FriendInformation(id, name, null, pictureURL, null, DateTime.Now, ChatStatus.Unknown);
                                                    friends.Add(id, info);
                                                }
                                                else
                                                {
                                                    if (status != null && status != "")
                                                    {
                                                        if (friends[id].Status == null)
                                                            friends[id].Status = new StatusItem();
                                                        friends[id].Status.StatusText = status;
                                                    }
                                                    if (time > DateTime.MinValue)
                                                    {
                                                        if (friends[id].Status == null)
                                                            friends[id].Status = new StatusItem();
                                                        friends[id].Status.StatusTime = time;
                                                    }
                                                    if (pictureURL != null)
                                                        friends[id].PictureURL = pictureURL;
                                                    friends[id].Name = name;
                                                    friends[id].LastUpdated = DateTime.Now;
                                                }
                                                bool istat = ((JsonBoolean)((JsonObject)jsonAvail[idStr])["i"]).Value;
                                                friends[id].ChatStatus = istat ? ChatStatus.Online : ChatStatus.OnilneOnMobile;
                                            }
                                            try
                                            {
                                                // The first id in the friend's fl array becomes
                                                // FriendListId; a missing array is ignored.
                                                JsonArray _lists = (JsonArray)((JsonObject)jsonAvail[idStr])["fl"];
                                                friends[id].FriendListId = long.Parse(_lists[0].ToString());
                                            }
                                            catch { };
                                        }            
                                    }
                                }
                                try
                                {
                                    // The owner's own userInfos entry updates its status text,
                                    // name and picture URL; text or name changes mark it changed,
                                    // and a new picture URL clears the cached picture for the
                                    // heartbeat to refetch.
                                    jInfos = (JsonObject)jInfos[owner.UserID.ToString()];
                                    if (jInfos != null && jInfos.JsonTypeCode != JsonTypeCode.Null)
                                    {      
                                        IJsonType att;
                                        if (jInfos.TryGetValue("status", out att) && att.JsonTypeCode != JsonTypeCode.Null)
                                        {
                                            if (owner.Status == null)
                                                owner.Status = new StatusItem();

                                            if (owner.Status.StatusText != att.ToString())
                                                changed = true;
                                            owner.Status.StatusText = att.ToString();
                                        }
                                        if (jInfos.TryGetValue("name", out att) && att.JsonTypeCode != JsonTypeCode.Null)
                                        {
                                            if (owner.Name != att.ToString())
                                                changed = true;
                                            owner.Name = att.ToString();
                                        }
                                        if (jInfos.TryGetValue("thumbSrc", out att) && att.JsonTypeCode != JsonTypeCode.Null)
                                        {
                                            if (owner.PictureURL != att.ToString())
                                                this.Owner.Picture = null;
                                            owner.PictureURL = att.ToString();
                                        }
                                    }
                                }
                                catch { }
                                
                                if (changed && ownerUpdated != null)
                                   SendEvent(ownerUpdated, new OwnerEventArgs(owner, false));

                                // Offline friends are dropped only when showOffline is false and a
                                // FriendUpdated handler exists; they are collected first because
                                // the dictionary cannot be changed while it is enumerated.
                                if (friendUpdated != null && !showOffline)
                                {
                                    List<FriendInformation> fis = new List<FriendInformation>();
                                    foreach (FriendInformation friend in friends.Values)
                                        if (friend.ChatStatus == ChatStatus.Offline)
                                            fis.Add(friend);
                                    foreach (FriendInformation friend in fis)
                                        friends.Remove(friend.UserID);
                                    fis.Clear();
                                    fis = null;
                                }
                            }
                        
                            // Raised after every completed buddy-list refresh with a null friend,
                            // so handlers reload the whole list.
                            if (friendUpdated != null)
                                SendEvent(friendUpdated, new FriendUpdatedEventArgs(null, UserField.ChatStatus));

                            lastOnline = now;

                            // The returned story time is passed to the next call, so later calls
                            // ask only for newer stories.
                            if (statusFeed)
                                lastIntent = getIntent(lastIntent);
                        }
                    }
                    Thread.Sleep(20000);
                }
                catch (Exception exception)
                {
                    // Session termination clears the form id and ends the thread; an
                    // InvalidOperationException, as thrown when a collection changes during
                    // enumeration, retries at once; out of memory and any other exception end the
                    // thread, which clears friendThread on the way out.
                    if (exception is SessionTerminatedException)
                    {
                        postFormId = null;
                        break;
                    }
                    if (exception is InvalidOperationException)
                        continue;
                    if (exception is OutOfMemoryException)
                    {
                        this.friendThread = null;
                        break;
                    }
                    string message = exception.Message;
                    break;
                }
            }
            this.friendThread = null;
        }

        /// <summary>
        /// Returns a UTC DateTime; 86400 gives 2 January 1970 00:00 UTC.
        /// </summary>
        public static DateTime EpochToDate(long secFromEpoch)
        {
            //from 1/1/1970 add secFromEpoch seconds
            return FacebookClient.unixZero.AddSeconds(secFromEpoch);
        }

        private class TaskPair
        {
            public long UserID;
            public TaskType Type;

            public TaskPair(long userID, TaskType type)
            {
                this.UserID = userID;
                this.Type = type;
            }
        }

        /// <summary>
        /// Holds one received message while ChatThread collects a batch, until the batch is raised
        /// as events.
        /// </summary>
        private class chatMsg
        {
            public FriendInformation friend;
            public string text;
            public DateTime Time;

            public chatMsg(FriendInformation Friend, string Text, DateTime DT)
            {
                friend = Friend;
                text = Text;
                Time = DT;
            }
        }

        /// <summary>
        /// Carries the id of the video being uploaded from PostVideo to motionUpload.
        /// </summary>
        public class videoMsg
        {
            public string videoId = null;
            
            public int progress = -1;

            public videoMsg()
            {

            }
        }

        /// <summary>
        /// value is a percentage from 0 to 100, or -1 when the upload or its progress polling
        /// failed.
        /// </summary>
        public class ProgressBarEventArgs : EventArgs
        {
            public int value;
            
            public ProgressBarEventArgs(int Value)
            {
                value = Value;
            }
        }

        /// <summary>
        /// Orders friends by Name with string.CompareTo, which compares culture-sensitively; the
        /// Friends property uses it within each status group.
        /// </summary>
        public class CompareNames : IComparer
        {
            public int Compare(object x, object y)
            {
                FriendInformation Fi1, Fi2;
                Fi1 = (FriendInformation)x;
                Fi2 = (FriendInformation)y;

                return Fi1.Name.CompareTo(Fi2.Name);
            }
        }

        /// <summary>
        /// Orders friends by the numeric value of their ChatStatus, which decides the order of the
        /// groups in the Friends property.
        /// </summary>
        public class CompareStatus : IComparer
        {
            public int Compare(object x, object y)
            {
                FriendInformation Fi1, Fi2;
                Fi1 = (FriendInformation)x;
                Fi2 = (FriendInformation)y;

                return ((Int32)Fi1.ChatStatus).CompareTo((Int32)Fi2.ChatStatus);
            }
        }

        /// <summary>
        /// Orders friends by FriendListId, grouping friends whose first friend list is the same.
        /// </summary>
        public class CompareList : IComparer
        {
            public int Compare(object x, object y)
            {
                FriendInformation Fi1, Fi2;
                Fi1 = (FriendInformation)x;
                Fi2 = (FriendInformation)y;

                return Fi1.FriendListId.CompareTo(Fi2.FriendListId);
            }

        }

        /// <summary>
        /// Uploads one video file as a single multipart post to upload_receiver.php with the given
        /// video id and form id, locking the worker it was given; the reply is only kept in
        /// response and any failure is swallowed.
        /// </summary>
        internal class UploadClass
        {
            string response;
            string video;
            string video_id;
            string FormId;
            HTTPWorker http;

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
                        http.SetTarget("http://vupload.facebook.com/video/upload_receiver.php?v=" + video_id, HTTPRequestType.MultipartPost);
                        http.AddValue("charset_test", "&euro;,&acute;,€,´,水,Д,Є");
                        http.AddValue("post_form_id", this.FormId);
                        http.AddValue("video_ptoken", video_id);
                        http.AddValue("video_id", video_id);
                        http.AddFile("file_baby", video);

                        response = http.ResponseText;
                    }
                }
                catch 
                {
                    
                }

            }
        }

        private enum TaskType
        {
            Profile,
            Picture,
            Friends
        }

    }
}
