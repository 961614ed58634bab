using System;
using System.Collections.Generic;
using System.Linq;
using Skybound.Responsive;
using Skybound.Responsive.Layout;
using Skybound.Selective;
using Skybound.Selective.Hierarchy;
using Skybound.TextRendering;

namespace Skybound.XApp
{

    /// <summary>
    /// A view that can be displayed on its own or within an <see cref="XAlert"/>.  Provides built-in
    /// subviews for showing an alert message, buttons, a check-box, a data entry field, and others.
    /// </summary>
    public class XAlertView : XDialogView
    {

        private XView _IconView;
        private XAlertIcon _Icon;
        private IXImage _IconImage;
        private XTextView _MessageView;
        private XTextView _ContentView;
        private XGridPanel _FieldGrid;
        private XButton _CheckBox;
        private XView _BodyPanel;
        private XDialogButtonBar _ButtonBar;
        private XProgressView _ProgressView;
        private Action UnpatchDialogView;
        private bool _InProgress;


        /// <summary>
        /// Initializes a new instance of the <see cref="XAlertView" /> class.
        /// </summary>
        public XAlertView()
        {

        }


        /// <summary>
        /// Gets a value indicating whether subviews of the <c>ProtectedViews</c> collection can be moved,
        /// added, or removed.
        /// </summary>
        protected override bool UseProtectedViews => true;


        /// <summary>
        /// Gets an X view that is used to display the alert icon (e.g. a question mark mark, magnifying glass, etc).
        /// </summary>
        public XView IconView
        {
            get { return _IconView ?? (_IconView = new XView()); }
        }


        /// <summary>
        /// Gets or sets the icon drawn in the alert view.  When set to <see cref="XAlertIcon.None" />, no icon
        /// is displayed.
        /// </summary>
        public XAlertIcon Icon
        {
            get { return _Icon;}
            set
            {
                if (_Icon != value)
                {
                    _Icon = value;
                    IconView.RequestRepaint();
                }
            }
        }


        /// <summary>
        /// Gets or sets the icon drawn in the alert view.  When set, <see cref="Icon" /> should be set to
        /// <see cref="XAlertIcon.None" />.
        /// </summary>
        public IXImage IconImage
        {
            get { return _IconImage; }
            set
            {
                if (!ReferenceEquals(_IconImage, value))
                {
                    _IconImage = value;
                    IconView.RequestRepaint();
                }
            }
        }


        /// <summary>
        /// Gets an X text view that is used to display the alert message.
        /// </summary>
        public XTextView MessageView
        {
            get { return _MessageView ?? (_MessageView = new XTextView()); }
        }


        /// <summary>
        /// Gets an X text view that is used to display secondary content text.
        /// </summary>
        public XTextView ContentView
        {
            get { return _ContentView ?? (_ContentView = new XTextView()); }
        }


        /// <summary>
        /// Gets a grid view that is used to display many common combinations of labels and fields.  This
        /// view displays a label in each row in column zero; the view in column one can contain a
        /// <see cref="XTextField" />, <see cref="XButton" />, or any custom view.
        /// </summary>
        public XGridPanel FieldGrid
        {
            get { return _FieldGrid ?? (_FieldGrid = new XGridPanel()); }
        }


        /// <summary>
        /// Gets an enumerable sequence of views returning all of the labels in the <see cref="FieldGrid" /> gird.
        /// </summary>
        /// <remarks>
        /// The type will always be a <see cref="XTextView" />.
        /// </remarks>
        public IEnumerable<XTextView> FieldLabels
        {
            get { return from v in FieldGrid.CellViews where v.RowColumn.Column == 0 select v as XTextView; }
        }


        /// <summary>
        /// Gets an enumerable sequence of views returning all of the fields in the <see cref="FieldGrid" /> gird.
        /// </summary>
        /// <remarks>
        /// The type will always be a <see cref="XTextField" />, some <see cref="XButton" />, or any custom view.
        /// </remarks>
        public IEnumerable<XView> FieldViews
        {
            get { return from v in FieldGrid.CellViews where v.RowColumn.Column == 1 select v; }
        }


        /// <summary>
        /// Gets a locallized check-box that is shown when the text attribute is set.
        /// </summary>
        public XButton CheckBox
        {
            get { return _CheckBox ?? (_CheckBox = new XButton()); }
        }


        /// <summary>
        /// Gets the body panel that encloses most of the controls.
        /// </summary>
        public XView BodyPanel
        {
            get { return _BodyPanel ?? (_BodyPanel = new XView()); }
        }


        /// <summary>
        /// Gets the button bar that is used to display controls used to select a dialog result.  This view is placed
        /// in the <see cref="XView.ProtectedViews" /> array so the application cannot remove it.
        /// </summary>
        /// <remarks>
        /// If an XAlertView is installed inside of an <see cref="XAlert" />, the buttons are moved into the
        /// alert's <see cref="XAlert.ButtonBar" />.
        /// </remarks>
        public XDialogButtonBar ButtonBar
        {
            get { return _ButtonBar ?? (_ButtonBar = new XDialogButtonBar() { UseAlertBackground = true }); }
        }


        /// <summary>
        /// Gets a progress view that is shown just above the button bar.
        /// </summary>
        public XProgressView ProgressView
        {
            get { return _ProgressView ?? (_ProgressView = new XProgressView()); }
        }


        /// <summary>
        /// Update the views in this alert from the properties of the specified template.
        /// </summary>
        /// <param name="template">Specifies the template to use to update the alert.</param>
        public void InitializeFromTemplate(XAlertTemplate template)
        {
            Require.NotNull(template, "template");

            var layoutLocker = this.SuspendLayout();

            ButtonBar.Position = StackPosition.Bottom;
            ButtonBar.Buttons = template.Buttons;
            ButtonBar.ButtonText = template.ButtonText;
            ButtonBar.UnsafeResult = template.UnsafeResult;
            ButtonBar.DefaultResult = template.DefaultResult;
            // The button bar goes in at index zero of ProtectedViews, so the application cannot
            // remove it and it comes before any other protected view. The Contains check keeps a
            // second call from inserting it twice.
            if (!ProtectedViews.Contains(ButtonBar)) ProtectedViews.Insert(0, ButtonBar);

            BodyPanel.Position = StackPosition.Fill;

            // Show check box...
            if (template.CheckBoxText != null)
            {
                CheckBox.Position = StackPosition.Top;
                CheckBox.Kind = XButtonKind.CheckBox;
                CheckBox.Text = template.CheckBoxText;
                CheckBox.BoundsRequestNoResize = true;
                CheckBox.BoundsRequestAlignment = Platform.OS == PlatformOS.Windows ? RectAlignment.MiddleLeft : RectAlignment.MiddleCenter;
                CheckBox.IsChecked = template.CheckBoxChecked;
                if (!BodyPanel.Subviews.Contains(CheckBox)) BodyPanel.Subviews.Insert(0, CheckBox);
            }
            else if (BodyPanel.Subviews.Contains(CheckBox))
                BodyPanel.Subviews.Remove(CheckBox);

      // Show field...
      if (!NullSafe.IsNullOrEmpty(template.FieldLabels) || !NullSafe.IsNullOrEmpty(template.FieldText))
      {
        // Do some setup...
        string[] labels = template.FieldLabels ?? new string[0];
        string[] data = template.FieldText ?? new string[0];
        string[] cues = template.FieldCueText ?? new string[0];
        XAlertFieldType[] types = template.FieldTypes ?? new XAlertFieldType[0];
        FieldGrid.ColumnCount = 2;
        // There is one row for the longer of labels and text. With 3 labels and 5 values, rows 3
        // and 4 get a null label and rows 0 to 2 keep their text. Cue text and types never add
        // rows.
        FieldGrid.RowCount = Math.Max(labels.Length, data.Length);
        FieldGrid.Position = StackPosition.Top;
        FieldGrid.SetColumnNonResizing(0, true);

        // Draw lines...
        for (int row = 0; row < FieldGrid.RowCount; row++)
        {
          // Create view...
          XTextView tField = FieldGrid.CellViews.FirstOrDefault(v => v.RowColumn == new XRowColumn(row, 0)) as XTextView ?? new XTextView();             
          tField.RowColumn = new XRowColumn(row, 0);
          tField.Text = labels.ElementAtOrDefault(row);
          tField.Position = Platform.OS == PlatformOS.Windows ? StackPosition.Left : StackPosition.Right;
          tField.BoundsRequestNoResize = true;
          tField.BoundsRequestAlignment = RectAlignment.MiddleCenter;
          tField.MultiLine = false;

          // Create field...
          var field = FieldGrid.CellViews.FirstOrDefault(v => v.RowColumn == new XRowColumn(row, 1));
          var fieldType = types.ElementAtOrDefault(row);
          if (fieldType == XAlertFieldType.RadioButtons)
          {
            // A row that used to be a text field gets a plain container for its radio buttons, so
            // the old view is detached and replaced.
            if (field != null && field is XTextView) // Text views can't hold radio buttons
            {
              field.ParentView.Subviews.Remove(field);
              field = null;
            }
            field = field ?? new XView();
            // Radio choices come from one '|' separated string. A null or empty value yields a
            // single button with empty text.
            var fields = (data.ElementAtOrDefault(row) ?? "").Split('|');
            // The loop runs over the larger of the new and existing button counts, taken once
            // before the loop. Existing buttons past the new list are removed.
            for (int i = 0, count = Math.Max(fields.Length, field.Subviews.Count); i < count; i++)
            {
              // Remove extraneous fields...
              if (i >= fields.Length)
                field.Subviews.RemoveAt(fields.Length);
              // Replace existing fields...
              else if (i < field.Subviews.Count)
                (field.Subviews[i] as XButton).Text = fields[i];
              else // Add a new field...
                field.Subviews.Add(new XButton
                {
                  Position = StackPosition.Top,
                  BoundsRequestAlignment = RectAlignment.MiddleLeft,
                  BoundsRequestNoResize = true,
                  Kind = XButtonKind.RadioButton,
                  Text = fields[i]
                });
            }
          }
          else
          {
                        // A text row must hold an XTextView. A container left over from a radio
                        // row is detached so a new XTextField is created below.
                        if (field != null && !(field is XTextView)) // Can't be any kind other than a text field
            {
              field.ParentView.Subviews.Remove(field);
              field = null;
            }
                        var tFieldView = field as XTextField;
                        if (tFieldView == null)
                        {
                            field = tFieldView = new XTextField();
                            // The handler is attached only when the field is created. It reads the
                            // field type on every edit, so a reused field follows later type
                            // changes without being subscribed again.
                            tFieldView.FilterTextEdited += (s, e) =>
                            {
                                if ((s as XTextField).GetProperty(typeof(XAlertFieldType), XAlertFieldType.Text) == XAlertFieldType.Numeric)
                                {
                                    // In Numeric rows, any inserted character outside '0' to '9'
                                    // rejects the whole edit. A pasted "12a" is refused entirely,
                                    // not trimmed.
                                    if (e.Inserted.Any(ch => ch < '0' || ch > '9'))
                                        e.Cancel = true;
                                }
                            };
                        }
                        tFieldView.Text = data.ElementAtOrDefault(row);
                        tFieldView.CueText = cues.ElementAtOrDefault(row);
                        tFieldView.IsPasswordField = types.ElementAtOrDefault(row) == XAlertFieldType.Password;
                        tFieldView.ReadOnly = types.ElementAtOrDefault(row) == XAlertFieldType.ReadOnly;
                        tFieldView.Borderless = tFieldView.ReadOnly;
                        tFieldView.BoundsRequestNoResize = fieldType == XAlertFieldType.Numeric;
                        tFieldView.BoundsRequestAlignment = RectAlignment.MiddleLeft;
                    }
                    // The field type is stored on the view itself. The numeric filter, InProgress
                    // and the template write-back read it from there, not from the template.
                    field.SetProperty(typeof(XAlertFieldType), types.ElementAtOrDefault(row), XAlertFieldType.Text);

          // Add fields to grid...
          field.RowColumn = new XRowColumn(row, 1);
          field.Position = StackPosition.Top;
          // A view is added to the grid only when it has no parent. Views reused from an earlier
          // call are already cell views and are not added a second time.
          if (tField.ParentView == null) FieldGrid.CellViews.Add(tField);
          if (field.ParentView == null) FieldGrid.CellViews.Add(field);
        }

        // Remove any stale views...
        FieldGrid.CellViews.RemoveAll(v => v.RowColumn.Row >= FieldGrid.RowCount);
        if (!BodyPanel.Subviews.Contains(FieldGrid))
          BodyPanel.Subviews.Insert(0, FieldGrid);
      }
      else if (BodyPanel.Subviews.Contains(FieldGrid))
        BodyPanel.Subviews.Remove(FieldGrid);

            // Show ContentView...
            if (!String.IsNullOrEmpty(template.Content))
            {
                ContentView.Position = StackPosition.Top;
                ContentView.Text = template.Content;
                ContentView.FontAttributes = XPlatform.Current.DialogSmallFont;
                ContentView.AttributeMap = template.ContentAttributeMap;
                ContentView.MultiLine = true;
                ContentView.Overflow = XTextOverflow.WordWrap;
                // Each section is inserted at index zero, and the sections are processed from
                // bottom to top. The final top-to-bottom order is icon, message, content, fields,
                // then check box.
                if (!BodyPanel.Subviews.Contains(ContentView)) BodyPanel.Subviews.Insert(0, ContentView);
            }
            else if (BodyPanel.Subviews.Contains(ContentView))
                BodyPanel.Subviews.Remove(ContentView);

            // Show message...
            if (!String.IsNullOrEmpty(template.Message))
            {
                MessageView.Position = StackPosition.Top;
                MessageView.Text = template.Message;
                // The bold attribute is merged into the existing font attributes rather than
                // replacing them, so other attributes already set on the message view remain.
                MessageView.FontAttributes |= new FontAttributes { Bold = true };
                MessageView.MultiLine = true;
                MessageView.Overflow = XTextOverflow.WordWrap;
                if (!BodyPanel.Subviews.Contains(MessageView)) BodyPanel.Subviews.Insert(0, MessageView);
            }
            else if (BodyPanel.Subviews.Contains(MessageView))
                BodyPanel.Subviews.Remove(MessageView);

            // Show icon...
            if (template.Icon != XAlertIcon.None || template.IconImage != null)
            {
                IconView.Position = StackPosition.Left;
                IconView.BoundsRequestNoResize = true;
                IconView.BoundsRequestAlignment = RectAlignment.TopCenter;
                // Inside this branch either an icon or an image is set, so this always evaluates
                // to false.
                IconView.Hidden = template.Icon == XAlertIcon.None && template.IconImage == null;
                if (!BodyPanel.Subviews.Contains(IconView)) BodyPanel.Subviews.Insert(0, IconView);
            }
            else if (BodyPanel.Subviews.Contains(IconView))
                BodyPanel.Subviews.Remove(IconView);
            // The icon values are assigned after the view is inserted. Each setter repaints only
            // when its value actually changes.
            Icon = template.Icon;
            IconImage = template.IconImage;

            // Add the body at the bottom...
            if (!Subviews.Contains(BodyPanel)) Subviews.Add(BodyPanel);

            // In-progress display...
            InProgress = template.InProgress;

            // Create update action...
            Action updateTemplate = () =>
            {
                template.CheckBoxChecked = CheckBox.IsChecked;
                // One value is written back per field row, in grid order. A text field gives its
                // text, a radio row gives the text of its first checked button (or null if none is
                // checked), and any other view gives "".
                template.FieldText = (from v in FieldViews.EmptyIfNull() select v is XTextField ? (v as XTextField).Text : v.GetProperty(typeof(XAlertFieldType), XAlertFieldType.Text) != XAlertFieldType.RadioButtons ? "" : (from b in v.Subviews.OfType<XButton>() where b.IsChecked select b.Text).FirstOrDefault()).ToArray();
            };

            // Add a close patch to XAlert that updates the template...
            if (UnpatchDialogView != null) UnpatchDialogView();
            UnpatchDialogView = Channel.ApplyPatch(
              Channel.SelectMany(ClosestViewWithModalParentChannel().DefaultIfEmpty(), modalParent => modalParent != null ? Channel.Invariant(modalParent) : WindowChannel()),
              modalParent =>
              {
                  // Listen to close notifications on the alert parent...
                  AsyncEventHandler<System.ComponentModel.CancelEventArgs> handler = async (s, e) =>
                  {
                      updateTemplate();
                      // Template values are copied back before OnAlertClosing runs, so the
                      // callback sees the user's input. If the callback returns false, the close
                      // is cancelled.
                      if (template.OnAlertClosing != null)
                          e.Cancel = !await template.OnAlertClosing(this, DialogResult);
                  };
                  modalParent.ViewClosing += handler;

                  // Remove listener when this object unpatches...
                  return () => { modalParent.ViewClosing -= handler; };
              }
            );

            // Update the latest template...
            updateTemplate();
            UpdateTabIndexes();

            // Layout is resumed only on the normal path. If an exception is thrown earlier, layout
            // stays suspended.
            layoutLocker();
        }


        /// <summary>
        /// Called when <see cref="XView.IsVisible" /> changes.
        /// </summary>
        /// <param name="e">Specifies event arguments.</param>
        protected override void OnIsVisibleChanged(EventArgs e)
        {
            // Focus targets are recomputed each time the view becomes visible, because the field
            // text may have changed since initialization.
            if (IsVisible) UpdateTabIndexes();
            base.OnIsVisibleChanged(e);
        }


        /// <summary>
        /// Picks the first empty text field, otherwise the default-result button, otherwise the
        /// first button. Ancestors of that view up to this view get tab index -1 until it receives
        /// focus, and then they are restored to 0.
        /// </summary>
        private void UpdateTabIndexes()
        {
      // Find the first text field in the field views that is empty...
      XView focusView = FieldViews.OfType<XTextField>().FirstOrDefault(t => t.Text.Length == 0);
      {
                // Attempt to focus on the button that will get the default response, or failing that, the first available button...
                focusView = focusView ?? ButtonBar.GetButtonForResult(ButtonBar.DefaultResult);
                focusView = focusView ?? ButtonBar.ButtonViews.FirstOrDefault();
            }
            if (focusView != null)
            {
                // Start with tab controls disabled for ancestors until we find the control that is supposed to be focused...
                IEnumerable<XView> minusOnes = focusView.AncestorsAndSelf().OfType<XView>().TakeWhile(v => v != this);
                // minusOnes is a lazy query. It is evaluated again when the focus handler runs,
                // which works because the ancestor chain is expected to be unchanged by then.
                minusOnes.ForEach(v => v.TabIndex = -1);

                // Reactivate the tab controls once the controller has focus...
                EventHandler onEnter = null;
        onEnter = (s, e) =>
        {
                    // The handler removes itself on first entry, so the tab indexes are restored
                    // only once.
                    focusView.FocusEnter -= onEnter;
                    minusOnes.ForEach(v => v.TabIndex = 0);
                };
                focusView.FocusEnter += onEnter;
            }
    }


        /// <summary>
        /// Gets or sets a value that indicates that the alert view should show activity adorners and progress indicator.
        /// The user is not prevented from closing the alert during this activity.
        /// </summary>
        /// <remarks>
        /// A progress indicator with unknown duration is shown to the left of the buttons. All <see cref="FieldViews"/>
        /// are disabled, with only text fields being read-only, while the <see cref="CheckBox"/> and all button view
        /// are disabled, with the exception of the close button.
        /// </remarks>
        public bool InProgress
        {
            get { return _InProgress; }
            set
            {
                if (_InProgress != value)
                {
                    _InProgress = value;

                    // Show/hide progress indicator...
                    if (value)
                    {
                        ProgressView.Position = StackPosition.Left;
                        ProgressView.ProgressUnknown = true;
                        // The indicator is placed on the left of the button bar, next to the
                        // right-positioned buttons.
                        if (!ButtonBar.Subviews.Contains(ProgressView)) ButtonBar.Subviews.Add(ProgressView);
                    }
                    else
                    {
                        if (ButtonBar.Subviews.Contains(ProgressView))
                        {
                            // A repaint is requested before removal so the area the indicator
                            // covered is redrawn.
                            ProgressView.RequestRepaint();
                            ButtonBar.Subviews.Remove(ProgressView);
                        }
                    }

                    // Disable field views...
                    foreach (var fieldView in FieldViews)
                    {
                        // Text fields become read-only rather than disabled, so their text can
                        // still be selected. Other field views are disabled instead.
                        if (fieldView is XTextField) (fieldView as XTextField).ReadOnly = value || fieldView.GetProperty(typeof(XAlertFieldType), XAlertFieldType.Text) == XAlertFieldType.ReadOnly;
                        else fieldView.Disabled = value;
                    }

                    // Disable options views...
                    CheckBox.Disabled = value;

                    // Disable button views...
                    foreach (XButton buttonView in ButtonBar.ButtonViews)
                        if (buttonView.DialogResult != XDialogResult.Cancel) buttonView.Disabled = value;
                }
            }
        }
    }
}
