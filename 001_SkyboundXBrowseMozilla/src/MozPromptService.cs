/*
 * One object answers both the engine's prompt service, which names the parent window in each call,
 * and a per-window nsIPrompt, whose explicit members forward to the same methods with the window
 * given at construction. Each dialog method builds its arguments through CreateArgs, which looks
 * up the browse view showing the parent window to get a native owner handle.
 * XBrowsePlatform.Current then shows the dialog, and the checkbox state is copied back into the
 * engine's ref byte. In-out strings arrive as raw UTF-16 pointers; they are read with
 * PtrToStringUni and replaced only when the user accepts, so a cancelled dialog leaves the
 * engine's value untouched.
 */
using System;
using System.Runtime.InteropServices;
using Skybound.XBrowse.Mozilla.XpcomInterop;

namespace Skybound.XBrowse.Mozilla
{
	/// <summary>
	/// Shows the engine's alerts, confirmations and prompts through <see cref="XBrowsePlatform"/>. A prompt that
	/// carries a script result (see <see cref="MozScriptEvaluator.ScriptResponseCallbackPrefix"/>) is not shown; it
	/// goes to the browse view of the window that sent it.
	/// </summary>
	internal class MozPromptService : nsIPromptService, nsIPrompt
	{
		// Button positions and titles of nsIPrompt.confirmEx.
		const uint BUTTON_TITLE_IS_STRING = 127;
		/// <summary>
		/// Bits 24 and 25 of the confirmEx flags make the second or the third button the default;
		/// with neither set, the first one is.
		/// </summary>
		const uint BUTTON_POS_1_DEFAULT = 1 << 24;
		const uint BUTTON_POS_2_DEFAULT = 1 << 25;
		/// <summary>
		/// Indexed by a button's title byte from the flags; index 0 gives null, and 127 is handled
		/// apart as a caller-given title.
		/// </summary>
		static readonly string[] ButtonTitles = { null, "OK", "Cancel", "Yes", "No", "Save", "Don't Save", "Revert" };

		/// <summary>
		/// The window that the prompts of <see cref="nsIPrompt"/> belong to; null for the prompt service.
		/// </summary>
		private readonly mozIDOMWindowProxy Parent;

		/// <summary>
		/// parent is null when the object serves as the prompt service, whose methods take the
		/// window in each call.
		/// </summary>
		public MozPromptService(mozIDOMWindowProxy parent)
		{
			Parent = parent;
		}

		/// <summary>
		/// Returns the browse view that shows the window, or null.
		/// </summary>
		private static MozBrowseView GetBrowseView(mozIDOMWindowProxy parent)
		{
			// Without a window there is no view to look up, and the dialog gets no owner handle.
			if (parent == null)
				return null;

			try
			{
				var windowWatcher = Xpcom.GetService<nsIWindowWatcher>("@mozilla.org/embedcomp/window-watcher;1");
				// The window watcher returns the chrome registered for the window; the as cast
				// yields null unless that chrome is a MozBrowseView.
				return windowWatcher.GetChromeForWindow(parent) as MozBrowseView;
			}
			catch (COMException)
			{
				// A COMException from the lookup is treated like having no view, so CreateArgs
				// still builds the dialog, only with a zero owner handle.
				return null;
			}
		}

		/// <summary>
		/// Any non-zero check byte becomes true; buttons come through params as given, so Alert's
		/// three entries with two nulls reach the platform unchanged.
		/// </summary>
		private static T CreateArgs<T>(mozIDOMWindowProxy parent, string dialogTitle, string text, string checkMsg, byte checkState, params string[] buttons) where T : XBrowseAlertArgs, new()
		{
			var view = GetBrowseView(parent);
			return new T
			{
				ParentWindow = view != null ? view.NativeWindow : IntPtr.Zero,
				DialogTitle = dialogTitle,
				Text = text,
				Buttons = buttons,
				CheckMessage = checkMsg,
				CheckState = checkState != 0
			};
		}

		/// <summary>
		/// Returns the index of the button pressed. The platform answers with the alert's return code: 1 for the
		/// first button, 0 for the second and -1 for the third.
		/// </summary>
		private static int ShowConfirm(XBrowseConfirmArgs args, ref byte checkState)
		{
			int result = XBrowsePlatform.Current.ShowConfirmDialog(args);
			checkState = (byte)(args.CheckState ? 1 : 0);
			// 1 - result turns the codes 1, 0 and -1 into the indexes 0, 1 and 2; the yes/no
			// callers test for 0, the first button.
			return 1 - result;
		}

		/// <summary>
		/// Replaces a string that the engine passed in and out; the engine frees the new one.
		/// </summary>
		private static void SetString(ref IntPtr value, string text)
		{
			// A null text from the platform is written back as an empty string.
			value = Xpcom.AllocWString(text ?? "");
		}

		#region nsIPromptService

		public void Alert(mozIDOMWindowProxy aParent, string aDialogTitle, string aText)
		{
			byte checkState = 0;
			// An alert has no answer, so the index and the local check state are discarded.
			ShowConfirm(CreateArgs<XBrowseConfirmArgs>(aParent, aDialogTitle, aText, null, 0, "OK", null, null), ref checkState);
		}

		public void AlertCheck(mozIDOMWindowProxy aParent, string aDialogTitle, string aText, string aCheckMsg, ref byte aCheckState)
		{
			ShowConfirm(CreateArgs<XBrowseConfirmArgs>(aParent, aDialogTitle, aText, aCheckMsg, aCheckState, "OK", null, null), ref aCheckState);
		}

		public bool Confirm(mozIDOMWindowProxy aParent, string aDialogTitle, string aText)
		{
			byte checkState = 0;
			// True only when the first button, OK, was pressed.
			return ShowConfirm(CreateArgs<XBrowseConfirmArgs>(aParent, aDialogTitle, aText, null, 0, "OK", "Cancel", null), ref checkState) == 0;
		}

		public bool ConfirmCheck(mozIDOMWindowProxy aParent, string aDialogTitle, string aText, string aCheckMsg, ref byte aCheckState)
		{
			return ShowConfirm(CreateArgs<XBrowseConfirmArgs>(aParent, aDialogTitle, aText, aCheckMsg, aCheckState, "OK", "Cancel", null), ref aCheckState) == 0;
		}

		public int ConfirmEx(mozIDOMWindowProxy aParent, string aDialogTitle, string aText, uint aButtonFlags, string aButton0Title, string aButton1Title, string aButton2Title, string aCheckMsg, ref byte aCheckState)
		{
			// Each button's title is one byte of the flags: a standard title, or the given string.
			var custom = new[] { aButton0Title, aButton1Title, aButton2Title };
			var buttons = new string[3];
			for (int i = 0; i < 3; i++)
			{
				// Example: flags 0x0201 give byte 0 = 1 and byte 1 = 2, so the buttons are OK and
				// Cancel, and byte 2 = 0 gives null; a byte of 127 takes the matching
				// aButtonNTitle, and any other byte past the table also gives null.
				uint title = (aButtonFlags >> (i * 8)) & 0xFF;
				buttons[i] = title == BUTTON_TITLE_IS_STRING ? custom[i] : title < ButtonTitles.Length ? ButtonTitles[title] : null;
			}

			var args = CreateArgs<XBrowseConfirmArgs>(aParent, aDialogTitle, aText, aCheckMsg, aCheckState, buttons);
			// If both default bits are set, the second button wins because bit 24 is tested first.
			args.DefaultButton = (aButtonFlags & BUTTON_POS_1_DEFAULT) != 0 ? 1 : (aButtonFlags & BUTTON_POS_2_DEFAULT) != 0 ? 2 : 0;
			return ShowConfirm(args, ref aCheckState);
		}

		public bool Prompt(mozIDOMWindowProxy aParent, string aDialogTitle, string aText, ref IntPtr aValue, string aCheckMsg, ref byte aCheckState)
		{
			if (aText != null && aText.StartsWith(MozScriptEvaluator.ScriptResponseCallbackPrefix, StringComparison.Ordinal))
			{
				var view = GetBrowseView(aParent);
				if (view != null)
					view.ProcessScriptResponseInternal(aText);
				// Returning false reports the prompt as cancelled, so aValue and the check state
				// stay as the engine passed them; with no view found, the script result is
				// dropped.
				return false;
			}

			var args = CreateArgs<XBrowsePromptArgs>(aParent, aDialogTitle, aText, aCheckMsg, aCheckState, "OK", "Cancel");
			// A zero pointer means no default text, and the dialog starts empty.
			args.PromptText = aValue != IntPtr.Zero ? Marshal.PtrToStringUni(aValue) : "";
			bool accepted = XBrowsePlatform.Current.ShowPromptDialog(args);
			aCheckState = (byte)(args.CheckState ? 1 : 0);
			if (accepted)
				SetString(ref aValue, args.PromptText);
			return accepted;
		}

		public bool PromptUsernameAndPassword(mozIDOMWindowProxy aParent, string aDialogTitle, string aText, ref IntPtr aUsername, ref IntPtr aPassword, string aCheckMsg, ref byte aCheckState)
		{
			var args = CreateArgs<XBrowseAuthenticationArgs>(aParent, aDialogTitle, aText, aCheckMsg, aCheckState, "OK", "Cancel");
			// Both fields start from what the engine passed, or empty when it passed nothing; on
			// acceptance both pointers are replaced, even if only one changed.
			args.UserName = aUsername != IntPtr.Zero ? Marshal.PtrToStringUni(aUsername) : "";
			args.Password = aPassword != IntPtr.Zero ? Marshal.PtrToStringUni(aPassword) : "";
			bool accepted = XBrowsePlatform.Current.ShowAuthenticationDialog(args);
			aCheckState = (byte)(args.CheckState ? 1 : 0);
			if (accepted)
			{
				SetString(ref aUsername, args.UserName);
				SetString(ref aPassword, args.Password);
			}
			return accepted;
		}

		public bool PromptPassword(mozIDOMWindowProxy aParent, string aDialogTitle, string aText, ref IntPtr aPassword, string aCheckMsg, ref byte aCheckState)
		{
			var args = CreateArgs<XBrowseAuthenticationArgs>(aParent, aDialogTitle, aText, aCheckMsg, aCheckState, "OK", "Cancel");
			args.Password = aPassword != IntPtr.Zero ? Marshal.PtrToStringUni(aPassword) : "";
			bool accepted = XBrowsePlatform.Current.ShowAuthenticationDialog(args);
			aCheckState = (byte)(args.CheckState ? 1 : 0);
			if (accepted)
				SetString(ref aPassword, args.Password);
			return accepted;
		}

		/// <summary>
		/// The platform has no list dialog; the engine gets NS_ERROR_NOT_IMPLEMENTED.
		/// </summary>
		public bool Select(mozIDOMWindowProxy aParent, string aDialogTitle, string aText, uint aCount, IntPtr aSelectList, out int aOutSelection)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Authentication goes to the password manager's prompts (see <see cref="MozPromptServiceFactory"/>).
		/// </summary>
		public bool PromptAuth(mozIDOMWindowProxy aParent, IntPtr aChannel, int level, nsIAuthInformation authInfo, string checkboxLabel, ref byte checkValue)
		{
			throw new NotImplementedException();
		}

		public nsICancelable AsyncPromptAuth(mozIDOMWindowProxy aParent, IntPtr aChannel, nsIAuthPromptCallback aCallback, nsISupports aContext, uint level, nsIAuthInformation authInfo, string checkboxLabel, ref byte checkValue)
		{
			throw new NotImplementedException();
		}

		#endregion

		#region nsIPrompt

		/// <summary>
		/// Each nsIPrompt member supplies the window from construction and otherwise behaves like
		/// the service method it calls.
		/// </summary>
		void nsIPrompt.Alert(string aDialogTitle, string aText)
		{
			Alert(Parent, aDialogTitle, aText);
		}

		void nsIPrompt.AlertCheck(string aDialogTitle, string aText, string aCheckMsg, ref byte aCheckState)
		{
			AlertCheck(Parent, aDialogTitle, aText, aCheckMsg, ref aCheckState);
		}

		bool nsIPrompt.Confirm(string aDialogTitle, string aText)
		{
			return Confirm(Parent, aDialogTitle, aText);
		}

		bool nsIPrompt.ConfirmCheck(string aDialogTitle, string aText, string aCheckMsg, ref byte aCheckState)
		{
			return ConfirmCheck(Parent, aDialogTitle, aText, aCheckMsg, ref aCheckState);
		}

		int nsIPrompt.ConfirmEx(string aDialogTitle, string aText, uint aButtonFlags, string aButton0Title, string aButton1Title, string aButton2Title, string aCheckMsg, ref byte aCheckState)
		{
			return ConfirmEx(Parent, aDialogTitle, aText, aButtonFlags, aButton0Title, aButton1Title, aButton2Title, aCheckMsg, ref aCheckState);
		}

		bool nsIPrompt.Prompt(string aDialogTitle, string aText, ref IntPtr aValue, string aCheckMsg, ref byte aCheckState)
		{
			return Prompt(Parent, aDialogTitle, aText, ref aValue, aCheckMsg, ref aCheckState);
		}

		bool nsIPrompt.PromptUsernameAndPassword(string aDialogTitle, string aText, ref IntPtr aUsername, ref IntPtr aPassword, string aCheckMsg, ref byte aCheckState)
		{
			return PromptUsernameAndPassword(Parent, aDialogTitle, aText, ref aUsername, ref aPassword, aCheckMsg, ref aCheckState);
		}

		bool nsIPrompt.PromptPassword(string aDialogTitle, string aText, ref IntPtr aPassword, string aCheckMsg, ref byte aCheckState)
		{
			return PromptPassword(Parent, aDialogTitle, aText, ref aPassword, aCheckMsg, ref aCheckState);
		}

		bool nsIPrompt.Select(string aDialogTitle, string aText, uint aCount, IntPtr aSelectList, out int aOutSelection)
		{
			return Select(Parent, aDialogTitle, aText, aCount, aSelectList, out aOutSelection);
		}

		#endregion
	}
}
