using System;
using System.Collections.Generic;
using System.Linq;
using Skybound.Responsive.Layout;
using Skybound.Selective;

namespace Skybound.XApp
{

    /// <summary>
    /// A view that displays associated action buttons with a common set of results. Typically used as part of
    /// larger views.
    /// </summary>
    /// <remarks>
    /// Most dialog views should use <see cref="XDialogView.ButtonBar" /> or
    /// <see cref="XDialogView.DropDownButtonBar" /> rather than creating a new instance.
    /// </remarks>
    public class XDialogButtonBar : XView
    {

        /// <summary>
        /// A flag used to disabled assignment of the accept, cancel, and close behaviors to buttons in
        /// ancestor dialog views.
        /// </summary>
        private static readonly Flag DontAssignDialogViewButtonsFlag = Flag.Create(typeof(XDialogButtonBar));

        private XDialogButtons _Buttons;
        private XDialogResult _DefaultResult;
        private XDialogResult _UnsafeResult;
        private XDialogButtonOrder _ButtonOrder;
        private bool _UseAlertBackground;
        private string[] _ButtonText;


        /// <summary>
        /// Initializes a new instance of the <see cref="XDialogButtonBar" /> class.
        /// </summary>
        public XDialogButtonBar()
        {
            // Assigns AcceptButton and CancelButton on the enclosing dialog view, and refreshes
            // them whenever the buttons, the default result or AssignDialogViewButtons change.
            DialogViewChannel().ApplyPatch(dv => AssignDialogViewButtonsChannel()
                                                        .ApplyPatchWhenTrue(() => Channel.Zip(ButtonsChannel().DefaultIfEmpty(), DefaultResultChannel(), (buttons, defaultResult) => new { buttons, defaultResult })
                                                                                         .SubscribeLatest(opt =>
                                                                                         {
                                                                                             // With no value yet, the combined option is null, so
                                                                                             // this would throw. It depends on DefaultIfEmpty
                                                                                             // having supplied a value.
                                                                                             dv.AcceptButton = GetButtonForResult(opt.GetValueOrDefault(null).defaultResult);
                                                                                             dv.CancelButton = GetButtonForResult(XDialogResult.Cancel);
                                                                                         }).Cancel)
                       );
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="XDialogButtonBar" /> class.
        /// </summary>
        /// <param name="buttons">Specifies the default value of the <see cref="Buttons" /> property.</param>
        public XDialogButtonBar(XDialogButtons buttons)
          : this()
        {
            Buttons = buttons;
        }


        /// <summary>
        /// Gets a value indicating whether subviews of the <c>ProtectedViews</c> collection can be moved,
        /// added, or removed.
        /// </summary>
        protected override bool UseProtectedViews => true;


        /// <summary>
        /// Gets or sets which of the standard platform buttons are to be used in this dialog button bar.
        /// </summary>
        public XDialogButtons Buttons
        {
            get { return _Buttons; }
            set
            {
                if (_Buttons != value)
                {
                    _Buttons = value;
                    UpdateButtons();
                    OnButtonsChanged(EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// Occurs when the value of the <see cref="Buttons"/> property changes.
        /// </summary>
        public event EventHandler ButtonsChanged;
        /// <summary>
        /// Raises the <see cref="ButtonsChanged"/> event.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
        protected virtual void OnButtonsChanged(EventArgs e) { ButtonsChanged?.Invoke(this, e); }
        /// <summary>
        /// Returns a patchable property value selector for the <see cref="Buttons" /> property.
        /// </summary>
        /// <returns>A patch channel that can be associated with the <see cref="Buttons" /> property value.</returns>
        public IChannel<XDialogButtons> ButtonsChannel() =>
            Channel.Create(() => Buttons,
                           e => ButtonsChanged += e,
                           e => ButtonsChanged -= e);


        /// <summary>
        /// Gets or sets the button that is the default action used when the user presses the Enter key.
        /// </summary>
        /// <remarks>
        /// The button can be OK, Yes, or Retry.  When the XDialogButtonBar has an AcceptButton, the button
        /// will be given a dark background, and calling <c>FocusNext</c> or <c>-Predecessor</c> will include
        /// the button in the focus change where necessary.
        /// </remarks>
        public XDialogResult DefaultResult
        {
            get { return _DefaultResult; }
            set
            {
                if (_DefaultResult != value)
                {
                    _DefaultResult = value;

                    // Update tab index of buttons...
                    foreach (var button in ProtectedViews.OfType<XButton>())
                        button.TabIndex = button.DialogResult == value ? 0 : 1;
                    OnDefaultResultChanged(EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// Occurs when the value of the <see cref="DefaultResult"/> property changes.
        /// </summary>
        public event EventHandler DefaultResultChanged;
        /// <summary>
        /// Raises the <see cref="DefaultResultChanged"/> event.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
        protected virtual void OnDefaultResultChanged(EventArgs e) { DefaultResultChanged?.Invoke(this, e); }
        /// <summary>
        /// Returns a patchable property value selector for the <see cref="DefaultResult" /> property.
        /// </summary>
        /// <returns>A patch channel that can be associated with the <see cref="DefaultResult" /> property value.</returns>
        public IChannel<XDialogResult> DefaultResultChannel() =>
            Channel.Create(() => DefaultResult,
                           e => DefaultResultChanged += e,
                           e => DefaultResultChanged -= e);


        /// <summary>
        /// Gets or sets a special button with a unique display depending on the return value. The unsafe result is
        /// used to hint to the user that its use can lead to undesirable actions. Typically, this is used to give an
        /// alternative action to a disabled alert state (e.g. "Don't ask me again", "Turn off notifications", etc)
        /// return value. The unsafe result is only respected on OSX. This value is <c>None</c> by default.
        /// </summary>
        /// <remarks>
        /// On OSX, the unsafe result is shown on the left side of the button bar in normal emphasis (blue border), while
        /// the default result is shown on the right of the button bar with high emphasis (blue background).
        /// </remarks>
        /// <overloads>
        /// Overload List
        /// </overloads>
        /// <example>
        /// <code>
        /// var buttonBar = new XDialogButtonBar
        /// {
        ///     UnsafeResult = XDialogResult.Retry,
        ///     Buttons = XDialogButtons.Retry | XDialogButtons.Cancel | XDialogButtons.Ignore
        /// }
        /// </code>
        /// <para>Button layout on OSX</para>
        /// <code>
        /// Ignore    Retry Cancel
        /// [====]   [Retry] Cancel
        /// </code>
        /// </example>
        public XDialogResult UnsafeResult
        {
            get { return _UnsafeResult; }
            set
            {
                if (_UnsafeResult != value)
                {
                    _UnsafeResult = value;
                    UpdateButtons();
                }
            }
        }


        /// <summary>
        /// Gets or sets the order of the standard buttons seen in a dialog.
        /// </summary>
        public XDialogButtonOrder ButtonOrder
        {
            get { return _ButtonOrder; }
            set
            {
                if (_ButtonOrder != value)
                {
                    _ButtonOrder = value;
                    UpdateButtons();
                }
            }
        }


        /// <summary>
        /// Gets or sets a value indicating whether to use the color defined by <see cref="XColors.AlertBackground" />
        /// as a background color.
        /// </summary>
        /// <remarks>
        /// In general, platforms use this to display the buttons in a contrasting color. For example, OSX shows platform
        /// actions in columns divided by gray vertical line. OSX platform themes don't have operating system color
        /// assingments for an alert background, so Skybound uses <i>#F1F1F1</i>.
        /// </remarks>
        public bool UseAlertBackground
        {
            get { return _UseAlertBackground; }
            set
            {
                if (_UseAlertBackground != value)
                {
                    _UseAlertBackground = value;
                    RequestRepaint();
                }
            }
        }


        /// <summary>
        /// Gets or sets a value indicating that the dialog button bar will not assign button views as dialog
        /// accept, cancel, and default behaviors of an ancestor XDialogView instance.
        /// </summary>
        public bool AssignDialogViewButtons
        {
            get { return !GetFlag(DontAssignDialogViewButtonsFlag); }
            set
            {
                // The stored flag is the inverse of the property, so equal values mean the
                // property is actually changing.
                if (GetFlag(DontAssignDialogViewButtonsFlag) == value)
                {
                    SetFlag(DontAssignDialogViewButtonsFlag, !value);
                    OnAssignDialogViewButtonsChanged(EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// Occurs when the value of the <see cref="AssignDialogViewButtons"/> property changes.
        /// </summary>
        public event EventHandler AssignDialogViewButtonsChanged;
        /// <summary>
        /// Raises the <see cref="AssignDialogViewButtonsChanged"/> event.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
        protected virtual void OnAssignDialogViewButtonsChanged(EventArgs e) { AssignDialogViewButtonsChanged?.Invoke(this, e); }
        /// <summary>
        /// Returns a patchable property value selector for the <see cref="AssignDialogViewButtons" /> property.
        /// </summary>
        /// <returns>A patch channel that can be associated with the <see cref="AssignDialogViewButtons" /> property value.</returns>
        public IChannel<bool> AssignDialogViewButtonsChannel() =>
            Channel.Create(() => AssignDialogViewButtons,
                           e => AssignDialogViewButtonsChanged += e,
                           e => AssignDialogViewButtonsChanged -= e);


        /// <summary>
        /// Gets a read-only enumerable sequence that enumerates the <see cref="XButton" /> views in
        /// <see cref="XView.ProtectedViews" />.
        /// </summary>
        public IEnumerable<XButton> ButtonViews
        {
            get { return ProtectedViews.OfType<XButton>(); }
        }


        /// <summary>
        /// Gets a button view with the specified dialog result.  The button can be used to customize the
        /// appearance.
        /// </summary>
        /// <param name="result">Specifies the dialog result of the button.</param>
        /// <returns>The first <see cref="XButton" /> view in the protected views list, or <c>null</c> if not found.</returns>
        public XButton GetButtonForResult(XDialogResult result)
        {
            return ButtonViews.FirstOrDefault(b => b.DialogResult == result);
        }


        /// <summary>
        /// Gets or sets text to show the user instead of default button text.  Use <c>DialogResult.None</c> as
        /// placeholders if substituting text for only certain buttons is desired.
        /// </summary>
        public string[] ButtonText
        {
            get { return _ButtonText ?? new string[0]; }
            set
            {
                // The new array is compared element by element and then cloned. Later changes to
                // the caller's array therefore have no effect, and an equal array does not rebuild
                // the buttons.
                if (!ArrayHelpers.LengthAndElementsEqual(_ButtonText, value))
                {
                    _ButtonText = (string[])value?.Clone();
                    UpdateButtons();
                }
            }
        }


        private void UpdateButtons()
        {
            var layoutLocker = this.SuspendLayout();

            var orderedResults = new List<XDialogResult>();
            // This is the native listing order. It is reversed for the Windows order, or kept with
            // the unsafe result moved to the end for OSX.
            orderedResults.AddRange(new[] { XDialogResult.Yes, XDialogResult.No, XDialogResult.OK, XDialogResult.Cancel }); // Maintain listing order if windows

            // The && binds tighter than ||, so Automatic takes the OSX ordering only when running
            // on OSX.
            bool unsafeResultOnRight = ButtonOrder == XDialogButtonOrder.OSX || ButtonOrder == XDialogButtonOrder.PlatformDependant && Platform.OS == PlatformOS.OSX;
            if (unsafeResultOnRight)
            {
                // IF butons are to be ordered custom-style with the unsafe result on the right
                if (UnsafeResult != XDialogResult.None)
                    if (orderedResults.Remove(UnsafeResult))
                        orderedResults.Add(UnsafeResult);
            }
            else
                orderedResults.Reverse();

            // Get text to display for each possible button...
            var buttonText = new Dictionary<XDialogResult, string>();
            int customIndex = 0;
            // Custom text is assigned in native order and counted only over the buttons that are
            // shown. With Buttons set to No and Cancel, ButtonText[0] labels No.
            foreach (var result in new[] { XDialogResult.Yes, XDialogResult.No, XDialogResult.OK, XDialogResult.Cancel }) // Use native order
            {
                // Store all buttons that should be shown...
                if ((Buttons & result.ToButton()) == result.ToButton())
                {
                    // Get button text...
                    var customText = _ButtonText != null && customIndex < _ButtonText.Length ? _ButtonText[customIndex] : null;
                    buttonText[result] = String.IsNullOrEmpty(customText) ? result.ToString() : customText;
                    customIndex++;
                }
            }

            // Create buttons...
            customIndex = 0;
            foreach (var result in orderedResults)
            {
                if ((Buttons & result.ToButton()) == result.ToButton())
                {
                    // Add button if it doesn't exist...
                    var buttonView = GetButtonForResult(result);
                    if (buttonView == null)
                    {
                        buttonView = new XButton
                        {
                            Kind = XButtonKind.PushButton,
                            TabIndex = 1,
                            Position = StackPosition.Right,
                        };
                        buttonView.Click += (s, e) => CloseFirstModalAncestor();
                        // Buttons are inserted at the front of ProtectedViews in display order.
                        // Protected views inserted by other code after them end up later in the
                        // list.
                        ProtectedViews.Insert(customIndex, buttonView);
                    }

                    // Update button text and attributes...
                    buttonView.Text = buttonText[result];
                    buttonView.DialogResult = result;
                    // The unsafe flag is set only in the OSX ordering, so on other platforms no
                    // button is marked unsafe.
                    buttonView.DialogResultUnsafe = unsafeResultOnRight && result == UnsafeResult;

                    // Update the button position if it was just added or had its result reordered...
                    if (ProtectedViews.IndexOf(buttonView) != customIndex)
                    {
                        ProtectedViews.Remove(buttonView);
                        ProtectedViews.Insert(customIndex, buttonView);
                    }

                    customIndex++;
                }
                else
                {
                    // Remove button if it exists...
                    var buttonView = GetButtonForResult(result);
                    if (buttonView != null) ProtectedViews.Remove(buttonView);
                }
            }

            layoutLocker();
        }


        /// <summary>
        /// Moves focus to the button to the left.
        /// </summary>
        /// <returns><c>true</c> if focus was moved to the left.</returns>
        public bool MoveLeft()
        {
            // The direction flag true moves focus back toward the previous button. The method
            // reports true even when nothing has focus.
            XView focused = FocusedDescendant;
            if (focused != null) focused.FocusNext(true);
            return true;
        }


        /// <summary>
        /// Moves focus to the button to the right.
        /// </summary>
        /// <returns><c>true</c> if focus was moved to the right.</returns>
        public bool MoveRight()
        {
            XView focused = FocusedDescendant;
            if (focused != null) focused.FocusNext(false);
            return true;
        }

    }
}
