/*
 * A Windows Forms window for controlling a Windows service through an SMSServiceController: it
 * starts, pauses and stops the service, shows its state, lists the configured databases, switches
 * the service's start mode and changes the UI language. A one-second timer calls SetMenuItems,
 * which redraws the start/pause/stop buttons only when the polled status changes, and enables the
 * status, process and options buttons only while the service runs. Settings come from
 * ClientSettingsHandler; InitializeDisplayItems must initialize it before the database list and
 * the test-mode notice are filled. When code sets the start-mode checkbox, its CheckedChanged
 * handler is detached first, so the change is not taken as a user request to change the start
 * mode. A language choice is written to the exe's appSettings, applied to the thread's UI culture
 * and pushed to this form and the main form through their Translate methods.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using System.ServiceProcess;

using RALLAVIK.SMSService;
using RALLAVIK.SMSServiceClient.Properties;
using RALLAVIK.SMSServiceClient.Messages;
using RALLAVIK.SMSServiceClient.ClientSettings;
using RALLAVIK.SMSServiceClient.ConfigurationNs;



namespace RALLAVIK.SMSServiceClient
{
    /// <summary>
    /// Service manager window. It drives the controller passed to the constructor and calls back
    /// into the main form when the language changes.
    /// </summary>
    public class frmSMSClient : BaseForm
    {
        #region define
        private StatusBar statusBar1;
        private GroupBox grpStatus;
        private Label lblStart;
        private Label lblPause;
        private RallavikButton cmdPause;
        private RallavikButton cmdStop;
        private RallavikButton cmdStart;
        private RallavikButton cmdOptions;
        private RallavikButton cmdProcess;
        private System.ComponentModel.IContainer components;
        private Label lblService;
        private TextBox txtService;
        internal System.Windows.Forms.Label lblError;
        private System.Windows.Forms.Timer timer1;
        private CheckBox chkStartMode;
        /// <summary>
        /// Set in the constructor and cleared on closing. Every service action and status poll goes
        /// through it.
        /// </summary>
        private SMSServiceController _serviceController;
        /// <summary>
        /// Last status that SetMenuItems acted on. It starts at the enum default 0, which no
        /// ServiceControllerStatus member uses (Stopped is 1), so the first call always redraws the
        /// buttons.
        /// </summary>
        private ServiceControllerStatus _currentStatus;
        /// <summary>
        /// Needed only so ChangeLanguage can retranslate the main form as well.
        /// </summary>
        private frmMain _frmMain;
        private PictureBox pictureBox1;
        private Label lblStopped;
        private ListBox lstDatabases;
        private Label lblDatabase;
        private RallavikButton cmdStatus;
        internal System.Windows.Forms.Label lblManualMode;

        private ToolTip toolTip1;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem mnuSettings;
        private ToolStripMenuItem mnuLanguage;
        private ToolStripMenuItem mnuEnglish;
        private ToolStripMenuItem mnuFinnish;
        private ToolStripMenuItem mnuNorwegian;
        private ToolStripMenuItem mnuSwedish;

        /// <summary>
        /// P/Invoke of user32 ShowWindow; the two constants below are nCmdShow values for it.
        /// </summary>
        [DllImport( "user32.dll" )]
        public static extern bool ShowWindow( IntPtr handle, uint nCmdShow );
        private const uint SW_HIDE = 0;
        private const uint SW_SHOW = 10;
        [DllImport( "user32.dll" )]
        public static extern Int64 IsWindowVisible( IntPtr handle );

        #endregion

        #region Constructor

        /// <summary>
        /// The order matters: the fields are set before InitializeComponent, Translate overwrites
        /// designer texts so it must follow it, and SetMenuItems reads the controller status at
        /// once so the buttons are correct before the first timer tick.
        /// </summary>
        public frmSMSClient( SMSServiceController serviceController, frmMain mainForm )
        {
            _serviceController = serviceController;

            _frmMain = mainForm;

            InitializeComponent();

            Translate();
            SetMenuItems();
        }

        /// <summary>
        /// Builds and lays out the controls. The timer is enabled here, so ticks begin once the
        /// message loop runs. The Activated, Load and FormClosing handlers are also wired here.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( frmSMSClient ) );
            statusBar1 = new StatusBar();
            grpStatus = new GroupBox();
            lblStopped = new Label();
            lblStart = new Label();
            lblPause = new Label();
            cmdPause = new RallavikButton();
            cmdStop = new RallavikButton();
            cmdStart = new RallavikButton();
            lblService = new Label();
            cmdOptions = new RallavikButton();
            cmdProcess = new RallavikButton();
            txtService = new TextBox();
            lblError = new Label();
            timer1 = new System.Windows.Forms.Timer( components );
            chkStartMode = new CheckBox();
            pictureBox1 = new PictureBox();
            lblDatabase = new Label();
            lblManualMode = new Label();
            lstDatabases = new ListBox();
            cmdStatus = new RallavikButton();
            toolTip1 = new ToolTip( components );
            menuStrip1 = new MenuStrip();
            mnuSettings = new ToolStripMenuItem();
            mnuLanguage = new ToolStripMenuItem();
            mnuEnglish = new ToolStripMenuItem();
            mnuFinnish = new ToolStripMenuItem();
            mnuNorwegian = new ToolStripMenuItem();
            mnuSwedish = new ToolStripMenuItem();
            grpStatus.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(pictureBox1)).BeginInit();
            menuStrip1.SuspendLayout();
            SuspendLayout();
            // 
            // statusBar1
            // 
            statusBar1.Location = new Point( 0, 399 );
            statusBar1.Name = "statusBar1";
            statusBar1.Size = new Size( 270, 22 );
            statusBar1.SizingGrip = false;
            statusBar1.TabIndex = 5;
            // 
            // grpStatus
            // 
            grpStatus.BackColor = Color.Transparent;
            grpStatus.Controls.Add( lblStopped );
            grpStatus.Controls.Add( lblStart );
            grpStatus.Controls.Add( lblPause );
            grpStatus.Controls.Add( cmdPause );
            grpStatus.Controls.Add( cmdStop );
            grpStatus.Controls.Add( cmdStart );
            grpStatus.Location = new Point( 112, 168 );
            grpStatus.Name = "grpStatus";
            grpStatus.Size = new Size( 144, 160 );
            grpStatus.TabIndex = 9;
            grpStatus.TabStop = false;
            grpStatus.Text = "Status";
            // 
            // lblStopped
            // 
            lblStopped.Font = new Font( "Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, ( ( byte )( 0 ) ) );
            lblStopped.Location = new Point( 61, 120 );
            lblStopped.Name = "lblStopped";
            lblStopped.Size = new Size( 51, 16 );
            lblStopped.TabIndex = 15;
            lblStopped.Text = "Stop";
            // 
            // lblStart
            // 
            lblStart.Font = new Font( "Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, ( ( byte )( 0 ) ) );
            lblStart.Location = new Point( 61, 40 );
            lblStart.Name = "lblStart";
            lblStart.Size = new Size( 51, 16 );
            lblStart.TabIndex = 14;
            lblStart.Text = "Start";
            // 
            // lblPause
            // 
            lblPause.Font = new Font( "Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, ( ( byte )( 0 ) ) );
            lblPause.Location = new Point( 61, 80 );
            lblPause.Name = "lblPause";
            lblPause.Size = new Size( 51, 16 );
            lblPause.TabIndex = 13;
            lblPause.Text = "Pause";
            // 
            // cmdPause
            // 
            cmdPause.BackColor = Color.Transparent;
            cmdPause.DockingControl = null;
            cmdPause.Image = ( ( Image )( resources.GetObject( "cmdPause.Image" ) ) );
            cmdPause.Location = new Point( 16, 72 );
            cmdPause.Name = "cmdPause";
            cmdPause.Size = new Size( 32, 32 );
            cmdPause.TabIndex = 11;
            cmdPause.UseVisualStyleBackColor = false;
            cmdPause.Click += new System.EventHandler( this.Pause_Click );
            // 
            // cmdStop
            // 
            cmdStop.BackColor = Color.Transparent;
            cmdStop.DockingControl = null;
            cmdStop.Image = ( ( Image )( resources.GetObject( "cmdStop.Image" ) ) );
            cmdStop.Location = new Point( 16, 112 );
            cmdStop.Name = "cmdStop";
            cmdStop.Size = new Size( 32, 32 );
            cmdStop.TabIndex = 10;
            cmdStop.TextAlign = ContentAlignment.MiddleLeft;
            cmdStop.UseVisualStyleBackColor = false;
            cmdStop.Click += new System.EventHandler( this.Stop_Click );
            // 
            // cmdStart
            // 
            cmdStart.BackColor = Color.Transparent;
            cmdStart.DockingControl = null;
            cmdStart.Image = ( ( Image )( resources.GetObject( "cmdStart.Image" ) ) );
            cmdStart.Location = new Point( 16, 32 );
            cmdStart.Name = "cmdStart";
            cmdStart.Size = new Size( 32, 32 );
            cmdStart.TabIndex = 9;
            cmdStart.UseVisualStyleBackColor = false;
            cmdStart.Click += new System.EventHandler( this.Start_Click );
            // 
            // lblService
            // 
            lblService.BackColor = Color.Transparent;
            lblService.Location = new Point( 8, 42 );
            lblService.Name = "lblService";
            lblService.Size = new Size( 72, 22 );
            lblService.TabIndex = 22;
            lblService.Text = "Service";
            // 
            // cmdOptions
            // 
            cmdOptions.BackColor = Color.Transparent;
            cmdOptions.DockingControl = null;
            cmdOptions.Image = ( ( Image )( resources.GetObject( "cmdOptions.Image" ) ) );
            cmdOptions.Location = new Point( 8, 360 );
            cmdOptions.Name = "cmdOptions";
            cmdOptions.Size = new Size( 32, 32 );
            cmdOptions.TabIndex = 27;
            cmdOptions.UseVisualStyleBackColor = false;
            cmdOptions.Click += new System.EventHandler( this.cmdOptions_Click );
            // 
            // cmdProcess
            // 
            cmdProcess.BackColor = Color.Transparent;
            cmdProcess.DockingControl = null;
            cmdProcess.Location = new Point( 136, 360 );
            cmdProcess.Name = "cmdProcess";
            cmdProcess.Size = new Size( 120, 32 );
            cmdProcess.TabIndex = 28;
            cmdProcess.Text = "Process SMS";
            toolTip1.SetToolTip( cmdProcess, "KalleAnka" );
            cmdProcess.UseVisualStyleBackColor = false;
            cmdProcess.Click += new System.EventHandler( this.cmdProcess_Click );
            // 
            // txtService
            // 
            txtService.Location = new Point( 88, 40 );
            txtService.Name = "txtService";
            txtService.ReadOnly = true;
            txtService.Size = new Size( 168, 20 );
            txtService.TabIndex = 29;
            // 
            // lblError
            // 
            lblError.BackColor = Color.Transparent;
            lblError.Font = new Font( "Microsoft Sans Serif", 7F, FontStyle.Regular, GraphicsUnit.Point, ( ( byte )( 0 ) ) );
            lblError.ForeColor = Color.Red;
            lblError.Location = new Point( 16, 115 );
            lblError.Name = "lblError";
            lblError.Size = new Size( 240, 16 );
            lblError.TabIndex = 30;
            // 
            // timer1
            // 
            timer1.Enabled = true;
            timer1.Interval = 1000;
            timer1.Tick += new System.EventHandler( this.timer1_Tick );
            // 
            // chkStartMode
            // 
            chkStartMode.BackColor = Color.Transparent;
            chkStartMode.Location = new Point( 12, 336 );
            chkStartMode.Name = "chkStartMode";
            chkStartMode.Size = new Size( 232, 24 );
            chkStartMode.TabIndex = 31;
            chkStartMode.Text = "Auto-start service when OS starts";
            chkStartMode.UseVisualStyleBackColor = false;
            chkStartMode.CheckedChanged += new System.EventHandler( this.chkStartMode_CheckedChanged );
            // 
            // pictureBox1
            // 
            pictureBox1.BackColor = Color.Transparent;
            pictureBox1.Image = ( ( Image )( resources.GetObject( "pictureBox1.Image" ) ) );
            pictureBox1.Location = new Point( 8, 168 );
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size( 96, 96 );
            pictureBox1.SizeMode = PictureBoxSizeMode.AutoSize;
            pictureBox1.TabIndex = 32;
            pictureBox1.TabStop = false;
            // 
            // lblDatabase
            // 
            lblDatabase.BackColor = Color.Transparent;
            lblDatabase.Location = new Point( 8, 70 );
            lblDatabase.Name = "lblDatabase";
            lblDatabase.Size = new Size( 72, 22 );
            lblDatabase.TabIndex = 34;
            lblDatabase.Text = "Database";
            // 
            // lblManualMode
            // 
            lblManualMode.BackColor = Color.Transparent;
            lblManualMode.Font = new Font( "Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ( ( byte )( 0 ) ) );
            lblManualMode.ForeColor = Color.Red;
            lblManualMode.Location = new Point( 16, 136 );
            lblManualMode.Name = "lblManualMode";
            lblManualMode.Size = new Size( 240, 16 );
            lblManualMode.TabIndex = 30;
            lblManualMode.TextAlign = ContentAlignment.TopCenter;
            // 
            // lstDatabases
            // 
            lstDatabases.Location = new Point( 88, 68 );
            lstDatabases.Name = "lstDatabases";
            lstDatabases.ScrollAlwaysVisible = true;
            lstDatabases.Size = new Size( 168, 43 );
            lstDatabases.TabIndex = 33;
            // 
            // cmdStatus
            // 
            cmdStatus.BackColor = Color.Transparent;
            cmdStatus.DockingControl = null;
            cmdStatus.Location = new Point( 46, 360 );
            cmdStatus.Name = "cmdStatus";
            cmdStatus.Size = new Size( 84, 32 );
            cmdStatus.TabIndex = 35;
            cmdStatus.Text = "Status";
            cmdStatus.UseVisualStyleBackColor = false;
            cmdStatus.Click += new System.EventHandler( this.cmdStatus_Click );
            // 
            // menuStrip1
            // 
            menuStrip1.Items.AddRange( new ToolStripItem[] {
            mnuSettings} );
            menuStrip1.Location = new Point( 0, 0 );
            menuStrip1.Name = "menuStrip1";
            menuStrip1.Size = new Size( 270, 24 );
            menuStrip1.TabIndex = 36;
            menuStrip1.Text = "menuStrip1";
            // 
            // mnuSettings
            // 
            mnuSettings.DropDownItems.AddRange( new ToolStripItem[] {
            mnuLanguage} );
            mnuSettings.Name = "mnuSettings";
            mnuSettings.Size = new Size( 61, 20 );
            mnuSettings.Text = "Settings";
            // 
            // mnuLanguage
            // 
            mnuLanguage.DropDownItems.AddRange( new ToolStripItem[] {
            mnuEnglish,
            mnuFinnish,
            mnuNorwegian,
            mnuSwedish} );
            mnuLanguage.Name = "mnuLanguage";
            mnuLanguage.Size = new Size( 126, 22 );
            mnuLanguage.Text = "Language";
            // 
            // mnuEnglish
            // 
            mnuEnglish.Name = "mnuEnglish";
            mnuEnglish.Size = new Size( 132, 22 );
            mnuEnglish.Text = "English";
            mnuEnglish.Click += new System.EventHandler( this.mnuEnglish_Click );
            // 
            // mnuFinnish
            // 
            mnuFinnish.Name = "mnuFinnish";
            mnuFinnish.Size = new Size( 132, 22 );
            mnuFinnish.Text = "Finnish";
            mnuFinnish.Click += new System.EventHandler( this.mnuFinnish_Click );
            // 
            // mnuNorwegian
            // 
            mnuNorwegian.Name = "mnuNorwegian";
            mnuNorwegian.Size = new Size( 132, 22 );
            mnuNorwegian.Text = "Norwegian";
            mnuNorwegian.Click += new System.EventHandler( this.mnuNorwegian_Click );
            // 
            // mnuSwedish
            // 
            mnuSwedish.Name = "mnuSwedish";
            mnuSwedish.Size = new Size( 132, 22 );
            mnuSwedish.Text = "Swedish";
            mnuSwedish.Click += new System.EventHandler( this.mnuSwedish_Click );
            // 
            // frmSMSClient
            // 
            AutoScaleBaseSize = new Size( 5, 13 );
            ClientSize = new Size( 270, 421 );
            Controls.Add( cmdStatus );
            Controls.Add( lblDatabase );
            Controls.Add( lstDatabases );
            Controls.Add( pictureBox1 );
            Controls.Add( chkStartMode );
            Controls.Add( lblError );
            Controls.Add( txtService );
            Controls.Add( cmdProcess );
            Controls.Add( cmdOptions );
            Controls.Add( grpStatus );
            Controls.Add( statusBar1 );
            Controls.Add( lblService );
            Controls.Add( lblManualMode );
            Controls.Add( menuStrip1 );
            FormBorderStyle = FormBorderStyle.Fixed3D;
            Icon = ( ( Icon )( resources.GetObject( "$this.Icon" ) ) );
            MainMenuStrip = menuStrip1;
            MaximizeBox = false;
            MaximumSize = new Size( 290, 464 );
            Name = "frmSMSClient";
            SizeGripStyle = SizeGripStyle.Hide;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "RALLAVIK SMS Service Manager";
            Activated += new System.EventHandler( this.CheckManualMode );
            FormClosing += new System.Windows.Forms.FormClosingEventHandler( this.frmSMSClient_FormClosing );
            Load += new System.EventHandler( this.frmSMSClient_Load );
            grpStatus.ResumeLayout( false );
            ((System.ComponentModel.ISupportInitialize)(pictureBox1)).EndInit();
            menuStrip1.ResumeLayout( false );
            menuStrip1.PerformLayout();
            ResumeLayout( false );
            PerformLayout();

        }

        #endregion

        #region Service Events

        /// <summary>
        /// Starts the service, redraws the buttons, then sleeps five seconds on the UI thread
        /// before reloading settings and the database list. The window does not repaint or tick
        /// during that sleep.
        /// </summary>
        private void Start_Click( object sender, EventArgs e )
        {
            try
            {
                _serviceController.Start();
                SetMenuItems();

                Thread.Sleep( 5000 );
                InitializeDisplayItems();
            }
            catch ( Exception ex )
            {
                // Any controller failure becomes an error dialog. The buttons are left as they
                // were until the next timer tick re-reads the status.
                this.DisplayErrorMessage( ex.Message );
            }
        }

        /// <summary>
        /// Unlike Start_Click, this does not reload settings or the database list.
        /// </summary>
        private void Pause_Click( object sender, EventArgs e )
        {
            try
            {
                _serviceController.Pause();
                SetMenuItems();
            }
            catch ( Exception ex )
            {
                this.DisplayErrorMessage(
                    ex.Message
                    );
            }
        }

        private void Stop_Click( object sender, EventArgs e )
        {
            try
            {
                _serviceController.Stop();
                SetMenuItems();
            }
            catch ( Exception ex )
            {
                this.DisplayErrorMessage(
                    ex.Message
                    );
            }
        }

        /// <summary>
        /// Polls once per second (Interval 1000), so status changes made outside this window show
        /// within about a second.
        /// </summary>
        private void timer1_Tick( object sender, EventArgs e )
        {
            this.SetMenuItems();
        }

        /// <summary>
        /// Has two independent parts: the start/pause/stop images are rebuilt only on a status
        /// change, while the enabled state of the status/process/options buttons is checked on
        /// every call.
        /// </summary>
        private void SetMenuItems()
        {
            // Skipping this block when the status is unchanged avoids loading six icons from
            // resources every second.
            if ( _currentStatus != _serviceController.Status )
            {
                _currentStatus = _serviceController.Status;

                // Enable all menu items
                cmdStart.Image = new Icon( GetType(), "Images.ButtonStarted.ico" ).ToBitmap();
                cmdStart.Enabled = true;

                cmdPause.Image = new Icon( GetType(), "Images.ButtonPaused.ico" ).ToBitmap();
                cmdPause.Enabled = true;

                cmdStop.Image = new Icon( GetType(), "Images.ButtonStopped.ico" ).ToBitmap();
                cmdStop.Enabled = true;

                // Example: Running disables only Start. Paused disables only Pause. Stopped
                // disables Stop and Pause, leaving Start. Pending states match no case, so all
                // three stay enabled.
                switch ( _currentStatus )
                {
                    case ServiceControllerStatus.Running:

                        cmdStart.Image = new Icon( GetType(), "Images.DisabledButtonStarted.ico" ).ToBitmap();
                        cmdStart.Enabled = false;
                        break;

                    case ServiceControllerStatus.Paused:
                        cmdPause.Image = new Icon( GetType(), "Images.DisabledButtonPaused.ico" ).ToBitmap();
                        cmdPause.Enabled = false;
                        break;

                    case ServiceControllerStatus.Stopped:
                        cmdStop.Image = new Icon( GetType(), "Images.DisabledButtonStopped.ico" ).ToBitmap();
                        cmdPause.Image = new Icon( GetType(), "Images.DisabledButtonPaused.ico" ).ToBitmap();
                        cmdStop.Enabled = false;
                        cmdPause.Enabled = false;
                        break;
                }

                // Produces text such as "Running - \\host - name"; the escaped literal yields two
                // backslashes before the computer name.
                this.statusBar1.Text = _serviceController.Status.ToString() + " - \\\\" + _serviceController.Computer + " - " + _serviceController.ServiceName;
            }

            // Change buttons to show RALLAVIK SMSService is dead in water at least.
            if ( _currentStatus == ServiceControllerStatus.Running )
            {
                // cmdStatus stands for all three buttons, so they are switched only on a change
                // between running and not running.
                if ( cmdStatus.Enabled == false )
                {
                    cmdStatus.Enabled = true;
                    cmdProcess.Enabled = true;
                    cmdOptions.Enabled = true;
                }
            }
            else
            {
                if ( cmdStatus.Enabled == true )
                {
                    cmdStatus.Enabled = false;
                    cmdProcess.Enabled = false;
                    cmdOptions.Enabled = false;
                }
            }
        }

      
        #endregion

        private void ExitProgram( object sender, EventArgs e )
        {
            Application.Exit();
        }

        private void cmdOptions_Click( object sender, System.EventArgs e )
        {
            OpenOption();
        }

        private void mnuItemOption_Click( object sender, System.EventArgs e )
        {
            OpenOption();
        }

        /// <summary>
        /// The settings dialog opens only when ClientSettingsHandler reports valid settings. After
        /// OK the database list is rebound from the current settings.
        /// </summary>
        private void OpenOption()
        {
            if ( ClientSettingsHandler.HasValidSettings() )
            {
                SMSSetting settingFrm = new SMSSetting( _serviceController );

                DialogResult result = settingFrm.ShowDialog( this );
                if ( result == DialogResult.OK )
                {
                    InitDatabaseListBox();
                }
            }
            else
            {
                UserMessage.ShowInformation(
                    this,
                    "The settings of the SMS Service could not be read. \n\n Check if the SMS Service is running."
                    );
            }
        }

        /// <summary>
        /// Displays the message in an error dialog.
        /// </summary>
        /// <param name="message"></param>
        private void DisplayErrorMessage( string message )
        {
            UserMessage.ShowError( this, message );
        }

        /// <summary>
        /// Sends the process-SMS command through the controller. The button is enabled only while
        /// the status is Running.
        /// </summary>
        private void cmdProcess_Click( object sender, EventArgs e )
        {
            try
            {
                _serviceController.ExecuteCommandProcessSMS();
            }
            catch ( Exception ex )
            {
                DisplayErrorMessage( ex.Message );
            }
        }

        /// <summary>
        /// Binds the list to the configured databases, or to an empty list when settings are
        /// invalid, so old entries are cleared. Items show through their ToString because no
        /// DisplayMember is set.
        /// </summary>
        private void InitDatabaseListBox()
        {
            List<DatabaseConfiguration> configs;

            if ( ClientSettingsHandler.HasValidSettings() )
            {
                configs = ClientSettingsHandler.ConfigObject.DatabasList;
            }
            else
            {
                configs = new List<DatabaseConfiguration>();
            }

            lstDatabases.DataSource = configs;
            lstDatabases.Refresh();
        }

        #region Form Events

        /// <summary>
        /// These tooltip calls replace the designer tooltip on cmdProcess. The start-mode checkbox
        /// is set before the display items are loaded.
        /// </summary>
        private void frmSMSClient_Load( object sender, EventArgs e )
        {
            lblManualMode.Text = Resources.SMSClient_lblManualMode;

            // Initialize tooltips
            toolTip1.SetToolTip( cmdOptions, Resources.SMSClient_cmdOptionTooltip );
            toolTip1.SetToolTip( cmdStatus, Resources.SMSClient_cmdStatusTooltip );
            toolTip1.SetToolTip( cmdProcess, Resources.SMSClient_cmdProcessTooltip );

            InitializeServiceStartModeCheckBox();
            InitializeDisplayItems();
        }

        #endregion

        /// <summary>
        /// Only the "Auto" case is handled. For any other mode the checkbox keeps its designer
        /// default of unchecked.
        /// </summary>
        private void InitializeServiceStartModeCheckBox()
        {
            if ( ServiceHelper.GetStartMode( "OPUSSMSService" ) == "Auto" )
            {
                // Toggle event off to avoid triggering change of the check box.
                chkStartMode.CheckedChanged -= new EventHandler( chkStartMode_CheckedChanged );
                chkStartMode.Checked = true;

                // Reset event so a new change can be triggered.
                chkStartMode.CheckedChanged += new EventHandler( chkStartMode_CheckedChanged );
            }
        }

        /// <summary>
        /// Initialize must run before HasValidSettings. When the settings are invalid, nothing here
        /// changes and txtService stays empty.
        /// </summary>
        private void InitializeDisplayItems()
        {
            ClientSettingsHandler.Initialize();

            if ( ClientSettingsHandler.HasValidSettings() )
            {
                try
                {
                    InitDatabaseListBox();

                    txtService.Text = _serviceController.Computer + " - " + _serviceController.ServiceName;

                    // Show info abount test mode
                    if ( ClientSettingsHandler.ConfigObject.IsInTestMode )
                    {
                        lblError.Text = Resources.SMSClient_ServiceInTestMode;
                        // If the localized resource text comes back empty, the English sentence is
                        // used instead.
                        if ( lblError.Text == "" )
                        {
                            lblError.Text = "The service is in test mode, no SMS will be processed.";
                        }
                    }

                }
                catch ( Exception ex )
                {
                    DisplayErrorMessage( ex.Message );
                }
            }
        }

        /// <summary>
        /// Reads the actual start mode from the system rather than trusting the checkbox. An empty
        /// or blank mode does nothing, and the box keeps whatever the user set.
        /// </summary>
        private void chkStartMode_CheckedChanged( object sender, EventArgs e )
        {
            string currentStartMode = ServiceHelper.GetStartMode( "OPUSSMSService" );

            if ( string.IsNullOrWhiteSpace( currentStartMode ) )
            {
                return;
            }

            // A disabled service is left alone, and the checkbox is flipped back to undo the
            // user's click.
            if ( currentStartMode == "Disabled" )
            {
                chkStartMode_Toggle();

                UserMessage.ShowInformation( this, "The service start mode is set to inactivated/disabled. No change to the start mode will be done." );
                return;
            }

            // Example: the user ticks the box while the mode is "Manual", so Automatic is
            // requested. If ChangeStartMode returns false, the box is unticked again. Ticking
            // while the mode is already "Auto" does nothing.
            if ( chkStartMode.Checked && currentStartMode != "Auto" )
            {
                if ( ServiceHelper.ChangeStartMode( new ServiceController( "OPUSSMSService" ), System.ServiceProcess.ServiceStartMode.Automatic ) )
                {
                    UserMessage.ShowInformation( this, "The service start mode has been set to Automatic." );
                }
                else
                {
                    chkStartMode_Toggle();
                }
            }
            else if ( !chkStartMode.Checked && currentStartMode != "Manual" )
            {
                if ( ServiceHelper.ChangeStartMode( new ServiceController( "OPUSSMSService" ), System.ServiceProcess.ServiceStartMode.Manual ) )
                {
                    UserMessage.ShowInformation( this, "The service start mode has been set to Manual." );
                }
                else
                {
                    chkStartMode_Toggle();
                }
            }
        }

        /// <summary>
        /// Flips the checkbox without re-entering chkStartMode_CheckedChanged, which would
        /// otherwise try to change the start mode again.
        /// </summary>
        private void chkStartMode_Toggle()
        {
            // Toggle event off to avoid triggering change of the check box.
            chkStartMode.CheckedChanged -= new EventHandler( chkStartMode_CheckedChanged );
            chkStartMode.Checked = !chkStartMode.Checked;

            // Reset event so a new change can be triggered.
            chkStartMode.CheckedChanged += new EventHandler( chkStartMode_CheckedChanged );
        }

        /// <summary>
        /// Builds one message from the current mode, the count of SMS to send and, when any are
        /// returned, the database configurations GetNumSMStoSend lists through its out parameter.
        /// </summary>
        private void cmdStatus_Click( object sender, EventArgs e )
        {
            try
            {
                List<DatabaseConfiguration> databaseConfigs = new List<DatabaseConfiguration>();

                GeneralFunctions objGeneral = new GeneralFunctions();
                int numSMS = objGeneral.GetNumSMStoSend( out databaseConfigs );

                bool manualMode = objGeneral.ManualModeNow( false );

                string manualModeText = "";
                if ( manualMode )
                {
                    manualModeText = Resources.SMSStatus_lblRunningModeManual;
                }
                else
                {
                    manualModeText = Resources.SMSStatus_lblRunningModeAuto;
                }

                // Example: the mode text, a blank line, then the count label followed by a number
                // such as 3.
                string SmsStatusMessage = manualModeText + "\n\n" + Resources.SMSStatus_lblNoSMS + " " + numSMS.ToString();

                if ( databaseConfigs.Count > 0 )
                {
                    // Each configuration is rendered with its ToString, one per line.
                    SmsStatusMessage = SmsStatusMessage + "\n\n" + Resources.SMSStatus_CannotCheckDatabases + ":\n" + String.Join( "\n", databaseConfigs );
                }

                UserMessage.ShowInformation( SmsStatusMessage );
            }
            catch ( Exception ex )
            {
                DisplayErrorMessage( ex.Message );
            }
        }

        /// <summary>
        /// Runs on every Activated event, not on the timer, so the label refreshes only when the
        /// window gains focus.
        /// </summary>
        private void CheckManualMode( object sender, EventArgs e )
        {
            GeneralFunctions objGeneral = new GeneralFunctions();
            // Show the manual mode label only while in manual mode
            if ( objGeneral.ManualModeNow( false ) )
            {
                lblManualMode.Show();
            }
            else
            {
                lblManualMode.Hide();
            }
        }

        /// <summary>
        /// Reads every text from Resources using the thread's current UI culture. Called from the
        /// constructor and again after a language change.
        /// </summary>
        private void Translate()
        {
            // Menu
            mnuSettings.Text = Resources.SMSClient_mnuSettings;
            mnuLanguage.Text = Resources.SMSClient_mnuLanguage;
            mnuEnglish.Text = Resources.SMSClient_mnuEnglish;
            mnuFinnish.Text = Resources.SMSClient_mnuFinnish;
            mnuNorwegian.Text = Resources.SMSClient_mnuNorwegian;
            mnuSwedish.Text = Resources.SMSClient_mnuSwedish;

            // Main
            grpStatus.Text = Resources.SMSClient_grpStatus;
            lblStopped.Text = Resources.SMSClient_lblStopped;
            lblStart.Text = Resources.SMSClient_lblStart;
            lblPause.Text = Resources.SMSClient_lblPause;
            lblService.Text = Resources.SMSClient_lblService;
            cmdProcess.Text = Resources.SMSClient_cmdProcess;
            chkStartMode.Text = Resources.SMSClient_chkStartMode;
            lblDatabase.Text = Resources.SMSClient_lblDatabase;
            cmdStatus.Text = Resources.SMSClient_cmdStatus;
        }

        /// <summary>
        /// Stopping and disposing the timer ensures no later tick calls SetMenuItems after the
        /// controller reference is cleared. Ticks run on this same UI thread, so none can run
        /// between these lines.
        /// </summary>
        private void frmSMSClient_FormClosing( object sender, FormClosingEventArgs e )
        {
            _serviceController = null;
            timer1.Stop();
            timer1.Dispose();
            timer1 = null;
        }

        /// <summary>
        /// Each language item passes a culture name to ChangeLanguage.
        /// </summary>
        private void mnuEnglish_Click( object sender, EventArgs e )
        {
            ChangeLanguage( "en-gb" );
        }

        private void mnuFinnish_Click( object sender, EventArgs e )
        {
            ChangeLanguage( "fi-fi" );
        }

        private void mnuNorwegian_Click( object sender, EventArgs e )
        {
            ChangeLanguage( "nb-no" );
        }

        private void mnuSwedish_Click( object sender, EventArgs e )
        {
            ChangeLanguage( "sv-se" );
        }

        /// <summary>
        /// Adds or updates the UICulture appSetting, switches the thread's UI culture and
        /// retranslates both forms, then saves. Because saving comes last, a failed save still
        /// leaves this session in the new language while showing the admin-rights message.
        /// </summary>
        private void ChangeLanguage( string uiCulture )
        {
            try
            {
                Configuration configuration = ConfigurationManager.OpenExeConfiguration( ConfigurationUserLevel.None );
                KeyValueConfigurationCollection settings = configuration.AppSettings.Settings;

                if ( settings[ "UICulture" ] == null )
                {
                    settings.Add( "UICulture", uiCulture );
                }
                else
                {
                    settings[ "UICulture" ].Value = uiCulture;
                }

                // Passing true as the second argument lets the user's regional overrides apply to
                // this culture.
                System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo( uiCulture, true );

                Translate();
                _frmMain.Translate();

                configuration.Save( ConfigurationSaveMode.Modified );
                // Reloads the appSettings section so later ConfigurationManager reads in this
                // process see the saved value.
                ConfigurationManager.RefreshSection( configuration.AppSettings.SectionInformation.Name );
            }
            catch ( Exception )
            {
                UserMessage.ShowInformation( Resources.SMSClient_LanguageCanOnlyBeSavedAsAdmin );
            }
        }
    }
}
