namespace Valnerel {
    partial class FacebookMessengerForm {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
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
            this.menuItem6 = new System.Windows.Forms.MenuItem();
            this.menuItem7 = new System.Windows.Forms.MenuItem();
            this.menuItem18 = new System.Windows.Forms.MenuItem();
            this.menuItem9 = new System.Windows.Forms.MenuItem();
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
            this.CheckBoxNotify = new System.Windows.Forms.CheckBox();
            this.checkBoxAutoSign = new System.Windows.Forms.CheckBox();
            this.RememberMeCheckBox = new System.Windows.Forms.CheckBox();
            this.mostab = new Valnerel.Controls.Tabs();
            this.textBoxStatus = new System.Windows.Forms.TextBox();
            this.listPanel = new System.Windows.Forms.Panel();
            this.menuItem12 = new System.Windows.Forms.MenuItem();
            this.menuItem13 = new System.Windows.Forms.MenuItem();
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
            this.menuItem8.MenuItems.Add(this.menuItemPhonebook);
            this.menuItem8.MenuItems.Add(this.menuItemInbox);
            this.menuItem8.MenuItems.Add(this.menuItemEvents);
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
            this.menuItemPhonebook.Text = "Phonebook";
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
            // menuItem6
            // 
            this.menuItem6.Text = "Settings";
            this.menuItem6.Click += new System.EventHandler(this.Settings_Click);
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
            // menuItem9
            // 
            this.menuItem9.Text = "-";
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
            this.comboBoxFontSize.Location = new System.Drawing.Point(185, 560);
            this.comboBoxFontSize.Name = "comboBoxFontSize";
            this.comboBoxFontSize.Size = new System.Drawing.Size(158, 41);
            this.comboBoxFontSize.TabIndex = 13;
            this.comboBoxFontSize.SelectedIndex = 2;
            this.comboBoxFontSize.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(52, 566);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(125, 35);
            this.label2.Text = "Font Size";
            // 
            // labelSound
            // 
            this.labelSound.Location = new System.Drawing.Point(5, 607);
            this.labelSound.Name = "labelSound";
            this.labelSound.Size = new System.Drawing.Size(441, 36);
            this.labelSound.TabIndex = 15;
            this.labelSound.Text = "Select Incoming Message Sound";
            this.labelSound.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.labelSound.Click += new System.EventHandler(this.labelSound_Click);
            // 
            // checkBoxStatusFeed
            // 
            this.checkBoxStatusFeed.Location = new System.Drawing.Point(52, 340);
            this.checkBoxStatusFeed.Name = "checkBoxStatusFeed";
            this.checkBoxStatusFeed.Size = new System.Drawing.Size(334, 38);
            this.checkBoxStatusFeed.TabIndex = 8;
            this.checkBoxStatusFeed.Text = "Status Feed";
            this.checkBoxStatusFeed.CheckStateChanged += new System.EventHandler(this.checkBoxStatusFeed_CheckStateChanged);
            // 
            // CheckBoxExBroweser
            // 
            this.CheckBoxExBroweser.Location = new System.Drawing.Point(52, 516);
            this.CheckBoxExBroweser.Name = "CheckBoxExBroweser";
            this.CheckBoxExBroweser.Size = new System.Drawing.Size(358, 38);
            this.CheckBoxExBroweser.TabIndex = 12;
            this.CheckBoxExBroweser.Text = "Use External Browser";
            // 
            // checkBoxFull
            // 
            this.checkBoxFull.Location = new System.Drawing.Point(52, 472);
            this.checkBoxFull.Name = "checkBoxFull";
            this.checkBoxFull.Size = new System.Drawing.Size(283, 38);
            this.checkBoxFull.TabIndex = 11;
            this.checkBoxFull.Text = "Full Screen";
            this.checkBoxFull.CheckStateChanged += new System.EventHandler(this.checkBox1_CheckStateChanged);
            // 
            // checkBoxAutoLoadHistory
            // 
            this.checkBoxAutoLoadHistory.Location = new System.Drawing.Point(52, 298);
            this.checkBoxAutoLoadHistory.Name = "checkBoxAutoLoadHistory";
            this.checkBoxAutoLoadHistory.Size = new System.Drawing.Size(332, 36);
            this.checkBoxAutoLoadHistory.TabIndex = 7;
            this.checkBoxAutoLoadHistory.Text = "Show Chat History";
            // 
            // CheckBoxShowGroups
            // 
            this.CheckBoxShowGroups.Location = new System.Drawing.Point(52, 254);
            this.CheckBoxShowGroups.Name = "CheckBoxShowGroups";
            this.CheckBoxShowGroups.Size = new System.Drawing.Size(312, 38);
            this.CheckBoxShowGroups.TabIndex = 6;
            this.CheckBoxShowGroups.Text = "Show Groups";
            this.CheckBoxShowGroups.CheckStateChanged += new System.EventHandler(this.CheckBoxShowGroups_CheckStateChanged);
            // 
            // PasswordTextBox
            // 
            this.PasswordTextBox.ForeColor = System.Drawing.SystemColors.InactiveBorder;
            this.PasswordTextBox.Location = new System.Drawing.Point(52, 60);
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
            this.EmailTextBox.Location = new System.Drawing.Point(52, 13);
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
            this.checkBoxVibrate.Location = new System.Drawing.Point(52, 428);
            this.checkBoxVibrate.Name = "checkBoxVibrate";
            this.checkBoxVibrate.Size = new System.Drawing.Size(250, 38);
            this.checkBoxVibrate.TabIndex = 10;
            this.checkBoxVibrate.Text = "Vibrate";
            // 
            // checkBoxOffline
            // 
            this.checkBoxOffline.Location = new System.Drawing.Point(52, 210);
            this.checkBoxOffline.Name = "checkBoxOffline";
            this.checkBoxOffline.Size = new System.Drawing.Size(358, 38);
            this.checkBoxOffline.TabIndex = 5;
            this.checkBoxOffline.Text = "Hide Offline Friends";
            this.checkBoxOffline.CheckStateChanged += new System.EventHandler(this.checkBoxOffline_CheckStateChanged);
            // 
            // CheckBoxNotify
            // 
            this.CheckBoxNotify.Location = new System.Drawing.Point(52, 384);
            this.CheckBoxNotify.Name = "CheckBoxNotify";
            this.CheckBoxNotify.Size = new System.Drawing.Size(334, 38);
            this.CheckBoxNotify.TabIndex = 9;
            this.CheckBoxNotify.Text = "Popup Notification";
            // 
            // checkBoxAutoSign
            // 
            this.checkBoxAutoSign.Location = new System.Drawing.Point(52, 166);
            this.checkBoxAutoSign.Name = "checkBoxAutoSign";
            this.checkBoxAutoSign.Size = new System.Drawing.Size(358, 38);
            this.checkBoxAutoSign.TabIndex = 4;
            this.checkBoxAutoSign.Text = "Sign In Automatically";
            // 
            // RememberMeCheckBox
            // 
            this.RememberMeCheckBox.Checked = true;
            this.RememberMeCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.RememberMeCheckBox.Location = new System.Drawing.Point(52, 122);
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
            this.textBoxStatus.KeyUp += new System.Windows.Forms.KeyEventHandler(this.statusBox_KeyDown);
            this.textBoxStatus.LostFocus += new System.EventHandler(this.statusBox_LostFocus);
            // 
            // listPanel
            // 
            this.listPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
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
            this.menuItem13.Text = "Post Photo";
            this.menuItem13.Click += new System.EventHandler(this.postPhoto_Click);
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
            // FacebookMessengerForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(192F, 192F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(480, 536);
            this.Controls.Add(this.panel1);
            this.ForeColor = System.Drawing.Color.Black;
            this.KeyPreview = true;
            this.Location = new System.Drawing.Point(0, 52);
            this.Menu = this.mainMenu1;
            this.Name = "fim";
            this.Text = "fim";
            this.Deactivate += new System.EventHandler(this.FacebookIM_Deactivate);
            this.Load += new System.EventHandler(this.fim_Load);
            this.Resize += new System.EventHandler(this.fim_Resize);
            this.Closed += new System.EventHandler(this.FacebookIM_Closed);
            this.Activated += new System.EventHandler(this.Form1_Activated);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.fim_KeyPress);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.FacebookIM_KeyUp);

        }
        #endregion

        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem signInMenuItem;
        private System.Windows.Forms.MenuItem menuItem2;
        private System.Windows.Forms.MainMenu mainMenuChat;
        private System.Windows.Forms.MenuItem menuItem3;
        private System.Windows.Forms.MenuItem menuItem4;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.MenuItem menuItem1;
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
        private System.Windows.Forms.CheckBox CheckBoxNotify;
        private System.Windows.Forms.CheckBox checkBoxAutoSign;
        private System.Windows.Forms.CheckBox RememberMeCheckBox;
        private System.Windows.Forms.CheckBox CheckBoxExBroweser;
        private System.Windows.Forms.MenuItem menuItemStatusUpdates;
        private System.Windows.Forms.CheckBox checkBoxStatusFeed;
        private System.Windows.Forms.LinkLabel labelSound;
        private System.Windows.Forms.MenuItem menuItemInbox;
        private System.Windows.Forms.MenuItem menuItemEvents;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.MenuItem menuItem9;
        private System.Windows.Forms.ComboBox comboBoxFontSize;

        public bool checkBoxFullScreen {
            get { return fullScreen; }
            set { 
                fullScreen = checkBoxFull.Checked=value;
                if (value) {
                    this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
                    this.BringToFront();
                    Show();
                } else {
                    this.WindowState = System.Windows.Forms.FormWindowState.Normal;
                }
            }
        }
    }
}
