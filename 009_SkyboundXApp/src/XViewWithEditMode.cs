/*
 * Base view keeping two boolean states, edit mode and content editability, in key-value flags.
 * Each protected setter acts only when the value really changes. Its On...Changed method then
 * pushes the new value to each view in AllViews that implements the matching interface, and only
 * after that raises the public event.
 */
using System;
using System.Linq;
using Skybound.Responsive;
using Skybound.Selective;

namespace Skybound.XApp
{
		public abstract class XViewWithEditMode : XView, IXEditMode, IXContentEditable
		{
				private static readonly Skybound.Responsive.KeyValueComponent.Flag EditModeFlag = Skybound.Responsive.KeyValueComponent.Flag.Create(typeof(XViewWithEditMode));
				private static readonly Skybound.Responsive.KeyValueComponent.Flag ContentEditableFlag = Skybound.Responsive.KeyValueComponent.Flag.Create(typeof(XViewWithEditMode));

				public bool EditMode
				{
						get { return GetFlag(EditModeFlag); }
						protected set { if (GetFlag(EditModeFlag) != value) { SetFlag(EditModeFlag, value); OnEditModeChanged(EventArgs.Empty); } }
				}

				public event EventHandler EditModeChanged;
				protected internal virtual void OnEditModeChanged(EventArgs e)
				{
						foreach (IXEditMode view in AllViews.OfType<IXEditMode>())
								view.EditMode = EditMode;
						if (EditModeChanged != null)
								EditModeChanged(this, e);
				}

				/// <summary>
				/// The explicit interface setter reaches the protected setter, so a parent's
				/// propagation loop can set this view's value and carry it on to nested views.
				/// </summary>
				bool IXEditMode.EditMode { get { return EditMode; } set { EditMode = value; } }


				public bool ContentEditable
				{
						// The flag stores the inverse, so an unset flag reads as editable and
						// setting ContentEditable to false sets the flag.
						get { return !GetFlag(ContentEditableFlag); }
						protected set { if (GetFlag(ContentEditableFlag) != !value) { SetFlag(ContentEditableFlag, !value); OnContentEditableChanged(EventArgs.Empty); } }
				}

				public event EventHandler ContentEditableChanged;
				protected internal virtual void OnContentEditableChanged(EventArgs e)
				{
						foreach (IXContentEditable view in AllViews.OfType<IXContentEditable>())
								view.ContentEditable = ContentEditable;
						if (ContentEditableChanged != null)
								ContentEditableChanged(this, e);
				}

				bool IXContentEditable.ContentEditable { get { return ContentEditable; } set { ContentEditable = value; } }

				public IChannel<bool> ContentEditableChannel()
				{
						// Wraps ContentEditable as a channel that reads the property and
						// subscribes or unsubscribes through the ContentEditableChanged event.
						return Channel.Create(() => ContentEditable, e => ContentEditableChanged += e, e => ContentEditableChanged -= e);
				}
		}
}
