namespace Skybound.XApp
{

    /// <summary>
    /// Extension methods for the <see cref="XDialogResult" /> enumeration.
    /// </summary>
    public static class XDialogResultExtensions
    {

        /// <summary>
        /// Converts a dialog button to a dialog result.
        /// </summary>
        /// <param name="buttons">Specifies a dialog button.</param>
        /// <returns>The dialog result corresponding to the specified dialog button.</returns>
        /// <remarks>
        /// Valid buttons are Yes, No, OK, and Cancel.  Any other value returns <c>XDialogResult.None</c>.
        /// </remarks>
        public static XDialogResult ToResult(this XDialogButtons buttons)
        {
            // Only single values map. A combined value such as OK together with Cancel falls
            // through and returns None.
            switch (buttons)
            {
                case XDialogButtons.Cancel:    return XDialogResult.Cancel;
                case XDialogButtons.OK:        return XDialogResult.OK;
                case XDialogButtons.Yes:       return XDialogResult.Yes;
                case XDialogButtons.No:        return XDialogResult.No;
            }
            return XDialogResult.None;
        }


        /// <summary>
        /// Converts a dialog result to a dialog button.
        /// </summary>
        /// <param name="result">Specifies a dialog result.</param>
        /// <returns>The dialog button corresponding to the specified dialog result.</returns>
        public static XDialogButtons ToButton(this XDialogResult result)
        {
            // A direct cast with no validation. It relies on each result having the same numeric
            // value as its matching button flag.
            return (XDialogButtons)result;
        }

    }
}
