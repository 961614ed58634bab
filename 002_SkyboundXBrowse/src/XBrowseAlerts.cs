using System;

namespace Skybound.XBrowse
{
    /// <summary>
    /// Base class for alert arguments.
    /// </summary>
    public abstract class XBrowseAlertArgs
    {
        /// <summary>
        /// Handle of the parent window, or IntPtr.Zero if not applicable.
        /// </summary>
        public IntPtr ParentWindow { get; set; }

        /// <summary>
        /// Title of the dialog window, or null to use the default title.
        /// </summary>
        public string DialogTitle { get; set; }

        /// <summary>
        /// Text of the dialog.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Array of custom button titles.
        /// </summary>
        /// <remarks>
        /// XBrowse assumes a default value for this property if you assign null.
        /// </remarks>
        public string[] Buttons { get; set; }

        /// <summary>
        /// Index of the dialog box button to use as the default.  If set to -1, assumes no default button.
        /// </summary>
        public int DefaultButton { get; set; }

        /// <summary>
        /// Checkbox text, or null for a dialog without a checkbox.
        /// </summary>
        public string CheckMessage { get; set; }

        /// <summary>
        /// Initial checkbox state, if checkbox is enabled.
        /// </summary>
        public bool CheckState { get; set; }
    }

    /// <summary>
    /// Arguments for a confirmation dialog.
    /// </summary>
    public class XBrowseConfirmArgs : XBrowseAlertArgs
    {
        /// <summary>
        /// Set to true if the dialog box is non-blocking, meaning that the XBrowse engine thread 
        /// will return immediately instead of waiting.  The return value of the dialog box will not 
        /// be passed to the XBrowse engine.
        /// </summary>
        public bool IsNonBlocking { get; set; }
    }

    /// <summary>
    /// Arguments for a prompt dialog.
    /// </summary>
    public class XBrowsePromptArgs : XBrowseAlertArgs
    {
        /// <summary>
        /// Default prompt text.
        /// </summary>
        public string PromptText { get; set; }
    }

    /// <summary>
    /// Arguments for an authentication dialog.
    /// </summary>
    public class XBrowseAuthenticationArgs : XBrowseAlertArgs
    {
        /// <summary>
        /// Gets or sets the default user name.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the default password.
        /// </summary>
        public string Password { get; set; }
    }

}
