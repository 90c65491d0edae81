/*
 * Runs a chat client on top of a FacebookClient built from the email and password boxes. The login
 * runs on a background thread, and the client raises events for chat messages, friend list
 * changes, owner updates and upload progress; these are passed back to the UI thread through
 * stored delegates and Control.Invoke. Tab 0 of mostab holds the friend list and the bottom status
 * label, each conversation gets its own Panel tab whose Tag is the FriendInformation, and the
 * optional web tab is kept as the last tab. The text of signInMenuItem acts as a state (Sign In,
 * Cancel, Disconnect, OK, Close) that menuItem1_Click dispatches on. Settings are loaded from a
 * current-user registry key at construction and saved on OK and on exit, and the closing flag
 * stops background callbacks from invoking into the form once shutdown starts.
 */
using System;
using System.Collections;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using Microsoft.Win32;
using System.Collections.Generic;
using Microsoft.WindowsMobile.PocketOutlook;
using Microsoft.WindowsCE.Forms;
using Valnerel.Win32;
using Valnerel.Controls;
using Valnerel.Controls.Browser;
using Valnerel.Types;
using NetServ.Net.Json;

namespace Valnerel
{
	public partial class FacebookMessengerForm : Form {
		/// <summary>
		/// These delegates are stored in fields so that a callback arriving on a background thread
		/// can re-enter the same method on the UI thread through Invoke. Each one has exactly the
		/// signature of the method it wraps.
		/// </summary>
		private delegate void AddMessageDelegate(Valnerel.Types.ChatMessageEventArgs e);
		private delegate void UpdateFriendDelegate(Valnerel.Types.FriendUpdatedEventArgs e, bool Fetching);
		private delegate void UpdateOwnerDelegate(Valnerel.Types.OwnerEventArgs e);
		private delegate void ProgressBarDelegate(FacebookClient.ProgressBarEventArgs e);

		/// <summary>
		/// Null while signed out. connect creates it, and the failure, cancel and exit paths set it
		/// back to null, so most handlers return early when it is null.
		/// </summary>
		private FacebookClient facebook = null;
		private AddMessageDelegate addMessageDelegate = null;
		private UpdateFriendDelegate updateFriendDelegate = null;
		private ProgressBarDelegate progressBarDelegate = null;
		private UpdateOwnerDelegate updateOwnerDelegate = null;
		/// <summary>
		/// Path of the wave file played for incoming messages; null means no sound. It is set from
		/// the registry "sound" value or from the sound link label.
		/// </summary>
		private string Sound = null;
	
		/// <summary>
		/// ShowWindow command values for Win32Window.ShowWindow. Minimize passes SW_MINIMIZED.
		/// </summary>
		private const int SW_MINIMIZED = 6;
		private const int SW_NORMAL = 1;

		/// <summary>
		/// While true, connect and Form1_Activated call createAd. ad_Navigate clears it once the
		/// ad's browser has been taken over, and the disconnect path sets it again.
		/// </summary>
		private bool NeedAd=true;
		/// <summary>
		/// True while the form is deactivated. notify shows popups only in this state, and
		/// insertToChatList calls Minimize after adding a line while it is set.
		/// </summary>
		private bool needNotify = false;
		private Valnerel.Controls.NotificationWithSoftKeys notification = null;
		private InputPanel inputPanel1 = null;
		private ProgressBar progressBar = null;
		/// <summary>
		/// Non-null while a login is running. connect refuses to start a second login, and
		/// updateOwner clears it when the first result arrives.
		/// </summary>
		private Thread connectThread = null;
		private bool fullScreen = false;
		private bool NeedPlugin = false;
		private plugin Plugin = null;
		/// <summary>
		/// Number of friends whose ChatStatus is not Offline, recounted from zero on every
		/// updateFriend pass.
		/// </summary>
		private int online = 0;
		private int adReq = 0;
		/// <summary>
		/// Font size the form has right after InitializeComponent. Font size index 2 ("Default")
		/// maps back to this value.
		/// </summary>
		private float defaultFontSize = 9;
		/// <summary>
		/// Set first thing by closeFacebookIM. Invoke paths and HandleException check it so that no
		/// work is marshalled and no dialog is shown during shutdown.
		/// </summary>
		private bool closing = false;
		/// <summary>
		/// Zoom level for the embedded browser. mi_Click keeps it between 0 and 4, and it is saved
		/// to the registry.
		/// </summary>
		private int browserZoom = 2;

		public FacebookMessengerForm() {
			try {
				// If building the controls throws, the error and the OS version are shown and the
				// application exits instead of running with a half-built form.
				InitializeComponent();
			} catch (Exception e) {
				MessageBox.Show("Error: " + e.Message + "\r For More Information Visit: http://www.messenger-app.example\r Your OS Version: " + Environment.OSVersion.ToString(), this.Name);
				Application.Exit();
				return;
			}
			// Captured before getRegValues can change the font through the font size box, so the
			// size offsets are measured from the designer font.
			defaultFontSize=this.Font.Size;
			// The friend list panel becomes tab 0. Much of the code treats index 0 as the list tab
			// and any higher index as a chat or web tab.
			mostab.addPanel(listPanel);
			mostab.SelectedIndex = 0;

			// InitWMPRO also resumes the layout that InitializeComponent suspended, so it has to
			// run after it and before more controls are added.
			InitWMPRO();
			listPanel.Controls.Add(Label1);
			listPanel.Controls.Add(olv);
			// Brings olv to the front of the z-order so that, when docked to fill, it takes the
			// space left over by the bottom-docked status label.
			listPanel.Controls.SetChildIndex(olv, 0);
			olv.HScroll+=new EventHandler<Valnerel.HScrollEventArgs>(olv_HScroll);
			addMessageDelegate = new AddMessageDelegate(AddMessage);
			updateFriendDelegate = new UpdateFriendDelegate(updateFriend);
			progressBarDelegate = new ProgressBarDelegate(ProgressBarUpdate);
			updateOwnerDelegate = new UpdateOwnerDelegate(updateOwner);
			// Loading settings can set the full screen flag through the checkBoxFullScreen
			// property, which is why the flag is tested right after this call.
			getRegValues();
			if (checkBoxFullScreen) {
				this.WindowState = FormWindowState.Maximized;
				this.BringToFront();
				mostab.BringToFront();
			}
			try {
				// Only when a real email was loaded rather than the placeholder, a cached picture
				// named after the email is looked up in the thumbs folder beside the executable.
				if (EmailTextBox.Text.IndexOf("Facebook Email") == -1) {
					string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase), "thumbs", EmailTextBox.Text + ".jpg");
					// CodeBase is a URI, so the combined path can start with "file:". Dropping
					// those five characters and the leading backslashes leaves a plain file path
					// that File.Exists can check.
					if (path.IndexOf("file:") != -1)
						path = path.Substring(5).TrimStart('\\');
					if (File.Exists(path)) {
						Bitmap b = new Bitmap(path);
						// Shows the cached picture as the owner before any login. The user ID is 0
						// until updateOwner replaces or fills in this object.
						mostab.Owner = new OwnerInformation(0, EmailTextBox.Text, b, null, null, DateTime.Now);
					}
				}
			} catch {}

			// The plugin is created only when the registry "plugin" value was true. Every later
			// use checks NeedPlugin and a non-null Plugin.
			if (NeedPlugin)
				Plugin = new plugin();
		}

		private void addTabWeb()
		{
			addTabWeb(null);
		}

		/// <summary>
		/// Creates the web tab panel on first use, or reuses it. When a browser is passed in (from
		/// ad_Navigate), any current browser is removed and disposed and the new one takes its
		/// place. If a browser can't be created, an error is shown and webBrowser1 is left null.
		/// </summary>
		private void addTabWeb(Valnerel.Controls.Browser.WebBrowser wb) {
			if (tabWeb == null) 
				tabWeb = new System.Windows.Forms.Panel();
			if(wb!=null) {
				if (webBrowser1 != null) {
					try {
						tabWeb.Controls.Remove(webBrowser1);
						webBrowser1.Dispose();
					} catch {}
				}
				webBrowser1 = wb;
			}
            if (webBrowser1 == null)
            {
                try
                {
                    webBrowser1 = new Valnerel.Controls.Browser.WebBrowser();
                }
                catch (Exception)
                {
                    webBrowser1 = null;
                    MessageBox.Show("Error Initializing Integrated Web Browser", this.Name);
                    return;
                }
            }
			tabWeb.SuspendLayout();
			tabWeb.Controls.Add(webBrowser1);
			webBrowser1.EnableContextMenu = false;
			// The panel is added to mostab only once. Because addPanel appends it, the web tab is
			// the last tab, which Navigate and UserTabHandler rely on.
			if(!mostab.TabPages.Contains(tabWeb)) {
				this.tabWeb.Location = new System.Drawing.Point(0, 0);
				this.tabWeb.Name = "tabWeb";
				this.tabWeb.Size = new System.Drawing.Size(480, 490);
				mostab.addPanel(tabWeb);
			}
			tabWeb.ResumeLayout();
			listPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			webBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
			webBrowser1.Location = new System.Drawing.Point(0, 0);
			try {
				// A horizontal swipe in the browser cycles tabs just as a swipe on the friend list
				// does.
				webBrowser1.onHScroll+=new EventHandler<Valnerel.HScrollEventArgs>(olv_HScroll);
			} catch {
			}
			// Applies the saved zoom level to every browser that is placed in the tab, including
			// one taken over from the ad.
			webBrowser1.Zoom(browserZoom);
			mostab.BringToFront();
		}
		/// <summary>
		/// Sends the page to the external browser when that option is ticked. Otherwise it makes
		/// sure the web tab exists and selects the last tab, which is where the web tab sits.
		/// </summary>
		private void Navigate(string url) {
			if (CheckBoxExBroweser.Checked) {
				exBrowser(url);
				return;
			}
			if (tabWeb == null || webBrowser1 == null)
				addTabWeb();
			webBrowser1.Navigate(url);
			mostab.SelectedIndex = mostab.TabPages.Count - 1;
		}
		/// <summary>
		/// Builds the context menus, the soft-input panel and the wave file dialog. If any of this
		/// throws, inputPanel1, contextMenu1 and openWavDialog are set to null, and their users
		/// check for null. The finally block resumes the layouts suspended in InitializeComponent
		/// whether or not the setup worked.
		/// </summary>
		private void InitWMPRO() {
			try {
				this.mostab.Click+=new EventHandler(mostab_Click);
				inputPanel1 = new InputPanel();
				inputPanel1.EnabledChanged += new EventHandler(inputPanel1_EnabledChanged_1);

				contextMenu1=new ContextMenu();
				contextMenu1.Popup+=new EventHandler(contextMenu1_Popup);
				contextMenu1.MenuItems.Add(menuItem12);
				contextMenu1.MenuItems.Add(menuItemComposeMessage);
				contextMenu1.MenuItems.Add(menuItem13);
				MenuItem mi=new MenuItem();
				mi.Text="Load History";
				mi.Click+=new EventHandler(menuItemLoadHistory_Click);
				this.contextMenu1.MenuItems.Add(mi);

				mi=new MenuItem();
				mi.Text="Clear History";
				mi.Click+=new EventHandler(menuItemClear_Click);
				this.contextMenu1.MenuItems.Add(mi);

				mi=new MenuItem();
				mi.Text="Add To Contacts";
				mi.Click+=new EventHandler(menuItemAddContact_Click);
				this.contextMenu1.MenuItems.Add(mi);

				contextMenuCopy=new ContextMenu();
				contextMenuCopy.Popup+=new EventHandler(contextMenuCopy_Popup);
				mi=new MenuItem();
				mi.Text="Copy";
				mi.Click+=new EventHandler(menuItemLineCopy_Click);
				this.contextMenuCopy.MenuItems.Add(mi);
				mi=new MenuItem();
				mi.Text="Paste";
				mi.Click+=new EventHandler(menuItemLinePaste_Click);
				this.contextMenuCopy.MenuItems.Add(mi);

				// The friend list's context menu. contextMenu1_Popup adds or removes a Status
				// submenu each time it opens.
				this.olv.ContextMenu=contextMenu1;
				this.olv.MouseUp+=new MouseEventHandler(olv_MouseUp);
				this.olv.flItemClicked+=new EventHandler(olv_flItemClicked);
				this.openWavDialog=new System.Windows.Forms.OpenFileDialog();
				this.openWavDialog.Filter="Wav files|*.wav";

				this.Label1.Click+=new EventHandler(Label1_Click);

			} catch {
				inputPanel1 = null;
				contextMenu1=null;
				openWavDialog=null;
			} finally {
				this.panel1.ResumeLayout(false);
				this.OptionsPanel.ResumeLayout(true);
				this.listPanel.ResumeLayout(false);
				this.ResumeLayout(false);
			}
		}
		/// <summary>
		/// Acts only when the menu was opened on a chat control. Paste is enabled only if the
		/// clipboard holds text, and the chat line under the pointer is selected so that Copy acts
		/// on that line.
		/// </summary>
		private void contextMenuCopy_Popup(object sender, EventArgs e) {
			if (((ContextMenu)sender).SourceControl.GetType() == typeof(Valnerel.KChatControl)) {
				((ContextMenu)sender).MenuItems[1].Enabled=Clipboard.ContainsText();
				Point pt=((ContextMenu)sender).SourceControl.PointToClient(Control.MousePosition);
				((Valnerel.KChatControl)((ContextMenu)sender).SourceControl).selectPoint(pt.X,pt.Y);
			}
		}
		/// <summary>
		/// The picture URL is changed by putting "n" in place of the one character just before the
		/// user ID. For example, with user ID 42, "abq42.jpg" becomes "abn42.jpg". The result is
		/// fetched, saved as a JPEG and attached to a device contact.
		/// </summary>
		private void menuItemAddContact_Click(object sender, EventArgs e) {
			if (facebook == null) return;
			FriendInformation friend=(FriendInformation)getFriend(sender);
			if (friend == null) return;
			string picUrl=friend.PictureURL;
			int i = -1;
			System.Drawing.Image im=null;
			if ((i = picUrl.IndexOf(friend.UserID.ToString())) != -1) {
				picUrl = picUrl.Substring(0, i - 1) + "n" + picUrl.Substring(i);
				im=facebook.GetPictureFromURL(picUrl);
			}
			if (im == null) {
				MessageBox.Show("Error fetching picture",this.Name);
				return;
			}
			// The picture is saved under the client's thumbnail folder, named by user ID, because
			// SetPicture takes a file path.
			string path = System.IO.Path.Combine(facebook.thumbPath, friend.UserID + ".jpg");
			im.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
			Contact c = null;
			
			// Yes creates a new contact filed under the friend's name. No opens the contact
			// chooser, and if that is cancelled c stays null and no contact is changed.
			if(MessageBox.Show("Create a new contact?",this.Name,MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button1)==DialogResult.Yes) {
				c=new Contact();
				c.FileAs=friend.Name;
				OutlookSession s=new OutlookSession();
				s.Contacts.Items.Add(c);
			} else {
				Microsoft.WindowsMobile.Forms.ChooseContactDialog ccd=new Microsoft.WindowsMobile.Forms.ChooseContactDialog();
				if (ccd.ShowDialog()==DialogResult.OK) {
					c=ccd.SelectedContact;
				}
				// Brings the form back in front after the system contact dialog closes.
				Show();
			}
			if (c != null) {
				c.SetPicture(path);
				try {
					c.Update();
				} catch (Exception ex) {
					HandleException(ex);
				}
			}
		}
		/// <summary>
		/// From a chat control's context menu it copies the selected chat line. From the friend
		/// list it copies the list selection, but only if there is one.
		/// </summary>
		private void menuItemLineCopy_Click(object sender, EventArgs e) {
			if (((MenuItem)sender).Parent.GetType()==typeof(ContextMenu))
			if (((ContextMenu)((MenuItem)sender).Parent).SourceControl.GetType()==typeof(KChatControl)) {
				((KChatControl)((ContextMenu)((MenuItem)sender).Parent).SourceControl).Copy();
				return;
			} else if (olv.SelectedIndex!=-1)
				olv.Copy();
		}
		/// <summary>
		/// For a chat control's menu, the clipboard string is appended to every TextBox on the
		/// current tab; on a chat tab that is the input box created by UserTabHandler.
		/// </summary>
		private void menuItemLinePaste_Click(object sender, EventArgs e) {
			if (((MenuItem)sender).Parent.GetType()==typeof(ContextMenu) && ((ContextMenu)((MenuItem)sender).Parent).SourceControl.GetType()==typeof(KChatControl))
			foreach (Control c in mostab.TabPages[mostab.SelectedIndex].Controls) { 
			if (c.GetType()==typeof(TextBox))
				((TextBox)c).Text+=(string)Clipboard.GetDataObject().GetData("System.String",true);
		}
		}
		/// <summary>
		/// Puts the selected friend's status text on the clipboard.
		/// </summary>
		private void menuItemCopy_Click(object sender, EventArgs e) {
			FriendInformation f=getSelectedFriend();
			if (f == null) return;
			Clipboard.SetDataObject(f.Status.StatusText);
		}
		private void menuItemLike_Click(object sender, EventArgs e) {
			if (facebook == null) return;
			FriendInformation f=getSelectedFriend();
			if(f != null)
			facebook.Like(f);
		}
		/// <summary>
		/// feedback_params holds a JSON object. The story page is opened in the web tab only when
		/// that object contains target_fbid, which is used both as the story ID and as the page
		/// anchor.
		/// </summary>
		private void menuItemComments_Click(object sender, EventArgs e) {
			if (facebook == null) return;
			FriendInformation f=getSelectedFriend();
			if(f != null) {
				JsonParser jp=new JsonParser(new StringReader(f.Status.feedback_params),false);
				JsonObject jo=jp.ParseObject();
				if (!jo.ContainsKey("target_fbid")) return;
				Navigate("http://m.facebook.com/story.php?id=" + f.UserID.ToString() + "&story_fbid=" + jo["target_fbid"].ToString() + "#anchor_fbid_" + jo["target_fbid"].ToString());
			}
		}
		/// <summary>
		/// Clears the conversation down to its header line, switches to that tab, and then deletes
		/// the stored history for the user.
		/// </summary>
		private void menuItemClear_Click(object sender, EventArgs e) {
			if (facebook == null) return;
			FriendInformation f=(FriendInformation)getFriend(sender);
			if (f == null) return;
			Panel tp=UserTabHandler(f,false);
			foreach (Control c in tp.Controls) {
				if (c.GetType()==typeof(KChatControl)) {
					((KChatControl)c).Clear();
					// Header example: "Conversation With Ann Lee - At work" followed by a line
					// such as "2 hours ago" when the status time is known. Without status text
					// only the name part is shown.
					insertToChatList((KChatControl)c,null,"Conversation With "+f.Name+((f.Status != null && f.Status.StatusText != null && f.Status.StatusText != "")? " - " + f.Status.StatusText + (f.Status.StatusTime > DateTime.MinValue ? "\r\n" + relative_time(f.Status.StatusTime) : "") : "" ));
					mostab.SelectedIndex=mostab.TabPages.IndexOf(tp);
					break;
				}
			}
			facebook.clearChatHistory(f.UserID);
		}
		/// <summary>
		/// Rebuilds the conversation from stored history: the header first, then each stored
		/// message with the sender's first name and a date-aware time, then a scroll to the top.
		/// </summary>
		private void menuItemLoadHistory_Click(object sender, EventArgs e) {
			if (facebook == null) return;
			FriendInformation f=(FriendInformation)getFriend(sender);
			if (f == null) return;

			ArrayList al=facebook.LoadChatHistory(f.UserID);
			Panel tp=UserTabHandler(f,false);
			foreach (Control c in tp.Controls) {
				if (c.GetType()==typeof(KChatControl)) {
					((KChatControl)c).Clear();
					insertToChatList((KChatControl)c,null,"Conversation With "+f.Name+((f.Status != null && f.Status.StatusText != "")? " - " + f.Status.StatusText +(f.Status.StatusTime > DateTime.MinValue ? "\r\n" + relative_time(f.Status.StatusTime) : ""): ""));
					foreach (ChatMessageEventArgs cme in al)
						insertToChatLisTimeDate((KChatControl)c,cme.Friend.Name.Split(' ')[0] + ":",cme.Text,cme.Time);
					((KChatControl)c).scrollToTop();
					mostab.SelectedIndex=mostab.TabPages.IndexOf(tp);
					break;
				}
			}
		}
		/// <summary>
		/// On tab 0 this is the highlighted list item; on any other tab it is that tab's Tag. It
		/// returns null when nothing is selected or the tab has no Tag, as with the web tab.
		/// </summary>
		public FriendInformation getSelectedFriend() {
			FriendInformation friend=null;
			if (mostab.SelectedIndex == 0) {
				if(olv.SelectedIndex!=-1)
					friend=(FriendInformation)olv.SelectedItem.Value;
			} else {
				friend=(FriendInformation)mostab.TabPages[mostab.SelectedIndex].Tag;
			}
			return friend;
		}
		/// <summary>
		/// A click on a group header toggles that list's on flag, and fetching is set to match.
		/// updateFriend is then told Fetching=true when the group was opened and false when it was
		/// closed, and the list is redrawn.
		/// </summary>
		private void olv_flItemClicked(object sender, EventArgs e) {
			if(facebook!=null) {
				try {
					FriendList fl=(FriendList)sender;
					fl.on=!fl.on;
					fl.fetching=fl.on;
					if (!fl.on)
						updateFriend(new FriendUpdatedEventArgs(null,null),false);
					else
						updateFriend(new FriendUpdatedEventArgs(null,null),true);
					olv.Invalidate();
				} catch {}
			}
		}
		/// <summary>
		/// Item order matters here: menuItemStatusMenu_Popup rewrites the item at index 2, which is
		/// Comment.
		/// </summary>
		public void addStatusItems(Menu.MenuItemCollection mic) {
			MenuItem mi=new MenuItem();
			mi.Text="Like";
			mi.Click+=new EventHandler(menuItemLike_Click);
			mic.Add(mi);
			mi=new MenuItem();
			mi.Text="Copy";
			mi.Click+=new EventHandler(menuItemCopy_Click);
			mic.Add(mi);
			mi=new MenuItem();
			mi.Text="Comment";
			mi.Click+=new EventHandler(menuItemComments_Click);
			mic.Add(mi);
		}
		/// <summary>
		/// On tab 0 the list item under the pointer is selected first, and the method stops if
		/// signed out. It then keeps at most one Status submenu: an existing one is removed when
		/// the friend has no status text and otherwise kept, and a new one is appended only when
		/// none exists and there is status text.
		/// </summary>
		private void contextMenu1_Popup(object sender, EventArgs e) {
			try {
				if (mostab.SelectedIndex == 0) {
					Point pt=olv.PointToClient(Control.MousePosition);
					olv.selectPoint(pt.X,pt.Y);
					if (facebook == null) return;
				}
				FriendInformation f=getSelectedFriend();
				foreach (MenuItem mi in ((ContextMenu)sender).MenuItems) {
					if (mi.Text=="Status") {
						if (f == null || f.Status == null || f.Status.StatusText=="")
							((ContextMenu)sender).MenuItems.Remove(mi);
						return;
					}
				}
				if (f == null || f.Status == null || f.Status.StatusText=="")
					return;
				MenuItem li=new MenuItem();
				li.Text="Status";
				li.Popup+=new EventHandler(menuItemStatusMenu_Popup);
				addStatusItems(li.MenuItems);
				((ContextMenu)sender).MenuItems.Add(li);
			} catch { }
		}
		/// <summary>
		/// Labels the Comment item with the count, for example "1" becomes "1 Comment" and "3"
		/// becomes "3 Comments". An empty count or "0" gives the plain "Comment".
		/// </summary>
		private void menuItemStatusMenu_Popup(object sender, EventArgs e) {
			FriendInformation f=getSelectedFriend();
			if (f.Status != null && f.Status.commentsCount != "" && f.Status.commentsCount != "0")
				((MenuItem)sender).MenuItems[2].Text=f.Status.commentsCount + " Comment" + (f.Status.commentsCount != "1" ? "s" : "");
			else
				((MenuItem)sender).MenuItems[2].Text="Comment";
		}
		private void Label1_Click(object sender, EventArgs e) {
			inbox();
		}
		private void inbox() {
			Navigate("http://m.facebook.com/inbox/#title");
		}
		/// <summary>
		/// A positive direction moves to the previous tab and a negative one to the next, wrapping
		/// at both ends. With three tabs, a positive swipe at index 0 selects index 2, and a
		/// negative swipe at index 2 selects index 0.
		/// </summary>
		private void olv_HScroll(object sender, Valnerel.HScrollEventArgs e) {
			if (e.direction > 0)
				if (mostab.SelectedIndex > 0)
					mostab.SelectedIndex--;
				else
					mostab.SelectedIndex=mostab.TabPages.Count - 1;
			else {
				if (mostab.SelectedIndex < mostab.TabPages.Count - 1)
					mostab.SelectedIndex++;
				else
					mostab.SelectedIndex=0;
			}
		}

		/// <summary>
		/// Reached from the login thread and from the client's OwnerUpdated event, and re-invoked
		/// on the UI thread unless closing is set. A null owner means the login failed: the label
		/// says so, Sign In comes back when the list tab is showing, and the client is logged out
		/// and dropped.
		/// </summary>
		private void updateOwner(OwnerEventArgs e) {
			try {
				if (mostab.InvokeRequired) {
					if(closing) return;
					mostab.Invoke(updateOwnerDelegate, new object[] { e });
				} else {
					// The first result after a connect clears connectThread so that a later
					// connect can start, and moves the label on to fetching.
					if (connectThread != null) {
						connectThread=null;
						Label1.Text = "Fetching Friends...";
					}
					if (e.Owner == null) {
						Label1.Text = "Connection Failed.";
						if (mostab.SelectedIndex == 0) {
							signInMenuItem.Text = "Sign In";
							signInMenuItem.Enabled = true;
						}
						if (facebook != null) {
							facebook.Logout();
							facebook = null;
						}
						return;
					}
					if (facebook != null) {
						try {
							if (facebook.Owner != null) {
								checkBoxAutoSign.Enabled = true;
								// A fresh owner with a picture, or the first owner, replaces
								// mostab.Owner outright. Otherwise only the counts, name and ID
								// are copied onto the existing object, so the cached picture
								// loaded in the constructor stays.
								if (facebook.Owner.Picture != null || mostab.Owner == null)
									mostab.Owner=facebook.Owner;
								else if (facebook.Owner.UserID != 0) {
									mostab.Owner.Inbox=facebook.Owner.Inbox;
									mostab.Owner.LastUpdated=facebook.Owner.LastUpdated;
									mostab.Owner.Name=facebook.Owner.Name;
									mostab.Owner.Notifications=facebook.Owner.Notifications;
									mostab.Owner.UserID=facebook.Owner.UserID;
								}
								// The menu shows Disconnect only when the list tab is current and
								// the options panel is hidden, because on other screens the same
								// item means OK or Close.
								if (mostab.SelectedIndex == 0 && !this.OptionsPanel.Visible) {
									signInMenuItem.Text = "Disconnect";
									signInMenuItem.Enabled = true;
								}
								if (NeedPlugin && Plugin != null)
									Plugin.setOnline(mostab.Owner,online);
								// Unread notifications make the web tab appear if it is not there
								// yet.
								if (mostab.Owner.Notifications > 0 && tabWeb==null)
									addTabWeb();
							}
						} catch (Exception ex) {
							Label1.Text = "Connection Failed.";
							signInMenuItem.Text = "Sign In";
							if (facebook != null) {
								facebook.Logout();
								facebook = null;
							}
							HandleException(ex);
						}
					}
					mostab.Refresh();
				}
			} catch {}
		}
		/// <summary>
		/// Rebuilds olv from facebook.Friends, restoring the old selection by user ID. In group
		/// mode (Show Groups ticked and more than one list) every list gets a header item and
		/// friends are added only under lists that are switched on. Afterwards it updates the
		/// plugin, the status label and the offline banners on chat tabs.
		/// </summary>
		private void updateFriend(FriendUpdatedEventArgs e,bool Fetching) {
            if (this.olv.InvokeRequired)
            {
                if (closing) return;
                this.olv.Invoke(updateFriendDelegate, new object[] { e, Fetching });
            }
            else
            {
                if (facebook == null) return;
                online = 0;
                long olduid = 0;
                if (NeedPlugin && Plugin != null)
                    Plugin.statusList.Clear();
                // The selected user ID is read before Clear, which drops the selection;
                // addFriendToList reselects the matching friend.
                if (olv.SelectedIndex > -1 && olv.SelectedItem is Valnerel.KListItem)
                    olduid = ((FriendInformation)olv.SelectedItem.Value).UserID;
                olv.BeginUpdate();
                olv.Clear();

                if (CheckBoxShowGroups.Checked && facebook.lists.Values.Count > 1)
                {
                    foreach (FriendList fl in facebook.lists.Values)
                    {
                        olv.AddItem("FriendList", fl);
                        if (fl.on)
                        {
                            foreach (FriendInformation ff in facebook.Friends)
                                if (ff.FriendListId == fl.listId)
                                    online += addFriendToList(ff, olduid);
                            // A non-fetching pass clears the fetching mark on each switched-on
                            // list, while a fetching pass leaves it set.
                            if (!Fetching) fl.fetching = Fetching;
                        }
                    }
                }
                else
                    foreach (FriendInformation ff in facebook.Friends)
                        online += addFriendToList(ff, olduid);
                olv.EndUpdate();
                if (NeedPlugin && Plugin != null) {
                    Plugin.updatePages();
                    Plugin.setOnline(mostab.Owner, online);
                }
                // For example, "3 Friends Online, 2 Unread Messages" when the owner has unread
                // inbox items.
                Label1.Text = online + " Friends Online";
                checkTabs();
                if (facebook != null)
                    try
                    {
                        if (facebook.Owner.Inbox > 0)
                            Label1.Text += ", " + facebook.Owner.Inbox + " Unread Messages";
                    }
                    catch {};
                mostab.Refresh();
            }
		}
		/// <summary>
		/// Adds one friend and selects it if it has the remembered user ID. It returns 1 when the
		/// friend is not Offline and 0 otherwise, so callers can add up the online count.
		/// </summary>
		private int addFriendToList(Object o,long selectedUid) {
			int i=olv.AddItem("",o);
			if (((Valnerel.Types.FriendInformation)o).UserID == selectedUid)
				olv.SelectedIndex=i;
			if (NeedPlugin && Plugin != null && ((Valnerel.Types.FriendInformation)o).Status != null && ((Valnerel.Types.FriendInformation)o).Status.StatusText != "")
				Plugin.addFriend(((FriendInformation)o));
			return (((Valnerel.Types.FriendInformation)o).ChatStatus != Valnerel.Types.ChatStatus.Offline) ? 1 : 0;
		}
		private void olv_MouseUp(object sender, MouseEventArgs e) {
			textBoxStatus.Visible=false;
		}
		/// <summary>
		/// Shows the exception text, except during shutdown. A failure while showing the dialog is
		/// ignored.
		/// </summary>
		private void HandleException(Exception e) {
			try {
				if (closing) return;
					MessageBox.Show(e.Message, this.Name);
				} catch {}
		}
		private void facebook_FriendUpdated(object sender, FriendUpdatedEventArgs e) {
			updateFriend(e, false);
		}
		private void facebook_GotChatMessage(object sender, ChatMessageEventArgs e) {
			AddMessage(e);
			PlayNotify();
		}
		/// <summary>
		/// Empty text is dropped. Messages with no Friend go only to the popup. Otherwise the
		/// friend's tab is found or created with skipLastLine set, so auto-loaded history leaves
		/// out its last stored entry, and the message is added under the first name with the
		/// current time.
		/// </summary>
		private void AddMessage(ChatMessageEventArgs e) {
			if (e.Text==null || e.Text=="") return;
			if (mostab.InvokeRequired) {
				if(closing) return;
				mostab.Invoke(addMessageDelegate, new object[] { e });
			} else {
				if (e.Friend == null) {
					notify(e);
					return;
				}
				Panel p=UserTabHandler(e.Friend,true);
				foreach (Control c in p.Controls) {
					if(c.GetType()==typeof(KChatControl)) {
						insertToChatList((KChatControl)c,e.Friend.Name.Split(' ')[0] + ":",e.Text,DateTime.Now);
						notify(e);
						if (checkBoxVibrate.Checked) 
							new Thread(new ThreadStart(vibrate)).Start();
						mostab.Refresh();
						break;
					}
				}
			}
		}
		private void button1_Click(object sender, EventArgs e) {
			connect();
		}

		/// <summary>
		/// Body of connectThread. An abort from Cancel ends quietly, network errors are not shown,
		/// and other errors are. On any failure oi stays null, which updateOwner handles as a
		/// failed login; updateOwner marshals itself onto the UI thread.
		/// </summary>
		private void threadConnect() {
			OwnerInformation oi=null;
			try {
				if(facebook!=null) 
					oi=facebook.Login();
				else {
					connectThread=null;
					return;
				}
			} catch (Exception ex) {
				if (ex is ThreadAbortException) return;
				if(!(ex is WebException)) HandleException(ex);
			}
			if (!closing)
				updateOwnerDelegate.Invoke(new OwnerEventArgs(oi,true));
		}
		/// <summary>
		/// Requests an ad first, then does nothing if a login is already running. A client for a
		/// different email is discarded. The placeholder texts, or the lone "@" that
		/// EmailTextBox_GotFocus puts in, count as missing credentials and open the options panel
		/// instead.
		/// </summary>
		private void connect() {
			if (NeedAd) createAd(mostab);
			if (connectThread != null) return;
			if (facebook != null && facebook.username != EmailTextBox.Text) facebook=null;
			if (facebook == null) {
				if (EmailTextBox.Text.IndexOf("Facebook Email") != -1 || PasswordTextBox.Text.IndexOf("Facebook Password") != -1 || EmailTextBox.Text=="@") {
					MessageBox.Show("Please Enter Your Facebook Login Email & Password", this.Name);
					OptionsPanel.Visible = true; setOptionsPanel(); return;
				}
				checkBoxAutoSign.Enabled = false;
				OptionsPanel.Visible = false;
				Label1.Text = "Connecting...";
				facebook = new FacebookClient(EmailTextBox.Text, PasswordTextBox.Text);
				facebook.GotChatMessage +=new EventHandler<ChatMessageEventArgs>(facebook_GotChatMessage);
				facebook.FriendUpdated +=new EventHandler<FriendUpdatedEventArgs>(facebook_FriendUpdated);
				facebook.ProgressBarUpdate += new EventHandler<FacebookClient.ProgressBarEventArgs>(facebook_ProgressBarUpdate);
				facebook.OwnerUpdated += new EventHandler<OwnerEventArgs>(facebook_OwnerUpdated);
				// The options from the check boxes are copied onto the new client before it logs
				// in.
				facebook.showOffline = !checkBoxOffline.Checked;
				facebook.statusFeed = checkBoxStatusFeed.Checked;
				facebook.useLists = CheckBoxShowGroups.Checked ? true : false;
				System.Drawing.Rectangle r=Screen.PrimaryScreen.Bounds;
				// A screen whose height or width is 400 pixels or less asks the client for an
				// image size of 25.
				if(r.Height<=400 || Screen.PrimaryScreen.Bounds.Width<=400)
					facebook.imageSize=25;
			}
			connectThread=new Thread(new ThreadStart(threadConnect));
			// The login thread runs at below-normal priority so that the UI thread stays
			// responsive while it works.
			connectThread.Priority=ThreadPriority.BelowNormal;
			connectThread.Start();
			if(mostab.SelectedIndex==0)
				signInMenuItem.Text="Cancel";
		}
		private void facebook_OwnerUpdated(object sender, OwnerEventArgs e) {
			updateOwner(e);
		}
		private void facebook_ProgressBarUpdate(object sender, FacebookClient.ProgressBarEventArgs e) {
			ProgressBarUpdate(e);
		}
		/// <summary>
		/// Used for video uploads. A value of -1 means failure, 0 to 98 means in progress (the bar
		/// is updated and the method returns), and 99 or more means success. On either end result a
		/// message is shown, and the bar is removed, disposed and set to null.
		/// </summary>
		public void ProgressBarUpdate(FacebookClient.ProgressBarEventArgs e) {
			try {
				if (progressBar.InvokeRequired) {
					if (closing) return;
					progressBar.Invoke(this.progressBarDelegate, new object[] { e });
				} else {
					if (e.value > -1)
						this.progressBar.Value=e.value;
					this.Label1.Text="Uploading Video... (" + e.value + "%)";
					this.Show();
					if (e.value > -1 && e.value < 99)
						return;
					if (e.value >= 99)
						MessageBox.Show("Video Posted Successfully.", this.Name);
					else if (e.value == -1)
						MessageBox.Show("Video Post Failed.", this.Name);
					Label1.Text="";
					this.listPanel.Controls.Remove(progressBar);
					this.progressBar.Dispose();
					progressBar=null;
				}
			} catch { }
		}
		/// <summary>
		/// Dispatches on the sign-in item's current text: Disconnect asks for confirmation and logs
		/// out, OK saves the options, Cancel aborts the login thread and drops the client, Close
		/// shuts the web tab, and anything else starts connect.
		/// </summary>
		private void menuItem1_Click(object sender, EventArgs e) {
			OptionsPanel.Visible = false;
			if(signInMenuItem.Text.IndexOf("Disconnect")!=-1) {
				// The default button is No, so an accidental confirmation keeps the connection.
				if (MessageBox.Show("Disconnect From Facebook?",this.Name,MessageBoxButtons.YesNo,MessageBoxIcon.None,MessageBoxDefaultButton.Button2)==DialogResult.Yes) {
					signInMenuItem.Text="Sign In";
					Label1.Text="Offline";
					NeedAd=true;
					checkBoxAutoSign.Enabled = true;
					if (facebook != null) {
						facebook.Logout();
					}
					checkBoxAutoSign.Enabled = true;
				}
			} else {
				if(signInMenuItem.Text.IndexOf("OK")!=-1) {
					setOptionsPanel();
					setRegValues();
				}else if (signInMenuItem.Text.IndexOf("Cancel")!=-1) {
					signInMenuItem.Text="Sign In";
					Label1.Text="Offline";
					// Lets the label and menu changes paint before the login thread is aborted.
					Application.DoEvents();
					if (connectThread != null)connectThread.Abort();
					connectThread=null;
					facebook=null;
					checkBoxAutoSign.Enabled = true;
				}else if (signInMenuItem.Text.IndexOf("Close")!=-1) {
					if (tabWeb != null && mostab.TabPages[mostab.SelectedIndex].Name == tabWeb.Name) {
						closeTabWab();
					}
				} else
					connect();
			}
		}
		/// <summary>
		/// Stops and disposes the browser, removes the web tab and steps the selection back by one.
		/// Because the web tab is last, this selects the tab before it.
		/// </summary>
		private void closeTabWab() {
			try {
				webBrowser1.Stop();
				webBrowser1.Dispose();
				this.webBrowser1=null;
				this.mostab.TabPages.Remove(tabWeb);
				this.tabWeb.Dispose();
				this.tabWeb=null;
				mostab.SelectedIndex--;
			} catch {}
		}

		private void aborting() {
			if (facebook != null)
				facebook.Logout();
		}

		/// <summary>
		/// Returns the tab whose Tag is this friend. If a tab holds an older object with the same
		/// user ID, its Tag is replaced so the reference check that follows matches. Otherwise a
		/// new chat tab is built with an input box docked at the bottom and a chat control filling
		/// the rest.
		/// </summary>
		private Panel UserTabHandler(FriendInformation friend,bool skipLastLine) {
			foreach (Panel p in mostab.TabPages) {
				if (p.Tag != null && ((FriendInformation)p.Tag).UserID == friend.UserID && (FriendInformation)p.Tag != friend)
				p.Tag=friend;
				if ((FriendInformation)p.Tag == friend) {
					// Opening the tab that is already showing clears the friend's unread count.
					if (mostab.SelectedIndex == mostab.TabPages.IndexOf(p))
						if(friend.msgCount>0)
						((FriendInformation)p.Tag).msgCount=0;
					return p;
				}
			}
			Panel tab=new Panel();
			Panel pw=tabWeb;
			// The web tab is taken off before the new tab is appended and put back afterwards, so
			// it stays last and the new chat tab is second to last.
			if (pw != null) mostab.TabPages.RemoveAt(mostab.TabPages.Count - 1);
			mostab.addPanel(tab);
			friend.msgCount=0;
			tab.Tag=friend;

			TextBox chatbox=new TextBox();
			chatbox.Text = "";
			chatbox.Dock=DockStyle.Bottom;
			tab.Controls.Add(chatbox);

			KChatControl lv=new KChatControl();
			lv.Font=this.Font;
			lv.Dock=System.Windows.Forms.DockStyle.Fill;
			lv.HScroll += new EventHandler<Valnerel.HScrollEventArgs>(olv_HScroll);
			lv.SelectedItemClicked+=new EventHandler(lv_SelectedItemClicked);
			lv.BackColor=System.Drawing.Color.White;
			lv.Text="";
			tab.Controls.Add(lv);
			// The chat control goes to the front of the z-order so it fills the area above the
			// bottom-docked input box.
			tab.Controls.SetChildIndex(lv, 0);
			// The copy menu is attached only when contextMenu1 exists, because InitWMPRO nulls
			// contextMenu1 when its setup fails.
			if (contextMenu1 != null)
				lv.ContextMenu=contextMenuCopy;
			insertToChatList(lv,null,"Conversation With "+friend.Name+((friend.Status != null && friend.Status.StatusText != "")? " - " + friend.Status.StatusText+(friend.Status.StatusTime > DateTime.MinValue ? "\r\n" + relative_time(friend.Status.StatusTime) : "") : "" ));

			chatbox.GotFocus+=new EventHandler(tb_GotFocus);
			chatbox.LostFocus+=new EventHandler(tb_LostFocus);
			chatbox.KeyUp+=new KeyEventHandler(tb_KeyUp);
			chatbox.KeyPress +=new KeyPressEventHandler(tb_KeyPress	);
			if (pw != null) {
				mostab.addPanel(pw);
				mostab.SelectedIndex=mostab.TabPages.Count - 2;
			} else {
				mostab.SelectedIndex=mostab.TabPages.Count - 1;
			}
			if (checkBoxAutoLoadHistory.Checked && facebook != null) {
				ArrayList al=facebook.LoadChatHistory(friend.UserID);
				// With skipLastLine set, the newest stored entry is skipped: 5 stored messages
				// show the first 4.
				for (int i = 0; i < al.Count - (skipLastLine ? 1 : 0); i++) {
					ChatMessageEventArgs cme=(ChatMessageEventArgs)al[i];
					insertToChatLisTimeDate(lv,cme.Friend.Name.Split(' ')[0] + ":",cme.Text, cme.Time);
				}
				lv.scrollToTop();

			}
			return tab;
		}
		/// <summary>
		/// Tick count of the last key press in a chat box. tb_KeyUp sends on Return only when a
		/// press was recorded and more than 800 ms have passed since it, then resets the value to
		/// 0. For example, a press at 1000 and a key-up at 1900 sends, while a key-up at 1500 does
		/// not.
		/// </summary>
		int sendTick=0;
		private void tb_KeyPress(object sender,KeyPressEventArgs e) {
			sendTick=Environment.TickCount;
		}
		private void tb_KeyUp(object sender, KeyEventArgs e) {
			int tickNow=Environment.TickCount;
			if(e.KeyCode == Keys.Return && sendTick!=0 && tickNow > sendTick+800)
				sendClick();
			sendTick=0;
		}
		private void lv_SelectedItemClicked(object sender, EventArgs e) {
			KChatControl lv=(KChatControl)sender;
			if (lv != null && lv.SelectedItem!=null) {
				string link=((chatItem)lv.SelectedItem.Value).msg;
				if (link.IndexOf("http://") > -1) {
					link=link.Substring(link.IndexOf("http://"));
					if (link.IndexOf("\r\n") > -1)
						link=link.Substring(0,link.IndexOf("\r\n"));
					if (link.IndexOf(' ') > -1)
						link=link.Substring(0,link.IndexOf(' '));
					exBrowser(link);
				}
			}
		}
		/// <summary>
		/// Starts an external process with the link, whatever the external browser setting is.
		/// </summary>
		private void exBrowser(string link) {
			System.Diagnostics.Process.Start("xdg-open",link);
		}
		private void tb_LostFocus(object sender, EventArgs e) {
			tbfocus = false;
		}
		/// <summary>
		/// True while a chat input box has focus. FacebookIM_KeyUp then leaves the arrow keys to
		/// the text box instead of switching tabs.
		/// </summary>
		bool tbfocus = false;
		private void tb_GotFocus(object sender, EventArgs e) {
			tbfocus = true;
		}

		/// <summary>
		/// Close in the chat menu removes whichever tab is current.
		/// </summary>
		private void menuItem4_Click(object sender, EventArgs e) {
			mostab.removePanel(mostab.TabPages[mostab.SelectedIndex]);
		}

		/// <summary>
		/// On the web tab the main menu shows Close. On tab 0 the soft keyboard is hidden, the list
		/// is focused, the client is asked for friend updates, and the menu text matches the
		/// connection state. On a chat tab friend updates stop, the chat menu appears, the unread
		/// count resets, and the input box is focused unless the form is in notify mode.
		/// </summary>
		private void mostab_SelectedIndexChanged(object sender, EventArgs e) {
			try {
				if (mostab.TabPages[mostab.SelectedIndex].Name == "tabWeb") {
					signInMenuItem.Text = "Close";
					Menu=mainMenu1;
					return;
				}
				if (mostab.SelectedIndex == 0 && !OptionsPanel.Visible) {
					if (inputPanel1 != null)
						inputPanel1.Enabled=false;
					olv.Focus();
					Menu=mainMenu1;
					if (facebook != null && (facebook.heartbeatThread != null || Label1.Text == "Connecting...")) {
						facebook.NeedFriendsUpdate = true;
						if (Label1.Text == "Connecting...")
							signInMenuItem.Text = "Cancel";
						else
							signInMenuItem.Text = "Disconnect";
					} else {
						signInMenuItem.Text = "Sign In";
					}
				} else {
					if (facebook != null)
						facebook.NeedFriendsUpdate=false;
					Menu=mainMenuChat;
					Panel p=mostab.TabPages[mostab.SelectedIndex];
					FriendInformation friend=(FriendInformation)p.Tag;
					if (friend != null)
						friend.msgCount=0;

					foreach (Control c in p.Controls) {
						if (c.GetType() == typeof(TextBox) && !((TextBox)c).ReadOnly) {
							if(!needNotify) c.Focus();
							break;
						}
					}
				}
			} catch {}
		}
		/// <summary>
		/// A tap on the web tab while notifications are pending opens the notifications page, marks
		/// them read on the server, and clears the badge count.
		/// </summary>
		private void mostab_Click(object sender, EventArgs e) {
			try {
				if (mostab.TabPages[mostab.SelectedIndex].Name == "tabWeb") {
					Menu=mainMenu1;
					if (mostab.Owner != null && mostab.Owner.Notifications > 0) {
						Navigate("http://m.facebook.com/notifications.php#title");
						if (facebook != null)
							facebook.NotificationsRead();
						mostab.Owner.Notifications=0;
						mostab.Refresh();
					}
				}
			} catch {}
		}
		/// <summary>
		/// Finds the writable TextBox and the chat control on the current tab and sends the input
		/// text to the user in the tab's Tag. An exception counts as a failure with its message as
		/// the reason. On success the text is added as a "Me:" line and the box is cleared; on
		/// failure the reason is added as a line with an empty name.
		/// </summary>
		private void sendClick() {
			Panel p=mostab.TabPages[mostab.SelectedIndex];
			if (p == null) return;
			TextBox tb=null;
			KChatControl lv=null;
			foreach (Control c in p.Controls) {
				if (c.GetType() == typeof(TextBox)) {
					if (!((TextBox)c).ReadOnly)
						tb=(TextBox)c;
				} else if (c.GetType() == typeof(KChatControl))
					lv=(KChatControl)c;
			}
			if (tb != null && tb.Text.Length > 0) {
				string failReason=null;
				bool send=true;
				try {
					send=facebook.SendChatMessage(((FriendInformation)p.Tag).UserID,tb.Text,out failReason);
				} catch (Exception ep) {
					send=false;
					failReason=ep.Message;
				}
				if (send) {
					if(lv!=null) {
						insertToChatList(lv,"Me:",tb.Text,DateTime.Now);
						tb.Text="";
					}
				} else {
					insertToChatList(lv,"",failReason,"");
					p.Refresh();
				}
			}

		}
		private void menuItem3_Click(object sender, EventArgs e) {
			sendClick();
		}
		private void old_insert2box(TextBox chatBox,string msg,bool add_time) {
			bool minimizeAfter=needNotify;
			string t;
			try {
				t=DateTime.Now.ToShortTimeString();
			} catch {
				t="";
				add_time=false;
			}
				if (add_time)
					t="[" + t + "] ";
				else
					t="";
				msg=t + msg;
				if (chatBox.Text.Length > 0) {
					chatBox.Text+="\r\n";
					chatBox.Text+=msg;
				} else {
					chatBox.Text=msg;
				}
				if (minimizeAfter) Minimize();
				chatBox.SelectionStart=chatBox.Text.Length;
				chatBox.ScrollToCaret();
		}
		/// <summary>
		/// Plays the chosen file asynchronously, without waiting if the sound device is busy and
		/// without stopping a sound already playing. Playback errors are ignored.
		/// </summary>
		private void PlayNotify() {
			if (Sound != null) {
				try {
					Valnerel.Win32.Core.PlaySound(this.Sound,IntPtr.Zero, Valnerel.Win32.Core.PlaySoundFlags.SND_ASYNC | Valnerel.Win32.Core.PlaySoundFlags.SND_NOWAIT |
					Valnerel.Win32.Core.PlaySoundFlags.SND_NOSTOP | Valnerel.Win32.Core.PlaySoundFlags.SND_FILENAME);
				} catch { }
			}
		}
		/// <summary>
		/// Adds a line with an empty time string, as used for headers and failure reasons.
		/// </summary>
		private void insertToChatList(KChatControl chatBox,string Name,string msg) {
			insertToChatList(chatBox,Name,msg,"");
		}
		/// <summary>
		/// Adds a line stamped with the time of day only.
		/// </summary>
		private void insertToChatList(KChatControl chatBox,string Name,string msg,DateTime dt) {
			string t;
			try {
				t=dt.ToShortTimeString();
			} catch {
				t="";
			}
			insertToChatList(chatBox,Name,msg,t);
		}
		/// <summary>
		/// The date is put before the time only when the message is not from today, and the time is
		/// converted to local time. A message from today shows just the time; one from yesterday
		/// shows date and time.
		/// </summary>
		private void insertToChatLisTimeDate(KChatControl chatBox,string Name,string msg,DateTime dt) {
			string t;
			try {
				t=(dt.Date != DateTime.Today.Date ? dt.ToShortDateString() + " " : "") +dt.ToLocalTime().ToShortTimeString();
			} catch {
				t="";
			}
			insertToChatList(chatBox,Name,msg,t);
		}
		/// <summary>
		/// Every chat line goes through here. While the form is in notify mode it is minimized
		/// again after the line is added.
		/// </summary>
		private void insertToChatList(KChatControl chatBox, string Name, string msg, string dt) {
			bool minimizeAfter=needNotify;
			chatBox.AddChatItem(msg, Name, dt);
			if (minimizeAfter) Minimize();
		}

		/// <summary>
		/// When the soft keyboard opens, mostab is undocked and made shorter by the keyboard's
		/// height, and the current tab scrolls. When the keyboard closes, mostab is docked to fill
		/// again.
		/// </summary>
		private void inputPanel1_EnabledChanged_1(object sender, EventArgs e) {
			if (inputPanel1.Enabled) {
				mostab.Dock=DockStyle.None;
				mostab.TabPages[mostab.SelectedIndex].AutoScroll=true;
				mostab.Height=mostab.Height - inputPanel1.Bounds.Height;
				mostab.Refresh();
			} else
				mostab.Dock=DockStyle.Fill;
		}
		public void donate() {
			string url="";
			url+="https://www.paypal.com/cgi-bin/webscr?cmd=_s-xclick&hosted_button_id=YOUR_BUTTON_ID";
			exBrowser(url);
		}
		private void pictureBox1_Click(object sender, EventArgs e) {
			donate();
		}

		/// <summary>
		/// Shared by both login boxes. The grey placeholder text marks an unused box: on first
		/// focus the password box is masked and emptied, and the email box starts with "@". After
		/// that the text is black, so later focus changes nothing.
		/// </summary>
		private void EmailTextBox_GotFocus(object sender, EventArgs e) {
			if (((TextBox)sender).ForeColor != Color.Black) {
				if (((TextBox)sender).Text.IndexOf("Password") != -1) {
					((TextBox)sender).PasswordChar='*';
					((TextBox)sender).Text="";
				} else {
					((TextBox)sender).Text="@";
				}
				((TextBox)sender).ForeColor=Color.Black;
			}
		}
		private const string regKey = "Software\\valnerel.mobi\\fim";

		// A secret kept in the registry is protected for the current user; a plain string saved
		// before still reads, and one that can't be unprotected reads as absent.
		internal static byte[] Protect(string text) {
			return ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser);
		}
		internal static object Unprotect(object stored) {
			if (!(stored is byte[])) return stored;
			try {
				return Encoding.UTF8.GetString(ProtectedData.Unprotect((byte[])stored, null, DataProtectionScope.CurrentUser));
			} catch {
				return null;
			}
		}

		/// <summary>
		/// Fills the controls from the registry key, ignoring empty values and the placeholder
		/// texts. Flags are parsed with Boolean.Parse from the strings setRegValues writes. Setting
		/// the font size index fires the size change handler, which rescales the fonts.
		/// </summary>
		private void getRegValues() {
			using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(regKey))
			if (reg != null) {
				Object o=reg.GetValue("email");
				if (o != null && o.ToString().Length > 0 && o.ToString().IndexOf("Facebook Email")==-1) {
					EmailTextBox.Text=o.ToString();
					EmailTextBox.ForeColor=Color.Black;
				}
				o=reg.GetValue("pass");
				// A value saved as plain text passes through unchanged, and a protected value that
				// can't be unprotected becomes null, so it is skipped below.
				o=Unprotect(o);
				if (o != null && o.ToString().Length > 0 && o.ToString().IndexOf("Facebook Password") == -1) {
					PasswordTextBox.PasswordChar='*';
					PasswordTextBox.Text=o.ToString();
					PasswordTextBox.ForeColor=Color.Black;
				}
				o=reg.GetValue("sound");
				if (o != null && o.ToString().Length > 0) {
					labelSound.Text="Remove Incoming Message Sound";
					Sound=o.ToString();
				}
				o=reg.GetValue("auto");
				if (o != null)
					checkBoxAutoSign.Checked=Boolean.Parse(o.ToString());
				o=reg.GetValue("notify");
				if (o != null)
					CheckBoxNotify.Checked=Boolean.Parse(o.ToString());
				o=reg.GetValue("offline");
				if (o != null)
					checkBoxOffline.Checked=Boolean.Parse(o.ToString());
				o=reg.GetValue("vibrate");
				if (o != null)
					checkBoxVibrate.Checked=Boolean.Parse(o.ToString());
				o=reg.GetValue("fullScreen");
				// Goes through the property so that the window state changes as well as the check
				// box.
				if (o != null)
					this.checkBoxFullScreen=Boolean.Parse(o.ToString());
				o=reg.GetValue("groups");
				if (o != null)
					CheckBoxShowGroups.Checked=Boolean.Parse(o.ToString());
				o=reg.GetValue("history");
				if (o != null)
					checkBoxAutoLoadHistory.Checked=Boolean.Parse(o.ToString());
				o=reg.GetValue("plugin");
				if (o != null)
					NeedPlugin=Boolean.Parse(o.ToString());
				o=reg.GetValue("browser");
				if (o != null)
					CheckBoxExBroweser.Checked=Boolean.Parse(o.ToString());
				o=reg.GetValue("feed");
				if(o!=null)
					checkBoxStatusFeed.Checked=Boolean.Parse(o.ToString());
				o=reg.GetValue("fontSize");
				if(o!=null)
					comboBoxFontSize.SelectedIndex=Int32.Parse(o.ToString());
				o=reg.GetValue("browserZoom");
				if(o!=null)
					browserZoom = Int32.Parse(o.ToString());
			}
		}

		/// <summary>
		/// With Remember Me off, the stored email and password are blanked. SetValue with a bool
		/// stores its text "True" or "False", which getRegValues reads back with Boolean.Parse. The
		/// font size index and zoom are stored as DWORD numbers.
		/// </summary>
		private void setRegValues() {
			RegistryKey reg = Registry.CurrentUser.CreateSubKey(regKey);
			if (reg != null) {
				if (RememberMeCheckBox.Checked) {
					reg.SetValue("pass", Protect(PasswordTextBox.Text), RegistryValueKind.Binary);
					reg.SetValue("email", EmailTextBox.Text, RegistryValueKind.String);
				} else {
					reg.SetValue("pass", "", RegistryValueKind.String);
					reg.SetValue("email", "", RegistryValueKind.String);
				}
				if (Sound!=null)
					reg.SetValue("sound",Sound ,RegistryValueKind.String);
				else
					reg.SetValue("sound","",RegistryValueKind.String);
				reg.SetValue("notify", CheckBoxNotify.Checked);
				reg.SetValue("auto", checkBoxAutoSign.Checked);
				reg.SetValue("offline", checkBoxOffline.Checked);
				reg.SetValue("vibrate", checkBoxVibrate.Checked);
				reg.SetValue("fullScreen", checkBoxFullScreen);
				reg.SetValue("groups", CheckBoxShowGroups.Checked);
				reg.SetValue("history",checkBoxAutoLoadHistory.Checked);
				reg.SetValue("browser",CheckBoxExBroweser.Checked);
				reg.SetValue("feed",checkBoxStatusFeed.Checked);
				reg.SetValue("fontSize",comboBoxFontSize.SelectedIndex, RegistryValueKind.DWord);
				reg.SetValue("browserZoom",browserZoom, RegistryValueKind.DWord);
				reg.Close();
			}
		}
		private void PasswordTextBox_LostFocus(object sender, EventArgs e) {
		}

		private void EmailTextBox_LostFocus(object sender, EventArgs e) {
		}

		/// <summary>
		/// Automatic sign-in needs remembered credentials, so clearing Remember Me also clears and
		/// disables it.
		/// </summary>
		private void RememberMeCheckBox_CheckStateChanged(object sender, EventArgs e) {
			if (!RememberMeCheckBox.Checked) {
				checkBoxAutoSign.Checked=false;
				checkBoxAutoSign.Enabled=false;
			} else
				checkBoxAutoSign.Enabled=true;
		}

		/// <summary>
		/// Coming back to the foreground leaves notify mode and disposes any popup. It signs in
		/// automatically when that option is enabled and ticked, real credentials are present and
		/// there is no client, or it reconnects when the client has lost its connection.
		/// </summary>
		private void Form1_Activated(object sender, EventArgs e) {
			needNotify=false;
			if (notification != null)
				notification.Dispose();
			notification=null;
			try {
				if (NeedAd) createAd(mostab);
				if (facebook != null) {
					facebook.NeedFriendsUpdate=true;
					facebook.AppMinimized=false;
				}
				if (checkBoxAutoSign.Enabled && checkBoxAutoSign.Checked && EmailTextBox.Text.Length > 0 && PasswordTextBox.Text.Length > 0 && EmailTextBox.Text.IndexOf("Facebook Email") == -1 && PasswordTextBox.Text.IndexOf("Facebook Password") == -1 && facebook == null)
					connect();
				else if (facebook != null && !facebook.ConnectedToWebsite)
					connect();
			} catch {}
		}
		private void pictureBox2_Click(object sender, EventArgs e) {
			donate();
		}
		private void label5_ParentChanged(object sender, EventArgs e) {
			donate();
		}
		private void linkLabel1_Click(object sender, EventArgs e) {
			MessageBox.Show("Please Mention Device Type,Os Version,Internet Connection Type and Reply-To Email", "Feedback");
			exBrowser("http://www.messenger-app.example");
		}
		private void menuItem5_Click(object sender, EventArgs e) {
			closeFacebookIM();
		}
		/// <summary>
		/// Toggles the status editor. When opening it, the current status text is loaded and
		/// selected, the list selection is cleared and the list tab is shown.
		/// </summary>
		private void menuItem1_Click_1(object sender, EventArgs e) {
			if (textBoxStatus.Visible) {
				textBoxStatus.Visible=false;
				return;
			}
			if (facebook == null) return;
			try {
				if (facebook.Owner.Status != null)
					textBoxStatus.Text=facebook.Owner.Status.StatusText;
				textBoxStatus.SelectAll();
				textBoxStatus.Visible = true;
				olv.SelectedIndex=-1;
				mostab.SelectedIndex=0;
				textBoxStatus.Focus();
			} catch {
			}
		}
		/// <summary>
		/// Wired to KeyUp, and also called by FacebookIM_KeyUp. Return hides the editor and sends
		/// its text as the new status.
		/// </summary>
		public void statusBox_KeyDown(object sender, KeyEventArgs e) {
			switch (e.KeyCode) {
				case Keys.Return:
					textBoxStatus.Visible=false;
					facebook.SetStatusText(textBoxStatus.Text);
					break;
			}
		}
		private void statusBox_LostFocus(object sender, EventArgs e) {
			textBoxStatus.Visible=false;
		}
		private void disposeStatusBox(TextBox statusBox) {
			int h=statusBox.Height;
			statusBox.Dispose();
		}

		/// <summary>
		/// While the options panel is hidden, Tab moves to the next tab, wrapping from the last to
		/// the first, and is marked handled.
		/// </summary>
		private void fim_KeyPress(object sender, KeyPressEventArgs e) {
			if(OptionsPanel.Visible) return;
			if (e.KeyChar == '\t') {
				if(mostab.SelectedIndex<mostab.TabPages.Count-1)
					mostab.SelectedIndex++;
				else
					mostab.SelectedIndex=0;
				e.Handled=true;
			}
		}

		/// <summary>
		/// On the list tab, Left jumps to the last tab and Right moves one forward. Up and Down
		/// move the selection with wrap-around and scroll to the end or the top when they wrap, and
		/// Return opens the selected friend or submits the status. On other tabs, Left and Right
		/// switch tabs only when no chat box has focus. Other keys are left unhandled.
		/// </summary>
		private void FacebookIM_KeyUp(object sender, KeyEventArgs e) {
			try {
				if (OptionsPanel.Visible) return;
				e.Handled = true;
				if (mostab.SelectedIndex == 0) {
					switch (e.KeyCode) {
						case Keys.Left:
							mostab.SelectedIndex=mostab.TabPages.Count - 1;
							break;
						case Keys.Right:
							if (mostab.SelectedIndex < mostab.TabPages.Count - 1)
								mostab.SelectedIndex++;
							break;
						case Keys.Up:
							if (olv.SelectedIndex > 0)
								olv.SelectedIndex--;
							else {
								olv.SelectedIndex=olv.Count - 1;
								olv.scrollToEnd();
							}
							olv.Invalidate();
							break;
						case Keys.Down:
							if (olv.SelectedIndex < olv.Count - 1)
								olv.SelectedIndex++;
							else {
								olv.SelectedIndex=0;
								olv.scrollToTop();
							}
							olv.Invalidate();
							break;
						case Keys.Return:
							if (mostab.SelectedIndex == 0) {
								if (olv.SelectedIndex > -1)
									olv.clicked();
								else if (textBoxStatus.Visible)
									statusBox_KeyDown(sender,e);
							}
							break;
						default:
							e.Handled=false;
							break;
					}
				} else if (!tbfocus) {
					switch (e.KeyCode) {
						case Keys.Left:
							mostab.SelectedIndex--;
							break;
						case Keys.Right:
							if (mostab.SelectedIndex < mostab.TabPages.Count - 1)
								mostab.SelectedIndex++;
							break;
						default:
							e.Handled=false;
							break;
					}
				} else
					e.Handled=false;
			} catch { }
		}

		/// <summary>
		/// Sets closing first so that background callbacks stop invoking into the form. It then
		/// logs out, disposes the browser, calls getdb on the ad, saves the settings and hides the
		/// popup. Errors are swallowed so that Application.Exit is always reached.
		/// </summary>
		private void closeFacebookIM() {
			try {
				closing=true;
				Plugin=null;
				if (facebook != null) {
					facebook.Logout(true);
					facebook=null;
				}
				if (webBrowser1 != null) {
					webBrowser1.Stop();
					webBrowser1.Dispose();
					webBrowser1=null;
				}
				if (this.mostab.Ad != null)
					this.mostab.Ad.getdb();
				setRegValues();
				if (notification != null) {
					notification.Visible=false;
					notification.Dispose();
					notification=null;
				}
			} catch { }
			try {
			Application.Exit();
			} catch {}
		}

		/// <summary>
		/// Acts only in notify mode with popups enabled. An existing popup gets one more HTML
		/// paragraph, and a first message creates a popup with Dismiss and Show keys that stays up
		/// for 20. Friend names and text are HTML-encoded, but a message without a friend is added
		/// as it is.
		/// </summary>
		private void notify(ChatMessageEventArgs e) {
			if (!needNotify || !CheckBoxNotify.Checked) return;
			try {
				string text="";
				if (notification != null) {
					if (e.Friend != null)
						notification.Text+="<p>" + HttpUtility.HtmlEncode(e.Friend.Name) + ": " + HttpUtility.HtmlEncode(e.Text) + "</p>";
					else
						notification.Text+=e.Text;
					notification.Visible=true;
					return;
				}
				if (e.Friend != null)
					text+="<p>" + HttpUtility.HtmlEncode(e.Friend.Name) + ": " + HttpUtility.HtmlEncode(e.Text) + "</p>";
				else
					text+=e.Text;
				notification=new Valnerel.Controls.NotificationWithSoftKeys();
				notification.Caption="New Messages On " + this.Name;
				notification.LeftSoftKey=new NotificationSoftKey(SoftKeyType.Dismiss,"Dismiss");
				notification.LeftSoftKeyClick +=new EventHandler(notification_LeftSoftKeyClick);
				notification.RightSoftKey=new NotificationSoftKey(SoftKeyType.Dismiss,"Show");
				notification.RightSoftKeyClick +=new EventHandler(notification_RightSoftKeyClick);
				notification.Text=text;
				notification.Icon=new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("Valnerel.fim.ico"),16,16);
				notification.InitialDuration=20;
				notification.ResponseSubmitted +=new ResponseSubmittedEventHandler(notify_ResponseSubmitted);
				notification.Visible=true;
			} catch { }
		}
		/// <summary>
		/// Dismiss empties the collected text, so the next message starts a fresh popup body.
		/// </summary>
		private void notification_LeftSoftKeyClick(object sender,EventArgs e) {
			try {
				notification.Text="";
			} catch { }
		}
		private void notification_RightSoftKeyClick(object sender, EventArgs e) {
			try {
				notification.Text="";
				this.Show();
			} catch { }
		}
		private void notify_ResponseSubmitted(object sender, ResponseSubmittedEventArgs e) {
			try {
				notification.Visible=false;
				if (e.Response == "Show" || e.Response == "OK") {
					this.Show();
				} else if (e.Response.IndexOf("http://www.") != -1) {
					Navigate(e.Response.Replace("http://www.","http://m."));
					notification.Text="";
					this.Show();
				}
			} catch { }
		}

		/// <summary>
		/// Enters notify mode and tells the client that the app is minimized and does not need
		/// friend updates.
		/// </summary>
		private void FacebookIM_Deactivate(object sender, EventArgs e) {
			try {
				needNotify=true;
				if (facebook != null) {
					facebook.NeedFriendsUpdate=false;
					facebook.AppMinimized=true;
				}
				if (mostab != null)
					mostab.Dock=DockStyle.Fill;
			} catch {}
		}
		private void FacebookIM_Closed(object sender, EventArgs e) {
			Application.Exit();
		}
		private void menuItem7_Click(object sender, EventArgs e) {
			Minimize();
		}
		/// <summary>
		/// Gives the form a border and control box before asking the window manager to minimize it.
		/// </summary>
		private void Minimize() {
			try {
				this.FormBorderStyle=FormBorderStyle.FixedDialog;
				this.WindowState=FormWindowState.Normal;
				this.ControlBox=true;
				this.MinimizeBox=true;
				this.MaximizeBox=true;
			} catch { }
			Win32Window.ShowWindow(this.Handle,SW_MINIMIZED);
		}
		private void pictureBox2_Click_1(object sender, EventArgs e) {
			donate();
		}
		private void menuItem9_Click(object sender, EventArgs e) {
			Navigate("http://m.facebook.com");
		}
		public void valnerelMobi() {
			exBrowser("http://www.messenger-app.example");
		}
		private void labelVersion_Click(object sender, EventArgs e) {
			valnerelMobi();
		}

		/// <summary>
		/// The picture picker's filter is widened with video extensions. A video is uploaded
		/// through PostVideo with a progress bar on the list tab. Anything else is treated as a
		/// photo: it is previewed over the whole form, confirmed, and posted to the ID from getUid
		/// (the owner from the main menu, the chosen friend from a context menu).
		/// </summary>
		private void postPhoto_Click(object sender, EventArgs e) {
			if (facebook == null || facebook.Owner == null) {
				MessageBox.Show("Not connected!",this.Name);
				return;
			}
			string[] vidExtensions= {
				".3g2",".3gp",".3gpp",".asf",".avi",".flv",".m4v",".mkv",".mov",".mp4",".mpe",".mpeg",".mpeg",".mpg",".nsv",".ogm",".qt",".vob",".wmv"
			};
			List<string> ext=new List<string>(vidExtensions);
			string fN="";
			try {
				Microsoft.WindowsMobile.Forms.SelectPictureDialog fd=new Microsoft.WindowsMobile.Forms.SelectPictureDialog();
				foreach(string s in ext)
					fd.Filter+=";*"+s;
				if (fd.ShowDialog()==DialogResult.OK)
					fN=fd.FileName;
				else {
					this.Show();
					return;
				}
			} catch (Exception e2) {
				HandleException(e2);
				this.Show();
				return;
			}
			if (fN=="" || facebook==null) {
				this.Show();
				return;
			}
			this.Show();
			// The extension is lowercased before matching, so ".MP4" matches ".mp4".
			if (ext.Contains(System.IO.Path.GetExtension(fN).ToLowerInvariant())) {
				Label1.Text = "Uploading Video...";
				if (progressBar == null) {
					progressBar=new ProgressBar();
					listPanel.Controls.Add(progressBar);
					this.progressBar.Value=5;
					this.progressBar.Dock=DockStyle.Bottom;
					mostab.SelectedIndex=0;
					this.progressBar.BringToFront();
				}
				Show();
				Application.DoEvents();
				// When PostVideo returns false and the bar is still there, the failure is cleaned
				// up here. Otherwise ProgressBarUpdate removes the bar when the upload ends.
				if (!facebook.PostVideo(fN) && progressBar != null) {
					MessageBox.Show("Video Post Failed.", this.Name);
					Label1.Text = "";
					this.listPanel.Controls.Remove(progressBar);
					this.progressBar.Dispose();
					progressBar=null;
				}
                Show();
			} else {
				long uid=getUid(sender);
				if (uid == 0) return;
				System.Windows.Forms.PictureBox pb=null;
				try {
					pb=new PictureBox();
					Controls.Add(pb);
					pb.Image=new Bitmap(fN);
					pb.Dock=DockStyle.Fill;
					pb.BringToFront();
					if (MessageBox.Show("Post This Photo?",this.Name,MessageBoxButtons.YesNo,MessageBoxIcon.None,MessageBoxDefaultButton.Button1) != DialogResult.Yes) {
						if(pb!=null) { 
							pb.Parent=null;
							pb.Dispose();
						}
						return;
					}
				} catch {
					Controls.Remove(pb);
					pb.Dispose();
					pb=null;
					Label1.Text="Uploading Photo...";
					mostab.SelectedIndex=0;
					this.Show();
				}
				Application.DoEvents();
				if (uid != 0) {
					try {
						try {
							if (facebook.PostPicture(fN, uid))
								MessageBox.Show("Done.",this.Name);
							else
								MessageBox.Show("Failed.",this.Name);
						} catch { }
					} finally {
						if (Label1.Text == "Uploading Photo...")
							Label1.Text="";
						if(pb!=null) { 
							pb.Parent=null;
							pb.Dispose();
						}
					}
				}
			}
		}
		/// <summary>
		/// From a context menu this is the current chat tab's friend, or the list selection on tab
		/// 0, or null if there is neither. From any other menu it is the signed-in owner.
		/// </summary>
		private Valnerel.Types.BaseUserInformation getFriend(object sender) {
			FriendInformation f=null;
			if (((MenuItem)sender).Parent.GetType()==typeof(ContextMenu)) {
				if (mostab.SelectedIndex > 0)
					f=(FriendInformation)mostab.TabPages[mostab.SelectedIndex].Tag;
				else if (olv.SelectedIndex != -1)
					f=(FriendInformation)olv.SelectedItem.Value;
				else
					return null;
			} else
				return facebook.Owner;
			return f;
		}
		/// <summary>
		/// Returns 0 after telling the user, when no friend is selected; callers treat 0 as nothing
		/// to do.
		/// </summary>
		private long getUid(object sender) {
			long uid=0;
			Valnerel.Types.BaseUserInformation f=getFriend(sender);
			if (f != null) return f.UserID;
			MessageBox.Show("No Friend Selected", this.Name);
			return uid;
		}
		private void menuItemComposeMessage_Click(object sender, EventArgs e) {
			long uid=getUid(sender);
			try {
				if (uid != 0)
					Navigate("http://m.facebook.com/inbox/?compose&ids=" + uid + "#title");
			} catch { }
		}
		private void menuItem12_Click(object sender, EventArgs e) {
			long uid=getUid(sender);
			try {
				if (uid != 0)
					Navigate("http://m.facebook.com/profile.php?id=" + uid);
			} catch { }
		}
		/// <summary>
		/// Same pick, preview and confirm sequence as photo posting, but the file is sent through
		/// UploadProfilePicture. The status label is cleared only if it still shows the upload
		/// text.
		/// </summary>
		private void ProfilePic_Click(object sender, EventArgs e) {
			if (facebook == null || facebook.Owner == null) {
				MessageBox.Show("Not connected!",this.Name);
				return;
			}
			string fN="";
			Microsoft.WindowsMobile.Forms.SelectPictureDialog fd=new Microsoft.WindowsMobile.Forms.SelectPictureDialog();
			if (fd.ShowDialog() == DialogResult.OK)
				fN=fd.FileName;
			else{
				this.Show();
				return;
			}
			if (fN == "" || facebook == null) {
				this.Show();
				return;
			}
			this.Show();
			System.Windows.Forms.PictureBox pb=null;
			try {
				pb=new PictureBox();
				Controls.Add(pb);
				pb.Image=new Bitmap(fN);
				pb.Dock=DockStyle.Fill;
				pb.BringToFront();
				if (MessageBox.Show("Change Profile Picture?",this.Name,MessageBoxButtons.YesNo,MessageBoxIcon.None,MessageBoxDefaultButton.Button1) != DialogResult.Yes) {
					if(pb!=null) { 
						pb.Parent=null;
						pb.Dispose();
					}
					return;
				}
			} catch {
				Controls.Remove(pb);
				pb.Dispose();
				pb=null;
				Label1.Text="Uploading Photo...";
				mostab.SelectedIndex=0;
				this.Show();
			}
			try {
				try {
					if (facebook.UploadProfilePicture(fN))
						MessageBox.Show("Done.",this.Name);
					else
						MessageBox.Show("Failed.",this.Name);
				} catch { }
			} finally {
				if (Label1.Text == "Uploading Photo...")
					Label1.Text="";
				if (pb != null) {
					pb.Parent=null;
					pb.Dispose();
				}
			}
		}
		private void Settings_Click(object sender, EventArgs e) {
			OptionsPanel.Visible=!OptionsPanel.Visible;
			setOptionsPanel();
		}

		/// <summary>
		/// Brings the sign-in item's text into line with the screen: OK while the options show,
		/// Close on the web tab, Cancel while connecting, Disconnect while the heartbeat runs, and
		/// Sign In otherwise. menuItem1_Click dispatches on this text, so the two must stay in
		/// step.
		/// </summary>
		private void setOptionsPanel() {
			if (OptionsPanel.Visible) {
				signInMenuItem.Text="OK";
				OptionsPanel.BringToFront();
				RememberMeCheckBox.Focus();
			} else {
				mostab.Focus();
				if(mostab.TabPages[mostab.SelectedIndex].Name=="tabWeb")
					signInMenuItem.Text="Close";
				else {
					if (facebook!= null && (facebook.heartbeatThread != null || Label1.Text == "Connecting...")) {
						facebook.NeedFriendsUpdate=true;
						if (Label1.Text == "Connecting...")
							signInMenuItem.Text="Cancel";
						else
							signInMenuItem.Text="Disconnect";
					}
					else
						signInMenuItem.Text="Sign In";
				}
			}
		}

		private void menuItem10_Click(object sender, EventArgs e) {
			Navigate("http://www.messenger-app.example/?ver=" + Assembly.GetExecutingAssembly().GetName().Version.ToString());
		}

		/// <summary>
		/// The label's own text tells which action applies. Remove clears the sound. Select opens
		/// the dialog and plays the chosen file as a test, and cancelling the dialog leaves no
		/// sound set.
		/// </summary>
		private void labelSound_Click(object sender, EventArgs e) {
			if (labelSound.Text.ToUpper().IndexOf("REMOVE") != -1) {
				Sound = null;
				labelSound.Text = "Select Incoming Message Sound";
			} else {
				if (this.openWavDialog != null) {
					if (this.openWavDialog.ShowDialog()==DialogResult.OK) {
						Sound = openWavDialog.FileName;
						labelSound.Text = "Remove Incoming Message Sound";
						PlayNotify();
					} else
						Sound = null;
				}
			}
		}

		private void button1_Click_1(object sender, EventArgs e) {
			mostab.SelectedIndex = 0;
		}

		/// <summary>
		/// For each friend tab, the friend is looked up by name in the current list, and only the
		/// first match counts as online or not. An existing banner Label is removed when the friend
		/// is online. found is set to true once a banner has been seen, so a new "Ann is offline."
		/// banner is added only when the friend is offline and the tab has none.
		/// </summary>
		private void checkTabs()
		{
			if (mostab.TabPages.Count < 2) return;
			foreach (Panel p in mostab.TabPages) {
				FriendInformation f=null;
				if(p.Tag!=null)
					f=(FriendInformation)p.Tag;
				if (f != null) {
					bool found = false;
					foreach (FriendInformation ff in facebook.Friends) {
						if (ff.Name == f.Name) {
							if (ff.ChatStatus != ChatStatus.Offline) {
								found = true;
								break;
							} else
								break;
						}
					}
					foreach (Control c in p.Controls) {
						if (c.GetType() == typeof(System.Windows.Forms.Label)) {
							if(found) {
								p.Controls.Remove(c);
								c.Dispose();
							}
							found=true;
							break;
						}
					}
					if (!found) {
						System.Windows.Forms.Label l=new System.Windows.Forms.Label();
						l.Size = Label1.Size;
						p.Controls.Add(l);
						l.Dock=DockStyle.Bottom;
						l.BackColor=SystemColors.ControlDarkDark;
						l.ForeColor=Color.White;
						l.Font=Label1.Font;
						l.Text=f.Name.Split(' ')[0] + " is offline.";
						}
				}
			}
		}
		private void menuItem14_Click(object sender, EventArgs e) {
			Navigate("http://m.facebook.com/friends.php?p=#title");
		}

		private void pictureBox1_Click_1(object sender, EventArgs e) {
			valnerelMobi();
		}

		private void linkLabel2_Click(object sender, EventArgs e) {
			donate();
		}

		private void checkBoxOffline_CheckStateChanged(object sender, EventArgs e) {
			if(facebook!=null)
				facebook.showOffline = !checkBoxOffline.Checked;
		}

		/// <summary>
		/// Runs on its own thread: vibration on, an 800 ms pause, vibration off.
		/// </summary>
		private void vibrate() {
			Valnerel.Win32.Core.SetVibrate(true);
			Thread.Sleep(800);
			Valnerel.Win32.Core.SetVibrate(false);
		}

		private void button1_Click_2(object sender, EventArgs e) {
			OptionsPanel.Visible=false;
			setOptionsPanel();
			setRegValues();
		}

		/// <summary>
		/// Opens or reuses the chat tab for the clicked friend, selects it and focuses its writable
		/// input box. Errors are shown to the user.
		/// </summary>
		private void olv_SelectedItemClicked(object sender, EventArgs e) {
			try {
				if (olv == null || olv.Count == 0) return;
				Panel p=UserTabHandler((FriendInformation)olv.SelectedItem.Value,false);
				if (p != null) {
					mostab.SelectedIndex=mostab.TabPages.IndexOf(p);
					foreach (Control c in p.Controls) {
						if (c.GetType() == typeof(TextBox) && !((TextBox)c).ReadOnly) {
							((TextBox)c).Focus();
						}
					}
				}
			} catch (Exception ex) {
				HandleException(ex);
			}
		}

		/// <summary>
		/// Opens the notifications page and, if any were pending, marks them read and clears the
		/// badge count.
		/// </summary>
		private void menuItem16_Click(object sender, EventArgs e) {
			Navigate("http://m.facebook.com/notifications.php#title");
			if (mostab.Owner != null && mostab.Owner.Notifications > 0) {
				if (facebook != null)
					facebook.NotificationsRead();
				mostab.Owner.Notifications=0;
				mostab.Refresh();
			}
		}

		private void menuItem18_Click(object sender, EventArgs e) {
			aboutFrm af=new aboutFrm();
			af.Tag=this;
			af.Show();
		}

		/// <summary>
		/// Passes the grouping choice to the client and rebuilds the list at once as a fetching
		/// pass.
		/// </summary>
		private void CheckBoxShowGroups_CheckStateChanged(object sender, EventArgs e) {
			if (facebook != null) {
				facebook.useLists = CheckBoxShowGroups.Checked ? true : false;
				updateFriend(new FriendUpdatedEventArgs(null, null), true);
			}
		}
		/// <summary>
		/// Full screen toggles only when the double-click falls to the right of the tab headers.
		/// With 3 tabs 80 pixels wide, the pointer must be past x = 240.
		/// </summary>
		private void mostab_DoubleClick(object sender, EventArgs e) {
			if (System.Windows.Forms.Control.MousePosition.X > mostab.TabPages.Count*mostab.itemWidth) {
				checkBoxFullScreen=!checkBoxFullScreen;
			}
		}
		/// <summary>
		/// The options panel is brought forward again because the full screen change can bring
		/// other controls in front of it.
		/// </summary>
		private void checkBox1_CheckStateChanged(object sender, EventArgs e) {
			OptionsPanel.BringToFront();
			checkBoxFullScreen=((CheckBox)sender).Checked;
		}
		private void fim_Load(object sender, EventArgs e) {
			mostab.redraw();
		}
		private void fim_Resize(object sender, EventArgs e) {
			// Mono's Menu setter gives the form the last ClientSize set: keep that the size it has now.
			ClientSize = ClientSize;
		}

		/// <summary>
		/// The first call creates the ad label under the tab bar and configures it while holding a
		/// lock on it. Later calls fetch a new ad only if the label reports needAd. Any failure is
		/// shown to the user.
		/// </summary>
		private void createAd(Control parent) {
			adReq++;
			try {
				if (this.mostab.Ad == null) {
					this.mostab.Ad=new AdLabel();
					System.Threading.Monitor.Enter(this.mostab.Ad);
					try {
						this.mostab.Ad.Navigate+=new EventHandler(ad_Navigate);
						// The ad is 85% of the bar height, so a 40-pixel bar gives a 34-pixel ad.
						this.mostab.Ad.Height=(int)(this.mostab.barHeight * 0.85);
						this.mostab.Ad.Top=this.mostab.barHeight;
						this.mostab.Ad.Width=this.mostab.Width;
						this.mostab.Ad.Anchor=((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right));
						this.mostab.Ad.Name="ad";
						parent.Controls.Add(this.mostab.Ad);
						parent.Controls.SetChildIndex(this.mostab.Ad,0);
					} finally {
						System.Threading.Monitor.Exit(this.mostab.Ad);
					}
				} else {
					System.Threading.Monitor.Enter(this.mostab.Ad);
					try {
						if (this.mostab.Ad.needAd) this.mostab.Ad.getAd();
					} finally {
						System.Threading.Monitor.Exit(this.mostab.Ad);
					}
				}
			} catch (Exception e) {
				HandleException(e);
			}
		}
		/// <summary>
		/// The ad's browser is detached and reused as the web tab's browser. The ad label is then
		/// removed and disposed, NeedAd is cleared so no new ad is requested, and the web tab is
		/// selected.
		/// </summary>
		private void ad_Navigate(object sender, EventArgs e) {
			NeedAd=false;
			Valnerel.Controls.Browser.WebBrowser wb=((AdLabel)sender).wb;
			((AdLabel)sender).Controls.Remove(((AdLabel)sender).wb);
			((AdLabel)sender).wb=null;
			addTabWeb(wb);
			this.mostab.Controls.Remove(((AdLabel)sender));
			((AdLabel)sender).Dispose();
			this.mostab.Ad=null;
			this.mostab.SelectedIndex=this.mostab.TabPages.Count - 1;
		}

		private void menuItem17_Click_2(object sender, EventArgs e) {
            if (webBrowser1 != null)
                webBrowser1.GoBack();
        }

		private void menuItem19_Click(object sender, EventArgs e) {
			Navigate("http://m.facebook.com/stories.php?tab=3");
		}

		private void checkBoxStatusFeed_CheckStateChanged(object sender, EventArgs e) {
			if(facebook!=null)
				facebook.statusFeed=checkBoxStatusFeed.Checked;
        }

		private void menuItem20_Click_1(object sender, EventArgs e) {

		}

		private void menuItemEvents_Click(object sender, EventArgs e) {
			Navigate("http://m.facebook.com/eventhome.php#title");
		}

		private void menuItemInbox_Click(object sender, EventArgs e) {
			inbox();
		}

		/// <summary>
		/// Web tab context menu, built on first use and reused afterwards.
		/// </summary>
		private System.Windows.Forms.ContextMenu ct=null;
		/// <summary>
		/// On the web tab it shows the browser menu. On a chat tab it runs the friend menu's popup
		/// logic and the Status relabelling directly, then shows that menu at the pointer.
		/// </summary>
		private void mostab_ShowContextMenu(object sender, EventArgs e) {
			try {
			if (mostab.TabPages[mostab.SelectedIndex].Name == "tabWeb") {
				if (ct == null) {
					ct=new ContextMenu();
					MenuItem mi=new MenuItem();
					mi.Text="Back";
					mi.Click+=new EventHandler(mi_Click);
					ct.MenuItems.Add(mi);
					mi=new MenuItem();
					mi.Click+=new EventHandler(mi_Click);
					mi.Text="Refresh";
					ct.MenuItems.Add(mi);
					mi=new MenuItem();
					mi.Click+=new EventHandler(mi_Click);
					mi.Text="Zoom In";
					ct.MenuItems.Add(mi);
					mi=new MenuItem();
					mi.Click+=new EventHandler(mi_Click);
					mi.Text="Zoom Out";
					ct.MenuItems.Add(mi);
					mi=new MenuItem();
					mi.Click+=new EventHandler(mi_Click);
					mi.Text="Open In New Window";
					ct.MenuItems.Add(mi);
					mi=new MenuItem();
					mi.Click+=new EventHandler(mi_Click);
					mi.Text="Close";
					ct.MenuItems.Add(mi);
				}
				 ct.Show(this,new Point(Control.MousePosition.X,Control.MousePosition.Y));
			} else if (mostab.SelectedIndex > 0) {
				this.contextMenu1_Popup(contextMenu1, e);
				if(contextMenu1.MenuItems[contextMenu1.MenuItems.Count-1].Text=="Status")
					this.menuItemStatusMenu_Popup(contextMenu1.MenuItems[contextMenu1.MenuItems.Count-1],e);
				this.contextMenu1.Show(this, new Point(Control.MousePosition.X,Control.MousePosition.Y));
			}} catch {}
		}
		/// <summary>
		/// Dispatches on the item text and does nothing without a browser. Zoom stays between 0 and
		/// 4, so Zoom In at 4 and Zoom Out at 0 are ignored.
		/// </summary>
		private void mi_Click(object sender, EventArgs e) {
			if (this.webBrowser1 != null) {
				switch(((MenuItem)sender).Text) {
					case "Back":
						this.webBrowser1.GoBack();
						break;
					case "Refresh":
						this.webBrowser1.Refresh();
						break;
					case "Zoom In":
						if (browserZoom >= 4) return;
						this.browserZoom++;
						this.webBrowser1.Zoom(this.browserZoom);
						break;
					case "Zoom Out":
						if (browserZoom <= 0) return;
						this.browserZoom--;
						this.webBrowser1.Zoom(this.browserZoom);
						break;
					case "Open In New Window":
						this.exBrowser(webBrowser1.Url);
						break;
					case "Close":
						closeTabWab();
						break;
				}
			}
		}
		/// <summary>
		/// Examples: 50 hours ago gives "2 days ago", 30 hours "1 day ago", 5 h 10 min "5 hours
		/// ago", 90 min "about an hour ago", 10 min "10 minutes ago". Anything under 2 minutes, a
		/// time in the future included, gives "about a minute ago".
		/// </summary>
		public static string relative_time(DateTime dt) {
			string time_string = null;
			TimeSpan diff = DateTime.Now - dt;
			if (diff.TotalDays >= 2)
				time_string = diff.Days + " days ago";
			else if (Math.Floor(diff.TotalDays) == 1)
				time_string = "1 day ago";
			else if (diff.TotalHours >= 2)
				time_string = diff.Hours + " hours ago";
			else if (Math.Floor(diff.TotalHours) == 1)
				time_string = "about an hour ago";
			else if (diff.TotalMinutes >= 2)
				time_string = diff.Minutes + " minutes ago";
			else
				time_string = "about a minute ago";
			return time_string;
		}

		/// <summary>
		/// Index 2 is the default size, and each step changes it by one point: with a default of 9,
		/// index 0 gives 7 and index 4 gives 11. Sizes below 1 become 1, and an unchanged size does
		/// nothing.
		/// </summary>
		private void comboBox1_SelectedIndexChanged(object sender, EventArgs e) {
			float f=this.defaultFontSize + (this.comboBoxFontSize.SelectedIndex - 2);
			if (f == this.Font.Size) return;
			if (f < 1) f=1;
			this.ChangeFormFonts(f);
		}

		/// <summary>
		/// Sets the new font on the form, then walks every child control recursively. Browser
		/// subtrees are skipped, and a control that refuses the font is passed over.
		/// </summary>
		public void ChangeFormFonts(float size) {
			this.Font=new Font(this.Font.Name,size,this.Font.Style);
			foreach (Control c in this.Controls) {
				this.ChangeControlsFonts(c);
			}
		}
		private void ChangeControlsFonts(Control container) {
			if (container.GetType()==typeof(Valnerel.Controls.Browser.WebBrowser)) return;
			try {
				container.Font=this.Font;
			} catch { }
			foreach (Control c in container.Controls) {
				this.ChangeControlsFonts(c);
			}
		}
	}
}
