using System;
using System.Windows.Forms;
using System.Drawing;
using System.Data.Sql;
using System.Data.SqlClient;

namespace RALLAVIK.SMSServiceClient
{
	// This base form is used to apply the Visual Studio style.

	public class BaseForm : Form
	{
		private System.ComponentModel.Container components = null;

		#region Constructors

		public BaseForm ()
		{
			// Required for Windows Form Designer support
			InitializeComponent ();
		}

		#endregion

		#region Windows Form Designer Code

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
			this.AutoScaleBaseSize = new System.Drawing.Size (5, 13);
			this.ClientSize = new System.Drawing.Size (292, 266);
			this.Name = "BaseForm";
			this.Text = "Base";
			this.Load += new System.EventHandler(this.BaseForm_Load);
		}

		#endregion

		/// <summary>
		/// Draws a vertical gradient from light at the top to darker at the bottom over the base
		/// fill. Width and Height are the outer size, so the gradient spans more than the client
		/// area.
		/// </summary>
		protected override void OnPaintBackground (PaintEventArgs pevent)
		{
			base.OnPaintBackground (pevent);
			// Create blue brush.
			Rectangle rect = new Rectangle (0, 0, this.Width, this.Height);
			// The brush holds a GDI+ resource, so it is created and disposed on every paint.
			System.Drawing.Drawing2D.LinearGradientBrush brush = 
				new System.Drawing.Drawing2D.LinearGradientBrush (rect,
					Color.FromArgb (244, 244, 248), Color.FromArgb (198, 197,
							215), System.Drawing.Drawing2D.LinearGradientMode.Vertical);
			// Fill rectangle with brush.
			pevent.Graphics.FillRectangle (brush, rect);
			// Dispose of brush.
			brush.Dispose ();
		}

		#endregion

		private void BaseForm_Load (object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Paints the gradient again before base.OnPaint raises Paint, so handlers draw on top.
		/// Reversing the order would cover their drawing.
		/// </summary>
		protected override void OnPaint (PaintEventArgs pevent)
		{
			// Do whatever paint we want to do here
			OnPaintBackground (pevent);
			base.OnPaint (pevent);
		}
	}
}
