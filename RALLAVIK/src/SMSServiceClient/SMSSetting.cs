/*
 * Lets the user edit the SMS service settings on a working copy that Load builds from the
 * ClientSettingsHandler configuration. The database list is shown in a grid bound to that copy.
 * Add or a row click fills the server and database boxes, and selectedRow records which list entry
 * Save should update, or that Save should append a new one. OK maps the controls back onto the
 * copy, including the quiet-hours bit set and the "HH:mm" hours, makes the copy the handler's
 * ConfigObject, saves it, and tells a running service when the polling interval changed. Closing
 * drops the form's references to the copy, the grid source and the controller.
 */
namespace RALLAVIK.SMSServiceClient
{
	using System;
	using System.ComponentModel;
	using System.Data;
	using System.Drawing;
	using System.Windows.Forms;
	using RALLAVIK.SMSService;
    using System.ComponentModel.Design;

	/// <summary>
	/// Dialog for editing the SMS service client settings: the database list, polling or manual
	/// mode, send exceptions, the NHN flag and the V8 time-zone values. All edits are made on a
	/// working configuration object and are saved only through OK.
	/// </summary>
	public class SMSSetting : BaseForm
	{
        private System.Windows.Forms.Label lblDatabases;
        /// <summary>
        /// Starts hidden. UpdateDbEditControls enables it together with Save while a server and
        /// database are being edited.
        /// </summary>
        private RallavikButton cmdTest;
        private System.Windows.Forms.GroupBox grpDatabase;        
        /// <summary>
        /// Start of the quiet-hours window. SetExceptions limits it to 18:00–23:00 of the current
        /// day.
        /// </summary>
        internal System.Windows.Forms.DateTimePicker cboFromHour;
        private System.Windows.Forms.Label lblResult;
        private RallavikButton cmdSave;
        /// <summary>
        /// Both pen icons are shown while the server and database boxes can be edited, and hidden
        /// on reset.
        /// </summary>
        private System.Windows.Forms.PictureBox picPenDatabase;
        private System.Windows.Forms.PictureBox picPenServer;
        private RallavikButton cmdAdd;
		private System.Windows.Forms.DataGrid dgDataSet;
        private RallavikButton cmdDelete;
        /// <summary>
        /// Minutes between polls, 1 to 60. cmdOK_Click stores it only when polling is selected.
        /// </summary>
        private System.Windows.Forms.NumericUpDown numPollingInterval;
        private System.Windows.Forms.GroupBox grpPollingInterval;
        private RallavikButton cmdCancel;
        private RallavikButton cmdOK;
        private System.Windows.Forms.GroupBox grpExceptions;
        private System.Windows.Forms.CheckBox chkExceptionTime;
        private System.Windows.Forms.CheckBox chkExceptionSaturday;
        private System.Windows.Forms.CheckBox chkExceptionSunday;
        /// <summary>
        /// End of the quiet-hours window. SetExceptions limits it to 06:00–10:00 of the current
        /// day.
        /// </summary>
        internal System.Windows.Forms.DateTimePicker cboToHour;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.NumericUpDown numTomHour;
        private System.Windows.Forms.NumericUpDown numFromHour;
        /// <summary>
        /// Shares a group box with optManual, so checking one clears the other.
        /// </summary>
        private System.Windows.Forms.RadioButton optPolling;
        private System.Windows.Forms.RadioButton optManual;
        private System.Windows.Forms.Label lblServer;
        private System.Windows.Forms.Label lblDatabase;
        private System.Windows.Forms.ComboBox cboDatabase;
        private System.Windows.Forms.ComboBox cboServer;
        /// <summary>
        /// Mirrors NhnMode as a checkbox. Load checks it for any non-zero value.
        /// </summary>
        private System.Windows.Forms.CheckBox chkNHN;
        private System.ComponentModel.Container components;
        /// <summary>
        /// Read-only, single-row view of tmpConfigObject.DatabasList. Rows change only through Save
        /// and Delete.
        /// </summary>
        private System.Windows.Forms.DataGridView dgvDatabases;
        /// <summary>
        /// Used only by cmdOK_Click, to read the service status and send the interval-change
        /// command. Set to null on close.
        /// </summary>
        private SMSServiceController _serviceController = null;
        /// <summary>
        /// Wraps the BindingList over DatabasList. Save and Delete call ResetBindings on it after
        /// changing the list directly.
        /// </summary>
        private BindingSource gridBindingSource;
        /// <summary>
        /// Set on the first Add click so that the server list is fetched only once while the dialog
        /// is open.
        /// </summary>
        private bool serverListHasBeenRead;
        /// <summary>
        /// -1 means Save appends a new entry. A value of 0 or more is the DatabasList index of the
        /// row clicked last, which Save updates and Delete removes.
        /// </summary>
        private int selectedRow = -1;
        /// <summary>
        /// Hidden in the designer. Load shows it only when the configuration is for V8. Otherwise
        /// Load shrinks the form by its height.
        /// </summary>
        private GroupBox grpV8Saas;
        private Label lblTimeZoneOffset;
        private CheckBox chkAdjustForDST;
        /// <summary>
        /// Time-zone offset in whole hours, read into TimeZoneOffset by cmdOK_Click.
        /// </summary>
        private NumericUpDown numTimeZoneOffset;
        /// <summary>
        /// Working copy of the settings. It is created in Load, read and changed by every handler,
        /// and set to null on close.
        /// </summary>
        private RALLAVIK.SMSServiceClient.ConfigurationNs.SmsServiceConfiguration tmpConfigObject = null;

        /// <summary>
        /// The controller may be null only if OK is never pressed with a changed polling interval.
        /// The &amp;&amp; in cmdOK_Click reads its Status only after the interval comparison has
        /// found a change.
        /// </summary>
        public SMSSetting(SMSServiceController serviceController)
		{
			// Translate sets texts on controls, so it has to run after InitializeComponent has
			// created them.
			InitializeComponent();
            Translate();
            _serviceController = serviceController;
		}

		/// <summary>
		/// Components are released only on explicit disposal, when disposing is true. The base
		/// class is disposed in both cases.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing )
			{
				if ( components != null )
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Builds and lays out the controls and wires their events. Several start hidden or
		/// disabled: Test, the result label, the pen icons, Save and the V8 group. Load and
		/// UpdateDbEditControls then switch them. Most texts set here are replaced by Translate.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SMSSetting));
            this.lblDatabases = new System.Windows.Forms.Label();
            this.grpDatabase = new System.Windows.Forms.GroupBox();
            this.cboServer = new System.Windows.Forms.ComboBox();
            this.cboDatabase = new System.Windows.Forms.ComboBox();
            this.lblServer = new System.Windows.Forms.Label();
            this.picPenServer = new System.Windows.Forms.PictureBox();
            this.picPenDatabase = new System.Windows.Forms.PictureBox();
            this.lblDatabase = new System.Windows.Forms.Label();
            this.cmdDelete = new RallavikButton();
            this.cmdSave = new RallavikButton();
            this.lblResult = new System.Windows.Forms.Label();
            this.cmdTest = new RallavikButton();
            this.cmdAdd = new RallavikButton();
            this.dgDataSet = new System.Windows.Forms.DataGrid();
            this.grpPollingInterval = new System.Windows.Forms.GroupBox();
            this.optPolling = new System.Windows.Forms.RadioButton();
            this.optManual = new System.Windows.Forms.RadioButton();
            this.numPollingInterval = new System.Windows.Forms.NumericUpDown();
            this.cmdCancel = new RallavikButton();
            this.cmdOK = new RallavikButton();
            this.grpExceptions = new System.Windows.Forms.GroupBox();
            this.cboToHour = new System.Windows.Forms.DateTimePicker();
            this.cboFromHour = new System.Windows.Forms.DateTimePicker();
            this.label1 = new System.Windows.Forms.Label();
            this.numTomHour = new System.Windows.Forms.NumericUpDown();
            this.numFromHour = new System.Windows.Forms.NumericUpDown();
            this.chkExceptionSunday = new System.Windows.Forms.CheckBox();
            this.chkExceptionSaturday = new System.Windows.Forms.CheckBox();
            this.chkExceptionTime = new System.Windows.Forms.CheckBox();
            this.chkNHN = new System.Windows.Forms.CheckBox();
            this.dgvDatabases = new System.Windows.Forms.DataGridView();
            this.lblTimeZoneOffset = new System.Windows.Forms.Label();
            this.chkAdjustForDST = new System.Windows.Forms.CheckBox();
            this.grpV8Saas = new System.Windows.Forms.GroupBox();
            this.numTimeZoneOffset = new System.Windows.Forms.NumericUpDown();
            this.grpDatabase.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picPenServer)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picPenDatabase)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgDataSet)).BeginInit();
            this.grpPollingInterval.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numPollingInterval)).BeginInit();
            this.grpExceptions.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numTomHour)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numFromHour)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvDatabases)).BeginInit();
            this.grpV8Saas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numTimeZoneOffset)).BeginInit();
            this.SuspendLayout();
            // 
            // lblDatabases
            // 
            this.lblDatabases.BackColor = System.Drawing.Color.Transparent;
            this.lblDatabases.Location = new System.Drawing.Point(12, 116);
            this.lblDatabases.Name = "lblDatabases";
            this.lblDatabases.Size = new System.Drawing.Size(168, 16);
            this.lblDatabases.TabIndex = 4;
            this.lblDatabases.Text = "SMS RALLAVIK databases ";
            // 
            // grpDatabase
            // 
            this.grpDatabase.BackColor = System.Drawing.Color.Transparent;
            this.grpDatabase.Controls.Add(this.cboServer);
            this.grpDatabase.Controls.Add(this.cboDatabase);
            this.grpDatabase.Controls.Add(this.lblServer);
            this.grpDatabase.Controls.Add(this.picPenServer);
            this.grpDatabase.Controls.Add(this.picPenDatabase);
            this.grpDatabase.Controls.Add(this.lblDatabase);
            this.grpDatabase.Location = new System.Drawing.Point(12, 12);
            this.grpDatabase.Name = "grpDatabase";
            this.grpDatabase.Size = new System.Drawing.Size(344, 93);
            this.grpDatabase.TabIndex = 6;
            this.grpDatabase.TabStop = false;
            this.grpDatabase.Text = "Database";
            // 
            // cboServer
            // 
            this.cboServer.FormattingEnabled = true;
            this.cboServer.Location = new System.Drawing.Point(78, 21);
            this.cboServer.Name = "cboServer";
            this.cboServer.Size = new System.Drawing.Size(221, 21);
            this.cboServer.TabIndex = 1;
            this.cboServer.SelectedIndexChanged += new System.EventHandler(this.cboServer_SelectedIndexChanged);
            // 
            // cboDatabase
            // 
            this.cboDatabase.FormattingEnabled = true;
            this.cboDatabase.Location = new System.Drawing.Point(77, 53);
            this.cboDatabase.Name = "cboDatabase";
            this.cboDatabase.Size = new System.Drawing.Size(222, 21);
            this.cboDatabase.TabIndex = 2;
            // 
            // lblServer
            // 
            this.lblServer.Location = new System.Drawing.Point(16, 24);
            this.lblServer.Name = "lblServer";
            this.lblServer.Size = new System.Drawing.Size(56, 20);
            this.lblServer.TabIndex = 15;
            this.lblServer.Text = "Server:";
            // 
            // picPenServer
            // 
            this.picPenServer.Image = ((System.Drawing.Image)(resources.GetObject("picPenServer.Image")));
            this.picPenServer.Location = new System.Drawing.Point(309, 24);
            this.picPenServer.Name = "picPenServer";
            this.picPenServer.Size = new System.Drawing.Size(16, 16);
            this.picPenServer.TabIndex = 10;
            this.picPenServer.TabStop = false;
            this.picPenServer.Visible = false;
            // 
            // picPenDatabase
            // 
            this.picPenDatabase.Image = ((System.Drawing.Image)(resources.GetObject("picPenDatabase.Image")));
            this.picPenDatabase.Location = new System.Drawing.Point(309, 58);
            this.picPenDatabase.Name = "picPenDatabase";
            this.picPenDatabase.Size = new System.Drawing.Size(16, 16);
            this.picPenDatabase.TabIndex = 9;
            this.picPenDatabase.TabStop = false;
            this.picPenDatabase.Visible = false;
            // 
            // lblDatabase
            // 
            this.lblDatabase.Location = new System.Drawing.Point(16, 56);
            this.lblDatabase.Name = "lblDatabase";
            this.lblDatabase.Size = new System.Drawing.Size(72, 20);
            this.lblDatabase.TabIndex = 15;
            this.lblDatabase.Text = "Databas:";
            // 
            // cmdDelete
            // 
            this.cmdDelete.BackColor = System.Drawing.Color.Transparent;
            this.cmdDelete.DockingControl = null;
            this.cmdDelete.Location = new System.Drawing.Point(372, 110);
            this.cmdDelete.Name = "cmdDelete";
            this.cmdDelete.Size = new System.Drawing.Size(64, 24);
            this.cmdDelete.TabIndex = 6;
            this.cmdDelete.Text = "Delete";
            this.cmdDelete.UseVisualStyleBackColor = false;
            this.cmdDelete.Click += new System.EventHandler(this.cmdDelete_Click);
            // 
            // cmdSave
            // 
            this.cmdSave.BackColor = System.Drawing.Color.Transparent;
            this.cmdSave.DockingControl = null;
            this.cmdSave.Enabled = false;
            this.cmdSave.Location = new System.Drawing.Point(372, 62);
            this.cmdSave.Name = "cmdSave";
            this.cmdSave.Size = new System.Drawing.Size(64, 24);
            this.cmdSave.TabIndex = 5;
            this.cmdSave.Text = "Save";
            this.cmdSave.UseVisualStyleBackColor = false;
            this.cmdSave.Click += new System.EventHandler(this.cmdSave_Click);
            // 
            // lblResult
            // 
            this.lblResult.BackColor = System.Drawing.Color.Transparent;
            this.lblResult.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblResult.Location = new System.Drawing.Point(296, 417);
            this.lblResult.Name = "lblResult";
            this.lblResult.Size = new System.Drawing.Size(216, 32);
            this.lblResult.TabIndex = 6;
            this.lblResult.Visible = false;
            // 
            // cmdTest
            // 
            this.cmdTest.BackColor = System.Drawing.Color.Transparent;
            this.cmdTest.DockingControl = null;
            this.cmdTest.Location = new System.Drawing.Point(520, 417);
            this.cmdTest.Name = "cmdTest";
            this.cmdTest.Size = new System.Drawing.Size(64, 24);
            this.cmdTest.TabIndex = 19;
            this.cmdTest.Text = "Test";
            this.cmdTest.UseVisualStyleBackColor = false;
            this.cmdTest.Visible = false;
            this.cmdTest.Click += new System.EventHandler(this.cmdTest_Click);
            // 
            // cmdAdd
            // 
            this.cmdAdd.BackColor = System.Drawing.Color.Transparent;
            this.cmdAdd.DockingControl = null;
            this.cmdAdd.Location = new System.Drawing.Point(372, 30);
            this.cmdAdd.Name = "cmdAdd";
            this.cmdAdd.Size = new System.Drawing.Size(64, 24);
            this.cmdAdd.TabIndex = 4;
            this.cmdAdd.Text = "Add";
            this.cmdAdd.UseVisualStyleBackColor = false;
            this.cmdAdd.Click += new System.EventHandler(this.cmdAdd_Click);
            // 
            // dgDataSet
            // 
            this.dgDataSet.DataMember = "";
            this.dgDataSet.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            this.dgDataSet.Location = new System.Drawing.Point(8, 452);
            this.dgDataSet.Name = "dgDataSet";
            this.dgDataSet.Size = new System.Drawing.Size(576, 99);
            this.dgDataSet.TabIndex = 15;
            // 
            // grpPollingInterval
            // 
            this.grpPollingInterval.BackColor = System.Drawing.Color.Transparent;
            this.grpPollingInterval.Controls.Add(this.optPolling);
            this.grpPollingInterval.Controls.Add(this.optManual);
            this.grpPollingInterval.Controls.Add(this.numPollingInterval);
            this.grpPollingInterval.Location = new System.Drawing.Point(212, 204);
            this.grpPollingInterval.Name = "grpPollingInterval";
            this.grpPollingInterval.Size = new System.Drawing.Size(224, 63);
            this.grpPollingInterval.TabIndex = 22;
            this.grpPollingInterval.TabStop = false;
            // 
            // optPolling
            // 
            this.optPolling.Checked = true;
            this.optPolling.Location = new System.Drawing.Point(6, 9);
            this.optPolling.Name = "optPolling";
            this.optPolling.Size = new System.Drawing.Size(150, 30);
            this.optPolling.TabIndex = 22;
            this.optPolling.TabStop = true;
            this.optPolling.Text = "Polling interval (minutes):";
            // 
            // optManual
            // 
            this.optManual.Location = new System.Drawing.Point(6, 38);
            this.optManual.Name = "optManual";
            this.optManual.Size = new System.Drawing.Size(208, 20);
            this.optManual.TabIndex = 24;
            this.optManual.TabStop = true;
            this.optManual.Text = "Manual mode";
            // 
            // numPollingInterval
            // 
            this.numPollingInterval.BackColor = System.Drawing.SystemColors.Window;
            this.numPollingInterval.Location = new System.Drawing.Point(162, 13);
            this.numPollingInterval.Maximum = new decimal(new int[] {
            60,
            0,
            0,
            0});
            this.numPollingInterval.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numPollingInterval.Name = "numPollingInterval";
            this.numPollingInterval.Size = new System.Drawing.Size(54, 20);
            this.numPollingInterval.TabIndex = 23;
            this.numPollingInterval.Value = new decimal(new int[] {
            15,
            0,
            0,
            0});
            this.numPollingInterval.Validating += new System.ComponentModel.CancelEventHandler(this.numPollingInterval_Validating);
            // 
            // cmdCancel
            // 
            this.cmdCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cmdCancel.BackColor = System.Drawing.Color.Transparent;
            this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cmdCancel.DockingControl = null;
            this.cmdCancel.Location = new System.Drawing.Point(302, 348);
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.Size = new System.Drawing.Size(64, 24);
            this.cmdCancel.TabIndex = 27;
            this.cmdCancel.Text = "Cancel";
            this.cmdCancel.UseVisualStyleBackColor = false;
            this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
            // 
            // cmdOK
            // 
            this.cmdOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cmdOK.BackColor = System.Drawing.Color.Transparent;
            this.cmdOK.DockingControl = null;
            this.cmdOK.Location = new System.Drawing.Point(372, 348);
            this.cmdOK.Name = "cmdOK";
            this.cmdOK.Size = new System.Drawing.Size(64, 24);
            this.cmdOK.TabIndex = 28;
            this.cmdOK.Text = "OK";
            this.cmdOK.UseVisualStyleBackColor = false;
            this.cmdOK.Click += new System.EventHandler(this.cmdOK_Click);
            // 
            // grpExceptions
            // 
            this.grpExceptions.BackColor = System.Drawing.Color.Transparent;
            this.grpExceptions.Controls.Add(this.cboToHour);
            this.grpExceptions.Controls.Add(this.cboFromHour);
            this.grpExceptions.Controls.Add(this.label1);
            this.grpExceptions.Controls.Add(this.numTomHour);
            this.grpExceptions.Controls.Add(this.numFromHour);
            this.grpExceptions.Controls.Add(this.chkExceptionSunday);
            this.grpExceptions.Controls.Add(this.chkExceptionSaturday);
            this.grpExceptions.Controls.Add(this.chkExceptionTime);
            this.grpExceptions.Location = new System.Drawing.Point(12, 204);
            this.grpExceptions.Name = "grpExceptions";
            this.grpExceptions.Size = new System.Drawing.Size(194, 63);
            this.grpExceptions.TabIndex = 21;
            this.grpExceptions.TabStop = false;
            this.grpExceptions.Text = "Lähettä ei SMS";
            // 
            // cboToHour
            // 
            this.cboToHour.CustomFormat = "HH:mm";
            this.cboToHour.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.cboToHour.Location = new System.Drawing.Point(94, 18);
            this.cboToHour.MaxDate = new System.DateTime(2099, 12, 31, 10, 0, 0, 0);
            this.cboToHour.MinDate = new System.DateTime(2000, 1, 1, 5, 0, 0, 0);
            this.cboToHour.Name = "cboToHour";
            this.cboToHour.ShowUpDown = true;
            this.cboToHour.Size = new System.Drawing.Size(52, 20);
            this.cboToHour.TabIndex = 9;
            this.cboToHour.Value = new System.DateTime(2004, 12, 16, 10, 0, 0, 0);
            // 
            // cboFromHour
            // 
            this.cboFromHour.CustomFormat = "HH:mm";
            this.cboFromHour.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.cboFromHour.Location = new System.Drawing.Point(24, 18);
            this.cboFromHour.MaxDate = new System.DateTime(2099, 12, 16, 23, 0, 0, 0);
            this.cboFromHour.MinDate = new System.DateTime(2000, 1, 1, 18, 0, 0, 0);
            this.cboFromHour.Name = "cboFromHour";
            this.cboFromHour.ShowUpDown = true;
            this.cboFromHour.Size = new System.Drawing.Size(52, 20);
            this.cboFromHour.TabIndex = 8;
            this.cboFromHour.Value = new System.DateTime(2004, 12, 16, 18, 0, 0, 0);
            // 
            // label1
            // 
            this.label1.BackColor = System.Drawing.Color.Black;
            this.label1.Location = new System.Drawing.Point(79, 27);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(11, 2);
            this.label1.TabIndex = 25;
            this.label1.Text = "label1";
            // 
            // numTomHour
            // 
            this.numTomHour.BackColor = System.Drawing.Color.White;
            this.numTomHour.DecimalPlaces = 2;
            this.numTomHour.Location = new System.Drawing.Point(88, 85);
            this.numTomHour.Maximum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.numTomHour.Minimum = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.numTomHour.Name = "numTomHour";
            this.numTomHour.ReadOnly = true;
            this.numTomHour.Size = new System.Drawing.Size(56, 20);
            this.numTomHour.TabIndex = 24;
            this.numTomHour.TabStop = false;
            this.numTomHour.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numTomHour.Value = new decimal(new int[] {
            7,
            0,
            0,
            0});
            // 
            // numFromHour
            // 
            this.numFromHour.BackColor = System.Drawing.Color.White;
            this.numFromHour.DecimalPlaces = 2;
            this.numFromHour.Location = new System.Drawing.Point(24, 85);
            this.numFromHour.Maximum = new decimal(new int[] {
            23,
            0,
            0,
            0});
            this.numFromHour.Minimum = new decimal(new int[] {
            19,
            0,
            0,
            0});
            this.numFromHour.Name = "numFromHour";
            this.numFromHour.ReadOnly = true;
            this.numFromHour.Size = new System.Drawing.Size(56, 20);
            this.numFromHour.TabIndex = 23;
            this.numFromHour.TabStop = false;
            this.numFromHour.Value = new decimal(new int[] {
            19,
            0,
            0,
            0});
            // 
            // chkExceptionSunday
            // 
            this.chkExceptionSunday.Location = new System.Drawing.Point(94, 42);
            this.chkExceptionSunday.Name = "chkExceptionSunday";
            this.chkExceptionSunday.Size = new System.Drawing.Size(82, 16);
            this.chkExceptionSunday.TabIndex = 11;
            this.chkExceptionSunday.Text = "Sunnuntai";
            // 
            // chkExceptionSaturday
            // 
            this.chkExceptionSaturday.Location = new System.Drawing.Point(8, 42);
            this.chkExceptionSaturday.Name = "chkExceptionSaturday";
            this.chkExceptionSaturday.Size = new System.Drawing.Size(80, 16);
            this.chkExceptionSaturday.TabIndex = 10;
            this.chkExceptionSaturday.Text = "Lauantai";
            // 
            // chkExceptionTime
            // 
            this.chkExceptionTime.Location = new System.Drawing.Point(8, 21);
            this.chkExceptionTime.Name = "chkExceptionTime";
            this.chkExceptionTime.Size = new System.Drawing.Size(16, 16);
            this.chkExceptionTime.TabIndex = 7;
            // 
            // chkNHN
            // 
            this.chkNHN.BackColor = System.Drawing.Color.Transparent;
            this.chkNHN.Location = new System.Drawing.Point(20, 273);
            this.chkNHN.Name = "chkNHN";
            this.chkNHN.Size = new System.Drawing.Size(250, 19);
            this.chkNHN.TabIndex = 25;
            this.chkNHN.Text = "Norsk Helsenett";
            this.chkNHN.UseVisualStyleBackColor = false;
            // 
            // dgvDatabases
            // 
            this.dgvDatabases.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvDatabases.Location = new System.Drawing.Point(12, 110);
            this.dgvDatabases.Name = "dgvDatabases";
            this.dgvDatabases.Size = new System.Drawing.Size(344, 88);
            this.dgvDatabases.TabIndex = 3;
            this.dgvDatabases.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvDatabases_CellClick);
            // 
            // lblTimeZoneOffset
            // 
            this.lblTimeZoneOffset.BackColor = System.Drawing.Color.Transparent;
            this.lblTimeZoneOffset.Location = new System.Drawing.Point(8, 21);
            this.lblTimeZoneOffset.Name = "lblTimeZoneOffset";
            this.lblTimeZoneOffset.Size = new System.Drawing.Size(210, 20);
            this.lblTimeZoneOffset.TabIndex = 25;
            this.lblTimeZoneOffset.Text = "Tidszonsförskjutning från UTC (timmar):";
            // 
            // chkAdjustForDST
            // 
            this.chkAdjustForDST.BackColor = System.Drawing.Color.Transparent;
            this.chkAdjustForDST.Location = new System.Drawing.Point(8, 42);
            this.chkAdjustForDST.Name = "chkAdjustForDST";
            this.chkAdjustForDST.Size = new System.Drawing.Size(260, 19);
            this.chkAdjustForDST.TabIndex = 17;
            this.chkAdjustForDST.Text = "Adjust for DST (handled automatically)";
            this.chkAdjustForDST.UseVisualStyleBackColor = false;
            // 
            // grpV8Saas
            // 
            this.grpV8Saas.BackColor = System.Drawing.Color.Transparent;
            this.grpV8Saas.Controls.Add(this.numTimeZoneOffset);
            this.grpV8Saas.Controls.Add(this.lblTimeZoneOffset);
            this.grpV8Saas.Controls.Add(this.chkAdjustForDST);
            this.grpV8Saas.Location = new System.Drawing.Point(12, 298);
            this.grpV8Saas.Name = "grpV8Saas";
            this.grpV8Saas.Size = new System.Drawing.Size(280, 72);
            this.grpV8Saas.TabIndex = 26;
            this.grpV8Saas.TabStop = false;
            this.grpV8Saas.Text = "V8 Saas";
            this.grpV8Saas.Visible = false;
            // 
            // numTimeZoneOffset
            // 
            this.numTimeZoneOffset.Location = new System.Drawing.Point(223, 18);
            this.numTimeZoneOffset.Minimum = new decimal(new int[] {
            12,
            0,
            0,
            -2147483648});
            this.numTimeZoneOffset.Name = "numTimeZoneOffset";
            this.numTimeZoneOffset.Size = new System.Drawing.Size(44, 20);
            this.numTimeZoneOffset.TabIndex = 16;
            // 
            // SMSSetting
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(456, 379);
            this.Controls.Add(this.grpV8Saas);
            this.Controls.Add(this.dgvDatabases);
            this.Controls.Add(this.chkNHN);
            this.Controls.Add(this.grpExceptions);
            this.Controls.Add(this.cmdDelete);
            this.Controls.Add(this.cmdOK);
            this.Controls.Add(this.cmdSave);
            this.Controls.Add(this.grpPollingInterval);
            this.Controls.Add(this.cmdAdd);
            this.Controls.Add(this.cmdCancel);
            this.Controls.Add(this.cmdTest);
            this.Controls.Add(this.lblResult);
            this.Controls.Add(this.dgDataSet);
            this.Controls.Add(this.grpDatabase);
            this.Controls.Add(this.lblDatabases);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "SMSSetting";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SMSSetting";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.SMSSetting_Closing);
            this.Load += new System.EventHandler(this.SMSSetting_Load);
            this.grpDatabase.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picPenServer)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picPenDatabase)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgDataSet)).EndInit();
            this.grpPollingInterval.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.numPollingInterval)).EndInit();
            this.grpExceptions.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.numTomHour)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numFromHour)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvDatabases)).EndInit();
            this.grpV8Saas.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.numTimeZoneOffset)).EndInit();
            this.ResumeLayout(false);

		}

        /// <summary>
        /// Every later step reads tmpConfigObject, so the copy must be made first.
        /// </summary>
        private void SMSSetting_Load(object sender, System.EventArgs e)
        {
            // Edits go to tmpConfigObject. The handler's ConfigObject is replaced and saved only
            // in cmdOK_Click, so Cancel or closing the window leaves the stored settings
            // unchanged.
            tmpConfigObject = new ConfigurationNs.SmsServiceConfiguration(ClientSettings.ClientSettingsHandler.ConfigObject);

            // FillDatabaseGrid binds the grid to tmpConfigObject.DatabasList, so it can run only
            // after the copy exists.
            FillDatabaseGrid();
            // NumericUpDown throws ArgumentOutOfRangeException for a value outside its Minimum and
            // Maximum, so a stored interval outside 1..60 stops Load here.
            numPollingInterval.Value = (decimal)tmpConfigObject.PollingInterval;

            // Sets the picker ranges and the checkboxes from the stored bit set and hours. Its
            // return value is ignored.
            SetExceptions();

            // With reset set to true, the addNew argument has no effect. The boxes start empty and
            // disabled, and only Add is usable.
            UpdateDbEditControls(true, true);

            // ManualMode 0 means polling. Any other value selects manual mode.
            if (tmpConfigObject.ManualMode == 0)
            {
                optPolling.Checked = true;
                optManual.Checked = false;
            }
            else
            {
                optPolling.Checked = false;
                optManual.Checked = true;
            }

            // NhnMode is treated as a flag: any non-zero value checks the box, and OK stores it
            // back as 1 or 0.
            if (tmpConfigObject.NhnMode != 0)
            {
                chkNHN.Checked = true;
            }

            // The stored int widens to decimal. A value outside the control's range throws in the
            // same way as the polling interval.
            numTimeZoneOffset.Value = tmpConfigObject.TimeZoneOffset;
            chkAdjustForDST.Checked = tmpConfigObject.AdjustForDST;


            // This flag changes only visibility. OK writes the offset and DST values back whether
            // or not the group is shown.
            if (tmpConfigObject.IsSmsForV8) //v8 specific!
            {
                grpV8Saas.Visible = true;
            }
            else
            {
                // When the V8 group stays hidden, the form shrinks by the group's height so no
                // empty band is left at the bottom.
                this.Height = this.Height - grpV8Saas.Height;
            }
        }

        /// <summary>
        /// Counts the rows of the SMS table on the server and database typed in the boxes and shows
        /// the outcome in lblResult. The boxes are used rather than the saved list entry, so
        /// unsaved edits can be tested.
        /// </summary>
        private void cmdTest_Click(object sender, System.EventArgs e)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // Stays -1 unless the count query returns a row. An existing but empty table gives
                // 0, which still counts as success.
                int results = -1;

                System.Data.SqlClient.SqlConnection aCon = new System.Data.SqlClient.SqlConnection();
                aCon.ConnectionString = GetConnectionString(cboServer.Text, cboDatabase.Text);

                System.Data.SqlClient.SqlCommand aCmd = new System.Data.SqlClient.SqlCommand();
                System.Data.SqlClient.SqlDataReader aReader = null;

                // A failure to open the connection goes straight to the SqlException handler
                // below, before any query runs.
                aCon.Open();
                aCmd.Connection = aCon;
                aCmd.CommandText = "Select Count(*) from SMS";

                aReader = aCmd.ExecuteReader();

                while (aReader.Read())
                {
                    // Count(*) returns one int row. results stays -1 only if no row comes back.
                    results = (int)aReader.GetValue(0);
                    break;
                }

                // Reader and connection are closed before the label is updated. The handlers below
                // are reached only when one of the steps above throws.
                aReader.Close();
                aCon.Close();

                // For example, a table holding 12 rows gives results = 12, so the success text is
                // shown. Only a missing row leaves -1.
                if (results > -1)
                {
                    lblResult.Text = Properties.Resources.SMSSetting_TestComplete;
                }
                else
                {
                    lblResult.Text = Properties.Resources.SMSSetting_TableNotFound;
                }

            }
            catch (System.Data.SqlClient.SqlException sqlErr)
            {
                // SQL Server error 208 is an invalid object name, meaning the SMS table is
                // missing. Errors 17 and 4060 mean the server or the database could not be reached
                // or opened. All three are shown as fixed messages; any other error shows its own
                // text.
                if (sqlErr.Number == 208)
                {
                    lblResult.Text = Properties.Resources.SMSSetting_TableNotFound;
                }
                else if (sqlErr.Number == 17)
                {
                    lblResult.Text = Properties.Resources.SMSSetting_AccessDenied;
                }
                else if (sqlErr.Number == 4060)
                {
                    lblResult.Text = Properties.Resources.SMSSetting_AccessDenied;
                }
                else
                {
                    lblResult.Text = sqlErr.Message.ToString();
                }
            }
            catch (Exception Ex)
            {
                // Catches failures that are not SqlExceptions, such as a malformed connection
                // string.
                lblResult.Text = Ex.Message.ToString();
            }
            finally
            {
                // Runs on success and on failure, so the wait cursor never stays on after a test.
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Used by the test button and by the database lookup in cboServer_SelectedIndexChanged.
        /// SqlConnectionStringBuilder quotes names containing separators such as ';'.
        /// </summary>
        private string GetConnectionString(string server, string database)
        {
            string result = "";
            System.Data.SqlClient.SqlConnectionStringBuilder builder = new System.Data.SqlClient.SqlConnectionStringBuilder();
            // A null server or database becomes an empty string, so the builder always gets a
            // value.
            builder.InitialCatalog = database ?? "";
            builder.DataSource = server ?? "";
            builder.UserID = "YOUR_DB_USER";
            builder.Password = "YOUR_DB_PASSWORD";
            result = builder.ConnectionString;
            return result;
        }

        /// <summary>
        /// Prepares the edit boxes for a new entry.
        /// </summary>
        private void cmdAdd_Click(object sender, System.EventArgs e)
        {
            cboDatabase.Text = "";
            cboServer.Text = "";
            // Makes the next Save append to DatabasList instead of overwriting the row clicked
            // earlier.
            selectedRow = -1;
                        
            // addNew = true enables the boxes, Test and Save, and keeps Delete disabled because
            // there is no row to remove.
            UpdateDbEditControls(true);
            // The server list is read only once per dialog. Later Add clicks reuse the items
            // already in cboServer.
            if (serverListHasBeenRead == false) //to save time in the config window
            {
                serverListHasBeenRead = true;
                GeneralFunctions aGeneralFunctions = new GeneralFunctions();
                this.Cursor = Cursors.WaitCursor;
                foreach (string aServer in aGeneralFunctions.GetServerList())
                {
                    cboServer.Items.Add(aServer as string);
                }
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// With reset, the server and database boxes are cleared and every edit button except Add
        /// is disabled. Without reset, editing is enabled and Delete is enabled only for an
        /// existing row.
        /// </summary>
        private void UpdateDbEditControls(bool addNew, bool reset=false)
        {
            // Add stays usable in both branches, so the user can always start a new entry.
            cmdAdd.Enabled = true;

            if (reset == true)
            {
                cboServer.Text = "";
                cboDatabase.Text = "";
                // Clears an earlier test result so that it is not taken for the result of a new
                // entry.
                lblResult.Text = "";
                cboServer.Enabled = false;
                cboDatabase.Enabled = false;

                picPenDatabase.Visible = false;
                picPenServer.Visible = false;

                cmdDelete.Enabled = false;
                cmdTest.Enabled = false;
                cmdSave.Enabled = false;
        }
            else
            {
                cboServer.Enabled = true;
                cboDatabase.Enabled = true;

                picPenDatabase.Visible = true;
                picPenServer.Visible = true;

                // Only an existing row, loaded by dgvDatabases_CellClick, can be deleted.
                cmdDelete.Enabled = !addNew;
                cmdTest.Enabled = true;
                cmdSave.Enabled = true;
            }
        }

        /// <summary>
        /// Validates the two boxes, then either appends a new DatabaseConfiguration or updates the
        /// one at selectedRow. The grid is refreshed afterwards.
        /// </summary>
        private void cmdSave_Click(object sender, System.EventArgs e)
        {
            string server = cboServer.Text;
            string database = cboDatabase.Text;
                        
            // An empty or whitespace-only name shows a message and returns before the list is
            // touched.
            if (string.IsNullOrWhiteSpace(server))
            {
                Messages.UserMessage.ShowInformation(this, Properties.Resources.SMSSetting_ServerNameMissing);
                return;
            }
            if (string.IsNullOrWhiteSpace(database))
            {
                Messages.UserMessage.ShowInformation(this, Properties.Resources.SMSSetting_DatabaseNameMissing);
                return;
            }

            // selectedRow == -1 means a new entry. Any other value is the index into DatabasList
            // of the row picked in the grid.
            if (selectedRow == -1)
            {
                //Add
                ConfigurationNs.DatabaseConfiguration dbConfigItem = new ConfigurationNs.DatabaseConfiguration();
                {
                    // A new entry gets empty Username and Password strings. Only server and
                    // database are edited in this dialog.
                    dbConfigItem.Server = cboServer.Text;
                    dbConfigItem.Database = cboDatabase.Text;
                    dbConfigItem.Username = "";
                    dbConfigItem.Password = "";
                };
                // Appended at the end, so the new entry becomes the last row after ResetBindings.
                tmpConfigObject.DatabasList.Add(dbConfigItem);
            }
            else
            {
                //Update
                ConfigurationNs.DatabaseConfiguration dbConfigItem= tmpConfigObject.DatabasList[selectedRow];

                dbConfigItem.Server = server;
                dbConfigItem.Database = database;
            }
                        
            // The list was changed directly, so the grid has to be told to re-read it.
            gridBindingSource.ResetBindings(false);

            // After a save the edit boxes are cleared and disabled until Add or a row click
            // enables them again.
            UpdateDbEditControls(true, true);
            // selectedRow keeps its old value here. Save and Delete stay disabled until Add or a
            // row click sets it again.
            dgvDatabases.ClearSelection();
        }

        /// <summary>
        /// Binds the grid to the working list and fixes its look: read-only, one full row at a
        /// time, no new-row line and no row headers.
        /// </summary>
        private void FillDatabaseGrid()
        {
            // BindingList wraps tmpConfigObject.DatabasList rather than copying it. Add and
            // RemoveAt on DatabasList change what the grid shows, but only after ResetBindings is
            // called.
            BindingList<ConfigurationNs.DatabaseConfiguration> DatabaseConfigList = new BindingList<ConfigurationNs.DatabaseConfiguration>(tmpConfigObject.DatabasList);
            // A null DataMember binds to the list itself.
            gridBindingSource = new BindingSource(DatabaseConfigList, null);
            dgvDatabases.DataSource = gridBindingSource;

            // Editing in the grid is blocked, so changes reach DatabasList only through the boxes
            // and Save.
            dgvDatabases.ReadOnly = true;
            dgvDatabases.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvDatabases.MultiSelect = false;
            dgvDatabases.AllowUserToAddRows = false;
            dgvDatabases.RowHeadersVisible = false;

            // Column 0 is the server and column 1 is the database. dgvDatabases_CellClick reads
            // these same indexes. Every later column is hidden.
            dgvDatabases.Columns[0].Width = 138;
            // The columns are generated from the bound item's public properties. Their order
            // therefore decides which column is which index.
            dgvDatabases.Columns[1].MinimumWidth = 138;

            // Leaves the grid with no picked row, which matches selectedRow = -1 at start.
            dgvDatabases.ClearSelection();

            foreach (DataGridViewColumn col in dgvDatabases.Columns)
            {
                // Columns from index 2 on are hidden, not removed, so the server and database keep
                // indexes 0 and 1.
                if (col.Index >= 2)
                {
                    col.Visible = false;
                }
            }
        }

        /// <summary>
        /// Removes the entry at selectedRow from the working list and refreshes the grid. The
        /// stored settings change only when OK is pressed.
        /// </summary>
        private void cmdDelete_Click(object sender, System.EventArgs e)
        {
            // Without a selected row there is nothing to remove. RemoveAt would throw for -1.
            if (selectedRow < 0)
            {
                return;
            }
            try
            {
                // Later entries move down by one index. The reset below disables Delete, so the
                // old selectedRow is not used again.
                tmpConfigObject.DatabasList.RemoveAt(selectedRow);
                gridBindingSource.ResetBindings(false);
                
                UpdateDbEditControls(true, true);
                dgvDatabases.ClearSelection();
            }
            catch (Exception error)
            {
                // A failed removal, such as an index past the end of the list, is shown as a
                // warning instead of closing the form.
                Messages.UserMessage.ShowWarning(this, error.Message);
            }
        }
        
        /// <summary>
        /// The stored configuration is untouched, because only cmdOK_Click replaces and saves it.
        /// SMSSetting_Closing then drops the working copy.
        /// </summary>
        private void cmdCancel_Click(object sender, System.EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Clamps the interval to 1..60 minutes, the same range as the control's Minimum and
        /// Maximum. The last branch falls back to the default of 15.
        /// </summary>
        private void numPollingInterval_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            int pollingIntMin = 1;
            int pollingIntMax = 60;

            // The int bounds widen to decimal for the comparison. For example, a value of 0
            // becomes 1 and a value of 75 becomes 60.
            if (numPollingInterval.Value < pollingIntMin)
            {
                numPollingInterval.Value = pollingIntMin;
            }
            else if (numPollingInterval.Value > pollingIntMax)
            {
                numPollingInterval.Value = pollingIntMax;
            }
            else if (!((numPollingInterval.Value <= pollingIntMax) && (numPollingInterval.Value >= pollingIntMin)))
            {
                numPollingInterval.Value = 15;
            }
        }

        private void cmdOK_Click(object sender, System.EventArgs e)
        {
            // The polling interval is written only in polling mode. In manual mode the stored
            // interval keeps its previous value.
            if (optPolling.Checked)
            {
                tmpConfigObject.PollingInterval = (int)numPollingInterval.Value;
                tmpConfigObject.ManualMode = 0;
            }
            // In manual mode only ManualMode is written. The interval keeps the value loaded into
            // the copy.
            if (optManual.Checked)
            {
                tmpConfigObject.ManualMode = 1;
            }
            // The checkbox is stored as exactly 1 or 0, whatever non-zero value was loaded.
            if (chkNHN.Checked)
            {
                tmpConfigObject.NhnMode = 1;
            }
            else
            {
                tmpConfigObject.NhnMode = 0; 
            }

            // Writes the checkbox bits and both picker times into the copy before it is saved.
            SaveExceptionsToConfigObject();

            // The offset control has no decimal places, so the conversion yields the whole hours
            // shown.
            tmpConfigObject.TimeZoneOffset = System.Convert.ToInt32(numTimeZoneOffset.Value);
            tmpConfigObject.AdjustForDST = chkAdjustForDST.Checked;

            // The edited object replaces the handler's settings object before SaveSettings writes
            // it out. A running service then applies a changed interval at once (command 128).
            bool intervalChanged = ClientSettings.ClientSettingsHandler.ConfigObject.PollingInterval != tmpConfigObject.PollingInterval;
            // The interval comparison just above has to run before this assignment. Afterwards
            // both sides would read the same object, and no change would ever be detected.
            ClientSettings.ClientSettingsHandler.ConfigObject = tmpConfigObject;
            ClientSettings.ClientSettingsHandler.SaveSettings();
            // The && reads the controller's status only when the interval actually changed.
            if (intervalChanged && _serviceController.Status == System.ServiceProcess.ServiceControllerStatus.Running)
            {
                _serviceController.ExecuteCommandIntervalChanged();
            }

            // Set here rather than on the button: Mono raises the closing events as soon as a modal
            // form's DialogResult is set, which would drop tmpConfigObject before this handler ran.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Drops the references to the controller, binding source and working configuration when
        /// the window closes. Closing is never cancelled.
        /// </summary>
        private void SMSSetting_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing goes ahead whichever button or action started it.
            e.Cancel = false;
            _serviceController = null;
            gridBindingSource = null;
            // After this the form cannot save again. cmdOK_Click would fail on the null copy.
            tmpConfigObject = null;
        }

        /// <summary>
        /// Loads the quiet-hours settings into the checkboxes and the two time pickers. It always
        /// returns true.
        /// </summary>
        private bool SetExceptions()
        {
            string setFromHour = "22:00";
            string setToHour = "07:00";
            // All three boxes start cleared, so after the bit tests below only the set bits are
            // checked.
            chkExceptionSaturday.Checked = false;
            chkExceptionSunday.Checked = false;
            chkExceptionTime.Checked = false;

            // SendExceptions is a bit set: 1 = quiet hours, 2 = Saturday, 4 = Sunday. For example,
            // 5 means quiet hours plus Sunday. SaveExceptionsToConfigObject writes the same bits.
            int excInt = tmpConfigObject.SendExceptions;
            setFromHour = tmpConfigObject.FromExceptionHour;
            setToHour = tmpConfigObject.ToExceptionHour;
            
            // Taken once, so all four range limits share the same date.
            DateTime aDate = DateTime.Now;

            // The picker ranges use today's date because Convert.ToDateTime on an "HH:mm" string
            // gives today's date at that time. The ranges must be set before the Value assignments
            // below, because a DateTimePicker throws ArgumentOutOfRangeException for a value
            // outside MinDate..MaxDate. A stored hour outside 18–23 (from) or 06–10 (to) therefore
            // throws here.
            cboFromHour.MinDate = new DateTime(aDate.Year, aDate.Month, aDate.Day, 18, 0, 0);
            cboFromHour.MaxDate = new DateTime(aDate.Year, aDate.Month, aDate.Day, 23, 0, 0);
            cboToHour.MinDate = new DateTime(aDate.Year, aDate.Month, aDate.Day, 6, 0, 0);
            cboToHour.MaxDate = new DateTime(aDate.Year, aDate.Month, aDate.Day, 10, 0, 0);
            
            // Value 0 has no bits set, so every checkbox stays cleared.
            if (excInt == 0) //Not using exceptions
            {
                chkExceptionTime.Checked = false;
                chkExceptionSaturday.Checked = false;
                chkExceptionSunday.Checked = false;
            }
            // With SendExceptions = 6, the Saturday and Sunday bits are set and this test fails,
            // so the time box stays cleared.
            if ((excInt & (int)SendExceptions.timeInterval) == (int)SendExceptions.timeInterval)
            {
                chkExceptionTime.Checked = true;
            }
            if ((excInt & (int)SendExceptions.saturday) == (int)SendExceptions.saturday)
            {
                chkExceptionSaturday.Checked = true;
            }
            if ((excInt & (int)SendExceptions.sunday) == (int)SendExceptions.sunday)
            {
                chkExceptionSunday.Checked = true;
            }

            // An empty stored hour falls back to a default that has to stay inside the picker
            // range set above.
            if (setFromHour == "")
            {
                // 19:00 lies inside the 18:00–23:00 range, so the fallback cannot throw.
                cboFromHour.Value = System.Convert.ToDateTime("19:00");
            }
            else
            {
                // Only the empty string takes the default. A null hour goes to Convert.ToDateTime,
                // which returns DateTime.MinValue, and that is below MinDate.
                cboFromHour.Value = System.Convert.ToDateTime(setFromHour);
            }

            if (setToHour == "")
            {
                // 07:00 lies inside the 06:00–10:00 range.
                cboToHour.Value = System.Convert.ToDateTime("07:00");
            }
            else
            {
                cboToHour.Value = System.Convert.ToDateTime(setToHour);
            }

            return true;
        }

        /// <summary>
        /// Writes the three checkboxes back as the SendExceptions bit set and both picker times as
        /// "HH:mm" strings. It always returns true.
        /// </summary>
        private bool SaveExceptionsToConfigObject()
        {
            int excInt = 0;
            // "00" pads to two digits, so 7:05 is stored as "07:05". That is the same "HH:mm" form
            // SetExceptions parses back.
            string aFromHour = cboFromHour.Value.Hour.ToString("00");
            string aFromMinute = cboFromHour.Value.Minute.ToString("00");
            string aToHour = cboToHour.Value.Hour.ToString("00");
            string aToMinute = cboToHour.Value.Minute.ToString("00");
                 
            // The bits are summed here. Each checkbox adds its bit only once, so the sum equals a
            // bitwise OR. Quiet hours plus Saturday gives 3.
            if (chkExceptionTime.Checked)
            {
                excInt += (int)SendExceptions.timeInterval;
            }
            if (chkExceptionSaturday.Checked)
            {
                excInt += (int)SendExceptions.saturday;
            }
            if (chkExceptionSunday.Checked)
            {
                excInt += (int)SendExceptions.sunday;
            }

            // 0 when no box is checked, which SetExceptions reads back as "no exceptions".
            tmpConfigObject.SendExceptions = excInt;
            // Both hours are stored even when the time box is cleared, so the window is kept for a
            // later re-enable.
            tmpConfigObject.FromExceptionHour = aFromHour + ":" + aFromMinute;
            tmpConfigObject.ToExceptionHour = aToHour + ":" + aToMinute;

            return true;
        }

        /// <summary>
        /// Replaces designer texts with resource strings. Controls that are not listed here, such
        /// as chkNHN and the V8 group title, keep their designer text.
        /// </summary>
        private void Translate()
        {
            //SMSSetting
            lblDatabases.Text = Properties.Resources.SMSSetting_lblDatabases;
            grpDatabase.Text = Properties.Resources.SMSSetting_grpDatabase;
            lblServer.Text = Properties.Resources.SMSSetting_Server;
            cmdDelete.Text = Properties.Resources.SMSSetting_cmdDelete;
            cmdSave.Text = Properties.Resources.SMSSetting_cmdSave;
            cmdTest.Text = Properties.Resources.SMSSetting_cmdTest;
            lblDatabase.Text = Properties.Resources.SMSSetting_Database;
            cmdAdd.Text = Properties.Resources.SMSSetting_cmdAdd;
            optManual.Text = Properties.Resources.SMSSetting_optManual;
            optPolling.Text = Properties.Resources.SMSSetting_optPolling;
            cmdCancel.Text = Properties.Resources.SMSSetting_cmdCancel;
            cmdOK.Text = Properties.Resources.SMSSetting_cmdOK;
            grpExceptions.Text = Properties.Resources.SMSSetting_grpExceptions;
            chkExceptionSunday.Text = Properties.Resources.SMSSetting_chkExceptionSunday;
            chkExceptionSaturday.Text = Properties.Resources.SMSSetting_chkExceptionSaturday;

            this.Text = Properties.Resources.SMSSetting_Configure_Title;

            //V8SaaS
            lblTimeZoneOffset.Text = Properties.Resources.SMSSetting_lblTimeZoneOffset;
            chkAdjustForDST.Text = Properties.Resources.SMSSetting_chkAdjustForDST;
        }

        private void rallavikButton1_Click(object sender, EventArgs e)
        {
            cboToHour.Value = System.Convert.ToDateTime("05:00");
        }

        /// <summary>
        /// Reloads the database list whenever the user picks a server from the list.
        /// </summary>
        private void cboServer_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Add and Save clear the server box, which leaves no server selected to list.
            if (cboServer.SelectedItem == null)
            {
                return;
            }
            // Lets pending UI messages run before the database list is read, which can take time.
            Application.DoEvents();
            GeneralFunctions aGeneralFunctions = new GeneralFunctions();
            // The old text and items are cleared so that a database from the previous server
            // cannot be saved with the new one.
            cboDatabase.Text = "";
            cboDatabase.Items.Clear();

            // The lookup connects to the server and can take a while, so the wait cursor is shown
            // until it returns.
            this.Cursor = Cursors.WaitCursor;
            // The database list is read through the "Master" catalog of the chosen server. The old
            // entries are cleared first so databases from a previously chosen server do not
            // remain.
            foreach (string aDb in aGeneralFunctions.GetDatabaseList(GetConnectionString(cboServer.SelectedItem.ToString(), "Master")))
            {
                cboDatabase.Items.Add(aDb as string);
            }
            this.Cursor = Cursors.Default;
        }

        /// <summary>
        /// Loads the clicked row into the edit boxes and remembers its index for Save and Delete.
        /// </summary>
        private void dgvDatabases_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // RowIndex is -1 for a click on the column header, which has no data to load.
            if (e.RowIndex >= 0)
            {
                int row = e.RowIndex;

                // Columns 0 and 1 hold the bound Server and Database values, so both casts read
                // strings.
                string server = (string)dgvDatabases[0, row].Value;
                string database= (string)dgvDatabases[1, row].Value;
                               
                cboServer.Text = server;
                cboDatabase.Text = database;
                // The row index matches the DatabasList index. BindingList<T> does not support
                // sorting, so the grid cannot reorder rows.
                selectedRow = row;

                // addNew = false enables Delete, because an existing row is being edited.
                UpdateDbEditControls(false);
            }
        }
    }
}
