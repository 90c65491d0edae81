/*
 * Drives the program's main window and ChatForm through reflection, against a ChatServer.Server
 * running in this process on a loopback port. The constructor starts the server, points
 * HTTPWorker's private static serviceBase at it, deletes the saved registry settings and shows a
 * fresh window, so each test starts offline with defaults. Dispose undoes all of this in reverse.
 * Private members are reached by name through Field, Set, Call and Get. Asynchronous results are
 * awaited with WaitFor, which keeps the message loop pumping. Answer clicks through the dialogs a
 * job opens, using a timer that ticks inside that loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Valnerel.Controls;
using Valnerel.HTTP;
using Valnerel.Types;
using Xunit;

namespace Valnerel.Tests
{
    // The main window as the program builds it, signed in to the chat-service stand-in on 127.0.0.1;
    // Alice, a second client in the same process, plays the friend.
    public class FormTests : IDisposable
    {
        /// <summary>
        /// Reaches private and public instance members alike. If a private member is renamed,
        /// GetField or GetMethod returns null and the helper below throws.
        /// </summary>
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
        /// <summary>
        /// The field is static, so every test instance shares it. Each instance keeps the earlier
        /// value in oldSetting so that Dispose can put it back.
        /// </summary>
        static readonly FieldInfo setting = typeof(HTTPWorker).GetField("serviceBase", BindingFlags.NonPublic | BindingFlags.Static);
        readonly object oldSetting = setting.GetValue(null);
        /// <summary>
        /// The user list and the stubs folder are both located relative to the test assembly's
        /// folder.
        /// </summary>
        static readonly string bin = Path.GetDirectoryName(typeof(FormTests).Assembly.Location);
        readonly ChatServer.Server server = new ChatServer.Server(Path.Combine(bin, "users.txt"));
        FacebookMessengerForm form;
        FacebookClient alice;

        public FormTests()
        {
            // The server is started with 0 as its port, and the base URL is built from the Port it
            // reports back. This keeps the URL matching wherever the server actually listens.
            server.Start(0);
            setting.SetValue(null, "http://127.0.0.1:" + server.Port + "/");
            // The false argument lets a missing key pass without an exception. Deleting the key
            // before Start means the new window reads no settings left by an earlier test.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\valnerel.mobi\fim", false);
            form = Start();
        }

        public void Dispose()
        {
            // ToArray snapshots OpenForms first, because disposing a form removes it from that
            // collection while it is being walked.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.Dispose();
            if (alice != null) alice.Logout();
            // This is null when the test never signed in, so the logout is skipped.
            object fb = Field(form, "facebook");
            if (fb != null) ((FacebookClient)fb).Logout();
            server.Stop();
            setting.SetValue(null, oldSetting);
        }

        static FacebookMessengerForm Start()
        {
            FacebookMessengerForm f = new FacebookMessengerForm();
            // Show followed by one DoEvents lets loading and the first layout run before a test
            // reads the window's controls.
            f.Show();
            Application.DoEvents();
            return f;
        }

        static object Field(object o, string name) { return o.GetType().GetField(name, Any).GetValue(o); }
        static void Set(object o, string name, object value) { o.GetType().GetField(name, Any).SetValue(o, value); }
        static void Call(object o, string name, params object[] args) { o.GetType().GetMethod(name, Any).Invoke(o, args); }
        T Get<T>(string name) { return (T)Field(form, name); }
        /// <summary>
        /// Looks up Control's protected On... method with the exact argument type. OnKeyUp
        /// therefore needs KeyEventArgs and OnClick needs EventArgs. The event fires as it would
        /// for user input, without any real window message.
        /// </summary>
        void Raise(Control c, string method, EventArgs e) { typeof(Control).GetMethod(method, Any, null, new Type[] { e.GetType() }, null).Invoke(c, new object[] { e }); }
        Tabs Tabs { get { return Get<Tabs>("mostab"); } }
        string Status { get { return Get<Control>("Label1").Text; } }

        /// <summary>
        /// Polls done every 20 ms while pumping messages, so timers and queued UI work can run on
        /// this thread. It returns done's final value, so when the default 30 s deadline passes,
        /// the caller's assert reports the failure.
        /// </summary>
        static bool WaitFor(Func<bool> done, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
            return done();
        }

        // Alice comes online, then the window signs in as Owen and shows his buddy list.
        void SignIn()
        {
            alice = new FacebookClient("alice@example.com", "alice123");
            // Handlers are attached before Login. A later test adds its own GotChatMessage handler
            // on top of these.
            alice.GotChatMessage += delegate { };
            alice.FriendUpdated += delegate { };
            Assert.NotNull(alice.Login());
            // Show Groups is turned on before signing in, so the list is built with a header row
            // per friend list. The buddy-list tests rely on row 0 being such a header.
            Get<CheckBox>("CheckBoxShowGroups").Checked = true;
            Get<TextBox>("EmailTextBox").Text = "owen@example.com";
            Get<TextBox>("PasswordTextBox").Text = "owen123";
            Get<MenuItem>("signInMenuItem").PerformClick();
            // This is checked right after the click, before any pumping, so the status text is set
            // at once while the sign-in finishes later.
            Assert.Equal("Connecting...", Status);
            // The count of 1 is the friend client signed in above. WaitFor's result is not used
            // here; the next assert reports a timeout.
            WaitFor(() => Status == "1 Friends Online");
            Assert.Equal("1 Friends Online", Status);
            Assert.Equal("Disconnect", Get<MenuItem>("signInMenuItem").Text);
        }

        KListControl BuddyList { get { return Get<KListControl>("olv"); } }

        /// <summary>
        /// Scans column 0 for a FriendInformation with that name, skipping header rows that hold a
        /// FriendList. It returns -1 when the friend is not listed, for example while their group
        /// is folded.
        /// </summary>
        int RowOf(string name)
        {
            for (int i = 0; i < BuddyList.Count; i++)
                if (BuddyList[0, i].Value is FriendInformation && ((FriendInformation)BuddyList[0, i].Value).Name == name) return i;
            return -1;
        }

        /// <summary>
        /// Single throws unless the tab holds exactly one chat control.
        /// </summary>
        static KChatControl ChatList(Panel tab) { return tab.Controls.OfType<KChatControl>().Single(); }
        static string[] Lines(KChatControl chat)
        {
            // user and msg are joined with no separator. The expected strings such as "Dan:Hi" are
            // the two parts run together.
            return Enumerable.Range(0, chat.Count).Select(i => (chatItem)chat[0, i].Value).Select(c => c.user + c.msg).ToArray();
        }

        [Fact]
        public void StartsOfflineAndKeepsItsSettingsForTheNextStart()
        {
            Assert.Equal("Offline", Status);
            Assert.Equal("Sign In", Get<MenuItem>("signInMenuItem").Text);
            Assert.Single(Tabs.TabPages);

            // menuItem6 opens the options panel. While the panel shows, the sign-in item reads OK
            // and confirms the options.
            Get<MenuItem>("menuItem6").PerformClick();
            Assert.True(Get<Panel>("OptionsPanel").Visible);
            Assert.Equal("OK", Get<MenuItem>("signInMenuItem").Text);
            Get<TextBox>("EmailTextBox").Text = "owen@example.com";
            Get<TextBox>("PasswordTextBox").Text = "owen123";
            Get<CheckBox>("checkBoxAutoSign").Checked = true;
            Get<CheckBox>("CheckBoxShowGroups").Checked = true;
            Get<CheckBox>("checkBoxVibrate").Checked = true;
            Get<MenuItem>("signInMenuItem").PerformClick();
            Assert.False(Get<Panel>("OptionsPanel").Visible);

            // Disposing this window and building a new one shows that the values come back from
            // the registry, not from the old instance.
            form.Dispose();
            form = Start();
            Assert.Equal("owen@example.com", Get<TextBox>("EmailTextBox").Text);
            Assert.Equal("owen123", Get<TextBox>("PasswordTextBox").Text);
            // The stored pass value differs from the plain password, yet the box shows the plain
            // one. The window therefore turns the stored value back into the password when it
            // reads it.
            Assert.NotEqual<object>("owen123", Registry.CurrentUser.OpenSubKey(@"Software\valnerel.mobi\fim").GetValue("pass"));
            Assert.True(Get<CheckBox>("CheckBoxShowGroups").Checked && Get<CheckBox>("checkBoxVibrate").Checked);

            // Remember Me off: no saved login, and no signing in by itself.
            Raise(Get<CheckBox>("RememberMeCheckBox"), "OnClick", EventArgs.Empty);
            // Turning Remember Me off both unchecks and disables auto sign-in. The two booleans
            // are joined so that one assert shows both.
            Assert.Equal("False False", Get<CheckBox>("checkBoxAutoSign").Checked + " " + Get<CheckBox>("checkBoxAutoSign").Enabled);
            // Opening the options and pressing OK again saves the changed settings before the
            // restart.
            Get<MenuItem>("menuItem6").PerformClick();
            Get<MenuItem>("signInMenuItem").PerformClick();
            form.Dispose();
            form = Start();
            // Contains rather than Equal is used because the email box then holds its prompt text,
            // which includes these words.
            Assert.Contains("Facebook Email", Get<TextBox>("EmailTextBox").Text);
        }

        [Fact]
        public void ChatsWithAFriendFromTheBuddyList()
        {
            SignIn();
            // Show Groups: a header per list; a tap on a header folds it.
            Assert.True(WaitFor(() => BuddyList[0, 0].Value is FriendList));
            // The result is greater than 0 because row 0 is the group header.
            int alice = RowOf("Alice Smith");
            Assert.True(alice > 0);
            FriendList family = (FriendList)BuddyList[0, 0].Value;
            BuddyList.SelectedIndex = 0;
            // clicked acts on SelectedIndex, so the index is set first. Row 0 is the friend's
            // group, so this folds it and hides the friend's row.
            BuddyList.clicked();
            Assert.False(family.on);
            Assert.Equal(-1, RowOf("Alice Smith"));
            BuddyList.SelectedIndex = 0;
            BuddyList.clicked();
            // Unfolding puts the friend back on the same row as before.
            Assert.Equal(alice, RowOf("Alice Smith"));

            // A tap on the selected friend opens the conversation tab.
            BuddyList.SelectedIndex = alice;
            // A second click on the selected friend opens the conversation as a second tab and
            // selects it.
            BuddyList.clicked();
            Assert.Equal(2, Tabs.TabPages.Count);
            Panel tab = Tabs.TabPages[1];
            Assert.Equal(1, Tabs.SelectedIndex);
            // The first chat line is the conversation heading.
            Assert.StartsWith("Conversation With Alice Smith", Lines(ChatList(tab))[0]);

            // Send: the line shows as "Me:" and reaches Alice.
            string got = null;
            // A local named alice holds the row index here, so this.alice is needed to reach the
            // client field.
            this.alice.GotChatMessage += (s, e) => got = e.Text;
            tab.Controls.OfType<TextBox>().Single().Text = "Hello Alice";
            // menuItem3 sends the text box's text.
            Get<MenuItem>("menuItem3").PerformClick();
            Assert.Contains("Me:Hello Alice", Lines(ChatList(tab)));
            Assert.True(WaitFor(() => got == "Hello Alice"));

            // Receive while the window is inactive: the line, the popup notification and the vibrate thread.
            Get<CheckBox>("CheckBoxNotify").Checked = true;
            Get<CheckBox>("checkBoxVibrate").Checked = true;
            // OnDeactivate is invoked directly so the window counts as inactive, which is when a
            // received line raises the popup.
            typeof(Form).GetMethod("OnDeactivate", Any).Invoke(form, new object[] { EventArgs.Empty });
            string error;
            // error carries the failure text and becomes the assert's message.
            Assert.True(this.alice.SendChatMessage(1001, "Hi Owen <3", out error), error);
            Assert.True(WaitFor(() => Lines(ChatList(tab)).Contains("Alice:Hi Owen <3")));
            Assert.True(((NotificationWithSoftKeys)Field(form, "notification")).Visible);
            // The notification is HTML: name and text sit in a paragraph, and the message's < is
            // escaped as &lt;.
            Assert.Equal("<p>Alice Smith: Hi Owen &lt;3</p>", ((NotificationWithSoftKeys)Field(form, "notification")).Text);

            // Keys and swipes move between the tabs; Close removes the conversation.
            Raise(form, "OnKeyPress", new KeyPressEventArgs('\t'));
            // Tab moves from the conversation (1) back to the list (0).
            Assert.Equal(0, Tabs.SelectedIndex);
            Raise(form, "OnKeyUp", new KeyEventArgs(Keys.Right));
            Assert.Equal(1, Tabs.SelectedIndex);
            // A horizontal scroll of -200 on the list also moves between the tabs.
            form.GetType().GetMethod("olv_HScroll", Any).Invoke(form, new object[] { BuddyList, new HScrollEventArgs(-200) });
            Assert.Equal(0, Tabs.SelectedIndex);
            // With two tabs, both Right and Left from 0 land on 1, so the selection wraps around.
            Raise(form, "OnKeyUp", new KeyEventArgs(Keys.Left));
            Assert.Equal(1, Tabs.SelectedIndex);
            // menuItem4 closes the conversation tab.
            Get<MenuItem>("menuItem4").PerformClick();
            Assert.Single(Tabs.TabPages);
        }

        // ChatForm, the other main window: Remember Me keeps the password and the session cookies protected, and they read
        // back; a friend's line shows in the notification as text.
        [Fact]
        public void ChatFormKeepsTheLoginAndNotifiesALineAsText()
        {
            ChatForm chat = new ChatForm();
            alice = new FacebookClient("alice@example.com", "alice123");
            Assert.NotNull(alice.Login());
            // The logged-in client is injected so that setRegValues can save its session.
            Set(chat, "facebook", alice);
            ((TextBox)Field(chat, "PasswordTextBox")).Text = "alice123";
            Call(chat, "setRegValues");
            RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\valnerel.mobi\fim");
            Assert.NotEqual<object>("alice123", key.GetValue("pass"));
            // The cookie jar is static on HTTPWorker and shared by every client, so it holds the
            // session the friend's Login left.
            string[] cookies = HTTPWorker.cookies.cookies.ToArray();
            // The cookies are stored as a value that is not a string, so they are not kept as
            // readable text.
            Assert.False(key.GetValue("cookies") is string);
            HTTPWorker.cookies.cookies.Clear();
            // After the jar is cleared, getFbReg refills it, and the cookies must come back in the
            // same order.
            Call(chat, "getFbReg");
            Assert.Equal(cookies, HTTPWorker.cookies.cookies);
            chat.Dispose();
            chat = new ChatForm();
            // A new ChatForm restores the saved password while it is being built.
            Assert.Equal("alice123", ((TextBox)Field(chat, "PasswordTextBox")).Text);

            // needNotify and the Notify box are both set directly before notify runs.
            Set(chat, "needNotify", true);
            ((CheckBox)Field(chat, "CheckBoxNotify")).Checked = true;
            Call(chat, "notify", new ChatMessageEventArgs(new FriendInformation(1002, "Alice Smith", null, null, null, DateTime.Now, ChatStatus.Online), "Hi Owen <3", DateTime.Now, 1002));
            // The notification uses the same paragraph form and &lt; escaping as the main window.
            Assert.Equal("<p>Alice Smith: Hi Owen &lt;3</p>", ((NotificationWithSoftKeys)Field(chat, "notification")).Text);
            chat.Dispose();
        }

        // A video upload that fails (the client reports -1) says so and takes the progress bar away.
        [Fact]
        public void AFailedVideoUploadSaysSo()
        {
            ProgressBar bar = new ProgressBar();
            Get<Panel>("listPanel").Controls.Add(bar);
            // The bar is placed in the list panel and in the form's field, as an upload in
            // progress would have it.
            Set(form, "progressBar", bar);
            // -1 reports the failure. The message box is modal, so the job returns only after the
            // timer has answered it. That is why done can be true at once.
            List<string> shown = Answer(null, () => form.ProgressBarUpdate(new FacebookClient.ProgressBarEventArgs(-1)), l => true);
            // The field is cleared to null, so no bar remains.
            Assert.Null(Field(form, "progressBar"));
            Assert.Equal(new[] { "Video Post Failed." }, shown);
        }

        // A friend whose name is one word: their line shows under that name and, offline, their tab says so, in both
        // windows; ChatForm's bar comes beside its typing-info label.
        [Fact]
        public void AFriendWithAOneWordNameChatsAndGoesOffline()
        {
            SignIn();
            // The friend is offline from the start and is not in any buddy list.
            FriendInformation dan = new FriendInformation(1005, "Dan", null, null, null, DateTime.Now, ChatStatus.Offline);
            ChatForm chat = new ChatForm();
            // ChatForm shares the main window's signed-in client.
            Set(chat, "facebook", Field(form, "facebook"));
            foreach (Form f in new Form[] { form, chat })
            {
                // AddMessage opens a tab for a sender with no conversation yet. That tab's Tag is
                // the same FriendInformation object, which is what the next line matches by
                // reference.
                Call(f, "AddMessage", new ChatMessageEventArgs(dan, "Hi", DateTime.Now, 1005));
                Panel tab = ((Tabs)Field(f, "mostab")).TabPages.Single(p => p.Tag == dan);
                Assert.Contains("Dan:Hi", Lines(ChatList(tab)));
                // checkTabs compares each tab's friend with their status and labels an offline
                // friend's tab.
                Call(f, "checkTabs");
                // infoLabel is left out of the search because ChatForm's tabs carry it as well.
                Assert.Equal("Dan is offline.", tab.Controls.OfType<System.Windows.Forms.Label>().Single(l => l.Name != "infoLabel").Text);
            }
            // false limits the search to the tab's direct children, so exactly one infoLabel sits
            // on the tab itself.
            Assert.Single(((Tabs)Field(chat, "mostab")).TabPages[1].Controls.Find("infoLabel", false));
            chat.Dispose();
        }

        // Runs the job and answers what it opens: the file dialog gets the file, a message box its Yes or OK. Returns the
        // boxes' texts once done says so.
        List<string> Answer(string file, Action job, Func<List<string>, bool> done)
        {
            // Each child is yielded before its own descendants, so this walks every nested
            // control.
            IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x)); }
            var shown = new List<string>();
            var answered = new HashSet<Form>();
            // A WinForms timer ticks on this thread inside whatever message loop is running,
            // including the modal loop of a box or file dialog. It can therefore answer dialogs
            // that the job is blocked on.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                // ToArray is needed because clicking a button closes the form and changes
                // OpenForms.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    if (f.GetType().Name == "MessageBoxForm" && f.Visible)
                    {
                        // A box answered while another opened over it is still open: it is answered again.
                        if (answered.Add(f)) shown.Add((string)Field(f, "msgbox_text"));
                        // Empty slots in the buttons array are dropped.
                        Button[] buttons = ((Button[])Field(f, "buttons")).Where(b => b != null).ToArray();
                        (buttons.FirstOrDefault(b => b.Text == "Yes") ?? buttons[0]).PerformClick();
                    }
                    else if (f.GetType().Name == "DialogForm" && answered.Add(f))
                    {
                        // The file-name field is the only plain editable ComboBox. The exact type
                        // check leaves out any subclasses.
                        All(f).Single(c => c.GetType() == typeof(ComboBox) && ((ComboBox)c).DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                        // The Open button's text carries an & mnemonic, which is removed before
                        // comparing.
                        All(f).OfType<Button>().Single(b => b.Text.Replace("&", "") == "Open").PerformClick();
                    }
            };
            timer.Start();
            // job runs on this thread. WaitFor then keeps pumping so that boxes shown after job
            // returns are answered too.
            job();
            WaitFor(() => done(shown));
            // The timer is disposed so it cannot answer boxes opened by later code.
            timer.Dispose();
            return shown;
        }

        // Wall Post takes a video as one whatever the case of its extension, and a picture without one as a photo; Post
        // Photo on the list with no friend under the pointer says so and shows no picture.
        [Fact]
        public void PostsThePhotoOrVideoItIsGiven()
        {
            SignIn();
            // The clip gets an upper-case .MP4 extension. The photo is the same path with the
            // extension removed.
            string clip = Path.Combine(Path.GetTempPath(), "fim-" + Guid.NewGuid().ToString("N") + ".MP4"), photo = Path.ChangeExtension(clip, null);
            File.WriteAllBytes(clip, new byte[1000]);
            // The photo has no extension, yet "Post This Photo?" below shows it is taken as a
            // picture.
            using (var b = new System.Drawing.Bitmap(8, 8)) b.Save(photo, System.Drawing.Imaging.ImageFormat.Png);
            // menuItem15 opens the file dialog. A video yields one box, so done waits for one
            // text.
            Assert.Equal(new[] { "Video Posted Successfully." }, Answer(clip, Get<MenuItem>("menuItem15").PerformClick, l => l.Count > 0));
            // A photo yields a confirmation and then "Done.", so done waits for two texts.
            Assert.Equal(new[] { "Post This Photo?", "Done." }, Answer(photo, Get<MenuItem>("menuItem15").PerformClick, l => l.Count > 1));
            // ChatForm, with its client's progress handed on as the program does, says when the video is up.
            ChatForm chat = new ChatForm();
            Set(chat, "facebook", alice);
            // The friend client's progress events are routed into ChatForm, the way the program
            // wires them.
            alice.ProgressBarUpdate += (s, e) => chat.ProgressBarUpdate(e);
            Assert.Equal(new[] { "Posting video, You will receive a notification when done", "Video Posted Successfully." },
                Answer(clip, ((MenuItem)Field(chat, "menuItem15")).PerformClick, l => l.Count > 1));
            chat.Dispose();

            Tabs.SelectedIndex = 0;
            // With the list tab shown and no row selected (-1), Post Photo (menuItem13) has no
            // friend to use.
            BuddyList.SelectedIndex = -1;
            Assert.Equal(new[] { "No Friend Selected" }, Answer(photo, Get<MenuItem>("menuItem13").PerformClick, l => true));
            // No PictureBox is added to the window.
            Assert.Empty(form.Controls.OfType<PictureBox>());
        }

        // The page shown fills the area below the tab bar, at start and after a resize, as Tabs.OnResize computes it;
        // changing between the list's menu and a chat's keeps the window's size.
        [Fact]
        public void TheShownPageFillsTheAreaBelowTheBar()
        {
            // The tabs' client area below the bar. For example, a 240x300 client with a 30-pixel
            // bar gives (0, 30, 240, 270).
            System.Drawing.Rectangle Area() { return new System.Drawing.Rectangle(0, Tabs.barHeight, Tabs.ClientSize.Width, Tabs.ClientSize.Height - Tabs.barHeight); }
            Assert.Equal(Area(), Get<Panel>("listPanel").Bounds);

            SignIn();
            BuddyList.SelectedIndex = RowOf("Alice Smith");
            BuddyList.clicked();
            Tabs.SelectedIndex = 0;
            // The window is resized by 100 x 60 while the list tab shows.
            form.Size = new System.Drawing.Size(form.Width + 100, form.Height + 60);
            System.Drawing.Size size = form.Size;
            // Switching to the conversation also switches the menu, and the window's size must
            // stay the same.
            Tabs.SelectedIndex = 1;
            Assert.Equal(size, form.Size);
            // The conversation page never showed during the resize, yet it still fills the new
            // area.
            Assert.Equal(Area(), Tabs.TabPages[1].Bounds);
        }

        // Both tab strips: closing a tab after or before the shown one keeps that page shown; ValnerelTabs sizes a page
        // it shows after a resize as Tabs does.
        [Fact]
        public void TabStripsKeepTheShownPageAndSizeIt()
        {
            Tabs tabs = new Tabs();
            ValnerelTabs strip = new ValnerelTabs();
            Form f = new Form();
            f.Controls.Add(tabs);
            f.Controls.Add(strip);
            f.Show();
            Panel[] a = { new Panel(), new Panel(), new Panel(), new Panel() }, b = { new Panel(), new Panel(), new Panel(), new Panel() };
            foreach (Panel p in a) tabs.addPanel(p);
            foreach (Panel p in b) strip.addPanel(p);
            tabs.SelectedIndex = 2;
            strip.SelectedIndex = 2;
            // i runs 3, then 1, then stops at -1. The first pass removes the panel after the shown
            // one and the second the panel before it. The shown panel's index drops from 2 to 1,
            // and SelectedIndex must follow it.
            for (int i = 3; i > 0; i -= 2)
            {
                tabs.removePanel(a[i]);
                strip.removePanel(b[i]);
                Assert.True(a[2] == tabs.TabPages[tabs.SelectedIndex] && a[2].Visible);
                Assert.True(b[2] == strip.TabPages[strip.SelectedIndex] && b[2].Visible);
            }

            // Page 0 shows during the resize, so b[2], now at index 1, is sized only when it is
            // shown.
            strip.SelectedIndex = 0;
            strip.Size = new System.Drawing.Size(300, 200);
            strip.SelectedIndex = 1;
            // 300 wide, and 200 minus the bar in height.
            Assert.Equal(new System.Drawing.Size(300, 200 - strip.barHeight), b[2].Size);
        }

        [Fact]
        public void FriendMenuAndStatus()
        {
            SignIn();
            ContextMenu menu = Get<ContextMenu>("contextMenu1");
            // The menu opens on the row under the pointer: here the lower half of the second friend's row.
            Assert.True(WaitFor(() => BuddyList[0, 0].Value is FriendList));
            // The second FriendInformation row, with header rows skipped.
            int second = Enumerable.Range(0, BuddyList.Count).Where(i => BuddyList[0, i].Value is FriendInformation).ElementAt(1);
            // The pointer is placed at x 20 and 3 pixels above that row's bottom, converted to
            // screen coordinates, so it lies inside the row and not on the next one.
            Cursor.Position = BuddyList.PointToScreen(new System.Drawing.Point(20, BuddyList[0, second].Bounds.Bottom - 3));
            // OnPopup is invoked directly, and the menu selects the row under the pointer.
            typeof(ContextMenu).GetMethod("OnPopup", Any).Invoke(menu, new object[] { EventArgs.Empty });
            Assert.Equal(second, BuddyList.SelectedIndex);

            BuddyList.SelectedIndex = RowOf("Alice Smith");
            // First throws when no item has that text.
            MenuItem Item(string text) { return menu.MenuItems.Cast<MenuItem>().First(m => m.Text == text); }

            Item("Profile").PerformClick();
            // The URL holds the selected friend's id.
            Assert.Equal("http://m.facebook.com/profile.php?id=1002", Get<Valnerel.Controls.Browser.WebBrowser>("webBrowser1").Url);
            // The list tab is selected again, since the menu items act on the list.
            Tabs.SelectedIndex = 0;

            string error;
            // The message is sent before Load History, so the history has a line to show.
            Assert.True(alice.SendChatMessage(1001, "Earlier message", out error), error);
            Item("Load History").PerformClick();
            Panel tab = Tabs.TabPages.First(p => p.Tag is FriendInformation);
            Assert.Contains("Alice:Earlier message", Lines(ChatList(tab)));
            Tabs.SelectedIndex = 0;
            Item("Clear History").PerformClick();
            // Only the heading line remains after Clear History.
            Assert.Single(Lines(ChatList(tab)));
            // The service's history for the friend is empty as well.
            Assert.Empty(Get<FacebookClient>("facebook").LoadChatHistory(1002));

            // Update Status: Enter in the status box sets it on the service.
            Get<MenuItem>("menuItem1").PerformClick();
            TextBox box = Get<TextBox>("textBoxStatus");
            Assert.True(box.Visible);
            box.Text = "Testing the port";
            // Enter arrives as a key-up of Return, which hides the box and sends the status.
            Raise(box, "OnKeyUp", new KeyEventArgs(Keys.Return));
            Assert.False(box.Visible);
            // The status is recorded under 1001, the id that the signed-in account has on the
            // server.
            Assert.Equal("Testing the port", server.StatusOf(1001));
        }

        [Fact]
        public void WebMenuOpensTheWebTabOrTheExternalBrowser()
        {
            // Home opens the web page as a second tab.
            Get<MenuItem>("menuItemHome").PerformClick();
            Assert.Equal(2, Tabs.TabPages.Count);
            Assert.Equal("http://m.facebook.com", Get<Valnerel.Controls.Browser.WebBrowser>("webBrowser1").Url);
            // While the web tab shows, the sign-in item reads Close.
            Assert.Equal("Close", Get<MenuItem>("signInMenuItem").Text);
            Get<MenuItem>("menuItemEvents").PerformClick();
            // Events reuses the same web tab.
            Assert.Equal("http://m.facebook.com/eventhome.php#title", Get<Valnerel.Controls.Browser.WebBrowser>("webBrowser1").Url);
            // Close removes the web tab.
            Get<MenuItem>("signInMenuItem").PerformClick();
            Assert.Single(Tabs.TabPages);

            // Use External Browser: the URL goes to the host's browser (stubs/xdg-open, first on PATH).
            string home = Path.Combine(Path.GetTempPath(), "fim-web-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            // Both variables are saved so the finally block can restore them.
            string oldHome = Environment.GetEnvironmentVariable("HOME"), oldPath = Environment.GetEnvironmentVariable("PATH");
            try
            {
                Environment.SetEnvironmentVariable("HOME", home);
                // The path climbs from the assembly's folder to the stubs folder. ':' is the Unix
                // PATH separator.
                Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(bin, "../../../../stubs")) + ":" + oldPath);
                Get<CheckBox>("CheckBoxExBroweser").Checked = true;
                Get<MenuItem>("menuItemInbox").PerformClick();
                // The URL is expected in a log under HOME. Because HOME is a fresh folder, a log
                // found there can only come from this click.
                string log = Path.Combine(home, ".fim-external-browser.log");
                Assert.True(WaitFor(() => File.Exists(log), 10));
                Assert.Equal("http://m.facebook.com/inbox/#title", File.ReadAllText(log).Trim());
                // With the external browser on, no web tab is opened.
                Assert.Single(Tabs.TabPages);
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", oldHome);
                Environment.SetEnvironmentVariable("PATH", oldPath);
            }

            // About opens with the window in its Tag.
            Get<MenuItem>("menuItem18").PerformClick();
            // The About window is found among the open forms, and its Tag must be this exact
            // window.
            Assert.Same(form, Application.OpenForms.OfType<aboutFrm>().Single().Tag);
        }
    }
}
