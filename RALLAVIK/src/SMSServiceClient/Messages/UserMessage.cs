/*
 * Shows modal message boxes that all carry one caption, built once from the application's product
 * name and version when the class is first used. Each method passes its text, that caption and a
 * fixed pair of buttons and icon to MessageBox.Show, then returns the user's DialogResult.
 * Overloads differ only in whether an owner window and a default button are given. The
 * HiddenIgnore variants check the Ctrl key after the box closes and can turn a Retry answer into
 * Ignore.
 */
using System.Windows.Forms;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic;
using System;
using System.Linq;
using System.Diagnostics;

namespace RALLAVIK.SMSServiceClient.Messages
{
	/// <summary>
	/// All members are static and share the caption field, and the static constructor finishes
	/// before any member runs, so every dialog uses the caption it computed.
	/// </summary>
	public static class UserMessage
	{
		// Holding messages from resource file
		private static string _resRallavikCaption = "";

		// Property to read caption
		public static string RallavikCaption {
			// Holds an empty string if building the caption failed, because Translate then leaves
			// the field at its initial value.
			get { return _resRallavikCaption; }
		}

		/// <summary>
		/// Builds the caption used by all message boxes from the product name and version.
		/// </summary>
		private static void Translate()
		{
			// Any exception is only traced, so the static constructor does not throw; if it did,
			// every later use of this class would fail with TypeInitializationException.
			try {
				_resRallavikCaption = string.Format("{0} {1}", Application.ProductName, Application.ProductVersion);
			}
			catch (Exception ex) {
				Trace.WriteLine("Exception: " + ex.Message);
			}

		}

		// Initialize the resource file stringvariables
		static UserMessage()
		{
			// Runs once per application domain, before the first member of the class is used.
			Translate();
		}

		#region Info message
		/// <summary>Shows and information message box with the specified text.</summary>
		public static DialogResult ShowInformation(string text)
		{
			// Blocks until the dialog is closed; with only an OK button the result is OK.
			return MessageBox.Show(text, _resRallavikCaption, MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
		/// <summary>Shows and information message box with the specified text.</summary>
		public static DialogResult ShowInformation(IWin32Window owner, string text)
		{
			// Passing an owner makes the box modal to that window instead of to the active window.
			return MessageBox.Show(owner, text, _resRallavikCaption, MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
		#endregion

		#region Warning message
		public static DialogResult ShowWarning(string text)
		{
			// Same as ShowInformation, except that the icon is a warning.
			return MessageBox.Show(text, _resRallavikCaption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
		public static DialogResult ShowWarning(IWin32Window owner, string text)
		{
			return MessageBox.Show(owner, text, _resRallavikCaption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
		#endregion

		#region Error message
		/// <summary>
		/// Only an OK button is shown, so the caller gets OK and no choice.
		/// </summary>
		public static DialogResult ShowError(string text)
		{
			return MessageBox.Show(text, _resRallavikCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
		public static DialogResult ShowError(IWin32Window owner, string text)
		{
			return MessageBox.Show(owner, text, _resRallavikCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		/// <summary>
		/// Returns Abort, Retry or Ignore, so the caller must handle all three.
		/// </summary>
		public static DialogResult ShowErrorAbortRetryIgnore(string text)
		{
			return MessageBox.Show(text, _resRallavikCaption, MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error);
		}
		/// <summary>
		/// The defaultButton value sets which button has focus: Button1 is Abort, Button2 Retry and
		/// Button3 Ignore.
		/// </summary>
		public static DialogResult ShowErrorAbortRetryIgnore(string text, MessageBoxDefaultButton defaultButton)
		{
			return MessageBox.Show(text, _resRallavikCaption, MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error, defaultButton);
		}

		public static DialogResult ShowErrorAbortRetryIgnore(IWin32Window owner, string text)
		{
			return MessageBox.Show(owner, text, _resRallavikCaption, MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error);
		}
		public static DialogResult ShowErrorAbortRetryIgnore(IWin32Window owner, string text, MessageBoxDefaultButton defaultButton)
		{
			return MessageBox.Show(owner, text, _resRallavikCaption, MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error, defaultButton);
		}

		/// <summary>
		/// Returns Retry or Cancel; pressing Esc or closing the box gives Cancel.
		/// </summary>
		public static DialogResult ShowErrorRetryCancel(string text)
		{
			return MessageBox.Show(text, _resRallavikCaption, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error);
		}
		public static DialogResult ShowErrorRetryCancel(string text, MessageBoxDefaultButton defaultButton)
		{
			return MessageBox.Show(text, _resRallavikCaption, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error, defaultButton);
		}

		public static DialogResult ShowErrorRetryCancel(IWin32Window owner, string text)
		{
			return MessageBox.Show(owner, text, _resRallavikCaption, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error);
		}
		public static DialogResult ShowErrorRetryCancel(IWin32Window owner, string text, MessageBoxDefaultButton defaultButton)
		{
			return MessageBox.Show(owner, text, _resRallavikCaption, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error, defaultButton);
		}

		/// <summary>
		/// Adds a third answer that is not on the dialog. The Ctrl key is read after
		/// MessageBox.Show returns, not when the button was clicked, so Ctrl must still be held
		/// when the box closes.
		/// </summary>
		public static DialogResult ShowErrorRetryCancelHiddenIgnore(string text)
		{
			// The None value is always replaced by the result of the dialog.
			DialogResult returnCode = DialogResult.None;

			returnCode = MessageBox.Show(text, _resRallavikCaption, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error);
			// The Visual Basic Keyboard class reads the current state of the modifier keys.
			Microsoft.VisualBasic.Devices.Keyboard kb = new Microsoft.VisualBasic.Devices.Keyboard();
			// Only Retry changes: Ctrl with Retry gives Ignore, Ctrl with Cancel stays Cancel, and
			// Retry without Ctrl stays Retry.
			if ((kb.CtrlKeyDown && returnCode == System.Windows.Forms.DialogResult.Retry)) {
				returnCode = System.Windows.Forms.DialogResult.Ignore;
			}
			return returnCode;
		}
		/// <summary>
		/// Same Ctrl check as the overload without a default button; the focused button only
		/// changes which answer Enter picks.
		/// </summary>
		public static DialogResult ShowErrorRetryCancelHiddenIgnore(string text, MessageBoxDefaultButton defaultButton)
		{
			DialogResult returnCode = DialogResult.None;

			returnCode = MessageBox.Show(text, _resRallavikCaption, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error, defaultButton);
			Microsoft.VisualBasic.Devices.Keyboard kb = new Microsoft.VisualBasic.Devices.Keyboard();
			if ((kb.CtrlKeyDown && returnCode == System.Windows.Forms.DialogResult.Retry)) {
				returnCode = System.Windows.Forms.DialogResult.Ignore;
			}
			return returnCode;
		}

		/// <summary>
		/// Same Retry-to-Ignore rule, with the box owned by the given window.
		/// </summary>
		public static DialogResult ShowErrorRetryCancelHiddenIgnore(IWin32Window owner, string text)
		{
			DialogResult returnCode = DialogResult.None;

			returnCode = MessageBox.Show(owner, text, _resRallavikCaption, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error);
			Microsoft.VisualBasic.Devices.Keyboard kb = new Microsoft.VisualBasic.Devices.Keyboard();
			if ((kb.CtrlKeyDown && returnCode == System.Windows.Forms.DialogResult.Retry)) {
				returnCode = System.Windows.Forms.DialogResult.Ignore;
			}
			return returnCode;
		}
		/// <summary>
		/// Combines an owner window and a default button; the Ctrl rule is the same as in the other
		/// overloads.
		/// </summary>
		public static DialogResult ShowErrorRetryCancelHiddenIgnore(IWin32Window owner, string text, MessageBoxDefaultButton defaultButton)
		{
			DialogResult returnCode = DialogResult.None;

			returnCode = MessageBox.Show(owner, text, _resRallavikCaption, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error, defaultButton);
			Microsoft.VisualBasic.Devices.Keyboard kb = new Microsoft.VisualBasic.Devices.Keyboard();
			if ((kb.CtrlKeyDown && returnCode == System.Windows.Forms.DialogResult.Retry)) {
				returnCode = System.Windows.Forms.DialogResult.Ignore;
			}
			return returnCode;
		}
		#endregion

		#region Question message
		/// <summary>The user is asked a yes or no question.</summary>
		public static DialogResult ShowQuestion(string text)
		{
			// Returns Yes or No; with no Cancel button the close box is disabled, so the user must
			// choose one of them.
			return MessageBox.Show(text, _resRallavikCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
		}
		/// <summary>
		/// Passing Button2 makes No the default, so pressing Enter answers No.
		/// </summary>
		public static DialogResult ShowQuestion(string text, MessageBoxDefaultButton defaultButton)
		{
			return MessageBox.Show(text, _resRallavikCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Question, defaultButton);
		}
		public static DialogResult ShowQuestion(IWin32Window owner, string text)
		{
			return MessageBox.Show(owner, text, _resRallavikCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
		}
		public static DialogResult ShowQuestion(IWin32Window owner, string text, MessageBoxDefaultButton defaultButton)
		{
			return MessageBox.Show(owner, text, _resRallavikCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Question, defaultButton);
		}

		/// <summary>The user is asked a question - to answer with yes, no or cancel.</summary>
		public static DialogResult ShowQuestionCancel(string text)
		{
			// Returns Yes, No or Cancel; Esc and the close box also give Cancel.
			return MessageBox.Show(text, _resRallavikCaption, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
		}
		public static DialogResult ShowQuestionCancel(string text, MessageBoxDefaultButton defaultButton)
		{
			return MessageBox.Show(text, _resRallavikCaption, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, defaultButton);
		}
		public static DialogResult ShowQuestionCancel(IWin32Window owner, string text)
		{
			return MessageBox.Show(owner, text, _resRallavikCaption, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
		}
		public static DialogResult ShowQuestionCancel(IWin32Window owner, string text, MessageBoxDefaultButton defaultButton)
		{
			return MessageBox.Show(owner, text, _resRallavikCaption, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, defaultButton);
		}
		#endregion

		#region Warning Question message
		/// <summary>
		/// Same buttons as ShowQuestion but with a warning icon.
		/// </summary>
		public static DialogResult ShowWarningQuestion(string text)
		{
			return MessageBox.Show(text, _resRallavikCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
		}
		public static DialogResult ShowWarningQuestion(string text, MessageBoxDefaultButton defaultButton)
		{
			return MessageBox.Show(text, _resRallavikCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, defaultButton);
		}
		public static DialogResult ShowWarningQuestion(IWin32Window owner, string text)
		{
			return MessageBox.Show(owner, text, _resRallavikCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
		}
		public static DialogResult ShowWarningQuestion(IWin32Window owner, string text, MessageBoxDefaultButton defaultButton)
		{
			return MessageBox.Show(owner, text, _resRallavikCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, defaultButton);
		}

		/// <summary>
		/// Returns Yes, No or Cancel, with a warning icon.
		/// </summary>
		public static DialogResult ShowWarningQuestionCancel(string text)
		{
			return MessageBox.Show(text, _resRallavikCaption, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
		}
		public static DialogResult ShowWarningQuestionCancel(string text, MessageBoxDefaultButton defaultButton)
		{
			return MessageBox.Show(text, _resRallavikCaption, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, defaultButton);
		}
		public static DialogResult ShowWarningQuestionCancel(IWin32Window owner, string text)
		{
			return MessageBox.Show(owner, text, _resRallavikCaption, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
		}
		/// <summary>
		/// Returns OK or Cancel; this button set exists only as an overload that takes an owner.
		/// </summary>
		public static DialogResult ShowWarningQuestionOKCancel(IWin32Window owner, string text)
		{
			return MessageBox.Show(owner, text, _resRallavikCaption, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
		}
		public static DialogResult ShowWarningQuestionCancel(IWin32Window owner, string text, MessageBoxDefaultButton defaultButton)
		{
			return MessageBox.Show(owner, text, _resRallavikCaption, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, defaultButton);
		}
		#endregion

	}


}
