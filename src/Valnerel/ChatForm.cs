/*
 * Main window of a Windows Mobile chat client. It is a tab strip: the first page lists friends,
 * each open conversation gets its own page, and an optional embedded browser page comes last.
 * Sign-in creates a FacebookClient and logs in on a worker thread. The client raises events on
 * background threads, and each handler re-runs itself on the UI thread through a stored delegate
 * and Control.Invoke, skipping that once closing is set. Options, credentials and session data are
 * kept under one registry key, read at start-up and written on OK and on exit. The text of
 * signInMenuItem doubles as the state that decides what its click does.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using System.Net.Mime;
using System.Text;
using System.Web;
using System.Security.Cryptography;
using Microsoft.WindowsMobile.Forms;
using Microsoft.WindowsCE.Forms;
using Valnerel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Microsoft.WindowsMobile.PocketOutlook;
using Valnerel.Types;
using Valnerel.Win32;
using System.Drawing.Imaging;
using Valnerel.Controls;


namespace Valnerel
{
	public class ChatForm : System.Windows.Forms.Form
	{
        private const int SW_MINIMIZED = 6;
		const int SW_NORMAL = 1;
		/// <summary>
		/// Registry path under HKEY_CURRENT_USER; getRegValues, setRegValues, getFbReg and
		/// clearFbReg all read and write here.
		/// </summary>
		private const string regKey = "Software\\valnerel.mobi\\fim";
		private const bool demo = false;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem signInMenuItem;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MainMenu mainMenuChat;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem16;
		private System.Windows.Forms.MenuItem menuItem5;
		private System.Windows.Forms.MenuItem menuItem6;
		private System.Windows.Forms.MenuItem menuItem7;
		private System.Windows.Forms.MenuItem menuItem8;
		private System.Windows.Forms.MenuItem menuItemHome;
		private System.Windows.Forms.MenuItem menuItemValnerel;
		private System.Windows.Forms.MenuItem menuItem11;
		private System.Windows.Forms.MenuItem menuCamera;
		private System.Windows.Forms.MenuItem menuFile;
		private System.Windows.Forms.ContextMenu contextMenu1;
		private System.Windows.Forms.ContextMenu contextMenuCopy;
		private System.Windows.Forms.MenuItem menuItem12;
		private System.Windows.Forms.MenuItem menuItem13;
		private System.Windows.Forms.MenuItem menuItemAttachPhoto;
		private System.Windows.Forms.MenuItem menuItemComposeMessage;
		private System.Windows.Forms.MenuItem menuProfilePic;
		private System.Windows.Forms.MenuItem menuItem15;
		private System.Windows.Forms.OpenFileDialog openWavDialog;
		private System.Windows.Forms.Panel listPanel;
		private Valnerel.Controls.KListControl olv;
		private Valnerel.Controls.Label Label1;
		private System.Windows.Forms.TextBox textBoxStatus;
		private System.Windows.Forms.Panel tabWeb;
		private Valnerel.Controls.Browser.WebBrowser webBrowser1;
		private Valnerel.Controls.Tabs mostab;
		private System.Windows.Forms.MenuItem menuItemPhonebook;
		private System.Windows.Forms.MenuItem menuItemNotifications;
		private System.Windows.Forms.MenuItem menuItem18;
		private System.Windows.Forms.Panel OptionsPanel;
		private System.Windows.Forms.CheckBox checkBoxFull;
		private System.Windows.Forms.CheckBox checkBoxAutoLoadHistory;
		private System.Windows.Forms.CheckBox CheckBoxShowGroups;
		private System.Windows.Forms.TextBox PasswordTextBox;
		private System.Windows.Forms.TextBox EmailTextBox;
		private System.Windows.Forms.CheckBox checkBoxVibrate;
		private System.Windows.Forms.CheckBox checkBoxOffline;
		private System.Windows.Forms.CheckBox checkBoxMobile;
		private System.Windows.Forms.CheckBox CheckBoxNotify;
		private System.Windows.Forms.CheckBox checkBoxAutoSign;
		private System.Windows.Forms.CheckBox RememberMeCheckBox;
		private System.Windows.Forms.CheckBox CheckBoxExBroweser;
		private System.Windows.Forms.CheckBox CheckBoxEnterSend;
		private System.Windows.Forms.MenuItem menuItemStatusUpdates;
		private System.Windows.Forms.CheckBox checkBoxStatusFeed;
		private System.Windows.Forms.LinkLabel labelSound;
		private System.Windows.Forms.MenuItem menuItemInbox;
		private System.Windows.Forms.MenuItem menuItemEvents;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.MenuItem menuItem9;
		private System.Windows.Forms.ComboBox comboBoxFontSize;

		/// <summary>
		/// Null while signed out. connect sets it; cancel, login failure, a changed email and exit
		/// clear it. Many handlers return early while it is null.
		/// </summary>
		private FacebookClient facebook;
		private string gender;
		/// <summary>
		/// Delegates used to marshal client events back onto the UI thread. The constructor creates
		/// them before any connection can raise events.
		/// </summary>
		private AddMessageDelegate addMessageDelegate;
		private UpdateChatInfoDelegate updateChatInfoDelegate;
		private UpdateFriendDelegate updateFriendDelegate;
		private ProgressBarDelegate progressBarDelegate;
		private UpdateOwnerDelegate updateOwnerDelegate;
		/// <summary>
		/// Path of a .wav file played on incoming messages; null means no sound.
		/// </summary>
		private string Sound;
		/// <summary>
		/// True while the form is deactivated. Then notify shows pop-ups, each new chat line
		/// minimizes the window again, and switching tabs doesn't move focus into the input box.
		/// </summary>
		private bool needNotify;
		private NotificationWithSoftKeys notification;
		private Microsoft.WindowsCE.Forms.InputPanel inputPanel1;
		private System.Windows.Forms.ProgressBar progressBar;
		/// <summary>
		/// Set from connect until updateOwner runs on the UI thread or the user cancels. connect
		/// returns early while it is set, so only one login runs at a time.
		/// </summary>
		private Thread connectThread;
		private bool fullScreen;
		private bool NeedPlugin;
		private plugin Plugin;
		/// <summary>
		/// Number of friends not offline, counted in the last full list rebuild in updateFriend.
		/// </summary>
		private int online;
		/// <summary>
		/// Set first by closeFacebookIM. Background callbacks check it and skip Invoke, so nothing
		/// is marshalled onto a closing form.
		/// </summary>
		private bool closing;
		private int sendTick;
		/// <summary>
		/// True while a conversation's input box has focus; FacebookIM_KeyUp then leaves the arrow
		/// keys to the text box instead of switching tabs.
		/// </summary>
		private bool tbfocus;

		/// <summary>
		/// Native call that fills deviceIDOuput with a device identifier derived from the
		/// application data passed in; GetUniqueDeviceID wraps it.
		/// </summary>
		[DllImport("coredll.dll")]
		private static extern int GetDeviceUniqueID([In, Out] byte[] appdata,
			int cbApplictionData,
			int dwDeviceIDVersion,
			[In, Out] byte[] deviceIDOuput,
			out uint pcbDeviceIDOutput);

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the menus, the options panel and the tab control. It suspends layout on the
		/// panels and the form but doesn't resume it; the finally block in InitWMPRO does that
		/// after the context menus are added, so the two must run in that order.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.signInMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuItem8 = new System.Windows.Forms.MenuItem();
			this.menuItemHome = new System.Windows.Forms.MenuItem();
			this.menuItemNotifications = new System.Windows.Forms.MenuItem();
			this.menuItemStatusUpdates = new System.Windows.Forms.MenuItem();
			this.menuItemPhonebook = new System.Windows.Forms.MenuItem();
			this.menuItemInbox = new System.Windows.Forms.MenuItem();
			this.menuItemEvents = new System.Windows.Forms.MenuItem();
			this.menuItemValnerel = new System.Windows.Forms.MenuItem();
			this.menuItem11 = new System.Windows.Forms.MenuItem();
			this.menuProfilePic = new System.Windows.Forms.MenuItem();
			this.menuItem15 = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem13 = new System.Windows.Forms.MenuItem();
			this.menuItem6 = new System.Windows.Forms.MenuItem();
			this.menuItem9 = new System.Windows.Forms.MenuItem();
			this.menuItem7 = new System.Windows.Forms.MenuItem();
			this.menuItem18 = new System.Windows.Forms.MenuItem();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.menuCamera = new System.Windows.Forms.MenuItem();
			this.menuFile = new System.Windows.Forms.MenuItem();
			this.mainMenuChat = new System.Windows.Forms.MainMenu();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.panel1 = new System.Windows.Forms.Panel();
			this.OptionsPanel = new System.Windows.Forms.Panel();
			this.comboBoxFontSize = new System.Windows.Forms.ComboBox();
			this.label2 = new System.Windows.Forms.Label();
			this.labelSound = new System.Windows.Forms.LinkLabel();
			this.checkBoxStatusFeed = new System.Windows.Forms.CheckBox();
			this.CheckBoxExBroweser = new System.Windows.Forms.CheckBox();
			this.checkBoxFull = new System.Windows.Forms.CheckBox();
			this.checkBoxAutoLoadHistory = new System.Windows.Forms.CheckBox();
			this.CheckBoxShowGroups = new System.Windows.Forms.CheckBox();
			this.PasswordTextBox = new System.Windows.Forms.TextBox();
			this.EmailTextBox = new System.Windows.Forms.TextBox();
			this.checkBoxVibrate = new System.Windows.Forms.CheckBox();
			this.checkBoxOffline = new System.Windows.Forms.CheckBox();
			this.checkBoxMobile = new System.Windows.Forms.CheckBox();
			this.CheckBoxNotify = new System.Windows.Forms.CheckBox();
			this.checkBoxAutoSign = new System.Windows.Forms.CheckBox();
			this.RememberMeCheckBox = new System.Windows.Forms.CheckBox();
			this.CheckBoxEnterSend = new System.Windows.Forms.CheckBox();
			this.mostab = new Valnerel.Controls.Tabs();
			this.textBoxStatus = new System.Windows.Forms.TextBox();
			this.listPanel = new System.Windows.Forms.Panel();
			this.menuItem12 = new System.Windows.Forms.MenuItem();
			this.menuItem16 = new System.Windows.Forms.MenuItem();
			this.menuItemAttachPhoto = new System.Windows.Forms.MenuItem();
			this.menuItemComposeMessage = new System.Windows.Forms.MenuItem();
			this.Label1 = new Valnerel.Controls.Label();
			this.olv = new Valnerel.Controls.KListControl();
			this.panel1.SuspendLayout();
			this.OptionsPanel.SuspendLayout();
			this.listPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.signInMenuItem);
			this.mainMenu1.MenuItems.Add(this.menuItem2);
			// 
			// signInMenuItem
			// 
			this.signInMenuItem.Text = "Sign In";
			this.signInMenuItem.Click += new System.EventHandler(this.menuItem1_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.MenuItems.Add(this.menuItem8);
			this.menuItem2.MenuItems.Add(this.menuItem11);
			this.menuItem2.MenuItems.Add(this.menuItem1);
			this.menuItem2.MenuItems.Add(this.menuItem16);
			this.menuItem2.MenuItems.Add(this.menuItem6);
			this.menuItem2.MenuItems.Add(this.menuItem9);
			this.menuItem2.MenuItems.Add(this.menuItem7);
			this.menuItem2.MenuItems.Add(this.menuItem18);
			this.menuItem2.MenuItems.Add(this.menuItem5);
			this.menuItem2.Text = "Menu";
			// 
			// menuItem8
			// 
			this.menuItem8.MenuItems.Add(this.menuItemHome);
			this.menuItem8.MenuItems.Add(this.menuItemNotifications);
			this.menuItem8.MenuItems.Add(this.menuItemStatusUpdates);
			this.menuItem8.MenuItems.Add(this.menuItemInbox);
			this.menuItem8.MenuItems.Add(this.menuItemEvents);
			this.menuItem8.MenuItems.Add(this.menuItemPhonebook);
			this.menuItem8.MenuItems.Add(this.menuItemValnerel);
			this.menuItem8.Text = "Web";
			// 
			// menuItemHome
			// 
			this.menuItemHome.Text = "Home";
			this.menuItemHome.Click += new System.EventHandler(this.menuItem9_Click);
			// 
			// menuItemNotifications
			// 
			this.menuItemNotifications.Text = "Notifications";
			this.menuItemNotifications.Click += new System.EventHandler(this.menuItem16_Click);
			// 
			// menuItemStatusUpdates
			// 
			this.menuItemStatusUpdates.Text = "Status Updates";
			this.menuItemStatusUpdates.Click += new System.EventHandler(this.menuItem19_Click);
			// 
			// menuItemPhonebook
			// 
			this.menuItemPhonebook.Text = "Friends";
			this.menuItemPhonebook.Click += new System.EventHandler(this.menuItem14_Click);
			// 
			// menuItemInbox
			// 
			this.menuItemInbox.Text = "Inbox";
			this.menuItemInbox.Click += new System.EventHandler(this.menuItemInbox_Click);
			// 
			// menuItemEvents
			// 
			this.menuItemEvents.Text = "Events";
			this.menuItemEvents.Click += new System.EventHandler(this.menuItemEvents_Click);
			// 
			// menuItemValnerel
			// 
			this.menuItemValnerel.Text = "Valnerel.Mobi";
			this.menuItemValnerel.Click += new System.EventHandler(this.menuItem10_Click);
			// 
			// menuItem11
			// 
			this.menuItem11.MenuItems.Add(this.menuProfilePic);
			this.menuItem11.MenuItems.Add(this.menuItem15);
			this.menuItem11.Text = "Camera";
			// 
			// menuProfilePic
			// 
			this.menuProfilePic.Text = "Profile Picture";
			this.menuProfilePic.Click += new System.EventHandler(this.ProfilePic_Click);
			// 
			// menuItem15
			// 
			this.menuItem15.Text = "Wall Post";
			this.menuItem15.Click += new System.EventHandler(this.postPhoto_Click);
			// 
			// menuItem1
			// 
			this.menuItem1.Text = "Update Status";
			this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click_1);
			// 
			// menuItem16
			// 
			this.menuItem16.Text = "Search";
			this.menuItem16.Click += new System.EventHandler(this.menuItem1Search);
			// 
			// menuItem6
			// 
			this.menuItem6.Text = "Settings";
			this.menuItem6.Click += new System.EventHandler(this.Settings_Click);
			// 
			// menuItem9
			// 
			this.menuItem9.Text = "-";
			// 
			// menuItem7
			// 
			this.menuItem7.Text = "Minimize";
			this.menuItem7.Click += new System.EventHandler(this.menuItem7_Click);
			// 
			// menuItem18
			// 
			this.menuItem18.Text = "About";
			this.menuItem18.Click += new System.EventHandler(this.menuItem18_Click);
			// 
			// menuItem5
			// 
			this.menuItem5.Text = "Exit";
			this.menuItem5.Click += new System.EventHandler(this.menuItem5_Click);
			// 
			// menuCamera
			// 
			this.menuCamera.Text = "Camera";
			// 
			// menuFile
			// 
			this.menuFile.Text = "File";
			// 
			// mainMenuChat
			// 
			this.mainMenuChat.MenuItems.Add(this.menuItem3);
			this.mainMenuChat.MenuItems.Add(this.menuItem4);
			// 
			// menuItem3
			// 
			this.menuItem3.Text = "Send";
			this.menuItem3.Click += new System.EventHandler(this.menuItem3_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Text = "Close";
			this.menuItem4.Click += new System.EventHandler(this.menuItem4_Click);
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.OptionsPanel);
			this.panel1.Controls.Add(this.mostab);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(480, 536);
			// 
			// OptionsPanel
			// 
			this.OptionsPanel.AutoScroll = true;
			this.OptionsPanel.BackColor = System.Drawing.Color.White;
			this.OptionsPanel.Controls.Add(this.comboBoxFontSize);
			this.OptionsPanel.Controls.Add(this.label2);
			this.OptionsPanel.Controls.Add(this.CheckBoxEnterSend);
			this.OptionsPanel.Controls.Add(this.labelSound);
			this.OptionsPanel.Controls.Add(this.checkBoxStatusFeed);
			this.OptionsPanel.Controls.Add(this.CheckBoxExBroweser);
			this.OptionsPanel.Controls.Add(this.checkBoxFull);
			this.OptionsPanel.Controls.Add(this.checkBoxAutoLoadHistory);
			this.OptionsPanel.Controls.Add(this.CheckBoxShowGroups);
			this.OptionsPanel.Controls.Add(this.PasswordTextBox);
			this.OptionsPanel.Controls.Add(this.EmailTextBox);
			this.OptionsPanel.Controls.Add(this.checkBoxVibrate);
			this.OptionsPanel.Controls.Add(this.checkBoxOffline);
			this.OptionsPanel.Controls.Add(this.checkBoxMobile);
			this.OptionsPanel.Controls.Add(this.CheckBoxNotify);
			this.OptionsPanel.Controls.Add(this.checkBoxAutoSign);
			this.OptionsPanel.Controls.Add(this.RememberMeCheckBox);
			this.OptionsPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.OptionsPanel.Location = new System.Drawing.Point(0, 0);
			this.OptionsPanel.Name = "OptionsPanel";
			this.OptionsPanel.Size = new System.Drawing.Size(458, 536);
			this.OptionsPanel.Visible = false;
			// 
			// comboBoxFontSize
			// 
			this.comboBoxFontSize.Items.Add("Smallest");
			this.comboBoxFontSize.Items.Add("Smaller");
			this.comboBoxFontSize.Items.Add("Default");
			this.comboBoxFontSize.Items.Add("Larger");
			this.comboBoxFontSize.Items.Add("Largest");
			this.comboBoxFontSize.Location = new System.Drawing.Point(185, 650);
			this.comboBoxFontSize.Name = "comboBoxFontSize";
			this.comboBoxFontSize.Size = new System.Drawing.Size(158, 41);
			this.comboBoxFontSize.TabIndex = 13;
			this.comboBoxFontSize.SelectedIndex = 2;
			this.comboBoxFontSize.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(22, 656);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(125, 35);
			this.label2.Text = "Font Size";
			// 
			// labelSound
			// 
			this.labelSound.Location = new System.Drawing.Point(5, 710);
			this.labelSound.Name = "labelSound";
			this.labelSound.Size = new System.Drawing.Size(441, 36);
			this.labelSound.TabIndex = 15;
			this.labelSound.Text = "Select Incoming Message Sound";
			this.labelSound.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			this.labelSound.Click += new System.EventHandler(this.labelSound_Click);
			// 
			// checkBoxStatusFeed
			// 
			this.checkBoxStatusFeed.Location = new System.Drawing.Point(22, 384);
			this.checkBoxStatusFeed.Name = "checkBoxStatusFeed";
			this.checkBoxStatusFeed.Size = new System.Drawing.Size(334, 38);
			this.checkBoxStatusFeed.TabIndex = 9;
			this.checkBoxStatusFeed.Text = "Status Feed";
			this.checkBoxStatusFeed.CheckStateChanged += new System.EventHandler(this.checkBoxStatusFeed_CheckStateChanged);
			// 
			// CheckBoxExBroweser
			// 
			this.CheckBoxExBroweser.Location = new System.Drawing.Point(22, 560);
			this.CheckBoxExBroweser.Name = "CheckBoxExBroweser";
			this.CheckBoxExBroweser.Size = new System.Drawing.Size(358, 38);
			this.CheckBoxExBroweser.TabIndex = 13;
			this.CheckBoxExBroweser.Text = "Use External Browser";
			// 
			// CheckBoxEnterSend
			// 
			this.CheckBoxEnterSend.Location = new System.Drawing.Point(22, 604);
			this.CheckBoxEnterSend.Name = "CheckBoxEnterSend";
			this.CheckBoxEnterSend.Size = new System.Drawing.Size(358, 38);
			this.CheckBoxEnterSend.TabIndex = 14;
			this.CheckBoxEnterSend.Text = "Enter Key Sends Message";
			// 
			// checkBoxFull
			// 
			this.checkBoxFull.Location = new System.Drawing.Point(22, 516);
			this.checkBoxFull.Name = "checkBoxFull";
			this.checkBoxFull.Size = new System.Drawing.Size(283, 38);
			this.checkBoxFull.TabIndex = 12;
			this.checkBoxFull.Text = "Full Screen";
			this.checkBoxFull.CheckStateChanged += new System.EventHandler(this.checkBox1_CheckStateChanged);
			// 
			// checkBoxAutoLoadHistory
			// 
			this.checkBoxAutoLoadHistory.Location = new System.Drawing.Point(22, 340);
			this.checkBoxAutoLoadHistory.Name = "checkBoxAutoLoadHistory";
			this.checkBoxAutoLoadHistory.Size = new System.Drawing.Size(350, 36);
			this.checkBoxAutoLoadHistory.TabIndex = 8;
			this.checkBoxAutoLoadHistory.Text = "View Previous Conversations";
			// 
			// CheckBoxShowGroups
			// 
			this.CheckBoxShowGroups.Location = new System.Drawing.Point(22, 298);
			this.CheckBoxShowGroups.Name = "CheckBoxShowGroups";
			this.CheckBoxShowGroups.Size = new System.Drawing.Size(312, 38);
			this.CheckBoxShowGroups.TabIndex = 7;
			this.CheckBoxShowGroups.Text = "Show Friend Lists";
			this.CheckBoxShowGroups.CheckStateChanged += new System.EventHandler(this.CheckBoxShowGroups_CheckStateChanged);
			// 
			// PasswordTextBox
			// 
			this.PasswordTextBox.ForeColor = System.Drawing.SystemColors.InactiveBorder;
			this.PasswordTextBox.Location = new System.Drawing.Point(42, 60);
			this.PasswordTextBox.MaxLength = 30;
			this.PasswordTextBox.Name = "PasswordTextBox";
			this.PasswordTextBox.Size = new System.Drawing.Size(312, 41);
			this.PasswordTextBox.TabIndex = 3;
			this.PasswordTextBox.Text = "Facebook Password";
			this.PasswordTextBox.GotFocus += new System.EventHandler(this.EmailTextBox_GotFocus);
			this.PasswordTextBox.LostFocus += new System.EventHandler(this.PasswordTextBox_LostFocus);
			// 
			// EmailTextBox
			// 
			this.EmailTextBox.ForeColor = System.Drawing.SystemColors.InactiveBorder;
			this.EmailTextBox.Location = new System.Drawing.Point(42, 13);
			this.EmailTextBox.MaxLength = 100;
			this.EmailTextBox.Name = "EmailTextBox";
			this.EmailTextBox.Size = new System.Drawing.Size(312, 41);
			this.EmailTextBox.TabIndex = 2;
			this.EmailTextBox.Text = "Facebook Email";
			this.EmailTextBox.GotFocus += new System.EventHandler(this.EmailTextBox_GotFocus);
			this.EmailTextBox.LostFocus += new System.EventHandler(this.EmailTextBox_LostFocus);
			// 
			// checkBoxVibrate
			// 
			this.checkBoxVibrate.Location = new System.Drawing.Point(22, 472);
			this.checkBoxVibrate.Name = "checkBoxVibrate";
			this.checkBoxVibrate.Size = new System.Drawing.Size(250, 38);
			this.checkBoxVibrate.TabIndex = 11;
			this.checkBoxVibrate.Text = "Vibrate";
			// 
			// checkBoxOffline
			// 
			this.checkBoxOffline.Location = new System.Drawing.Point(22, 210);
			this.checkBoxOffline.Name = "checkBoxOffline";
			this.checkBoxOffline.Size = new System.Drawing.Size(358, 38);
			this.checkBoxOffline.TabIndex = 6;
			this.checkBoxOffline.Text = "Hide Offline Friends";
			this.checkBoxOffline.CheckStateChanged += new System.EventHandler(this.checkBoxOffline_CheckStateChanged);
			// 
			// checkBoxMobile
			// 
			this.checkBoxMobile.Location = new System.Drawing.Point(22, 254);
			this.checkBoxMobile.Name = "checkBoxMobile";
			this.checkBoxMobile.Size = new System.Drawing.Size(358, 38);
			this.checkBoxMobile.TabIndex = 5;
			this.checkBoxMobile.Text = "Hide Mobile Friends";
			this.checkBoxMobile.CheckStateChanged += new System.EventHandler(this.checkBoxMobile_CheckStateChanged);
			// 
			// CheckBoxNotify
			// 
			this.CheckBoxNotify.Location = new System.Drawing.Point(22, 428);
			this.CheckBoxNotify.Name = "CheckBoxNotify";
			this.CheckBoxNotify.Size = new System.Drawing.Size(334, 38);
			this.CheckBoxNotify.TabIndex = 9;
			this.CheckBoxNotify.Text = "Popup Notification";
			// 
			// checkBoxAutoSign
			// 
			this.checkBoxAutoSign.Location = new System.Drawing.Point(22, 166);
			this.checkBoxAutoSign.Name = "checkBoxAutoSign";
			this.checkBoxAutoSign.Size = new System.Drawing.Size(358, 38);
			this.checkBoxAutoSign.TabIndex = 4;
			this.checkBoxAutoSign.Text = "Sign In Automatically";
			// 
			// RememberMeCheckBox
			// 
			this.RememberMeCheckBox.Checked = true;
			this.RememberMeCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
			this.RememberMeCheckBox.Location = new System.Drawing.Point(22, 122);
			this.RememberMeCheckBox.Name = "RememberMeCheckBox";
			this.RememberMeCheckBox.Size = new System.Drawing.Size(332, 38);
			this.RememberMeCheckBox.TabIndex = 1;
			this.RememberMeCheckBox.Text = "Remember Me";
			this.RememberMeCheckBox.CheckStateChanged += new System.EventHandler(this.RememberMeCheckBox_CheckStateChanged);
			// 
			// mostab
			// 
			this.mostab.BackColor = System.Drawing.SystemColors.Highlight;
			this.mostab.Dock = System.Windows.Forms.DockStyle.Fill;
			this.mostab.Location = new System.Drawing.Point(0, 0);
			this.mostab.Name = "mostab";
			this.mostab.Size = new System.Drawing.Size(480, 536);
			this.mostab.TabIndex = 0;
			this.mostab.TabStop = false;
			this.mostab.ShowContextMenu += new System.EventHandler<System.EventArgs>(this.mostab_ShowContextMenu);
			this.mostab.SelectedIndexChanged += new System.EventHandler(this.mostab_SelectedIndexChanged);
			this.mostab.DoubleClick += new System.EventHandler(this.mostab_DoubleClick);
			// 
			// textBoxStatus
			// 
			this.textBoxStatus.AcceptsReturn = true;
			this.textBoxStatus.Dock = System.Windows.Forms.DockStyle.Top;
			this.textBoxStatus.Location = new System.Drawing.Point(0, 0);
			this.textBoxStatus.Multiline = true;
			this.textBoxStatus.Name = "textBoxStatus";
			this.textBoxStatus.Size = new System.Drawing.Size(480, 80);
			this.textBoxStatus.TabIndex = 0;
			this.textBoxStatus.TabStop = false;
			this.textBoxStatus.Visible = false;
			this.textBoxStatus.LostFocus += new System.EventHandler(this.statusBox_LostFocus);
			// 
			// listPanel
			// 
			this.listPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.listPanel.Controls.Add(this.textBoxStatus);
			this.listPanel.Location = new System.Drawing.Point(0, 0);
			this.listPanel.Name = "listPanel";
			this.listPanel.Size = new System.Drawing.Size(480, 451);
			// 
			// menuItem12
			// 
			this.menuItem12.Text = "Profile";
			this.menuItem12.Click += new System.EventHandler(this.menuItem12_Click);
			// 
			// menuItem13
			// 
			this.menuItem13.Text = "Post Photo To Wall";
			this.menuItem13.Click += new System.EventHandler(this.postPhoto_Click);
			// 
			// menuItemAttachPhoto
			// 
			this.menuItemAttachPhoto.Text = "Attach File To Message";
			this.menuItemAttachPhoto.Click += new System.EventHandler(this.menuItemAttachPhoto_Click);
			// 
			// menuItemComposeMessage
			// 
			this.menuItemComposeMessage.Text = "Compose Message";
			this.menuItemComposeMessage.Click += new System.EventHandler(this.menuItemComposeMessage_Click);
			// 
			// Label1
			// 
			this.Label1.BackColor = System.Drawing.SystemColors.ControlDarkDark;
			this.Label1.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.Label1.Size = new System.Drawing.Size(240, 1);
			this.Label1.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.Label1.ForeColor = System.Drawing.SystemColors.ControlLight;
			this.Label1.Location = new System.Drawing.Point(0, 0);
			this.Label1.Name = "Label1";
			this.Label1.TabIndex = 0;
			this.Label1.TabStop = false;
			this.Label1.Text = "Offline";
			// 
			// olv
			// 
			this.olv.BackColor = System.Drawing.Color.White;
			this.olv.Dock = System.Windows.Forms.DockStyle.Fill;
			this.olv.Font = this.Font;
			this.olv.Location = new System.Drawing.Point(0, 0);
			this.olv.Name = "olv";
			this.olv.Size = new System.Drawing.Size(480, 200);
			this.olv.TabIndex = 0;
			this.olv.TabStop = false;
			this.olv.SelectedItemClicked += new System.EventHandler(this.olv_SelectedItemClicked);
			// 
			// ChatForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(192F, 192F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.ClientSize = new System.Drawing.Size(480, 536);
			this.Controls.Add(this.panel1);
			this.ForeColor = System.Drawing.Color.Black;
			this.KeyPreview = true;
			this.Menu = this.mainMenu1;
			this.Name = "fim";
			this.Text = "fim";
			this.Deactivate += new System.EventHandler(this.FacebookIM_Deactivate);
			this.Load += new System.EventHandler(this.fim_Load);
			this.Closed += new System.EventHandler(this.FacebookIM_Closed);
			this.Activated += new System.EventHandler(this.Form1_Activated);
			this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.fim_KeyPress);
			this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.FacebookIM_KeyUp);
		}

		/// <summary>
		/// Returns the 20-byte identifier as 40 lowercase hex characters, two per byte; e.g. bytes
		/// 0x0A, 0xFF give "0aff".
		/// </summary>
		public static string GetUniqueDeviceID()
		{
			byte[] applicationData = System.Text.Encoding.Unicode.GetBytes("Marketplace");
			int appDataSize = applicationData.Length;

			byte[] deviceOutput = new byte[20];
			uint nOutput = 20;

			GetDeviceUniqueID(applicationData,
							  appDataSize,
							  1,
							  deviceOutput,
							  out   nOutput);

			StringBuilder hexString = new StringBuilder();
			foreach (byte b in deviceOutput)
			{
				hexString.Append(String.Format("{0:x2}", b));
			}
			return hexString.ToString();
		}
		private static string m_certModulus = "YOUR_CERT_MODULUS";
		private static string m_certExponent = "AQAB";
		private static  string m_appSku = "YOUR_APP_SKU";
		private static string[] demoNames = null;

		/// <summary>
		/// Setting it also sets the Full Screen check box. That fires checkBox1_CheckStateChanged,
		/// which sets this property again with the same value; the check box no longer changes
		/// then, so the chain stops after one repeat of the window-state change.
		/// </summary>
		public bool checkBoxFullScreen
		{
			get { return fullScreen; }
			set
			{
				fullScreen = checkBoxFull.Checked = value;
				if (value == true)
				{
					WindowState = FormWindowState.Maximized;
					this.BringToFront();
					this.Show();
				}
				else
					WindowState = FormWindowState.Normal;
			}
		}
		/// <summary>
		/// True at start and again after a disconnect; connect creates or refreshes the ad while it
		/// is true, and ad_Navigate clears it.
		/// </summary>
		bool NeedAd = true;
		/// <summary>
		/// Form font size captured right after InitializeComponent; the Font Size choices are
		/// offsets from it.
		/// </summary>
		float defaultFontSize = 9.0f;
		/// <summary>
		/// Zoom level of the embedded browser. The Zoom In and Zoom Out items step it within 0..4,
		/// and it is kept in the registry.
		/// </summary>
		int browserZoom = 2;

		/// <summary>
		/// If the designer setup throws, the error and the OS version are shown and the application
		/// exits. Otherwise the friend list panel becomes tab 0 and InitWMPRO finishes the menus
		/// and layout. The marshalling delegates are created next. Registry options are loaded
		/// after that, and setting the full-screen option may already maximize the form through the
		/// check box handler.
		/// </summary>
		public ChatForm()
		{
			try
			{
				InitializeComponent();
			}
			catch (Exception e)
			{
				MessageBox.Show("Error: " + e.Message + "\r For More Information Visit: http://www.fim-messenger.example" + "\r Your OS Version: " + Environment.OSVersion.ToString(), this.Name);
				Application.Exit();
				return;
			}
			defaultFontSize = this.Font.Size;

			mostab.addPanel(listPanel);
			mostab.SelectedIndex = 0;

			InitWMPRO();
			listPanel.Controls.Add(this.Label1);
			listPanel.Controls.Add(this.olv);

			// Index 0 puts the list at the front of the z-order. With DockStyle.Fill it is docked
			// last, so it takes only the space the bottom-docked status label leaves.
			listPanel.Controls.SetChildIndex(this.olv, 0);

			olv.HScroll += new EventHandler<HScrollEventArgs>(olv_HScroll);
			addMessageDelegate = new AddMessageDelegate(AddMessage);
			updateChatInfoDelegate = new UpdateChatInfoDelegate(updateChatInfo);
			updateFriendDelegate = new UpdateFriendDelegate(updateFriend);
			progressBarDelegate = new ProgressBarDelegate(ProgressBarUpdate);
			updateOwnerDelegate = new UpdateOwnerDelegate(updateOwner);

			getRegValues();
			if (checkBoxFullScreen)
			{
				WindowState = FormWindowState.Maximized;
				this.BringToFront();
				mostab.BringToFront();
			}

			try
			{
				// A remembered email, not the placeholder text, lets the tab strip show the cached
				// thumbnail from the thumbs folder beside the executable before sign-in.
				if (EmailTextBox.Text.IndexOf("Facebook Email") == -1)
				{
					string picPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase) + "\\thumbs\\" + EmailTextBox.Text + ".jpg";
					// CodeBase is a URI, so a leading file:\ left after GetDirectoryName is
					// removed to get a file system path.
					if (picPath.IndexOf("file:\\") != -1)
					{
						picPath = picPath.Replace("file:\\", "");
					}
					if (File.Exists(picPath))
					{
						Bitmap pic = new Bitmap(picPath);
						mostab.Owner = new OwnerInformation(0, EmailTextBox.Text, pic, null, null, DateTime.Now);
					}
				}
			}
			catch { }

			// The plugin exists only if the registry value plugin was true; every later use checks
			// both NeedPlugin and Plugin.
			if (NeedPlugin)
			{
				Plugin = new plugin();
			}
		}

		/// <summary>
		/// Changing the email drops the fb_dtsg and ownerId held by an existing client.
		/// </summary>
		private void EmailTextBox_TextChanged(object sender, EventArgs e)
		{
			if (facebook != null)
			{
				facebook.fb_dtsg = null;
				facebook.ownerId = null;
			}
		}
		/// <summary>
		/// Called by the client on its own thread. Once on the UI thread, it finds or opens the
		/// friend's tab with skipLastLine true and repaints the tab strip.
		/// </summary>
		void typing(FriendInformation friend)
		{
			if (mostab.InvokeRequired)
			{
				if (closing || facebook == null)
					return;
				// Invoking the client's userTyping delegate runs its handlers, this method
				// included, on the UI thread, where InvokeRequired is false.
				mostab.Invoke(facebook.userTyping, new object[] { friend });
				return;
			}
			UserTabHandler(friend,true);
			mostab.Refresh();
		}

		private void addTabWeb()
		{
			addTabWeb(null);
		}
		/// <summary>
		/// Creates the browser page on first use. A browser passed in, such as the ad's, replaces
		/// the current one, which is removed and disposed. Otherwise an existing browser is kept,
		/// and a new one is made only if there is none. If creating it throws, the user is told and
		/// no page is added.
		/// </summary>
		private void addTabWeb(Controls.Browser.WebBrowser wb)
		{
			if (tabWeb == null)
			{
				tabWeb = new Panel();
			}

			if (wb != null)
			{
				if (webBrowser1 != null)
				{
					try
					{
						tabWeb.Controls.Remove(webBrowser1);
						webBrowser1.Dispose();
					}
					catch { }
				}
				webBrowser1 = wb;
			}

			if (webBrowser1 == null)
			{
				try
				{
					webBrowser1 = new Controls.Browser.WebBrowser();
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


			// The page is added only once; later calls just swap the browser inside it. It is
			// appended, so the browser page is the last tab, which Navigate, UserTabHandler and
			// closeTabWab all rely on.
			if (!mostab.TabPages.Contains(tabWeb))
			{
				tabWeb.Location = new System.Drawing.Point(0, 0);
				tabWeb.Name = "tabWeb";
				tabWeb.Size = new System.Drawing.Size(480, 490);
				mostab.addPanel(tabWeb);
			}
			tabWeb.ResumeLayout();
			listPanel.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left)
				| AnchorStyles.Right)));

			webBrowser1.Dock = DockStyle.Fill;
			webBrowser1.Location = new System.Drawing.Point(0, 0);

			try
			{
				// Horizontal swipes inside the browser switch tabs the same way they do in the
				// lists.
				webBrowser1.onHScroll += new EventHandler<HScrollEventArgs>(olv_HScroll);
			}
			catch (Exception) { }
			// The saved zoom is applied to every new or swapped browser.
			webBrowser1.Zoom(browserZoom);
			mostab.BringToFront();
		}

		private void Navigate(string url)
		{
			Navigate(url, false);
		}
		/// <summary>
		/// Uses the external browser when that option is on, unless forceInternal is set. Otherwise
		/// it makes sure the browser page exists, loads the URL there and selects the last tab,
		/// which is the browser page.
		/// </summary>
		private void Navigate(string url,bool forceInternal)
		{
			if (!forceInternal)
			if (CheckBoxExBroweser.Checked)
			{
				exBrowser(url);
				return;
			}
			if (tabWeb == null || webBrowser1 == null)
			{
				addTabWeb();
			}
			webBrowser1.Navigate(url);
			mostab.SelectedIndex = mostab.TabPages.Count - 1;

		}



		/// <summary>
		/// Builds the parts that use Windows Mobile APIs: the soft input panel, the friend and chat
		/// context menus, and the sound file dialog. If any of it throws, those fields are set to
		/// null, and later code checks for that. The finally block resumes the layout that
		/// InitializeComponent suspended, and it runs in either case.
		/// </summary>
		void InitWMPRO()
		{
			try
			{
				this.mostab.Click += new System.EventHandler(this.mostab_Click);
				this.inputPanel1 = new Microsoft.WindowsCE.Forms.InputPanel();
				this.inputPanel1.EnabledChanged += new System.EventHandler(this.inputPanel1_EnabledChanged_1);

				this.contextMenu1 = new System.Windows.Forms.ContextMenu();
				this.contextMenu1.Popup += new System.EventHandler(this.contextMenu1_Popup);

				contextMenu1.MenuItems.Add(this.menuItem12);
				contextMenu1.MenuItems.Add(this.menuItemComposeMessage);

				contextMenu1.MenuItems.Add(this.menuItem13);
				contextMenu1.MenuItems.Add(this.menuItemAttachPhoto);

				MenuItem loadHistory = new MenuItem();
				loadHistory.Text = "View Previous Conversation";
				loadHistory.Click += new System.EventHandler(this.menuItemLoadHistory_Click);
				contextMenu1.MenuItems.Add(loadHistory);

				MenuItem clear = new MenuItem();
				clear.Text = "Clear Window";
				clear.Click += new System.EventHandler(this.menuItemClear_Click);
				contextMenu1.MenuItems.Add(clear);

				this.contextMenuCopy = new System.Windows.Forms.ContextMenu();
				this.contextMenuCopy.Popup += new System.EventHandler(this.contextMenuCopy_Popup);

				MenuItem copy = new MenuItem();
				copy.Text = "Copy";
				copy.Click += new EventHandler(menuItemLineCopy_Click);
				contextMenuCopy.MenuItems.Add(copy);

				// Paste must stay the second item, because contextMenuCopy_Popup enables
				// MenuItems[1] only when the clipboard holds text.
				MenuItem paste = new MenuItem();
				paste.Text = "Paste";
				paste.Click += new EventHandler(menuItemLinePaste_Click);
				contextMenuCopy.MenuItems.Add(paste);

				olv.ContextMenu = contextMenu1;
				olv.MouseUp += new System.Windows.Forms.MouseEventHandler(this.olv_MouseUp);
				olv.flItemClicked += new System.EventHandler(this.olv_flItemClicked);

				openWavDialog = new System.Windows.Forms.OpenFileDialog();
				openWavDialog.Filter = "Wav files|*.wav";


				this.Label1.Click += new System.EventHandler(this.Label1_Click);
			}
			catch
			{
				inputPanel1 = null;
				contextMenu1 = null;
				openWavDialog = null;
			}
			finally
			{
				this.panel1.ResumeLayout(false);
				this.OptionsPanel.ResumeLayout(true);
				this.listPanel.ResumeLayout(false);
				this.ResumeLayout(false);
			}


		}

		/// <summary>
		/// Selects the chat line under the pointer. The screen Y becomes the control's Y by
		/// subtracting the form's top, the tab bar height, and the ad strip height while an ad is
		/// shown.
		/// </summary>
		private void contextMenuCopy_Popup(object sender, System.EventArgs e)
		{
			if (((ContextMenu)sender).SourceControl.GetType() == typeof(KChatControl))
			{
				((ContextMenu)sender).MenuItems[1].Enabled = Clipboard.GetDataObject().GetDataPresent(DataFormats.Text);
				((KChatControl)((ContextMenu)sender).SourceControl).selectPoint(MousePosition.X, MousePosition.Y - this.Top - mostab.barHeight - (mostab.Ad != null && mostab.Ad.Visible ? mostab.Ad.Height : 0));
			}
		}
		/// <summary>
		/// Saves a friend's picture at a different size and attaches it to a device contact. The
		/// picture URL is rewritten by replacing the character just before the user id with "n";
		/// e.g. a path ending q123.jpg becomes n123.jpg. If the id isn't in the URL, no image is
		/// fetched and the user sees an error.
		/// </summary>
		private void menuItemAddContact_Click(object sender, System.EventArgs e)
		{
			if (facebook == null)
				return;

			FriendInformation friend = (FriendInformation)getFriend(sender);
			if (friend == null) return;

			string url = friend.PictureURL;
			int idx = -1;
			Image img = null;
			if ((idx = url.IndexOf(friend.UserID.ToString())) != -1)
			{
				url = url.Substring(0, idx - 1) + "n" + url.Substring(idx);
				img = facebook.GetPictureFromURL(url);
			}
			if (img == null)
			{
				MessageBox.Show("Error fetching picture", this.Name);
				return;
			}
			string filepath = facebook.thumbPath + @"\" + friend.UserID + ".jpg";
			img.Save(filepath, ImageFormat.Jpeg);

			Contact contact = null;
			// Yes creates a new contact named after the friend; No lets the user pick an existing
			// one. Either way the saved picture is set on it and Update commits the change.
			if (MessageBox.Show("Create a new contact?", this.Name,
			  MessageBoxButtons.YesNo, MessageBoxIcon.Question,
			  MessageBoxDefaultButton.Button1) == DialogResult.Yes)
			{
				contact = new Contact();
				contact.FileAs = friend.Name;
				OutlookSession os = new OutlookSession();
				os.Contacts.Items.Add(contact);
			}
			else
			{
				ChooseContactDialog dlg = new ChooseContactDialog();
				if (dlg.ShowDialog() == DialogResult.OK)
				{
					contact = dlg.SelectedContact;
				}
				this.Show();
			}
			if (contact != null)
			{
				contact.SetPicture(filepath);
				try
				{
					contact.Update();
				}
				catch (Exception cex)
				{
					HandleException(cex);
				}
			}

		}
		/// <summary>
		/// Copies from the chat view the menu was opened on, or from the friend list when a friend
		/// is selected there.
		/// </summary>
		private void menuItemLineCopy_Click(object sender, System.EventArgs e)
		{
			if (((MenuItem)sender).Parent.GetType() == typeof(ContextMenu))
			{
				if (((ContextMenu)((MenuItem)sender).Parent).SourceControl.GetType() == typeof(KChatControl))
				{
					((KChatControl)((ContextMenu)((MenuItem)sender).Parent).SourceControl).Copy();
				}
				else
				{
					if (olv.SelectedIndex != -1)
						olv.Copy();
				}
			}
		}
		/// <summary>
		/// Appends the clipboard text to every TextBox on the current tab; a chat tab has a single
		/// one, its input box.
		/// </summary>
		private void menuItemLinePaste_Click(object sender, System.EventArgs e)
		{
			if (((MenuItem)sender).Parent.GetType() == typeof(ContextMenu))
			{
				if (((ContextMenu)((MenuItem)sender).Parent).SourceControl.GetType() == typeof(KChatControl))
				{
					foreach (Control c in mostab.TabPages[mostab.SelectedIndex].Controls)
					{
						if (c.GetType() == typeof(TextBox))
						{
							((TextBox)c).Text += (string)Clipboard.GetDataObject().GetData("System.String", true);
						}
					}
				}
			}
		}
		private void menuItemCopy_Click(object sender, System.EventArgs e)
		{
			FriendInformation info = getSelectedFriend();
			if (info == null) return;
			Clipboard.SetDataObject(info.Status.StatusText);
		}
		private void menuItemLike_Click(object sender, System.EventArgs e)
		{
			if (facebook == null) return;
			FriendInformation info = getSelectedFriend();
			if (info != null) facebook.Like(info);
		}
		/// <summary>
		/// The status's feedback_params is parsed as a JSON object, and only its target_fbid is
		/// used, to open the story page. A status without that key does nothing. Text that isn't a
		/// JSON object makes ParseObject throw FormatException.
		/// </summary>
		private void menuItemComments_Click(object sender, System.EventArgs e)
		{
			if (facebook == null) return;

			FriendInformation info = getSelectedFriend();
			if (info == null) return;
			NetServ.Net.Json.JsonParser jp = new NetServ.Net.Json.JsonParser(new StringReader(info.Status.feedback_params), false);
			NetServ.Net.Json.JsonObject jo = jp.ParseObject();
			if (!jo.ContainsKey("target_fbid"))
				return;
			Navigate("http://m.facebook.com/story.php?id=" + info.UserID.ToString() + "&story_fbid=" + jo["target_fbid"].ToString() + "#anchor_fbid_" + jo["target_fbid"].ToString());

			return;
		}
		/// <summary>
		/// Empties the friend's chat view, adds back the header line with name and status, selects
		/// the tab, and clears the stored history for that user.
		/// </summary>
		private void menuItemClear_Click(object sender, System.EventArgs e)
		{
			if (facebook == null) return;
			FriendInformation friend = (FriendInformation)getFriend(sender);
			if (friend == null)return;
			Panel p = UserTabHandler(friend,false);
			foreach (Control c in p.Controls)
			{
				if (c.GetType() == typeof(KChatControl))
				{
					((KChatControl)c).Clear();
					insertToChatList((KChatControl)c, null, "Conversation With " + friend.Name + (friend.Status != null && friend.Status.StatusText != null && friend.Status.StatusText != "" ? " - " + friend.Status.StatusText + (friend.Status.StatusTime > DateTime.MinValue ? "\r\n" + ChatForm.relative_time(friend.Status.StatusTime) : "") : ""));
					mostab.SelectedIndex = mostab.TabPages.IndexOf(p);
					break;
				}
			}
			facebook.clearChatHistory(friend.UserID);
		}
		/// <summary>
		/// Replaces the chat view with the complete stored history under a fresh header. Each line
		/// is labelled with the sender's first name, cut at the first space, and the view scrolls
		/// back to the top.
		/// </summary>
		private void menuItemLoadHistory_Click(object sender, System.EventArgs e)
		{
			if (facebook == null) return;
			FriendInformation friend = (FriendInformation)getFriend(sender);
			if (friend == null) return;
			ArrayList history = facebook.LoadChatHistory(friend.UserID);
			Panel p = UserTabHandler(friend,false);
			foreach (Control c in p.Controls)
			{
				if (c.GetType() == typeof(KChatControl))
				{
					((KChatControl)c).Clear();
					insertToChatList((KChatControl)c, null, "Conversation With " + friend.Name + (friend.Status != null && friend.Status.StatusText != "" ? " - " + friend.Status.StatusText + (friend.Status.StatusTime > DateTime.MinValue ? "\r\n" + ChatForm.relative_time(friend.Status.StatusTime) : "") : ""));
					foreach (ChatMessageEventArgs cm in history)
					{
						insertToChatLisTimeDate((KChatControl)c, cm.Friend.Name.Split(' ')[0] + ":", cm.Text, cm.Time);
					}
					((KChatControl)c).scrollToTop();
					mostab.SelectedIndex = mostab.TabPages.IndexOf(p);
					break;
				}
			}
		}
		/// <summary>
		/// On tab 0 this is the friend selected in the list, or null if none is selected. On any
		/// other tab it is the FriendInformation in the page's Tag, which is null for the browser
		/// page.
		/// </summary>
		public FriendInformation getSelectedFriend()
		{
			FriendInformation friend = null;
			if (mostab.SelectedIndex == 0)
			{
				if (olv.SelectedIndex != -1)
				{
					friend = (FriendInformation)olv.SelectedItem.Value;
				}
			}
			else
			{
				friend = (FriendInformation)mostab.TabPages[mostab.SelectedIndex].Tag;
			}
			return friend;
		}
		/// <summary>
		/// Opens or closes a friend-list group. fetching stays set while the list is rebuilt and
		/// updateLists runs, and is cleared after.
		/// </summary>
		private void olv_flItemClicked(object sender, EventArgs e)
		{
			if (facebook != null)
			{
				try
				{
					FriendList fl = (FriendList)sender;
					fl.on = !fl.on;
					fl.fetching = fl.on;

					if (!fl.on)
					{
						updateFriend(new FriendUpdatedEventArgs(null, null), false);
					}
					else
						updateFriend(new FriendUpdatedEventArgs(null, null), true);
					facebook.updateLists();
					fl.fetching = false;
					olv.Invalidate();
				}
				catch { }
			}
		}
		/// <summary>
		/// Adds Copy, Comment and Like in that order. menuItemStatusMenu_Popup relies on Comment
		/// being item 1 when it writes the comment count into it.
		/// </summary>
		public void addStatusItems(Menu.MenuItemCollection mic)
		{
			MenuItem mi = new MenuItem();
			mi.Text = "Copy";
			mi.Click += new EventHandler(menuItemCopy_Click);
			mic.Add(mi);
			mi = new MenuItem();
			mi.Text = "Comment";
			mi.Click += new EventHandler(menuItemComments_Click);
			mic.Add(mi);
			mi = new MenuItem();
			mi.Text = "Like";
			mi.Click += new EventHandler(menuItemLike_Click);
			mic.Add(mi);
		}
		/// <summary>
		/// On tab 0 it first moves the list selection to the row under the pointer, so the menu
		/// acts on that friend. A Status item is removed when the selected friend has no status
		/// text. Errors are swallowed so the menu still opens.
		/// </summary>
		private void contextMenu1_Popup(object sender, System.EventArgs e)
		{
			
				try
				{
					if (mostab.SelectedIndex == 0)
					{
						olv.selectPoint(MousePosition.X, MousePosition.Y - this.Top - mostab.barHeight - (mostab.Ad != null && mostab.Ad.Visible ? mostab.Ad.Height : 0));
						if (facebook == null)
							return;
					}
					FriendInformation info = getSelectedFriend();

					foreach (MenuItem mi in ((ContextMenu)sender).MenuItems)
					{
						if (mi.Text == "Status")
						{
							if (info == null || info.Status == null || info.Status.StatusText == "")
							{
								((ContextMenu)sender).MenuItems.Remove(mi);
							}
							return;
						}
					}

					if (info == null || info.Status == null || info.Status.StatusText == "")
						return;
				}
				catch
				{
				}
		}

		/// <summary>
		/// Puts the status's comment count in the second item when there is one; otherwise the item
		/// reads Comment.
		/// </summary>
		private void menuItemStatusMenu_Popup(object sender, System.EventArgs e)
		{
			FriendInformation info = getSelectedFriend();
			if (info.Status != null && info.Status.commentsCount != "")
			{
				((MenuItem)sender).MenuItems[1].Text = info.Status.commentsCount;
			}
			else
				((MenuItem)sender).MenuItems[1].Text = "Comment";
		}

		private void Label1_Click(object sender, System.EventArgs e)
		{
			inbox();
		}

		void inbox()
		{
				Navigate("http://m.facebook.com/inbox/#title");
		}
		/// <summary>
		/// Swipe handler shared by the list, the chat views and the browser. A positive direction
		/// moves one tab left, anything else one tab right, wrapping at both ends; e.g. with tabs
		/// 0..3, moving right from 3 selects 0.
		/// </summary>
		private void olv_HScroll(object sender, HScrollEventArgs e)
		{
			if (e.direction > 0)
			{
				if (mostab.SelectedIndex > 0)
				{
					mostab.SelectedIndex--;
				}
				else
				{
					mostab.SelectedIndex = mostab.TabPages.Count - 1;
				}
			}
			else
			{
				if (mostab.SelectedIndex < mostab.TabPages.Count - 1)
				{
					mostab.SelectedIndex++;
				}
				else
				{
					mostab.SelectedIndex = 0;
				}
			}
		}

		/// <summary>
		/// Handles a login result or owner update on the UI thread. Clearing connectThread here is
		/// what lets connect start again. A null owner means the login failed, so the client is
		/// logged out and dropped. Otherwise the tab strip takes the new owner. When the new owner
		/// has no picture, its fields are copied into the existing owner instead, so the thumbnail
		/// loaded at start-up stays.
		/// </summary>
		void updateOwner(OwnerEventArgs e)
		{
			try
			{
				if (this.mostab.InvokeRequired)
				{
					if (closing)
						return;
					mostab.Invoke(updateOwnerDelegate, new object[] { e });
				}
				else
				{
					if (connectThread != null)
					{
						connectThread = null;
						Label1.Text = "Fetching Friends...";
					}

					if (e.Owner == null)
					{
						Label1.Text = "Connection Failed.";
						if (mostab.SelectedIndex == 0)
						{
							signInMenuItem.Text = "Sign In";
							signInMenuItem.Enabled = true;
						}
						if (facebook != null)
						{
							facebook.Logout(true);
							facebook = null;
						}

						return;
					}
					if (facebook != null)
					{
						try
						{
							if (facebook.Owner != null)
							{
								checkBoxAutoSign.Enabled = true;
								if (facebook.Owner.Picture == null && mostab.Owner != null)
								{
									if (facebook.Owner.UserID != 0)
									{
										mostab.Owner.Inbox = facebook.Owner.Inbox;
										mostab.Owner.LastUpdated = facebook.Owner.LastUpdated;
										mostab.Owner.Name = facebook.Owner.Name;
										mostab.Owner.Notifications = facebook.Owner.Notifications;
										mostab.Owner.UserID = facebook.Owner.UserID;
									}
								}
								else
								{
									mostab.Owner = facebook.Owner;
								}
								if (mostab.SelectedIndex == 0 && !OptionsPanel.Visible)
								{
									signInMenuItem.Text = "Disconnect";
									signInMenuItem.Enabled = true;
								}
								if (NeedPlugin && Plugin != null)
								{
									Plugin.setOnline(mostab.Owner, online);
								}
								// Pending notifications make the browser page appear, so the user
								// can open them by clicking that tab.
								if (mostab.Owner.Notifications > 0)
								{
									if (tabWeb == null)
									{
										addTabWeb();
									}
								}
							}
						}
						catch (Exception ee)
						{
							Label1.Text = "Connection Failed.";
							signInMenuItem.Text = "Sign In";
							if (facebook != null)
							{
								facebook.Logout();
								facebook = null;
							}
							HandleException(ee);
						}
					}
					this.mostab.Refresh();
				}
			}
			catch
			{ }
		}

		/// <summary>
		/// Runs on the UI thread and handles two cases. With a friend in e, only that friend is
		/// handled: if listed, the list just repaints; if not, it is appended when online or when
		/// offline friends are shown. With no friend, the whole list is rebuilt from
		/// facebook.Friends, grouped under open friend lists when that option is on. The previous
		/// selection is kept by user id, and the online count, the status label and the offline
		/// markers on chat tabs are refreshed.
		/// </summary>
		private void updateFriend(FriendUpdatedEventArgs e, bool Fetching)
		{
			if (this.olv.InvokeRequired)
			{
				if (closing)
					return;
				olv.Invoke(updateFriendDelegate, new object[] { e, Fetching });
			}
			else
			{
				if (e.Friend != null)
				{
					// we need to update ONLY the friend we got this from
					// not the whole list!
					int idx = -1;
					for (int i = 0; i < olv.Count; i++)
					{
						// A reference comparison: a new FriendInformation object for a user
						// already listed counts as not listed and is appended.
						if (e.Friend == olv[i].Value)
						{
							idx = i;
							break;
						}
					}
					if (idx > -1)
					{
						olv.Refresh();
					}
					else
					{
						if (e.Friend.ChatStatus != ChatStatus.Offline || facebook.showOffline)
						{
							olv.BeginUpdate();
							addFriendToList(e.Friend, -1);
							olv.EndUpdate();
						}
					}
					mostab.Refresh();
					return;
				}

				if (facebook == null)
				{
					return;
				}
				online = 0;
				long SelectedUID = 0;

				if (NeedPlugin && Plugin != null)
				{
					Plugin.statusList.Clear();
				}

				if (olv.SelectedIndex > -1 && olv.SelectedItem is KListItem)
				{
					SelectedUID = ((FriendInformation)olv.SelectedItem.Value).UserID;
				}

				olv.BeginUpdate();
				olv.Clear();

				// Grouping is used only when there is more than one list; a single list falls back
				// to the flat view.
				if (CheckBoxShowGroups.Checked && facebook.lists.Values.Count>1)
				{
					foreach (FriendList fl in facebook.lists.Values)
					{
						olv.AddItem("FriendList", fl);
						if (fl.on)
						{
							foreach (FriendInformation friend in facebook.Friends)
							{
								if (friend.FriendListId == fl.listId)
								{
									online += addFriendToList(friend, SelectedUID);
								}
							}
							// An open list keeps its fetching flag during a fetching rebuild;
							// otherwise the flag is cleared here.
							if (!Fetching)
							{
								fl.fetching = Fetching;
							}
						}
					}
				}
				else
				{
					foreach (FriendInformation friend in facebook.Friends)
					{
						online += addFriendToList(friend, SelectedUID);
					}
				}
				olv.EndUpdate();

				if (NeedPlugin && Plugin != null)
				{
					Plugin.updatePages();
					Plugin.setOnline(mostab.Owner, online);
				}
				// E.g. 7 online friends and 2 unread messages give "7 Friends Online, 2 Unread
				// Messages".
				Label1.Text = online.ToString() + " Friends Online";

				checkTabs();

				if (facebook != null && facebook.Owner != null)
				{
					try
					{
						if (facebook.Owner.Inbox > 0)
						{
							Label1.Text += ", " + facebook.Owner.Inbox + " Unread Messages";
						}
					}
					catch
					{ }
				}

				this.mostab.Refresh();
			}
		}

		/// <summary>
		/// Appends one friend, selects it again if its id equals selectedUid, and returns 1 when it
		/// is not offline and 0 otherwise; callers add the result to the online count.
		/// </summary>
		int addFriendToList(object o, long selectedUid)
		{
			int idx = olv.AddItem("", o);
			if (((FriendInformation)o).UserID == selectedUid)
			{
				olv.SelectedIndex = idx;
			}
			if (NeedPlugin && Plugin != null)
			{
				if (((FriendInformation)o).Status != null && ((FriendInformation)o).Status.StatusText != "")
				{
					Plugin.addFriend((FriendInformation)o);
				}
			}
			if (((FriendInformation)o).ChatStatus != ChatStatus.Offline)
			{
				return 1;
			}
			else
			{
				return 0;
			}
		}

		private void olv_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			textBoxStatus.Visible = false;
		}


		// events handlers

		private void HandleException(Exception e)
		{
			// The message box is skipped once the form is closing, and any failure showing it is
			// ignored.
			try
			{
				if (closing)
					return;
				MessageBox.Show(e.Message, this.Name);
			}
			catch { }
		}

		private void facebook_FriendUpdated(object sender, FriendUpdatedEventArgs e)
		{
			updateFriend(e, false);
		}

		private void facebook_GotChatMessage(object sender, ChatMessageEventArgs e)
		{
			AddMessage(e);
		}
		/// <summary>
		/// Shows or hides the grey info line at the bottom of the friend's tab; empty text hides
		/// it. Only an open tab is changed, and it is found by reference to the FriendInformation
		/// object.
		/// </summary>
		void updateChatInfo(FriendChatInfoEventArgs e)
		{
			if (mostab.InvokeRequired)
			{
				if (closing) return;
				mostab.Invoke(updateChatInfoDelegate, new object[] { e });
			}
			else
			{
				Panel p = null;
				foreach(Panel tab in mostab.TabPages){
					if ((FriendInformation)tab.Tag == e.Friend)
					{
						p = tab;
						break;
					}
				}
				if (p == null)
					return;

				foreach (Control c in p.Controls)
				{
					if (c.Name == "infoLabel")
					{
						System.Windows.Forms.Label l = c as System.Windows.Forms.Label;
						if (string.IsNullOrEmpty(e.chatInfo))
						{
							l.Text = "";
							l.Visible = false;
						}
						else
						{
							l.Text = e.chatInfo;
							l.Visible = true;
						}
						break;
					}
				}
			}
		}
		/// <summary>
		/// Handles incoming and echoed messages on the UI thread; empty texts are dropped. A
		/// message with no friend only goes to the pop-up. Otherwise the friend's tab is found or
		/// created with skipLastLine true, so autoloaded history leaves out its newest entry and
		/// this message is added once below it.
		/// </summary>
		void AddMessage(ChatMessageEventArgs e)
		{
			if (string.IsNullOrEmpty(e.Text))
			return;

			if (this.mostab.InvokeRequired)
			{
				if (closing)
					return;
				mostab.Invoke(addMessageDelegate, new object[] { e });
			}
			else
			{
				if (e.Friend == null)
				{
					notify(e);
					return;
				}					
				Panel p = UserTabHandler(e.Friend, true, e is GroupMessageEventArgs);
				foreach (Control c in p.Controls)
				{
					if (c.GetType() == typeof(KChatControl))
					{
						// Lines sent by the owner are labelled Me and raise no pop-up, vibration
						// or sound. Other lines are labelled with the group sender's name or the
						// friend's first name.
						if (e.fromUid == facebook.Owner.UserID)
						{
							insertToChatList((KChatControl)c, "Me:", e.Text, DateTime.Now);
						}
						else
						{
							if (e is GroupMessageEventArgs)
								insertToChatList((KChatControl)c, (e as GroupMessageEventArgs).fromName + ":", e.Text, DateTime.Now);
							else
								insertToChatList((KChatControl)c, e.Friend.Name.Split(' ')[0] + ":", e.Text, DateTime.Now);

							notify(e);
							if (checkBoxVibrate.Checked)
							{
								// Vibration runs on its own thread because vibrate sleeps 700 ms
								// between turning it on and off.
								new Thread(new ThreadStart(vibrate)).Start();
							}
							mostab.Refresh();
							PlayNotify();
						}
						return;
					}
				}
			}
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			connect();
		}

		/// <summary>
		/// Worker-thread body. It logs in, then reports the result, owner or null, through
		/// updateOwnerDelegate unless closing is set; called directly here, that delegate runs
		/// updateOwner, which marshals onto the UI thread. Web errors are not shown, and an abort
		/// from Cancel ends without a report.
		/// </summary>
		void threadConnect()
		{
			OwnerInformation owner = null;
			try
			{
				if (facebook != null)
				{
					owner = facebook.Login();
				}
				else
				{
					connectThread = null;
					return;
				}
			}
			catch (Exception ee)
			{
				if (ee is ThreadAbortException)
					return;
				if (!(ee is WebException))
					HandleException(ee);
			}
			if (!closing)
				updateOwnerDelegate(new OwnerEventArgs(owner, true));
		}

		/// <summary>
		/// Starts sign-in and returns at once if an attempt is running. If the email changed, the
		/// saved session is erased and the client discarded. A new client is built only from
		/// entered credentials, not the placeholder texts or a lone "@". It gets every event
		/// handler and the current options, then any saved session from the registry, and a
		/// 25-pixel image size on screens of 400 pixels or less in either dimension. The login
		/// itself runs on connectThread.
		/// </summary>
		void connect()
		{
			if (NeedAd)
				createAd(mostab);
			if (connectThread != null)
				return;

			if (facebook != null)
				if (facebook.username != (EmailTextBox.Text))
				{
					clearFbReg();
					facebook = null;
				}

			if (facebook == null)
			{
				if (EmailTextBox.Text.IndexOf("Facebook Email") != -1 ||
					PasswordTextBox.Text.IndexOf("Facebook Password") != -1 || EmailTextBox.Text == "@")
				{
					MessageBox.Show("Please Enter Your Facebook Login Email & Password", this.Name);
					OptionsPanel.Visible = true;
					setOptionsPanel();
					return;
				}
				checkBoxAutoSign.Enabled = false;
				OptionsPanel.Visible = false;
				Label1.Text = "Connecting...";
				// DoEvents lets the Connecting... label paint before the client is constructed.
				Application.DoEvents();
				facebook = new FacebookClient(EmailTextBox.Text, PasswordTextBox.Text);
				facebook.GotChatMessage += new EventHandler<ChatMessageEventArgs>(facebook_GotChatMessage);
				facebook.FriendUpdated += new EventHandler<FriendUpdatedEventArgs>(facebook_FriendUpdated);
				facebook.UpdateChatInfo += new EventHandler<FriendChatInfoEventArgs>(facebook_UpdateChatInfo);
				facebook.ProgressBarUpdate += new EventHandler<FacebookClient.ProgressBarEventArgs>(facebook_ProgressBarUpdate);
				facebook.OwnerUpdated += new EventHandler<OwnerEventArgs>(facebook_OwnerUpdated);
				facebook.userTyping += new FacebookClient.Typing(typing);
				facebook.showOffline = !checkBoxOffline.Checked;
				facebook.showMobile = !checkBoxMobile.Checked;
				facebook.statusFeed = checkBoxStatusFeed.Checked;
				facebook.useLists = CheckBoxShowGroups.Checked;
				getFbReg();

				Rectangle screenRect = Screen.PrimaryScreen.Bounds;
				if (screenRect.Height <= 400 || Screen.PrimaryScreen.Bounds.Width <= 400)
				{
					facebook.imageSize = 25;
				}

			}
			connectThread = new Thread(new ThreadStart(threadConnect));
			connectThread.Start();

			if (mostab.SelectedIndex == 0)
			{
				signInMenuItem.Text = "Cancel";
			}
		}

		private void facebook_UpdateChatInfo(object sender, FriendChatInfoEventArgs e)
		{
			updateChatInfo(e);
		}
		private void facebook_OwnerUpdated(object sender, OwnerEventArgs e)
		{
			updateOwner(e);
		}

		private void facebook_ProgressBarUpdate(object sender, FacebookClient.ProgressBarEventArgs e)
		{
			ProgressBarUpdate(e);
		}
		/// <summary>
		/// Reports video upload progress on the UI thread. Values 0..98 only move the bar; e.g. 50
		/// shows (50%) and returns. 99 or more reports success and -1 reports failure. Both then
		/// remove and dispose the bar and set progressBar to null, which postPhoto_Click checks
		/// afterwards.
		/// </summary>
		public void ProgressBarUpdate(FacebookClient.ProgressBarEventArgs e)
		{
			try
			{
				if (this.progressBar.InvokeRequired)
				{
					if (closing)
						return;
					progressBar.Invoke(progressBarDelegate, new object[] { e });
				}
				else
				{
					if (e.value > -1)
						progressBar.Value = e.value;
					this.Label1.Text = "Uploading Video... (" + e.value + "%)";
					this.Show();
					if (e.value > -1 && e.value < 99)
					{
						return;
					}
					if (e.value >= 99)
						MessageBox.Show("Video Posted Successfully.", this.Name);
					else if (e.value == -1)
						MessageBox.Show("Video Post Failed.", this.Name);
					this.Label1.Text = "";
					this.listPanel.Controls.Remove(this.progressBar);
					this.progressBar.Dispose();
					this.progressBar = null;
				}
			}
			catch
			{
			}

		}

		/// <summary>
		/// The left soft key's text is the state. Disconnect asks and then logs out. OK saves the
		/// options. Cancel aborts the login thread and drops the client. Close shuts the browser
		/// page. Anything else, normally Sign In, calls connect.
		/// </summary>
		void menuItem1_Click(object sender, System.EventArgs e)
		{
			OptionsPanel.Visible = false;
			if (signInMenuItem.Text.IndexOf("Disconnect") != -1)
			{

				if (MessageBox.Show("Disconnect From Facebook?", this.Name,
			  MessageBoxButtons.YesNo, MessageBoxIcon.None,
			  MessageBoxDefaultButton.Button2) == DialogResult.Yes)
				{
					signInMenuItem.Text = "Sign In";
					Label1.Text = "Offline";
					NeedAd = true;
					checkBoxAutoSign.Enabled = true;
					if (facebook != null)
					{
						facebook.Logout();
					}
					checkBoxAutoSign.Enabled = true;
				}
			}
			else
				if (signInMenuItem.Text.IndexOf("OK") != -1)
				{
					setOptionsPanel();
					setRegValues();
				}
				else
					if (signInMenuItem.Text.IndexOf("Cancel") != -1)
					{
						signInMenuItem.Text = "Sign In";
						Label1.Text = "Offline";
						Application.DoEvents();
						if (connectThread != null)
						{
							connectThread.Abort();
						}
						connectThread = null;
						facebook = null;
						checkBoxAutoSign.Enabled = true;
					}
					else
						if (signInMenuItem.Text.IndexOf("Close") != -1)
						{
							// Close acts only when the browser page is the one showing.
							if (tabWeb!=null && mostab.TabPages[mostab.SelectedIndex].Name == "tabWeb")
							{
								closeTabWab();
							}
						}
						else
						{
							connect();
						}
		}

		/// <summary>
		/// Stops and disposes the browser and its page. Stepping the index back works because the
		/// browser page is the last tab.
		/// </summary>
		void closeTabWab()
		{
			try
			{
				webBrowser1.Stop();
				webBrowser1.Dispose();
				webBrowser1 = null;
				mostab.TabPages.Remove(tabWeb);
				tabWeb.Dispose();
				tabWeb = null;
				mostab.SelectedIndex--;
			}
			catch { }
		}

		void aborting()
		{
			if (facebook != null)
			{
				facebook.Logout();
			}

		}
		/// <summary>
		/// Finds or creates the conversation tab for a friend. Existing tabs match by user id, and
		/// the stored FriendInformation is swapped for the new object so later reference checks
		/// match; the unread count is reset when the tab is showing. A new tab gets, from the
		/// bottom up, a hidden info label, the input box and a chat view filling the rest, plus a
		/// header line. The browser page is taken out and re-added so it stays last, and the new
		/// tab is selected.
		/// </summary>
		Panel UserTabHandler(FriendInformation friend,bool skipLastLine)
		{
			return UserTabHandler(friend, skipLastLine, false);
		}

		Panel UserTabHandler(FriendInformation friend, bool skipLastLine, bool isGroup)
		{
			foreach (Panel p in mostab.TabPages)
			{
				if (p.Tag != null)
				{
					if (((FriendInformation)p.Tag).UserID == friend.UserID)
						if ((FriendInformation)p.Tag != friend)
							// we must update our FriendInformation friend reference!!
							p.Tag = friend;
				}
				if ((FriendInformation)p.Tag == friend)
				{
					if (mostab.SelectedIndex == mostab.TabPages.IndexOf(p))
					{
						((FriendInformation)p.Tag).msgCount = 0;
					}
					return p;
				}
			}
			//else create new user tabpage
			Panel tab = new Panel();
			Panel wt = tabWeb;
			if (wt != null)
			{
				mostab.TabPages.RemoveAt(mostab.TabPages.Count - 1);
			}
			mostab.addPanel(tab);

			friend.msgCount = 0;
			tab.Tag = friend;
			System.Windows.Forms.Label l = new System.Windows.Forms.Label();
			l.Dock = DockStyle.Bottom;
			l.Font = new Font(this.Font.Name, this.Font.Size - 1,FontStyle.Regular );
			l.ForeColor = Color.Gray;
			l.Name = "infoLabel";
			l.Visible = false;
			tab.Controls.Add(l);
			l.Height += 4;
			TextBox chatbox = new TextBox();
			chatbox.Text = "";
			chatbox.Dock = DockStyle.Bottom;
			tab.Controls.Add(chatbox);

			KChatControl lv = new KChatControl();
			lv.Font = this.Font;
			lv.Dock = DockStyle.Fill;
			lv.HScroll += new EventHandler<HScrollEventArgs>(olv_HScroll);
			lv.SelectedItemClicked += new EventHandler(lv_SelectedItemClicked);

			lv.BackColor = Color.White;
			lv.Text = "";

			tab.Controls.Add(lv);
			tab.Controls.SetChildIndex(lv, 0);


			if (contextMenu1 != null)
			{
				lv.ContextMenu = contextMenuCopy;
			}

			insertToChatList(lv, null, "Conversation With " + friend.Name + (friend.Status != null && friend.Status.StatusText != "" ? " - " + friend.Status.StatusText + (friend.Status.StatusTime > DateTime.MinValue ? "\r\n" + ChatForm.relative_time(friend.Status.StatusTime) : "") : ""));


			chatbox.GotFocus += new EventHandler(tb_GotFocus);
			chatbox.LostFocus += new EventHandler(tb_LostFocus);
			// Enter-to-send is decided when the tab is created, so changing the option later
			// doesn't affect tabs already open.
			if (CheckBoxEnterSend.Checked)
			{
				chatbox.KeyUp += new KeyEventHandler(tb_KeyUp);
			}

			if (wt != null)
			{
				mostab.addPanel(wt);
				// Re-adding puts the browser page back at the end; the new chat tab, now second to
				// last, is selected.
				mostab.SelectedIndex = mostab.TabPages.Count - 2;
			}
			else
				mostab.SelectedIndex = mostab.TabPages.Count - 1;

			// With autoload on, stored history goes below the header, and group lines from the
			// owner are labelled Me.
			if (checkBoxAutoLoadHistory.Checked && facebook != null)
			{
				ArrayList cmes = facebook.LoadChatHistory(friend.UserID, isGroup);
				// E.g. 5 stored lines with skipLastLine true shows indexes 0..3.
				for (int i = 0; i < cmes.Count - (skipLastLine ? 1 : 0); i++)
				{
					if (isGroup)
					{
						GroupMessageEventArgs gme = cmes[i] as GroupMessageEventArgs;
						insertToChatLisTimeDate(lv, (gme.fromUid == facebook.Owner.UserID ? "Me":gme.fromName) + ":", ((ChatMessageEventArgs)cmes[i]).Text, ((ChatMessageEventArgs)cmes[i]).Time);
					}
					else
						insertToChatLisTimeDate(lv, ((ChatMessageEventArgs)cmes[i]).Friend.Name.Split(' ')[0] + ":", ((ChatMessageEventArgs)cmes[i]).Text, ((ChatMessageEventArgs)cmes[i]).Time);

				}
				lv.scrollToTop();
			}

		return tab;
		}

		/// <summary>
		/// Sends on Enter, whether it comes through as the key code or as key value 13 or 10.
		/// </summary>
		private void tb_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return || e.KeyValue == 13 || e.KeyValue == 10)
			{
				sendClick();
			}
		}

		private void lv_SelectedItemClicked(object sender, EventArgs e)
		{
			KChatControl kcc = (KChatControl)sender;
			if (kcc != null && kcc.SelectedItem != null)
			{
				string hl = ((chatItem)kcc.SelectedItem.Value).msg;
				if (hl.IndexOf("http://") > -1)
				{
					hl = hl.Substring(hl.IndexOf("http://"));

					if (hl.IndexOf("\r\n") > -1)
					{
						hl = hl.Substring(0, hl.IndexOf("\r\n"));
					}
					if (hl.IndexOf(' ') > -1)
					{
						hl = hl.Substring(0, hl.IndexOf(' '));
					}
					Uri link;
					try
					{
						link = new Uri(hl);
					}
					catch (UriFormatException)
					{
						return;
					}
					if (link.Scheme != Uri.UriSchemeHttp)
						return;
					exBrowser(link.AbsoluteUri);
				}
			}
		}

		private void exBrowser(string link)
		{
				Process.Start("xdg-open", link);
		}

		private void tb_LostFocus(object sender, EventArgs e)
		{
			tbfocus = false;
		}

		private void tb_GotFocus(object sender, EventArgs e)
		{
			tbfocus = true;
		}

		/// <summary>
		/// Close on the chat menu removes the selected tab.
		/// </summary>
		private void menuItem4_Click(object sender, System.EventArgs e)
		{
			mostab.removePanel(mostab.TabPages[mostab.SelectedIndex]);
		}

		/// <summary>
		/// Sets menus and focus for the newly selected tab. The browser page gets the main menu
		/// with Close. Tab 0 hides the soft keyboard, focuses the list and labels the sign-in key
		/// from the connection state. Chat tabs get the Send/Close menu, clear the unread and
		/// typing markers, and focus the input box unless the form is in the background. The client
		/// is asked for friend updates only while tab 0 shows.
		/// </summary>
		private void mostab_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			try
			{
				if (mostab.TabPages[mostab.SelectedIndex].Name == "tabWeb")
				{
					signInMenuItem.Text = "Close";
					Menu = mainMenu1;
					return;
				}

				if (mostab.SelectedIndex == 0 && !OptionsPanel.Visible)
				{
					if (inputPanel1 != null)
					{
						inputPanel1.Enabled = false;
					}
					olv.Focus();

					Menu = mainMenu1;

					if (facebook != null)
					{
						// A running heartbeat, or an attempt still connecting, counts as connected
						// for the key label.
						if (facebook.heartbeatThread != null || Label1.Text == "Connecting...")
						{
							facebook.NeedFriendsUpdate = true;
							if (Label1.Text == "Connecting...")
							{
								signInMenuItem.Text = "Cancel";
							}
							else
							{
									signInMenuItem.Text = "Disconnect";
							}
						}
						else
						{
							signInMenuItem.Text = "Sign In";
						}
					}
					else
					{
						signInMenuItem.Text = "Sign In";
					}
					return;
				}

				if (facebook != null)
				{
					facebook.NeedFriendsUpdate = false;
				}

				Menu = mainMenuChat;

				Panel p = mostab.TabPages[mostab.SelectedIndex];
				FriendInformation fi = (FriendInformation)p.Tag;
				if (fi != null)
				{
					if (fi.msgCount > 0)
					{
						fi.msgCount = 0;
						this.mostab.Refresh();
					}
					fi.typing = false;
				}
				foreach (Control c in p.Controls)
				{
					if (c.GetType() == typeof(TextBox) && !((TextBox)c).ReadOnly)
					{
						if (!needNotify)
						{
							c.Focus();
						}
						break;
					}
				}

			}
			catch
			{ }


		}

		/// <summary>
		/// A click while the browser page shows opens notifications if any are pending, marks them
		/// read on the client and clears the count on the tab strip.
		/// </summary>
		private void mostab_Click(object sender, System.EventArgs e)
		{
			try
			{
				if (mostab.TabPages[mostab.SelectedIndex].Name == "tabWeb")
				{
					Menu = mainMenu1;
					if (mostab.Owner!=null && mostab.Owner.Notifications > 0)
					{
						Navigate("http://m.facebook.com/notifications.php#title");
						if (facebook != null)
							facebook.NotificationsRead();
						mostab.Owner.Notifications = 0;
						mostab.Refresh();
					}
				}
			}
			catch
			{
			}
			return;
		}

		/// <summary>
		/// Sends the current tab's input text to the friend in its Tag and clears the info line.
		/// The box is emptied only after a successful send. A failure is written into the chat view
		/// with its reason, and an exception while there is no client calls connect instead.
		/// </summary>
		void sendClick()
		{
			Panel p = mostab.TabPages[mostab.SelectedIndex];
			if (p == null)
				return;
			TextBox chatBox = null;
			KChatControl kcc = null;
			foreach (Control c in p.Controls)
			{
				if (c.GetType() == typeof(TextBox))
				{
					if (!((TextBox)c).ReadOnly)
						chatBox = (TextBox)c;
				}
				else
					if (c.GetType() == typeof(KChatControl))
						kcc = (KChatControl)c;
					else if (c.Name == "infoLabel")
					{
						(c as System.Windows.Forms.Label).Visible = false;
						(c as System.Windows.Forms.Label).Text = "";
					}
			}

			if (chatBox != null)
				if (chatBox.Text.Length > 0)
				{
					string failReason = null;
					bool sent = true;

					try
					{
						sent = facebook.SendChatMessage(((FriendInformation)p.Tag).UserID, chatBox.Text, out failReason);
					}
					catch (Exception ee)
					{
						sent = false;
						failReason = ee.Message;
						if (facebook == null)
						{
							connect();
							return;
						}
					}

					if (sent)
					{
						if (kcc != null)
						{
							chatBox.Text = "";
						}
					}
					else
					{
						insertToChatList(kcc, "", failReason, "");
						p.Refresh();
					}
				}
		}

		private void menuItem3_Click(object sender, System.EventArgs e)
		{
			sendClick();
		}

		/// <summary>
		/// Appends a line to a TextBox, prefixed with [short time] when add_time is set, then moves
		/// the caret to the end so the box scrolls to the newest line; in the background the window
		/// is minimized again.
		/// </summary>
		private void old_insert2box(TextBox chatBox, string msg, bool add_time)
		{
			bool minimizeAfter = needNotify;

			string timestr;

			try
			{
				timestr = System.DateTime.Now.ToShortTimeString();
			}
			catch
			{
				timestr = "";
				add_time = false;
			}

			if (add_time) msg = "[" + timestr + "] " + msg;

			if (chatBox.Text.Length > 0)
			{
				chatBox.Text += "\r\n";
				chatBox.Text += msg;
			}
			else
				chatBox.Text = msg;
			if (minimizeAfter) Minimize();
			chatBox.SelectionStart = chatBox.Text.Length;
			chatBox.ScrollToCaret();
		}

		/// <summary>
		/// Plays the chosen sound asynchronously without stopping a sound already playing; playback
		/// errors are ignored.
		/// </summary>
		private void PlayNotify()
		{
			if (Sound != null)
				try
				{
					Core.PlaySound(Sound, IntPtr.Zero, Core.PlaySoundFlags.SND_FILENAME | Core.PlaySoundFlags.SND_NOWAIT | Core.PlaySoundFlags.SND_NOSTOP | Core.PlaySoundFlags.SND_ASYNC);
				}
				catch { }
		}
		private void insertToChatList(KChatControl chatBox, string Name, string msg)
		{
			insertToChatList(chatBox, Name, msg, "");
		}
		private void insertToChatList(KChatControl chatBox, string Name, string msg, DateTime dt)
		{
			string timestr = "";

			try
			{
				timestr = dt.ToShortTimeString();
			}
			catch
			{
				timestr = "";
			}

			insertToChatList(chatBox, Name, msg, timestr);
		}
		/// <summary>
		/// History times get a date prefix unless dt falls on today's date, and the time is shown
		/// in local time; e.g. a line from yesterday shows date and time, one from today only the
		/// time.
		/// </summary>
		private void insertToChatLisTimeDate(KChatControl chatBox, string Name, string msg, DateTime dt)
		{
			string timestr = "";

			try
			{
				timestr = (dt.Date != DateTime.Today.Date ? dt.ToShortDateString() + " " : "") + dt.ToLocalTime().ToShortTimeString();
			}
			catch
			{
				timestr = "";
			}

			insertToChatList(chatBox, Name, msg, timestr);
		}
		/// <summary>
		/// Every chat line ends up here. needNotify is read before the line is added, and if it was
		/// set the window is minimized again afterwards.
		/// </summary>
		private void insertToChatList(KChatControl chatBox, string Name, string msg, string dt)
		{
			bool minimizeAfter = needNotify;
			chatBox.AddChatItem(msg, Name, dt);
			if (minimizeAfter) Minimize();
		}

		/// <summary>
		/// When the soft keyboard opens, the tabs are undocked, shortened by its height, and the
		/// current page scrolls. When it closes, the tabs fill the form again.
		/// </summary>
		private void inputPanel1_EnabledChanged_1(object sender, System.EventArgs e)
		{
			if (inputPanel1.Enabled)
			{
				this.mostab.Dock = DockStyle.None;
				this.mostab.TabPages[mostab.SelectedIndex].AutoScroll = true;
				this.mostab.Height = this.mostab.Height - inputPanel1.Bounds.Height;
				this.mostab.Refresh();
			}
			else
			{
				this.mostab.Dock = DockStyle.Fill;
			}
		}
		/// <summary>
		/// Opens the donation page in the external browser.
		/// </summary>
		public void donate()
		{
			string url = "";

			url += "https://www.paypal.com/cgi-bin/webscr?cmd=_s-xclick&hosted_button_id=YOUR_BUTTON_ID";

			exBrowser(url);

		}
		private void pictureBox1_Click(object sender, System.EventArgs e)
		{
			donate();
		}

		/// <summary>
		/// Shared by both login boxes; grey text marks a placeholder. On first focus the password
		/// box is cleared and masked, the email box is preset to "@", and the text turns black, so
		/// this runs only once per box.
		/// </summary>
		private void EmailTextBox_GotFocus(object sender, System.EventArgs e)
		{
			if (((TextBox)sender).ForeColor != Color.Black)
			{
				if (((TextBox)sender).Text.IndexOf("Password") != -1)
				{
					((TextBox)sender).PasswordChar = '*';
					((TextBox)sender).Text = "";
				}
				else
				{
					((TextBox)sender).Text = "@";
				}
				((TextBox)sender).ForeColor = Color.Black;
			}
		}

		/// <summary>
		/// Deletes postformid, fb_dtsg, cookies, owner and protocol, but keeps email, password and
		/// options; values that are missing are skipped.
		/// </summary>
		void clearFbReg()
		{
			RegistryKey rkey;

			try
			{
				rkey = Registry.CurrentUser.CreateSubKey(regKey);
			}
			catch
			{
				return;
			}
			if (rkey == null)
			{
				return;
			}

			try
			{
				rkey.DeleteValue("postformid", false);
				rkey.DeleteValue("fb_dtsg", false);
				rkey.DeleteValue("cookies", false);
				rkey.DeleteValue("owner", false);
				rkey.DeleteValue("protocol", false);
				
			}
			catch (Exception e)
			{
				string m = e.Message;
			}
			rkey.Close();
		}

		/// <summary>
		/// Restores a saved session into the new client before login. postformid, fb_dtsg and owner
		/// go to the client; protocol goes to both the HTTP worker and the client. Cookies are
		/// stored protected as one '|'-joined string, so e.g. "a=1|b=2" restores two entries.
		/// facebook must already exist, because the values are written into it.
		/// </summary>
		void getFbReg()
		{
			RegistryKey rkey;

			try
			{
				rkey = Registry.CurrentUser.CreateSubKey(regKey);
			}
			catch
			{
				return;
			}
			if (rkey == null)
			{
				return;
			}

			facebook.postFormId = (rkey.GetValue("postformid") as string);
			facebook.fb_dtsg = (rkey.GetValue("fb_dtsg") as string);
			facebook.ownerId = (rkey.GetValue("owner") as string);
			string protocol = (rkey.GetValue("protocol") as string);
			if (protocol != null)
				HTTP.HTTPWorker.protocol = FacebookClient.protocol = protocol;
			string cookies = FacebookMessengerForm.Unprotect(rkey.GetValue("cookies")) as string;
			if (cookies != null)
			{
				HTTP.HTTPWorker.cookies.cookies.AddRange(cookies.Split('|'));
			}
			rkey.Close();
		}

		/// <summary>
		/// Loads options at start-up. Email and password are applied only when present and not the
		/// placeholder text, and the stored password is unprotected first. Boolean options are
		/// stored as True/False strings and read with bool.Parse. Setting fontSize selects a combo
		/// box entry, whose handler may resize the fonts at once.
		/// </summary>
		void getRegValues()
		{
			RegistryKey rkey;

			try
			{
				rkey = Registry.CurrentUser.CreateSubKey(regKey);
			}
			catch
			{
				return;
			}
			if (rkey != null)
			{
				object v;
				object fsv;

				v = rkey.GetValue("email");
				if (v != null && v.ToString().Length > 0 && v.ToString().IndexOf("Facebook Email") == -1)
				{
					EmailTextBox.Text = v.ToString();
					EmailTextBox.ForeColor = Color.Black;
				}

				v = rkey.GetValue("pass");
				v = FacebookMessengerForm.Unprotect(v);
				if (v != null && v.ToString().Length > 0 && v.ToString().IndexOf("Facebook Password") == -1)
				{
					PasswordTextBox.PasswordChar = '*';
					PasswordTextBox.Text = v.ToString();
					PasswordTextBox.ForeColor = Color.Black;
				}

				v = rkey.GetValue("sound");
				if (v != null && v.ToString().Length > 0)
				{
					labelSound.Text = "Remove Incoming Message Sound";
					Sound = v.ToString();
				}

				v = rkey.GetValue("m");
				if (v != null)
				{
					gender = v.ToString();
				}

				v = rkey.GetValue("auto");
				if (v != null)
					checkBoxAutoSign.Checked = bool.Parse(v.ToString());

				v = rkey.GetValue("notify");
				if (v != null)
					CheckBoxNotify.Checked = bool.Parse(v.ToString());

				v = rkey.GetValue("offline");
				if (v != null)
					checkBoxOffline.Checked = bool.Parse(v.ToString());

				v = rkey.GetValue("mobile");
				if (v != null)
					checkBoxMobile.Checked = bool.Parse(v.ToString());

				v = rkey.GetValue("vibrate");
				if (v != null)
					checkBoxVibrate.Checked = bool.Parse(v.ToString());

				fsv = rkey.GetValue("fullScreen");
				if (fsv != null)
				{
					checkBoxFullScreen = bool.Parse(fsv.ToString());
				}

				v = rkey.GetValue("groups");
				if (v != null)
					CheckBoxShowGroups.Checked = bool.Parse(v.ToString());

				v = rkey.GetValue("history");
				if (v != null)
					checkBoxAutoLoadHistory.Checked = bool.Parse(v.ToString());

				v = rkey.GetValue("plugin");
				if (v != null)
					NeedPlugin = bool.Parse(v.ToString());

					v = rkey.GetValue("browser");
					if (v != null)
						CheckBoxExBroweser.Checked = bool.Parse(v.ToString());

					v = rkey.GetValue("feed");
					if (v != null)
						checkBoxStatusFeed.Checked = bool.Parse(v.ToString());

					v = rkey.GetValue("fontSize");
					if (v != null)
						comboBoxFontSize.SelectedIndex = int.Parse(v.ToString());

					v = rkey.GetValue("browserZoom");
					if (v != null)
						browserZoom = int.Parse(v.ToString());

					v = rkey.GetValue("enterSend");
				if (v != null)
					CheckBoxEnterSend.Checked = bool.Parse(v.ToString());

				rkey.Close();
			}
		}
		/// <summary>
		/// Saves the options. With Remember Me on, it also saves the credentials and the session,
		/// protecting the password and cookies and skipping empty values; with it off, it blanks
		/// the credentials and deletes the session values. Booleans are written as True/False
		/// strings, which getRegValues parses, and integers as numbers.
		/// </summary>
		void setRegValues()
		{
			RegistryKey rkey;
			rkey = Registry.CurrentUser.CreateSubKey(regKey);
			if (rkey != null)
			{
				if (RememberMeCheckBox.Checked)
				{
					rkey.SetValue("pass", FacebookMessengerForm.Protect(PasswordTextBox.Text), RegistryValueKind.Binary);
					rkey.SetValue("email", EmailTextBox.Text, RegistryValueKind.String);
				}
				else
				{
					rkey.SetValue("pass", "", RegistryValueKind.String);
					rkey.SetValue("email", "", RegistryValueKind.String);
				}
				if (Sound != null)
					rkey.SetValue("sound", Sound, RegistryValueKind.String);
				else
					rkey.SetValue("sound", "", RegistryValueKind.String);

				if (facebook != null)
					rkey.SetValue("m", facebook.gender);

				// Any failure while saving the session, such as having no client, is ignored, so
				// the options below are still saved.
				if (RememberMeCheckBox.Checked)
				{
					try
					{
						if (!string.IsNullOrEmpty(facebook.postFormId))
						{
							rkey.SetValue("postformid", facebook.postFormId);
						}
						if (!string.IsNullOrEmpty(facebook.fb_dtsg))
						{
							rkey.SetValue("fb_dtsg", facebook.fb_dtsg);
						}
						if (!string.IsNullOrEmpty(facebook.Owner.UserID.ToString()))
						{
							rkey.SetValue("owner", facebook.Owner.UserID.ToString());
						}
						if (!string.IsNullOrEmpty(FacebookClient.protocol))
						{
							rkey.SetValue("protocol", FacebookClient.protocol.ToString());
						}
						rkey.SetValue("cookies", FacebookMessengerForm.Protect(string.Join("|", HTTP.HTTPWorker.cookies.cookies.ToArray())));
					}
					catch (Exception e)
					{
						string msg = e.Message;
					}
				}
				else
				{
					rkey.DeleteValue("owner", false);
					rkey.DeleteValue("postformid", false);
					rkey.DeleteValue("fb_dtsg", false);
					rkey.DeleteValue("owner", false);
					rkey.DeleteValue("protocol", false);
					rkey.DeleteValue("cookies", false);
				}
				rkey.SetValue("notify", CheckBoxNotify.Checked);
				rkey.SetValue("auto", checkBoxAutoSign.Checked);
				rkey.SetValue("offline", checkBoxOffline.Checked);
				rkey.SetValue("mobile", checkBoxMobile.Checked);
				rkey.SetValue("vibrate", checkBoxVibrate.Checked);
				rkey.SetValue("fullScreen", checkBoxFullScreen);
				rkey.SetValue("groups", CheckBoxShowGroups.Checked);
				rkey.SetValue("history", checkBoxAutoLoadHistory.Checked);
				rkey.SetValue("browser", CheckBoxExBroweser.Checked);
				rkey.SetValue("feed", checkBoxStatusFeed.Checked);
				rkey.SetValue("fontSize", comboBoxFontSize.SelectedIndex);
				rkey.SetValue("browserZoom", browserZoom);
				rkey.SetValue("enterSend", CheckBoxEnterSend.Checked);
				rkey.Close();
			}
		}

		/// <summary>
		/// Picks any file and attaches it for the user getUid returns; a cancelled dialog does
		/// nothing more. Show brings the form back after the dialog.
		/// </summary>
		private void menuItemAttachPhoto_Click(object sender, System.EventArgs e)
		{
			if (facebook == null || facebook.Owner == null)
			{
				MessageBox.Show("Not connected!", this.Name);
				return;
			}
			string filename = "";
			try
			{
				OpenFileDialog of = new OpenFileDialog();
				if (of.ShowDialog() == DialogResult.OK)
				{
					filename = of.FileName;
				}
				else
				{
					this.Show();
					return;
				}
			}
			catch (Exception e2)
			{
				HandleException(e2);
				this.Show();
				return;
			}
			if (filename == "" || facebook == null) {
				this.Show();
				return;
			}

			long uid = getUid(sender);

			Application.DoEvents();
			if (uid != 0)
			{
				try
				{
					if (facebook.AttachPhoto(filename, uid))
						MessageBox.Show("Done.", this.Name);
					else
						MessageBox.Show("Failed.", this.Name);
				}
				catch { }
			}
		}

		private void PasswordTextBox_LostFocus(object sender, System.EventArgs e)
		{
		}

		private void EmailTextBox_LostFocus(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Auto sign-in needs stored credentials, so turning Remember Me off unchecks and disables
		/// it.
		/// </summary>
		private void RememberMeCheckBox_CheckStateChanged(object sender, EventArgs e)
		{
			if (!RememberMeCheckBox.Checked)
			{
				checkBoxAutoSign.Checked = false;
					checkBoxAutoSign.Enabled = false;
			}
			else
				checkBoxAutoSign.Enabled = true;
		}

		/// <summary>
		/// Coming to the front turns off background mode, removes any pop-up and resumes friend
		/// updates. With auto sign-in enabled and checked and real credentials entered, connect
		/// creates a missing client. An existing client that isn't connected reconnects. connect
		/// disables auto sign-in while connecting, which stops this from starting a second attempt.
		/// </summary>
		private void Form1_Activated(object sender, System.EventArgs e)
		{
			Application.DoEvents();
			mostab.redraw();
			needNotify = false;
			if (notification != null)
				notification.Dispose();
			notification = null;
			try
			{
				if (facebook != null)
				{
					facebook.NeedFriendsUpdate = true;
					facebook.AppMinimized = false;
				}
				if (checkBoxAutoSign.Enabled)
					if (checkBoxAutoSign.Checked)
						if (EmailTextBox.Text.Length > 0 && PasswordTextBox.Text.Length > 0 && EmailTextBox.Text.IndexOf("Facebook Email") == -1 && PasswordTextBox.Text.IndexOf("Facebook Password") == -1)
							if (facebook == null)
							{
								connect();
								return;
							}
				if (facebook != null && !facebook.ConnectedToWebsite)
				{
					connect();
				}
			}
			catch
			{
			}
		}

		private void pictureBox2_Click(object sender, System.EventArgs e)
		{
			donate();
		}

		private void label5_ParentChanged(object sender, System.EventArgs e)
		{
			donate();
		}

		private void linkLabel1_Click(object sender, EventArgs e)
		{
			MessageBox.Show("Please Mention Device Type,Os Version,Internet Connection Type and Reply-To Email", "Feedback");
			exBrowser("http://www.fim-messenger.example");
		}

		private void menuItem5_Click(object sender, EventArgs e)
		{
			closeFacebookIM();
		}

		/// <summary>
		/// Adds a search box at the bottom of the friend page. Typing filters friends into a
		/// temporary list, and losing focus removes both.
		/// </summary>
		private void menuItem1Search(object sender, EventArgs e)
		{
			TextBox searchBox = new TextBox();
			searchBox.Dock = DockStyle.Bottom;
			searchBox.Size = new Size(480, 80);
			searchBox.LostFocus += new EventHandler(searchBox_LostFocus);
			searchBox.KeyUp += new KeyEventHandler(searchBox_KeyUp);
			searchBox.KeyDown += new KeyEventHandler(searchBox_KeyDown);
			listPanel.Controls.Add(searchBox);

			searchBox.Focus();
		}

		/// <summary>
		/// Enter is marked handled and focus goes to the friend list.
		/// </summary>
		void searchBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return || e.KeyValue == 13 || e.KeyValue == 10)
			{
				e.Handled = true;
				olv.Focus();
			}
		}
		/// <summary>
		/// Latest text of the search box, set on the UI thread and compared by the worker under
		/// lock(this).
		/// </summary>
		string searchPhrase;
		/// <summary>
		/// Set while a search worker runs; a keystroke starts a worker only when this is null.
		/// </summary>
		Thread searchThread;
		/// <summary>
		/// Results list shown in place of the friend list while a search is open.
		/// </summary>
		KListControl tempList;
		/// <summary>
		/// Each key except Enter stores the text. If no worker runs, the friend list is hidden, the
		/// results list is made if needed, and a worker starts. The worker filters friend names
		/// case-insensitively, fills the results on the UI thread, and repeats while the phrase
		/// changed during a pass; e.g. typing "an" then quickly "ann" gives a pass for "an", then
		/// one for "ann".
		/// </summary>
		private void searchBox_KeyUp(object sender, KeyEventArgs e)
		{
			ThreadStart ts = null;
			if (e.KeyCode == Keys.Return || e.KeyValue == 13 || e.KeyValue == 10)
			{
				e.Handled = true;
			}
			else
			{
				lock (this)
					searchPhrase = (sender as TextBox).Text;
				if (!string.IsNullOrEmpty(searchPhrase))
				{
					if (searchThread == null)
					{
						olv.Visible = false;
						if (tempList == null)
						{
							tempList = new KListControl();
							tempList.Dock = DockStyle.Fill;
							tempList.Location = new System.Drawing.Point(0, (sender as TextBox).Height);
							// Picking a result opens the chat as a click in the friend list does,
							// because olv_SelectedItemClicked uses whichever list sent the event.
							tempList.SelectedItemChanged += new EventHandler(olv_SelectedItemClicked);
							this.olv.Parent.Controls.Add(tempList);
						}
						// scope is this same form, so the worker and the key handler lock the same
						// object.
						ChatForm scope = this;
						if (ts == null)
							ts = new ThreadStart(delegate 
						{
							string phrase;
							bool more;
							do
							{
								phrase = searchPhrase;
								if (!string.IsNullOrEmpty(phrase))
								{
									List<FriendInformation> addlist = new List<FriendInformation>();
									// Reads olv from the worker thread; friend-list group rows
									// fail the type check and are skipped.
									for (int i = 0; i < olv.Count; i++)
									{
										if (olv[i].Value is FriendInformation)
											if ((olv[i].Value as FriendInformation).Name.IndexOf(phrase, StringComparison.InvariantCultureIgnoreCase) > -1)
											{
												addlist.Add(olv[i].Value as FriendInformation);
											}
									}
									{
										// The results list is changed only on the UI thread;
										// Invoke blocks the worker until that is done.
										tempList.Invoke(new ThreadStart(delegate
										{
											tempList.BeginUpdate();
											tempList.Clear();
											foreach (FriendInformation fi in addlist)
											{
												tempList.AddItem("", fi);
											}
											tempList.EndUpdate();
										}));
									}
								}
								// A phrase typed after this check finds no thread and starts one; one typed before it
								// keeps this loop going.
								lock (scope)
								{
									more = phrase != searchPhrase;
									if (!more)
										searchThread = null;
								}
							} while (more);
							return;
						});
						scope.searchThread = new Thread(ts);
						searchThread.Start();
					}
				}
			}
		}
		/// <summary>
		/// Removes the box and the results, aborts a running worker and shows the friend list
		/// again.
		/// </summary>
		void searchBox_LostFocus(object sender, EventArgs e)
		{
			listPanel.Controls.Remove(sender as TextBox);
			if (tempList != null)
			{
				tempList.Parent.Controls.Remove(tempList);
				tempList = null;
			}
			if (searchThread != null)
			{
				searchThread.Abort();
				searchThread = null;
			}
			olv.Visible = true;
		}
		/// <summary>
		/// Toggles the status editor at the top of the friend page, filled with the current status
		/// and all selected. The list selection is cleared so that FacebookIM_KeyUp passes Enter to
		/// the editor instead of opening a friend.
		/// </summary>
		private void menuItem1_Click_1(object sender, EventArgs e)
		{
			if (textBoxStatus.Visible)
			{
				textBoxStatus.Visible = false;
			}
			else
			{
				if (facebook == null) return;
				try
				{
					if (facebook.Owner.Status != null)
					{
						textBoxStatus.Text = facebook.Owner.Status.StatusText;
					}
					textBoxStatus.SelectAll();
					textBoxStatus.Visible = true;
					olv.SelectedIndex = -1;
					mostab.SelectedIndex = 0;
					textBoxStatus.Focus();
				}
				catch
				{
				}
			}
		}
		/// <summary>
		/// Enter hides the editor and sends its text as the new status.
		/// </summary>
		public  void statusBox_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return)
			{
				textBoxStatus.Visible = false;
				facebook.SetStatusText(textBoxStatus.Text);
			}
		}
		void statusBox_LostFocus(object sender, System.EventArgs e)
		{
			textBoxStatus.Visible = false;

		}
		void disposeStatusBox(TextBox statusBox)
		{
			int size = statusBox.Height;
			statusBox.Dispose();
		}

		/// <summary>
		/// With KeyPreview on, Tab moves to the next tab, wrapping from the last to the friend
		/// page, except while options show.
		/// </summary>
		void fim_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			if (OptionsPanel.Visible)
				return;

			if (e.KeyChar == '\t')
			{
				if (mostab.SelectedIndex < mostab.TabPages.Count - 1)
				{
					mostab.SelectedIndex++;
				}
				else
				{
					mostab.SelectedIndex = 0;
				}
				e.Handled = true;
			}
		}

		/// <summary>
		/// Form-wide keys, ignored while options show. On the friend page, Left jumps to the last
		/// tab, Right moves one right, Up and Down move the selection and wrap around, and Enter
		/// opens the selected friend or submits the status. On other tabs, Left and Right switch
		/// tabs unless the input box has focus. Keys not handled are passed on by resetting
		/// Handled.
		/// </summary>
		void FacebookIM_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			try
			{
				if (OptionsPanel.Visible)
					return;
				e.Handled = true;
				if (mostab.SelectedIndex == 0)
				{
					switch (e.KeyCode)
					{
						case Keys.Left:
							mostab.SelectedIndex = mostab.TabPages.Count - 1;
							break;
						case Keys.Right:
							if (mostab.SelectedIndex < mostab.TabPages.Count - 1)
							{
								mostab.SelectedIndex++;
							}
							break;
						case Keys.Up:
							if (olv.SelectedIndex > 0)
							{
								olv.SelectedIndex--;
							}
							else
							{
								olv.SelectedIndex = olv.Count - 1;
								olv.scrollToEnd();
							}
							olv.Invalidate();
							break;
						case Keys.Down:
							if (olv.SelectedIndex < olv.Count - 1)
							{
								olv.SelectedIndex++;
							}
							else
							{
								olv.SelectedIndex = 0;
								olv.scrollToTop();
							}
							olv.Invalidate();
							break;
						case Keys.Return:
							if (mostab.SelectedIndex == 0)
							{
								if (olv.SelectedIndex > -1)
								{
									olv.clicked();
								}
								else if (textBoxStatus.Visible)
								{
									statusBox_KeyDown(sender, e);
								}
							}
							break;
						default:
							e.Handled = false;
							break;
					}
				}
				else
				{
					if (!tbfocus)
					{
						switch (e.KeyCode)
						{
							case Keys.Left:
								mostab.SelectedIndex--;
								break;
							case Keys.Right:
								if (mostab.SelectedIndex < mostab.TabPages.Count - 1)
								{
									mostab.SelectedIndex++;
								}
								break;
							default:
								e.Handled = false;
								break;
						}
					}
					else
						e.Handled = false;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// closing is set first so background callbacks stop marshalling. Then the browser is
		/// disposed and the ad's getdb runs. Options are saved while the client still exists, so
		/// its session reaches the registry, and then the client logs out and the pop-up is
		/// removed. Errors are ignored so the exit call is always reached.
		/// </summary>
		void closeFacebookIM()
		{
			try
			{
				closing = true;
				Plugin = null;
				if (webBrowser1 != null)
				{
					webBrowser1.Stop();
					webBrowser1.Dispose();
					webBrowser1 = null;
				}
				if (mostab.Ad != null)
				{
					mostab.Ad.getdb();
				}
				setRegValues();
				if (facebook != null)
				{
					facebook.Logout(true);
					facebook = null;
				}
				if (notification != null)
				{
					notification.Visible = false;
					notification.Dispose();
					notification = null;
				}
			}
			catch { }
			try
			{
				System.Windows.Forms.Application.Exit();
			}
			catch
			{ }
		}

		/// <summary>
		/// Pop-ups appear only in the background and with the option on. A friend's name and text
		/// are HTML-encoded into a &lt;p&gt; line, while messages with no friend are appended raw.
		/// An existing pop-up collects the line and is shown again. Otherwise a new one is built
		/// with Dismiss and Show keys and a 20-second first display.
		/// </summary>
		void notify(ChatMessageEventArgs e)
		{
			if (!needNotify || !CheckBoxNotify.Checked)
				return;

			try
			{
				string text = "";
				if (notification != null)
				{
					if (e.Friend != null)
					{
						notification.Text += "<p>" + HttpUtility.HtmlEncode(e.Friend.Name) + ": " + HttpUtility.HtmlEncode(e.Text) + "</p>";
					}
					else
						notification.Text += e.Text;
					notification.Visible = true;
				}
				else
				{
					if (e.Friend != null)
					{
						text += "<p>" + HttpUtility.HtmlEncode(e.Friend.Name) + ": " + HttpUtility.HtmlEncode(e.Text) + "</p>";
					}
					else
						text += e.Text;
					notification = new NotificationWithSoftKeys();
					notification.Caption = "New Messages On " + this.Name;
					notification.LeftSoftKey = new NotificationSoftKey(SoftKeyType.Dismiss, "Dismiss");
					notification.LeftSoftKeyClick += new EventHandler(notification_LeftSoftKeyClick);

					notification.RightSoftKey = new NotificationSoftKey(SoftKeyType.Dismiss, "Show");
					notification.RightSoftKeyClick += new EventHandler(notification_RightSoftKeyClick);

					notification.Text = text;
					notification.Icon = new System.Drawing.Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("Valnerel.fim.ico"), 16, 16);
					notification.InitialDuration = 20;
					notification.ResponseSubmitted += new ResponseSubmittedEventHandler(
						this.notify_ResponseSubmitted);
					notification.Visible = true;
				}
			}
			catch
			{ }
		}
		/// <summary>
		/// Dismiss clears the collected text, so the next pop-up starts empty.
		/// </summary>
		void notification_LeftSoftKeyClick(object sender, EventArgs e)
		{
			try
			{
				notification.Text = "";
			}
			catch { }
		}
		void notification_RightSoftKeyClick(object sender, EventArgs e)
		{
			try
			{
				notification.Text = "";
				this.Show();
			}
			catch { }
		}
		/// <summary>
		/// Show or OK brings the window up. A response holding a www-host link has that host prefix
		/// replaced by the mobile one and opens in the browser.
		/// </summary>
		void notify_ResponseSubmitted(object sender, ResponseSubmittedEventArgs e)
		{
			try
			{
				notification.Visible = false;
				if (e.Response == "Show" || e.Response == "OK")
				{
					this.Show();
				}
				else if (e.Response.IndexOf("http://www.") != -1)
				{
					Navigate(e.Response.Replace("http://www.", "http://m."));
					notification.Text = "";
					this.Show();
				}
			}
			catch
			{ }
		}

		/// <summary>
		/// Going to the background turns on pop-ups, stops friend updates and tells the client the
		/// app is minimized; Form1_Activated reverses each of these.
		/// </summary>
		private void FacebookIM_Deactivate(object sender, System.EventArgs e)
		{
			try
			{
				needNotify = true;
				if (facebook != null)
				{
					facebook.NeedFriendsUpdate = false;
					facebook.AppMinimized = true;
				}
				if (mostab != null)
					mostab.Dock = DockStyle.Fill;
			}
			catch { }

		}

		private void FacebookIM_Closed(object sender, System.EventArgs e)
		{
			Application.Exit();
		}

		private void menuItem7_Click(object sender, EventArgs e)
		{
			Minimize();
		}

		/// <summary>
		/// Gives the form a border and a control box, then minimizes it through native ShowWindow
		/// with SW_MINIMIZED.
		/// </summary>
		void Minimize()
		{
			try
			{
				this.FormBorderStyle = FormBorderStyle.FixedDialog;
				this.WindowState = System.Windows.Forms.FormWindowState.Normal;
				this.ControlBox = true;
				this.MinimizeBox = true;
				this.MaximizeBox = true;
			}
			catch { }
			Win32Window.ShowWindow(this.Handle, SW_MINIMIZED);
		}

		private void pictureBox2_Click_1(object sender, EventArgs e)
		{
			donate();
		}

		private void menuItem9_Click(object sender, EventArgs e)
		{
			Navigate("http://m.facebook.com");
		}

		public void valnerelMobi()
		{
			exBrowser("http://www.fim-messenger.example");
		}
		private void labelVersion_Click(object sender, EventArgs e)
		{
			valnerelMobi();
		}

		/// <summary>
		/// Posts a chosen file. A listed video extension, matched case-insensitively, goes to
		/// PostVideo with a progress bar on the friend page. Anything else is previewed full-screen
		/// and, after a Yes, posted as a picture for the user getUid returns. If the preview can't
		/// load, the upload still goes ahead under the "Uploading Photo..." label.
		/// </summary>
		private void postPhoto_Click(object sender, System.EventArgs e)
		{
			if (facebook == null || facebook.Owner == null)
			{
				MessageBox.Show("Not connected!", this.Name);
				return;
			}
			List<string> supported = new List<string>(new string[] {
			".3g2",
			".3gp",
			".3gpp",
			".asf",
			".avi",
			".flv",
			".m4v",
			".mkv",
			".mov",
			".mp4",
			".mpe",
			".mpeg",
			".mpeg",
			".mpg",
			".nsv",
			".ogm",
			".qt",
			".vob",
			".wmv"});
			string filename = "";
			try
			{
				SelectPictureDialog sp = new SelectPictureDialog();
				foreach (string ex in supported)
				{
					// Each video extension is added to the picture dialog's filter, so videos can
					// be picked too.
					sp.Filter += ";*" + ex;
				}
				if (sp.ShowDialog() == DialogResult.OK)
				{
					filename = sp.FileName;
				}
				else
				{
					this.Show();
					return;
				}
			}
			catch (Exception e2)
			{
				HandleException(e2);
				this.Show();
				return;
			}
			if (filename == "" || facebook == null)
			{
				this.Show();
				return;
			}
			this.Show();


			if (supported.Contains(Path.GetExtension(filename).ToLowerInvariant()))
			{
				Label1.Text = "Uploading Video...";
				// The bar shows ProgressBarUpdate's progress; it removes the bar when the upload ends.
				if (progressBar == null)
				{
					progressBar = new ProgressBar();
					listPanel.Controls.Add(progressBar);
					progressBar.Dock = DockStyle.Bottom;
					mostab.SelectedIndex = 0;
					progressBar.BringToFront();
				}
				this.Show();
				Application.DoEvents();
				if (!facebook.PostVideo(filename))
				{
					// A request that threw has been reported by ProgressBarUpdate, which took the bar away.
					if (progressBar != null)
					{
						MessageBox.Show("Video Post Failed.", this.Name);
						listPanel.Controls.Remove(progressBar);
						progressBar.Dispose();
						progressBar = null;
					}
					Label1.Text = "";
				}
				else
					MessageBox.Show("Posting video, You will receive a notification when done", this.Name);
				this.Show();
				return;
			}
			long uid = getUid(sender);
			if (uid == 0)
				return;
			// dummy is the full-screen preview; it is removed on No, after a load failure and
			// after the upload.
			PictureBox dummy = null;
			try
			{
				dummy = new PictureBox();
				this.Controls.Add(dummy);
				dummy.Image = new Bitmap(filename);
				dummy.Dock = DockStyle.Fill;
				dummy.BringToFront();
				if (MessageBox.Show("Post This Photo?", this.Name,
				  MessageBoxButtons.YesNo, MessageBoxIcon.None, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
				{
					if (dummy != null)
					{
						dummy.Parent = null;
						dummy.Dispose();
					}
					return;
				}
			}
			catch
			{
				this.Controls.Remove(dummy);
				dummy.Dispose();
				dummy = null;
				Label1.Text = "Uploading Photo...";
				mostab.SelectedIndex = 0;
				this.Show();
			}
			Application.DoEvents();
			if (uid != 0)
			{
				try
				{
					if (facebook.PostPicture(filename, uid))
						MessageBox.Show("Done.", this.Name);
					else
						MessageBox.Show("Failed.", this.Name);
				}
				catch { }
				finally
				{
					if (Label1.Text == "Uploading Photo...")
					{
						Label1.Text = "";
					}
					if (dummy != null)
					{
						dummy.Parent = null;
						dummy.Dispose();
					}
				}
			}
		}
		/// <summary>
		/// For a context-menu item: the friend on the current chat tab, else the friend selected in
		/// the list, else null. For a main-menu item: the signed-in owner, so the Camera menu acts
		/// on the owner.
		/// </summary>
		private BaseUserInformation getFriend(object sender)
		{
			FriendInformation friend = null;
			if (((MenuItem)sender).Parent.GetType() == typeof(ContextMenu))
			{
				if (mostab.SelectedIndex > 0)
				{
					friend = (FriendInformation)mostab.TabPages[mostab.SelectedIndex].Tag;
				}
				else if (olv.SelectedIndex != -1)
				{
					friend = (FriendInformation)olv.SelectedItem.Value;
				}
				else
				{
					return null;
				}
			}
			else
			{
				return facebook.Owner;
			}
			return friend;
		}
		/// <summary>
		/// Returns that user's id, or 0 after telling the user nobody is selected; callers treat 0
		/// as nothing to do.
		/// </summary>
		private long getUid(object sender)
		{
			long uid = 0;
			BaseUserInformation friend = getFriend(sender);
			if (friend != null)
			{
				return friend.UserID;
			}
			MessageBox.Show("No Friend Selected", this.Name);
			return uid;
		}

		private void menuItemComposeMessage_Click(object sender, System.EventArgs e)
		{
			long uid = getUid(sender);
			try
			{
				if (uid != 0)
				{
					Navigate("http://m.facebook.com/inbox/?compose&ids=" + uid + "#title");
				}
			}
			catch { }
		}

		private void menuItem12_Click(object sender, EventArgs e)
		{
			long uid = getUid(sender);
			try
			{
				if (uid != 0)
				{
					Navigate("http://m.facebook.com/profile.php?id=" + uid);
				}
			}
			catch { }
		}

		/// <summary>
		/// Same preview-and-confirm steps as posting a photo, then UploadProfilePicture; the
		/// preview is removed on every path.
		/// </summary>
		private void ProfilePic_Click(object sender, EventArgs e)
		{
			if (facebook == null || facebook.Owner == null)
			{
				MessageBox.Show("Not connected!", this.Name);
				return;
			}
			string filename = "";
			SelectPictureDialog sp = new SelectPictureDialog();
			if (sp.ShowDialog() == DialogResult.OK)
			{
				filename = sp.FileName;
			}
			else
			{
				this.Show();
				return;
			}
			if (filename == "" || facebook == null)
			{ this.Show(); return; }
			this.Show();
			PictureBox dummy = null;
			try
			{
				dummy = new PictureBox();
				this.Controls.Add(dummy);
				dummy.Image = new Bitmap(filename);
				dummy.Dock = DockStyle.Fill;
				dummy.BringToFront();
				if (MessageBox.Show("Change Profile Picture?", this.Name,
				  MessageBoxButtons.YesNo, MessageBoxIcon.None, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
				{
					if (dummy != null)
					{
						dummy.Parent = null;
						dummy.Dispose();
					}
					return;
				}
			}
			catch
			{
				this.Controls.Remove(dummy);
				dummy.Dispose();
				dummy = null;
				Label1.Text = "Uploading Photo...";
				mostab.SelectedIndex = 0;
				this.Show();
			}
			try
			{
				if (facebook.UploadProfilePicture(filename))
					MessageBox.Show("Done.", this.Name);
				else
					MessageBox.Show("Failed.", this.Name);
			}
			catch { }
			finally
			{
				if (Label1.Text == "Uploading Photo...")
				{
					Label1.Text = "";
				}
				if (dummy != null)
				{
					dummy.Parent = null;
					dummy.Dispose();
				}
			}
		}

		private void Settings_Click(object sender, EventArgs e)
		{
			OptionsPanel.Visible = !OptionsPanel.Visible;
			setOptionsPanel();
		}

		/// <summary>
		/// Sets the sign-in key to match the view: OK while options show. Otherwise it is Close on
		/// the browser page, else Cancel, Disconnect or Sign In from the connection state, as in
		/// mostab_SelectedIndexChanged.
		/// </summary>
		void setOptionsPanel()
		{
			if (OptionsPanel.Visible)
			{
				signInMenuItem.Text = "OK";
				OptionsPanel.BringToFront();
				RememberMeCheckBox.Focus();
			}
			else
			{
				mostab.Focus();
				if (mostab.TabPages[mostab.SelectedIndex].Name == "tabWeb")
				{
					signInMenuItem.Text = "Close";
				}
				else
				{
					if (facebook != null)
					{
						if (facebook.heartbeatThread != null || Label1.Text == "Connecting...")
						{
							facebook.NeedFriendsUpdate = true;
							if (Label1.Text == "Connecting...")
							{
								signInMenuItem.Text = "Cancel";
							}
							else
							{
									signInMenuItem.Text = "Disconnect";
							}
						}
						else
						{
							signInMenuItem.Text = "Sign In";
						}
					}
					else
					{
						signInMenuItem.Text = "Sign In";
					}
				}
			}
		}

		private void menuItem10_Click(object sender, EventArgs e)
		{
			Navigate("http://www.fim-messenger.example/?ver="+Assembly.GetExecutingAssembly().GetName().Version.ToString());
		}

		/// <summary>
		/// The link's text is the state. "Remove" clears the sound. Otherwise a .wav is picked and
		/// played once as a preview, and cancelling the dialog clears the sound.
		/// </summary>
		private void labelSound_Click(object sender, EventArgs e)
		{
			if (labelSound.Text.ToUpper().IndexOf("REMOVE") != -1)
			{
				Sound = null;
				labelSound.Text = "Select Incoming Message Sound";
			}
			else
			{
				if (openWavDialog != null)
				{
					if (openWavDialog.ShowDialog() == DialogResult.OK)
					{
						Sound = openWavDialog.FileName;
						labelSound.Text = "Remove Incoming Message Sound";
						PlayNotify();
					}
					else
						Sound = null;
				}
			}
		}

		private void button1_Click_1(object sender, EventArgs e)
		{
			mostab.SelectedIndex = 0;
		}

		/// <summary>
		/// After a list rebuild, marks each conversation tab whose friend is offline or no longer
		/// listed with a bottom label "&lt;first name&gt; is offline.", and removes that label when
		/// the friend is online again. Friends are matched by name. With fewer than two tabs there
		/// are no chat tabs to check.
		/// </summary>
		private void checkTabs()
		{
			if (mostab.TabPages.Count < 2)
				return;
			foreach (Panel p in mostab.TabPages)
			{
				FriendInformation fi = null;
				if (p.Tag != null)
					fi = (FriendInformation)p.Tag;
				if (fi != null)
				{
					bool found = false;
					foreach (FriendInformation f in facebook.Friends)
					{
						if (f.Name == fi.Name)
							if (f.ChatStatus == ChatStatus.Offline)
							{
								break;
							}
							else
							{
								found = true;
								break;
							}
					}
					foreach (Control c in p.Controls)
					{
						if (c.GetType() == typeof(System.Windows.Forms.Label) && c.Name != "infoLabel")
						{
							if (found)
							{
								p.Controls.Remove(c);
								c.Dispose();
							}
							// Setting found here also keeps a second label from being added to a
							// tab that already has one.
							found = true;
							break;
						}
					}
					if (!found)
					{
						System.Windows.Forms.Label l = new System.Windows.Forms.Label();
						l.Size = Label1.Size;
						p.Controls.Add(l);
						l.Dock = DockStyle.Bottom;
						l.BackColor = SystemColors.ControlDarkDark;
						l.ForeColor = Color.White;
						l.Font = Label1.Font;
						l.Text = fi.Name.Split(' ')[0] + " is offline.";
					}
				}
			}
		}

		private void menuItem14_Click(object sender, EventArgs e)
		{
			Navigate("http://m.facebook.com/friends.php");
		}

		private void pictureBox1_Click_1(object sender, EventArgs e)
		{
			valnerelMobi();
		}

		private void linkLabel2_Click(object sender, EventArgs e)
		{
			donate();
		}

		private void checkBoxOffline_CheckStateChanged(object sender, EventArgs e)
		{
			if (facebook != null)
			{
				facebook.showOffline = !checkBoxOffline.Checked;
			}
		}

		private void checkBoxMobile_CheckStateChanged(object sender, EventArgs e)
		{
			if (facebook != null)
			{
				facebook.showMobile = !checkBoxMobile.Checked;
			}
		}
		/// <summary>
		/// Runs on its own thread; turns vibration on for 700 ms.
		/// </summary>
		void vibrate()
		{
			Core.SetVibrate(true);
			Thread.Sleep(700);
			Core.SetVibrate(false);
		}

		private void button1_Click_2(object sender, EventArgs e)
		{
			OptionsPanel.Visible = false;
			setOptionsPanel();
			setRegValues();
		}


		/// <summary>
		/// Finds or opens the chat for the friend clicked in either list and focuses its input box;
		/// errors are shown to the user.
		/// </summary>
		private void olv_SelectedItemClicked(object sender, EventArgs e)
		{
			KListControl klc = sender as KListControl;
			try
			{
				if (klc == null || klc.Count == 0)
					return;
				Panel p = UserTabHandler((FriendInformation)klc.SelectedItem.Value, false);
				if (p != null)
				{
					mostab.SelectedIndex = mostab.TabPages.IndexOf(p);
					foreach (Control c in p.Controls)
					{
						if (c.GetType() == typeof(TextBox) && !((TextBox)c).ReadOnly)
						{
							((TextBox)c).Focus();
						}
					}
				}
			}
			catch (Exception ee)
			{
				HandleException(ee);
			}
		}

		/// <summary>
		/// Opens notifications and, if any were pending, marks them read and clears the counter.
		/// </summary>
		private void menuItem16_Click(object sender, EventArgs e)
		{
			Navigate("http://m.facebook.com/notifications.php#title");
			if (mostab.Owner != null && mostab.Owner.Notifications > 0)
			{
				if (facebook != null)
					facebook.NotificationsRead();
				mostab.Owner.Notifications = 0;
				mostab.Refresh();
			}
		}
		private void menuItem18_Click(object sender, EventArgs e)
		{
			aboutFrm af = new aboutFrm();
			af.Tag = this;
			af.Show();
		}


		/// <summary>
		/// Switches grouping on the client and rebuilds the list in fetching mode.
		/// </summary>
		private void CheckBoxShowGroups_CheckStateChanged(object sender, EventArgs e)
		{
			if (facebook != null)
			{
				facebook.useLists = CheckBoxShowGroups.Checked;
				updateFriend(new FriendUpdatedEventArgs(null, null), true);
			}
		}

		/// <summary>
		/// A double-click right of the last tab header toggles full screen; e.g. 3 tabs 100 pixels
		/// wide means X above 300.
		/// </summary>
		private void mostab_DoubleClick(object sender, EventArgs e)
		{
			if (MousePosition.X > mostab.TabPages.Count * mostab.itemWidth)
			{
				checkBoxFullScreen = !checkBoxFullScreen;
			}
		}

		private void checkBox1_CheckStateChanged(object sender, EventArgs e)
		{
			OptionsPanel.BringToFront();
			checkBoxFullScreen = (sender as CheckBox).Checked;
		}

		private void fim_Load(object sender, EventArgs e)
		{
		}
		/// <summary>
		/// The first call creates the ad strip at 85% of the tab bar height, just below the bar,
		/// full width and in front, plus a timer that fetches a new ad every 100000 ms (100 s).
		/// Later calls only fetch a new ad.
		/// </summary>
		void createAd(Control parent)
		{
			try
			{
				if (mostab.Ad == null)
				{
					mostab.Ad = new AdLabel(gender);
					lock (mostab.Ad)
					{
						mostab.Ad.Navigate += new EventHandler(ad_Navigate);
						mostab.Ad.Height = (int)(mostab.barHeight * 0.85);
						mostab.Ad.Top = mostab.barHeight;
						mostab.Ad.Width = mostab.Width;
						mostab.Ad.Anchor = ((AnchorStyles)(((AnchorStyles.Left)
							| AnchorStyles.Right)));
						mostab.Ad.Name = "ad";
						parent.Controls.Add(mostab.Ad);
						parent.Controls.SetChildIndex(mostab.Ad, 0);
						adTimer = new System.Windows.Forms.Timer();
						adTimer.Interval = 100000;
						adTimer.Tick += new EventHandler(adTimer_Tick);
						adTimer.Enabled = true;
					}
				}
				else
				{
					lock (mostab.Ad)
					{
						mostab.Ad.getAd();
					}
				}
			}
			catch (Exception e1)
			{
				HandleException(e1);
			}
		}
		System.Windows.Forms.Timer adTimer;
		void adTimer_Tick(object sender, EventArgs e)
		{
			mostab.Ad.getAd();
		}
		/// <summary>
		/// A click on the ad moves its browser into the browser page, stops ad refreshes, and
		/// removes and disposes the strip. NeedAd false keeps connect from making a new strip until
		/// a disconnect.
		/// </summary>
		void ad_Navigate(object sender, EventArgs e)
		{
			adTimer.Enabled = false;
			NeedAd = false;
			Controls.Browser.WebBrowser wb = (sender as AdLabel).wb;
			(sender as AdLabel).Controls.Remove(wb);
			(sender as AdLabel).wb = null;
			addTabWeb(wb);
			mostab.Controls.Remove(sender as AdLabel);
			(sender as AdLabel).Dispose();
			mostab.Ad = null;
			mostab.SelectedIndex = mostab.TabPages.Count - 1;
		}
		private void menuItem19_Click(object sender, EventArgs e)
		{
			Navigate("http://m.facebook.com/stories.php?tab=status#body");
		}
		private void checkBoxStatusFeed_CheckStateChanged(object sender, EventArgs e)
		{
			if (facebook != null)
				facebook.statusFeed = checkBoxStatusFeed.Checked;
		}

		private void menuItem20_Click_1(object sender, EventArgs e)
		{

		}




		private void menuItemEvents_Click(object sender, EventArgs e)
		{
			Navigate("http://m.facebook.com/eventhome.php#title");
		}

		private void menuItemInbox_Click(object sender, EventArgs e)
		{
			inbox();
		}

		/// <summary>
		/// On the browser page it shows a menu of browser commands, built once. On a chat tab it
		/// runs the friend menu's popup logic, then shows that menu. mi_Click dispatches on item
		/// text, so these labels must match it.
		/// </summary>
		private void mostab_ShowContextMenu(object sender, EventArgs e)
		{
			try
			{
				if (mostab.TabPages[mostab.SelectedIndex].Name == "tabWeb")
				{
					if (ct == null)
					{
						ct = new ContextMenu();
						MenuItem mi = new MenuItem();
						mi.Text = "Back";
						mi.Click += new EventHandler(mi_Click);
						ct.MenuItems.Add(mi);

						mi = new MenuItem();
						mi.Click += new EventHandler(mi_Click);
						mi.Text = "Refresh";
						ct.MenuItems.Add(mi);

						mi = new MenuItem();
						mi.Click += new EventHandler(mi_Click);
						mi.Text = "Zoom In";
						ct.MenuItems.Add(mi);

						mi = new MenuItem();
						mi.Click += new EventHandler(mi_Click);
						mi.Text = "Zoom Out";
						ct.MenuItems.Add(mi);

						mi = new MenuItem();
						mi.Click += new EventHandler(mi_Click);
						mi.Text = "Open In New Window";
						ct.MenuItems.Add(mi);

						mi = new MenuItem();
						mi.Click += new EventHandler(mi_Click);
						mi.Text = "Close";
						ct.MenuItems.Add(mi);
					}

					ct.Show(this, new Point(MousePosition.X, MousePosition.Y));
				}
                else if (mostab.SelectedIndex > 0)
                {
                    contextMenu1_Popup(contextMenu1, e);
                    // When the menu ends with a Status item, its comment label is set before the
                    // menu is shown.
                    if (contextMenu1.MenuItems[contextMenu1.MenuItems.Count - 1].Text == "Status")
                    {
                        menuItemStatusMenu_Popup(contextMenu1.MenuItems[contextMenu1.MenuItems.Count - 1], e);
                    }
                    contextMenu1.Show(this, new Point(MousePosition.X, MousePosition.Y));
                }

			}
			catch
			{ }
		}
		ContextMenu ct;
		/// <summary>
		/// Zoom steps by one within 0..4, and browserZoom keeps the level for the next browser and
		/// for the registry.
		/// </summary>
		void mi_Click(object sender, EventArgs e)
		{
			if (webBrowser1 != null)
			{
				switch ((sender as MenuItem).Text)
				{
					case "Back":
						webBrowser1.GoBack();
						break;
					case "Refresh":
						webBrowser1.Refresh();
						break;
					case "Zoom In":
						if (browserZoom < 4)
						{
							browserZoom++;
							webBrowser1.Zoom(browserZoom);
						}
						break;
					case "Zoom Out":
						if (browserZoom > 0)
						{
							browserZoom--;
							webBrowser1.Zoom(browserZoom);
						}
						break;
					case "Open In New Window":
						exBrowser(webBrowser1.Url);
						break;
					case "Close":
						closeTabWab();
						break;
					default:
						break;
				}
			}
		}
		/// <summary>
		/// Turns the age of dt into words, checking from days down to minutes. E.g. 3 days 5 hours
		/// gives "3 days ago", 1 day 2 hours "1 day ago", 5 h 10 min "5 hours ago", 1 h 20 min
		/// "about an hour ago", and 15 min "15 minutes ago". Under 2 minutes, or a time in the
		/// future, gives "about a minute ago".
		/// </summary>
		public static string relative_time(System.DateTime dt)
		{
			string toret = null;
			TimeSpan time = DateTime.Now - dt;
			if ((int)time.TotalDays > 1)
			{
				toret = (int)time.TotalDays + " days ago";
			}
			else if (Math.Floor(((double)(int)time.TotalDays)) == 1)
			{
				toret = "1 day ago";
			}
			else if (time.TotalHours >= 2)
			{
				toret = time.Hours.ToString() + " hours ago";
			}
			else if (Math.Floor(time.TotalHours) == 1)
			{
				toret = "about an hour ago";
			}
			else if (time.TotalMinutes >= 2)
			{
				toret = time.Minutes.ToString() + " minutes ago";
			}
			else
			{
				toret = "about a minute ago";
			}
			return toret;
		}

		/// <summary>
		/// Sets the new size on the form and, recursively, on every control except the embedded
		/// browser, which keeps its own zoom.
		/// </summary>
		public void ChangeFormFonts(float size)
		{
			this.Font = new Font(this.Font.Name, size, this.Font.Style);
			foreach (Control c in this.Controls)
			{
				ChangeControlsFonts(c);
			}
		}
		private void ChangeControlsFonts(Control container)
		{
			if (container.GetType() == typeof(Valnerel.Controls.Browser.WebBrowser))
				return;
			try
			{
				container.Font = this.Font;
			}
			catch { }
			foreach (Control c in container.Controls)
			{
				ChangeControlsFonts(c);
			}
		}

		/// <summary>
		/// Index 2, Default, is the start-up size, and each step adds or removes one point, with a
		/// floor of 1; e.g. a 9-point default and Largest (4) give 11.
		/// </summary>
		private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
		{
			float size = this.defaultFontSize+(comboBoxFontSize.SelectedIndex - 2);
			if (size == this.Font.Size)
				return;

			if (size < 1)
				size = 1;

			ChangeFormFonts(size);
		}

		/// <summary>
		/// Signatures for the Invoke marshalling fields; each matches the method it wraps.
		/// </summary>
		private delegate void AddMessageDelegate(ChatMessageEventArgs e);
		public delegate void DelegateNavigate(string s);
		private delegate void ProgressBarDelegate(FacebookClient.ProgressBarEventArgs e);
		private delegate void UpdateChatInfoDelegate(FriendChatInfoEventArgs e);
		private delegate void UpdateFriendDelegate(FriendUpdatedEventArgs e, bool Fetching);
		private delegate void UpdateOwnerDelegate(OwnerEventArgs e);
	}
}
