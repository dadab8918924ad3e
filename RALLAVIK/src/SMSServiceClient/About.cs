using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using RALLAVIK.SMSServiceClient;
using System.Linq;
using System.Data.Sql;
using System.Data.SqlClient;

namespace RALLAVIK.SMSServiceClient
{
	/// <summary>
	/// Summary description for About.
	/// </summary>
	public class About : BaseForm
	{
		private System.Windows.Forms.PictureBox picRALLAVIK;
		private System.Windows.Forms.Button button1; 
		private Label lblProgName;
		private Label lblServiceName;
		private Label lblProgVer;
		private Label lblServiceVersion; 
        private RallavikButton cmdOK;
		private Label lblProtection;
		private Label lblLine;
		private Label lblRALLAVIKInfo;
		/// <summary>
		/// This is never assigned here, so it stays null and Dispose only passes on to the base
		/// form.
		/// </summary>
		private System.ComponentModel.Container components = null;

		#region Constructors

		public About ()
		{
			// Required for Windows Form Designer support
			InitializeComponent ();
		}

		#endregion

		#region Methods

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose (bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose ();
				}
			}
			base.Dispose (disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent ()
		{

			// Looks up the logo image and the window icon by key in the resources that belong to
			// the About type.
			System.ComponentModel.ComponentResourceManager resources = 
				new System.ComponentModel.ComponentResourceManager
					(typeof (About));
			this.picRALLAVIK = new System.Windows.Forms.PictureBox();
			this.button1 = new System.Windows.Forms.Button();
			this.lblProgName = new System.Windows.Forms.Label();
			this.lblServiceName = new System.Windows.Forms.Label();
			this.lblProgVer = new System.Windows.Forms.Label();
			this.lblServiceVersion = new System.Windows.Forms.Label();
            this.cmdOK = new RALLAVIK.SMSServiceClient.RallavikButton();
			this.lblProtection = new System.Windows.Forms.Label();
			this.lblRALLAVIKInfo = new System.Windows.Forms.Label();
			this.lblLine = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize
				 ) (this.picRALLAVIK)).BeginInit();
			// BeginInit above and EndInit near the end bracket the picture box setup.
			// SuspendLayout and ResumeLayout likewise hold off layout until every control is
			// configured.
			this.SuspendLayout();
			// 
			// picRALLAVIK
			// 
			this.picRALLAVIK.BackColor = System.Drawing.Color.Transparent;
			this.picRALLAVIK.Image =
				((System.Drawing.Image) (resources.GetObject
				   ("picRALLAVIK.Image")));
			this.picRALLAVIK.Location = new System.Drawing.Point(16, 16);
			this.picRALLAVIK.Name = "picRALLAVIK";
			this.picRALLAVIK.Size = new System.Drawing.Size(96, 96);
			// AutoSize makes the picture box take the image's own size, so the 96 by 96 size set
			// above can change.
			this.picRALLAVIK.SizeMode = 
				System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.picRALLAVIK.TabIndex = 0;
			this.picRALLAVIK.TabStop = false;
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(0, 0);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(75, 23);
			this.button1.TabIndex = 0;
			// 
			// lblProgName
			// 
			this.lblProgName.BackColor = System.Drawing.Color.Transparent;
			this.lblProgName.Font = 
				new System.Drawing.Font("Microsoft Sans Serif", 9.0F,
					System.Drawing.FontStyle.Regular,
					System.Drawing.GraphicsUnit.Point,
					((byte) (0)));
			this.lblProgName.Location = new System.Drawing.Point(120, 18);
			this.lblProgName.Name = "lblProgName";
			this.lblProgName.Size = new System.Drawing.Size(160, 16);
			this.lblProgName.TabIndex = 2;
			// This is a designer placeholder; About_Load overwrites it with
			// Application.ProductName.
			this.lblProgName.Text = "RALLAVIK SMS Service Client";
			// 
			// lblServiceName
			// 
			this.lblServiceName.BackColor = System.Drawing.Color.Transparent;
			this.lblServiceName.Font = 
				new System.Drawing.Font("Microsoft Sans Serif", 9.0F,
					System.Drawing.FontStyle.Regular,
					System.Drawing.GraphicsUnit.Point,
					((byte) (0)));
			this.lblServiceName.Location = new System.Drawing.Point(120, 48);
			this.lblServiceName.Name = "lblServiceName";
			this.lblServiceName.Size = new System.Drawing.Size(160, 16);
			this.lblServiceName.TabIndex = 4;
			// This is overwritten by the service executable's product name, or cleared if its
			// version info cannot be read.
			this.lblServiceName.Text = "RALLAVIK SMS Service";
			// 
			// lblProgVer
			// 
			this.lblProgVer.BackColor = System.Drawing.Color.Transparent;
			this.lblProgVer.Font = 
				new System.Drawing.Font("Microsoft Sans Serif", 9.0F,
					System.Drawing.FontStyle.Regular,
					System.Drawing.GraphicsUnit.Point,
					((byte) (0)));
			this.lblProgVer.Location = new System.Drawing.Point(288, 18);
			this.lblProgVer.Name = "lblProgVer";
			this.lblProgVer.Size = new System.Drawing.Size(152, 16);
			this.lblProgVer.TabIndex = 3;
			// SetServiceVersion replaces this with the major.minor.build of this executable.
			this.lblProgVer.Text = "Version:";
			// 
			// lblServiceVersion
			// 
			this.lblServiceVersion.BackColor = System.Drawing.Color.Transparent;
			this.lblServiceVersion.Font = 
				new System.Drawing.Font("Microsoft Sans Serif", 9.0F,
					System.Drawing.FontStyle.Regular,
					System.Drawing.GraphicsUnit.Point,
					((byte) (0)));
			this.lblServiceVersion.Location = new System.Drawing.Point(288, 48);
			this.lblServiceVersion.Name = "lblServiceVersion";
			this.lblServiceVersion.Size = new System.Drawing.Size(152, 16);
			this.lblServiceVersion.TabIndex = 5;
			this.lblServiceVersion.Text = "Version:";
			// 
			// cmdOK
			// 
			this.cmdOK.BackColor = System.Drawing.Color.Transparent;
			// Clicking a button that has a DialogResult sets the form's result and closes the form
			// when it was shown with ShowDialog.
			this.cmdOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.cmdOK.DockingControl = null;
			this.cmdOK.Location = new System.Drawing.Point(368, 176);
			this.cmdOK.Name = "cmdOK";
			this.cmdOK.Size = new System.Drawing.Size(80, 24);
			this.cmdOK.TabIndex = 0;
			this.cmdOK.Text = "OK";
			this.cmdOK.UseVisualStyleBackColor = false;
			// 
			// lblProtection
			// 
			this.lblProtection.BackColor = System.Drawing.Color.Transparent;
			this.lblProtection.Location = new System.Drawing.Point(16, 152);
			this.lblProtection.Name = "lblProtection";
			this.lblProtection.Size = new System.Drawing.Size(336, 36);
			this.lblProtection.TabIndex = 6;
			this.lblProtection.Text =
				"Denna programvaran är skyddad av upphovsrättslagstiftning och " +
				"internationella upphovsrättskonventioner. ";
			// 
			// lblRALLAVIKInfo
			// 
			this.lblRALLAVIKInfo.BackColor = System.Drawing.Color.Transparent;
			this.lblRALLAVIKInfo.Location = new System.Drawing.Point(120, 80);
			this.lblRALLAVIKInfo.Name = "lblRALLAVIKInfo";
			this.lblRALLAVIKInfo.Size = new System.Drawing.Size(320, 40);
			this.lblRALLAVIKInfo.TabIndex = 0;
			this.lblRALLAVIKInfo.Text =
				"Rallavik SMS Service for Windows.                                                  " +
				"Copyright Rallavik Systemer AS. All rights reserved.";
			// 
			// lblLine
			// 
			this.lblLine.BackColor = System.Drawing.Color.Transparent;
			this.lblLine.BorderStyle = 
				System.Windows.Forms.BorderStyle.Fixed3D;
			this.lblLine.Location = new System.Drawing.Point(16, 144);
			this.lblLine.Name = "lblLine";
			// A label 3 pixels high with a Fixed3D border draws a horizontal separator between the
			// info area and the notice below it.
			this.lblLine.Size = new System.Drawing.Size(424, 3);
			this.lblLine.TabIndex = 7;
			// 
			// About
			// 
			this.AcceptButton = this.cmdOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(458, 208);
			// The Add order sets z-order: controls added earlier sit in front of controls added
			// later.
			this.Controls.Add(this.lblRALLAVIKInfo);
			this.Controls.Add(this.lblLine);
			this.Controls.Add(this.lblProtection);
			this.Controls.Add(this.cmdOK);
			this.Controls.Add(this.lblServiceVersion);
			this.Controls.Add(this.lblProgVer);
			this.Controls.Add(this.lblServiceName);
			this.Controls.Add(this.lblProgName);
			this.Controls.Add(this.picRALLAVIK);
			// A fixed dialog border, with both the maximize and minimize boxes off, keeps the
			// window at its designed size.
			this.FormBorderStyle = 
				System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon) (resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "About";
			this.ShowInTaskbar = false;
			this.Text = "About";
			this.TopMost = true;
			// Wiring Load here means About_Load runs before the form first shows, after all
			// designer values are set.
			this.Load += new System.EventHandler(this.About_Load);
			((System.ComponentModel.ISupportInitialize) (this.picRALLAVIK)).
				EndInit();
			// ResumeLayout(false) lifts the suspension without an immediate layout pass, and
			// PerformLayout then lays everything out once.
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		/// <summary>
		/// This runs after InitializeComponent, so any text set here replaces the designer value.
		/// </summary>
		private void About_Load (object sender, EventArgs e)
		{
			this.Text = Properties.Resources.About_About;
			// ProductName is read from the running application's assembly metadata.
			lblProgName.Text = Application.ProductName;
			SetServiceVersion ();
		}

		private void SetServiceVersion ()
		{
			// Get file info from this exe and from the Service exe
			try
			{
				FileVersionInfo fileInfo = 
					FileVersionInfo.
						GetVersionInfo (Application.ExecutablePath);
				lblProgVer.Text = string.Format ("Version: {0}.{1}.{2}",
					fileInfo.ProductMajorPart, fileInfo.ProductMinorPart,
					fileInfo.ProductBuildPart);
				// The service file is looked for next to this program's executable. If it is
				// absent, GetVersionInfo throws FileNotFoundException and control jumps to the
				// catch.
				fileInfo = 
					FileVersionInfo.
						GetVersionInfo (Application.StartupPath +
							"\\OPUSSMSService.exe");
				lblServiceName.Text = fileInfo.ProductName;
				lblServiceVersion.Text = 
					string.Format ("Version: {0}.{1}.{2}",
						fileInfo.ProductMajorPart,
						fileInfo.ProductMinorPart, fileInfo.ProductBuildPart);
			}
			catch
			{
				// Any failure blanks only the service labels. lblProgVer keeps the text it already
				// had, which is still "Version:" if the first lookup was the one that failed.
				lblServiceName.Text = "";
				lblServiceVersion.Text = "";
			}
		}

		#endregion

	}
}
