using System;
using System.Threading.Tasks;
using Skybound.TextRendering;

namespace Skybound.XApp
{
    /// <summary>
    /// Contains a collection of property values and delegates that when set can affect the layout of an
    /// <see cref="XAlert" /> or <see cref="XAlertView" />.
    /// </summary>
    public class XAlertTemplate
    {

        /// <summary>
        /// Gets or sets a text string that is displayed in the caption bar of the alert.
        /// </summary>
        public string Title
        {
            get;
            set;
        }


        /// <summary>
        /// Gets or sets the text displayed in the center of the dialog.  The text is displayed in a larger
        /// bold font.
        /// </summary>
        public string Message
        {
            get;
            set;
        }


        /// <summary>
        /// Gets or sets text giving extra details about the message.
        /// </summary>
        public string Content
        {
            get;
            set;
        }


        /// <summary>
        /// Gets or sets the optional attribute indices passed to the content text view.
        /// </summary>
        public AttributeMap ContentAttributeMap
        {
            get;
            set;
        }


        /// <summary>
        /// Gets or sets a common platform icon shown in the alert.  The icon is shown to the left of the message.
        /// </summary>
        public XAlertIcon Icon
        {
            get;
            set;
        }


        /// <summary>
        /// Gets or sets a custom platform icon shown in the alert.  The icon is shown to the left of the message.
        /// </summary>
        public IXImage IconImage
        {
            get;
            set;
        }


        /// <summary>
        /// Gets or sets the buttons displayed at the bottom of the dialog.  Depending on the value of
        /// <see cref="ButtonOrder" />, they are sometimes swapped around.
        /// </summary>
        public XDialogButtons Buttons
        {
            get;
            set;
        }


        /// <summary>
        /// Gets or sets the button that is the default action used when the alert is cancelled by pressing the Escape key.
        /// </summary>
        public XDialogResult DefaultResult
        {
            get;
            set;
        }


        /// <summary>
        /// Gets or sets a safe default result.  If the "don't ask again", the user is presented with this button.
        /// If this value is <c>DialogResult.None</c>, this property is ignored.
        /// </summary>
        public XDialogResult UnsafeResult
        {
            get;
            set;
        }


        /// <summary>
        /// Gets or sets text to show the user instead of default button text.  Use <c>DialogResult.None</c> as
        /// placeholders if substituting text for only certain buttons is desired.
        /// </summary>
        public string[] ButtonText
        {
            get;
            set;
        }


        /// <summary>
        /// Gets or sets the maximum width an alert window should attempt to grow.  This gives the alert view a hint,
        /// and wrapped text will break lines off at this points.  Set to 0 to disable.
        /// </summary>
        public int MaxWindowWidth
        {
            get; set;
        }


        /// <summary>
        /// Gets or sets the optional text that is displayed to the left of a check-box button.
        /// </summary>
        public string CheckBoxText
        {
            get;
            set;
        }


        /// <summary>
        /// Gets or sets a value indicating whether the user selected the check box.
        /// </summary>
        public bool CheckBoxChecked
        {
            get;
            set;
        }


        /// <summary>
        /// Gets or sets an a sequence of labels shown above the corresponding <see cref="FieldText" /> fields.
        /// </summary>
        /// <remarks>
        /// Of <see cref="FieldLabels" /> and <see cref="FieldText" /> supply different numbers of items, the missing
        /// value is assumed to be empty, while extraneous/excess items are ignored.
        /// </remarks>
        public string[] FieldLabels
        {
            get;
            set;
        }


        /// <summary>
        /// Gets or sets a sequence of initial values used when populating alert fields.  This property is also updated
        /// before the alert closes so the caller can process user input.
        /// </summary>
        /// <remarks>
        /// When using grid columns, alternating fields and labels are shown in each row.
        /// </remarks>
        /// <example>
        /// ```cs
        /// string[] parameterNames = { "Company", "Address", "City", "State", "Postal Code" };
        ///
        /// var template = new XAlertTemplate();
        /// template.Title = "Mailing Address";
        /// template.DefaultResult = XDialogResult.OK;
        /// template.FieldLabels = template.FieldText = parameterNames;
        /// var dlg = await Alert.ConfirmAsync(template);
        /// MessageBox.Show("User selected:" + Environment.NewLine + Environment.NewLine +
        ///                 (from n in parameterNames select " • " + n + ": " + template.FieldText[Array.IndexOf(parameterNames, n)]).Join(Environment.NewLine), dlg.ToString(),
        ///                 MessageBoxButton.OK);
        /// ```
        /// </example>
        /// <remarks>
        /// Of <see cref="FieldLabels" /> and <see cref="FieldText" /> supply different numbers of items, the missing
        /// value is assumed to be empty, while extraneous/excess items are ignored.
        /// </remarks>
        public string[] FieldText
        {
            get;
            set;
        }


        /// <summary>
        /// Gets or sets a sequence of initial values that are displayed in each <see cref="FieldText" /> field when
        /// the field's value is empty.  These values are not "toggled" out when the user enters a value.
        /// </summary>
        /// <remarks>
        /// The number of items can be different than the number of fields; the cue text is only shown when required,
        /// so excess items are ignored.
        /// </remarks>
        public string[] FieldCueText
        {
            get;
            set;
        }


        /// <summary>
        /// Gets or sets a sequence of field types that populate the alert field or data row with a custom input view.
        /// </summary>
        /// <remarks>
        /// Of <see cref="FieldLabels" /> and <see cref="FieldTypes" /> supply different numbers of items, the missing
        /// value is assumed to be empty, while extraneous/excess items are ignored.
        /// </remarks>
        public XAlertFieldType[] FieldTypes
        {
            get;
            set;
        }


        /// <summary>
        /// Gets or sets a value indicating that the alert should show a busy indicator and all controls except the close
        /// button are disabled.  If set, the user can still close the dialog by pressing the escape key.
        /// </summary>
        public bool InProgress
        {
            get;
            set;
        }


        /// <summary>
        /// Gets or sets a callback delegate that is called after xapp initializes an alert view with this template.
        /// </summary>
        public Action<XAlertView> OnAlertViewInitialized
        {
            get;
            set;
        }


        /// <summary>
        /// Gets or sets a callback delegate that is called after the user selects a dialog result.
        /// </summary>
        public Func<XAlertView, XDialogResult, Task<bool>> OnAlertClosing
        {
            get;
            set;
        }


        /// <summary>
        /// Gets or sets a value that indicates that the alert should be inserted as a modal subview of the parent view.  When
        /// true, the native implementation cannot interfere with the dialog's display.
        /// </summary>
        public bool DisplayAsModalSubview
        {
            get;
            set;
        }

    }
}
