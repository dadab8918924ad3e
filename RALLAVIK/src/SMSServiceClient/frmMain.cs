/*
 * Runs a system-tray agent for a Windows SMS service: a form that is never shown owns a notify
 * icon whose context menu starts, pauses or stops the service and opens the manager window,
 * options and about dialogs. Main reads the MultiInstance setting and either brings an already
 * running copy's window forward or sets the UI culture, builds the form and runs a message loop
 * that has no main form, so only Application.Exit ends it. A timer calls SetMenuItems every ten
 * seconds, or every second while SMS wait in manual mode, to refresh menu states, icon and tooltip
 * from the service status. The service controller is created lazily and handed to the manager
 * window, and DisplayErrorMessage treats an InvalidOperationException as fatal and exits the
 * program.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ServiceProcess;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Globalization;
using RALLAVIK.SMSService;
using RALLAVIK.SMSServiceClient.ClientSettings;
using RALLAVIK.SMSServiceClient.Messages;
using RALLAVIK.SMSServiceClient.Properties;

namespace RALLAVIK.SMSServiceClient
{
    /// <summary>
    /// Summary description for frmMain.
    /// </summary>
    public class frmMain : System.Windows.Forms.Form
    {
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.MenuItem menuItemDivider1;
        private System.Windows.Forms.ContextMenu mnuService;
        private System.Windows.Forms.MenuItem menuItemDivider2;
        private System.Windows.Forms.MenuItem mnuItemOpen;
        private System.Windows.Forms.MenuItem mnuItemStop;
        private System.Windows.Forms.MenuItem mnuItemPause;
        private System.Windows.Forms.MenuItem mnuItemStart;
        private System.Windows.Forms.MenuItem mnuItemExit;
        private System.Windows.Forms.MenuItem mnuItemAbout;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Label lblAntal;
        private System.Windows.Forms.MenuItem mnuItemOption;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Created on first use through smsServiceController; ExitProgram clears it and sets it
        /// back to null.
        /// </summary>
        private SMSServiceController _serviceController;
        /// <summary>
        /// The manager window, kept for reuse and replaced by OpenSMSClient once it has been
        /// disposed.
        /// </summary>
        private frmSMSClient _frmSMSClient;
        private About _frmAbout;
        private SMSSetting _frmSMSSetting;
        /// <summary>
        /// Main sets this only after the constructor returns, so the constructor and its first
        /// SetMenuItems call always see false.
        /// </summary>
        private bool _multiInstance { get; set; }


        /// <summary>
        /// Blink phase, flipped on each tick while SMS wait so the icon alternates between two
        /// images.
        /// </summary>
        private bool _isInDisplay;
        /// <summary>
        /// Recomputed by every SetMenuItems call; it sets the timer rate, the icon blink and the
        /// tooltip text.
        /// </summary>
        private bool _hasSMStoSend;        

        /// <summary>
        /// Creates instance of tray agent
        /// Sets the menu items and translates them,
        /// and opens the SMS client unless started minimized
        /// </summary>
        public frmMain(bool openMinimized)
        {
            // Errors are shown and then rethrown so that Main's catch writes them to the event
            // log; an InvalidOperationException also closes the program inside
            // DisplayErrorMessage.
            try
            {
                InitializeComponent();
                // This runs before any settings load below, so the manual-mode check uses whatever
                // ClientSettingsHandler holds at this point; the next tick checks it again.
                SetMenuItems();
                Translate();
                if (!openMinimized)
                {
                    OpenSMSClient();
                }
                else
                {
                    // The manager window loads the settings itself; the tray alone needs them for
                    // Options and the manual-mode blink.
                    ClientSettingsHandler.Initialize();
                }
            }
            catch (Exception ex)
            {
                DisplayErrorMessage(ex);
                throw;
            }
        }

        /// <summary>
        /// Creates service controller ojbect when needed
        /// </summary>
        private SMSServiceController smsServiceController
        {
            // Lazily binds one controller to the local machine's name and hands that same instance
            // to every caller.
            get
            {
                if (_serviceController == null)
                {
                    _serviceController = new SMSServiceController(SystemInformation.ComputerName);
                }
                return _serviceController;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }


        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmMain));
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.mnuService = new System.Windows.Forms.ContextMenu();
            this.mnuItemOpen = new System.Windows.Forms.MenuItem();
            this.menuItemDivider1 = new System.Windows.Forms.MenuItem();
            this.mnuItemStop = new System.Windows.Forms.MenuItem();
            this.mnuItemPause = new System.Windows.Forms.MenuItem();
            this.mnuItemStart = new System.Windows.Forms.MenuItem();
            this.menuItemDivider2 = new System.Windows.Forms.MenuItem();
            this.mnuItemExit = new System.Windows.Forms.MenuItem();
            this.mnuItemOption = new System.Windows.Forms.MenuItem();
            this.mnuItemAbout = new System.Windows.Forms.MenuItem();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.lblAntal = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.ContextMenu = this.mnuService;
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "SMSServiceClient";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.DoubleClick += new System.EventHandler(this.OpenSMSClient);
            // 
            // mnuService
            // 
            this.mnuService.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.mnuItemOpen,
            this.menuItemDivider1,
            this.mnuItemStop,
            this.mnuItemPause,
            this.mnuItemStart,
            this.menuItemDivider2,
            this.mnuItemExit,
            this.mnuItemOption,
            this.mnuItemAbout});
            // 
            // mnuItemOpen
            // 
            this.mnuItemOpen.DefaultItem = true;
            this.mnuItemOpen.Index = 0;
            this.mnuItemOpen.Text = "OPEN RALLAVIK SMS Service Manager";
            this.mnuItemOpen.Click += new System.EventHandler(this.OpenSMSClient);
            // 
            // menuItemDivider1
            // 
            this.menuItemDivider1.Index = 1;
            this.menuItemDivider1.Text = "-";
            // 
            // mnuItemStop
            // 
            this.mnuItemStop.Index = 2;
            this.mnuItemStop.Text = "SMS Service -Stop";
            this.mnuItemStop.Click += new System.EventHandler(this.Stop_Click);
            // 
            // mnuItemPause
            // 
            this.mnuItemPause.Index = 3;
            this.mnuItemPause.Text = "SMS Service -Pause";
            this.mnuItemPause.Click += new System.EventHandler(this.Pause_Click);
            // 
            // mnuItemStart
            // 
            this.mnuItemStart.Index = 4;
            this.mnuItemStart.Text = "SMS Service -Start";
            this.mnuItemStart.Click += new System.EventHandler(this.Start_Click);
            // 
            // menuItemDivider2
            // 
            this.menuItemDivider2.Index = 5;
            this.menuItemDivider2.Text = "-";
            // 
            // mnuItemExit
            // 
            this.mnuItemExit.Index = 6;
            this.mnuItemExit.Text = "Exit";
            this.mnuItemExit.Click += new System.EventHandler(this.ExitProgram);
            // 
            // mnuItemOption
            // 
            this.mnuItemOption.Index = 7;
            this.mnuItemOption.Text = "Options...";
            this.mnuItemOption.Click += new System.EventHandler(this.mnuItemOption_Click);
            // 
            // mnuItemAbout
            // 
            this.mnuItemAbout.Index = 8;
            this.mnuItemAbout.Text = "About...";
            this.mnuItemAbout.Click += new System.EventHandler(this.mnuItemAbout_Click);
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 10000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // lblAntal
            // 
            this.lblAntal.Location = new System.Drawing.Point(192, 312);
            this.lblAntal.Name = "lblAntal";
            this.lblAntal.Size = new System.Drawing.Size(32, 16);
            this.lblAntal.TabIndex = 13;
            // 
            // frmMain
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(190, 76);
            this.Controls.Add(this.lblAntal);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(200, 368);
            this.Name = "frmMain";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "RALLAVIK SMS Service Manager";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Closing += new System.ComponentModel.CancelEventHandler(this.Form1_Closing);
            this.ResumeLayout(false);

        }
        #endregion

        #region Main method
        /// <summary>
        /// The application's main entry point.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // The list includes this process, so in the check below GetUpperBound(0) > 0 means
                // at least two processes with this name are running.
                Process[] processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
                if (args.Length > 0)
                {
                    // "-debug" may appear at any position; it turns on file logging and also logs
                    // every first-chance exception.
                    if (args.Any(a => a == "-debug")) //Enable debug logging to file
                    {
                        GeneralFunctions.EnableDebugLog();
                        GeneralFunctions.DebugLogToFile(string.Format("{0} (server time) Enabling verbose logging", DateTime.Now));
                        AppDomain.CurrentDomain.FirstChanceException += CurrentDomain_FirstChanceException;
                    }
                }
                var allowMultipleInstances = false;
                // A missing or unparsable value leaves allowMultipleInstances false and selects
                // single-instance mode.
                bool.TryParse(ConfigurationManager.AppSettings["MultiInstance"], out allowMultipleInstances);
                if (allowMultipleInstances)
                {
                    try
                    {
                        SetUICulture();
                    }
                    catch (Exception)
                    {
                        //Ignore if invalid string for country or lang
                    }
                    frmMain formMain;
                    // "/M" is matched without regard to case and only as the first argument; for
                    // "-debug /M" args[0] is "-debug", so the manager window opens.
                    if (args.Length > 0 && args[0].ToUpper().CompareTo("/M") == 0)
                    {
                        formMain = new frmMain(true);
                    }
                    else
                    {
                        formMain = new frmMain(false);
                    }

                    // Assigned after construction, so the choice between an exit on manager close
                    // and a minimize on form close only takes effect from here on.
                    formMain._multiInstance = true;
                    Application.SafeTopLevelCaptionFormat = "OPUSSMSClient";
                    // No main form is passed, so closing windows does not end the loop;
                    // ExitProgram or DisplayErrorMessage must call Application.Exit.
                    Application.Run();
                }
                else if (processes.GetUpperBound(0) > 0)
                {
                    // In single-instance mode a second start shows the first other process's main
                    // window and then returns without building a form.
                    foreach (var process in processes)
                    {
                        if (process.Id == Process.GetCurrentProcess().Id) continue;
                        ShowWindow(process.MainWindowHandle, SW_SHOW);
                        break;
                    }
                }
                else
                {
                    try
                    {
                        // CultureInfo can throw on a bad name, and a failure here only leaves the
                        // default UI culture in place.
                        SetUICulture();
                    }
                    catch (Exception)
                    {
                        //Ignore if invalid string for country or lang
                    }
                    if (args.Length > 0 && args[0].ToUpper().CompareTo("/M") == 0)
                    {
                        new frmMain(true);
                    }
                    else
                    {
                        new frmMain(false);
                    }
                    Application.SafeTopLevelCaptionFormat = "OPUSSMSClient";
                    Application.Run();
                }
            }
            catch (Exception ex)
            {
                // Any startup or run failure ends here: it is written to the Windows event log
                // under the source OPUSSMSClient, and the user sees nothing.
                string strSummary = String.Format("{0}\nStacktrace: {1}", ex.Message, ex.StackTrace);
                var strCaption = "OPUSSMSClient";
                var eLog = new EventLog { Source = strCaption };
                eLog.WriteEntry(strSummary, EventLogEntryType.Error); //Logging to eventlog                
            }
        }

        private static void SetUICulture()
        {
            // The value is compared in lower case, so "SV-SE" is accepted, while a missing or
            // unlisted value such as "de-de" falls back to en-gb.
            var uiCulture = ConfigurationManager.AppSettings["UICulture"];
            var cultures = new List<string> { "en-gb", "nb-no", "sv-se", "fi-fi" }; //List of supported ui cultures
            if (uiCulture == null || !cultures.Contains(uiCulture.ToLower()))
            {
                uiCulture = "en-gb"; //Defautl ui culture is en-gb
            }
            // Only the current thread's UI culture changes, which is the thread whose resource
            // lookups Translate performs.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(uiCulture, true);
        }

        /// <summary>
        /// Logs every exception at the point it is thrown, including ones that are caught later.
        /// </summary>
        private static void CurrentDomain_FirstChanceException(object sender, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs e)
        {
            GeneralFunctions.DebugLogToFile(string.Format("{0} (server time) First chance exception caught in SMS service client: {1}", DateTime.Now, e.Exception.ToString()));
        }

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr handle, uint nCmdShow);
        /// <summary>
        /// The ShowWindow command that shows a window in its current size and position.
        /// </summary>
        private const uint SW_SHOW = 5;

        #endregion

        /// <summary>
        /// Command start event handler
        /// </summary>
        private void Start_Click(Object sender, System.EventArgs e)
        {
            try
            {
                // SetMenuItems runs at once so the menu reflects the command without waiting up to
                // ten seconds for the next tick.
                smsServiceController.Start();
                SetMenuItems();
            }
            catch (Exception ex)
            {
                DisplayErrorMessage(ex);
            }
        }

        /// <summary>
        /// Command paus event handler
        /// </summary>
        private void Pause_Click(Object sender, System.EventArgs e)
        {
            try
            {
                smsServiceController.Pause();
                SetMenuItems();
            }
            catch (Exception ex)
            {
                DisplayErrorMessage(ex);
            }
        }

        /// <summary>
        /// Command stop event handler
        /// </summary>
        private void Stop_Click(Object sender, System.EventArgs e)
        {
            try
            {
                smsServiceController.Stop();
                SetMenuItems();
            }
            catch (Exception ex)
            {
                DisplayErrorMessage(ex);
            }
        }

        #region Open SMS cient dialog
        /// <summary>
        /// Creates an instance of the SMSClient
        /// </summary>
        private void OpenSMSClient()
        {
            try
            {
                // Reuses the open window; after the user closes it, the form is disposed and a
                // fresh one is built below.
                if (_frmSMSClient == null)
                {
                    _frmSMSClient = new frmSMSClient(smsServiceController, this);
                }
                if (_frmSMSClient.IsDisposed)
                {
                    _frmSMSClient = new frmSMSClient(smsServiceController, this);

                }
                // The window is restored to Normal because DisplayErrorMessage shows its messages
                // only while the manager is in that state.
                _frmSMSClient.WindowState = FormWindowState.Normal;
                // Removing the handler before adding it keeps a reused window from getting a
                // second subscription on each open.
                _frmSMSClient.FormClosed -= _frmSMSClient_FormClosed;
                _frmSMSClient.FormClosed += _frmSMSClient_FormClosed;
                _frmSMSClient.Show();
                _frmSMSClient.Activate();
            }
            catch (Exception ex)
            {
                DisplayErrorMessage(ex);
            }
        }

        void _frmSMSClient_FormClosed(object sender, FormClosedEventArgs e)
        {
            GeneralFunctions.DebugLogToFile("Close event raised by SMSClient");
            // In multi-instance mode closing the manager ends the whole program; in
            // single-instance mode the tray icon stays.
            if (_multiInstance)
            {
                ExitProgram(sender, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Opens instance of the SMSClient from eventhandler
        /// </summary>
        private void OpenSMSClient(Object sender, System.EventArgs e)
        {
            OpenSMSClient();
        }
        #endregion

        /// <summary>
        /// Sets the buttons to enable/disable based on the service state.
        /// Sets the icon to represent the service running state.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            try
            {
                // This timer is the only periodic refresh of menus and icon, and its interval is
                // itself reset inside SetMenuItems.
                SetMenuItems();
            }
            catch (Exception ex)
            {
                DisplayErrorMessage(ex);
            }
        }//end timer1_Tick


        /// <summary>
        /// Sets mnuItems Enabled status and notifyIcons status by smsservice status
        /// </summary>
        private void SetMenuItems()
        {
            // All three items start enabled and the status switch disables the ones that don't
            // fit; a pending status such as StartPending matches no case, so every item stays
            // enabled and the icon is left unchanged.
            mnuItemStart.Enabled = true;
            mnuItemPause.Enabled = true;
            mnuItemStop.Enabled = true;
            //Setting timer interval 1 second if there are SMS to send,
            //otherwise 10 seconds
            if (ClientSettingsHandler.HasValidSettings() && ClientSettingsHandler.ConfigObject.ManualMode != 0)
            {
                _hasSMStoSend = ClientSettingsHandler.GetHasSmsToSendFromService();
                if (_hasSMStoSend)
                {
                    timer1.Interval = 1000;
                }
                else
                {
                    timer1.Interval = 10000;
                }
            }
            else
            {
                _hasSMStoSend = false;
                timer1.Interval = 10000;

            }

            // Each branch loads a new Icon on every tick, so the one replaced is kept here and
            // disposed below to release its handle.
            Icon previousIcon = notifyIcon1.Icon;
            switch (smsServiceController.Status)
            {
                case ServiceControllerStatus.Running:
                    mnuItemStart.Enabled = false;
                    //Sets icon if service has sms in outbox to send
                    if (_hasSMStoSend)
                    {
                        // With a 1 s interval the icon switches each second, e.g.
                        // SendRunningManual, then Running, then SendRunningManual, while SMS wait.
                        if (_isInDisplay)
                        {
                            notifyIcon1.Icon = new Icon(GetType(), "Images.Running.ico");
                            _isInDisplay = false;
                        }
                        else
                        {
                            notifyIcon1.Icon = new Icon(GetType(), "Images.SendRunningManual.ico");
                            _isInDisplay = true;
                        }
                    }
                    else //running but nothing to send
                    {
                        notifyIcon1.Icon = new Icon(GetType(), "Images.Running.ico");
                    }
                    break;

                case ServiceControllerStatus.Paused:
                    mnuItemPause.Enabled = false;
                    notifyIcon1.Icon = new Icon(GetType(), "Images.Paused.ico");
                    break;

                // A stopped service leaves only Start enabled, and a paused one disables Pause but
                // keeps Start and Stop.
                case ServiceControllerStatus.Stopped:
                    mnuItemStop.Enabled = false;
                    mnuItemPause.Enabled = false;
                    notifyIcon1.Icon = new Icon(GetType(), "Images.Stopped.ico");
                    break;
            }
            // The icon replaced on this tick is released.
            if (previousIcon != null && previousIcon != notifyIcon1.Icon)
            {
                previousIcon.Dispose();
            }
            //Sets notifyicon text
            if (_hasSMStoSend)
            {
                notifyIcon1.Text = "You have new SMS in your outbox to be sent";
            }
            else
            {
                // Gives a tooltip of the form "Running - \\PC01 - <service name>" built from the
                // controller's status, computer and service name.
                notifyIcon1.Text = smsServiceController.Status.ToString() + @" - \\" + smsServiceController.Computer + @" - " + smsServiceController.ServiceName;
            }
        } //end SetMenuItems


        /// <summary>
        /// Form closing event handler
        /// Sets WindowState to Minimized on close
        /// </summary>
        private void Form1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // In single-instance mode, a user's close of the tray form only minimizes it and
            // cancels the close, so the program stays in the tray; Application.Exit (the Exit
            // menu) and a Windows shutdown still close it. In multi-instance mode the close goes
            // through. Type.GetType with this name resolves only within the executing assembly.
            FormClosingEventArgs closing = e as FormClosingEventArgs;
            if (!_multiInstance && sender.GetType() == Type.GetType("RALLAVIK.SMSServiceClient.frmMain")
                && (closing == null || closing.CloseReason == CloseReason.UserClosing))
            {
                this.WindowState = FormWindowState.Minimized;
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Exit eventhandler
        /// Clean up any objects created previously used
        /// Exitapplication
        /// </summary>
        private void ExitProgram(Object sender, System.EventArgs e)
        {
            // The timer is stopped first so that no tick calls SetMenuItems on a controller that
            // is being cleared.
            GeneralFunctions.DebugLogToFile("ExitProgram()");
            if (timer1 != null)
            {
                timer1.Stop();
                timer1.Dispose();
            }
            if (_serviceController != null)
            {
                _serviceController.Clear();
            }
            _serviceController = null;
            _frmSMSClient = null;
            _frmAbout = null;
            _frmSMSSetting = null;
            timer1 = null;
            // In single-instance mode Form1_Closing may cancel this Close, so Application.Exit is
            // the call that ends the message loop.
            Close();
            Application.Exit();
        }//end exit method

        private void mnuItemOption_Click(object sender, EventArgs e)
        {
            OpenOption();
        }

        /// <summary>
        /// Open the SMSSetting window
        /// </summary>
        private void OpenOption()
        {
            // Settings must be readable first; each call builds a new dialog, shows it modally and
            // disposes it when it returns, passing the _serviceController field as it stands.
            if (ClientSettingsHandler.HasValidSettings())
            {
                try
                {
                    _frmSMSSetting = new SMSSetting(_serviceController);
                    _frmSMSSetting.ShowDialog(this);
                    _frmSMSSetting.Dispose();
                    _frmSMSSetting = null;
                }
                catch (Exception ex)
                {
                    DisplayErrorMessage(ex);
                }
            }
            else //Appsettings will not be written if service never has been started
            {
                UserMessage.ShowInformation(this, "The settings of the SMS Service could not be read. \n\n " +
                                                    "Try to start the SMS Service first.");
            }
        }//End OpenOption


        /// <summary>
        /// Displays error message
        /// </summary>
        private void DisplayErrorMessage(Exception ex)
        {
            // The types are compared exactly, so subclasses go to the else branch; for example
            // ObjectDisposedException derives from InvalidOperationException but only gets a
            // message.
            if (ex.GetType().UnderlyingSystemType == Type.GetType("System.InvalidOperationException"))
            {
                //Application exit if service not installed
                try
                {
                    // Messages appear only while the manager window exists and is in Normal state,
                    // and in every other case the error passes silently.
                    if (_frmSMSClient != null && _frmSMSClient.WindowState == FormWindowState.Normal)
                    {
                        UserMessage.ShowError(this, Resources.frmMain_Error1);
                    }
                }
                finally
                {
                    // The finally block closes and exits even if showing the message throws.
                    Close();
                    Application.Exit();

                }
            }
            else
            {
                if (_frmSMSClient != null && _frmSMSClient.WindowState == FormWindowState.Normal)
                {
                    UserMessage.ShowError(this, ex.Message);
                }
            }
        }//end DisplayErrorMessage

        private void cmdPause_Click(object sender, EventArgs e)
        {
            // Forwards to the Pause menu handler, so both share its error handling and menu
            // refresh.
            Pause_Click(sender, e);
        }

        private void mnuItemAbout_Click(object sender, EventArgs e)
        {
            try
            {
                // The dialog is disposed after every showing, so in practice a new About form is
                // built on each click.
                if (_frmAbout == null)
                {
                    _frmAbout = new About();
                }
                if (_frmAbout.IsDisposed)
                {
                    _frmAbout = new About();

                }
                _frmAbout.WindowState = FormWindowState.Normal;
                // ShowDialog throws InvalidOperationException when the form is already visible;
                // that case is caught below and brings the existing window forward.
                _frmAbout.ShowDialog(this);
                _frmAbout.Dispose();
            }
            catch (InvalidOperationException)
            {

                try
                {
                    _frmAbout.Activate();
                }
                catch (Exception ex)
                {
                    DisplayErrorMessage(ex);
                }
            }
            catch (Exception ex)
            {
                DisplayErrorMessage(ex);
            }
        }

        //---------Method for translation---------
        public void Translate()
        {
            try
            {
                // Replaces the designer's English texts with resources for the UI culture that
                // Main set; if a lookup throws, the items already set keep their new text and the
                // rest keep the designer text.
                mnuItemOpen.Text = Resources.frmMain_mnuItemOpen;
                mnuItemStop.Text = Resources.frmMain_mnuItemStop;
                mnuItemPause.Text = Resources.frmMain_mnuItemPause;
                mnuItemStart.Text = Resources.frmMain_mnuItemStart;
                mnuItemExit.Text = Resources.frmMain_mnuItemExit;
                mnuItemOption.Text = Resources.frmMain_mnuItemOption;
                mnuItemAbout.Text = Resources.frmMain_mnuItemAbout;
            }
            catch (Exception)
            {
            }
        }//End Translate() method
    }
}
