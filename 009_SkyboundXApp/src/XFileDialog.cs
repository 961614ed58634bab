using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Skybound.Responsive.DocumentModel;

namespace Skybound.XApp
{
	/// <summary>
	/// Represents a file open or save dialog.
	/// </summary>
    public class XFileDialog : Component
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="XFileDialog"/> class.
        /// </summary>
		public XFileDialog()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="XFileDialog"/> class with the specified 
		/// information for the dialog.
		/// </summary>
		/// <param name="title">The title of the dialog. May be <see langword="null"/>.</param>
		/// <param name="fileTypes">The file types for the dialog.</param>
		public XFileDialog(string title, params DocFileType[] fileTypes)
		{
			// Title may be null; the getter turns null into an empty string.
			Title = title;
			// The params array is kept as given, not copied, so later changes to the caller's
			// array show up here.
			_FileTypes = fileTypes;
		}

		private string _FileName;

        /// <summary>
        /// Gets or sets the name of the selected file, or <see langword="null"/> to specify an empty string.
        /// </summary>
        [DefaultValue("")]
        [Browsable(false)]
        public string FileName
		{
			get
			{
				// Never returns null, matching DefaultValue("") for the designer.
				return _FileName ?? "";
			}

			set
			{
				_FileName = value;
			}
		}

		private DocFileType[] _FileTypes;

		/// <summary>
		/// Gets or sets the file types to available for the dialog, or <see langword="null"/> to show all file types.
		/// </summary>
        [Browsable(false)]
        [DefaultValue(null)]
		public DocFileType[] FileTypes
		{
			get
			{
				return _FileTypes;
			}

			set
			{
				_FileTypes = value;
			}
		}

		/// <summary>
		/// Not checked against FileTypes; any int is stored as given.
		/// </summary>
		private int _FilterIndex;

		/// <summary>
        /// Gets or sets the index of the displayed <see cref="FileTypes" />.
        /// </summary>
        [Browsable(false)]
        [DefaultValue(0)]
        public int FilterIndex
		{
			get
			{
				return _FilterIndex;
			}

			set
			{
				_FilterIndex = value;
			}
		}

		private string _Title;

        /// <summary>
        /// Gets or sets the title, or <see langword="null"/> to specify an empty string.
        /// </summary>
        [DefaultValue("")]
        [Localizable(true)]
        public string Title
		{
			get
			{
				return _Title ?? "";
			}

			set
			{
				_Title = value;
			}
		}

		private string _DefaultExtension;

        /// <summary>
        /// Gets or sets the default filename extension, or <see langword="null"/> to specify an empty string.
        /// </summary>
        [DefaultValue("")]
        [Localizable(true)]
        public string DefaultExtension
		{
			get
			{
				return _DefaultExtension ?? "";
			}

			set
			{
				_DefaultExtension = value;
			}
		}
		
        /// <summary>
        /// Gets or sets a value indicating whether the dialog window is shown as a sheet attached to the parent window.
        /// </summary>
        public bool ShowAsSheet { get; set; }

        /// <summary>
        /// Shows the dialog as an open file dialog.
        /// </summary>
        /// <param name="parentView">The parent view, or <see langword="null"/> to parent the dialog to the main application window.</param>
        /// <returns>A <see cref="System.Threading.Tasks.Task{Boolean}"/> that resolves to <see langword="true" /> if the user selected a file; <see langword="false" /> otherwise.</returns>
		public Task<bool> ShowOpen(XView parentView)
        {
			return ShowOpenOrSave(XPlatform.Current.ShowOpenDialog, parentView);
        }

        /// <summary>
        /// Shows the dialog as a save file dialog.
        /// </summary>
        /// <param name="parentView">The parent view, or <see langword="null"/> to parent the dialog to the main application window.</param>
        /// <returns>A <see cref="System.Threading.Tasks.Task{Boolean}"/> that resolves to <see langword="true" /> if the user selected a file; <see langword="false" /> otherwise.</returns>
		public Task<bool> ShowSave(XView parentView)
        {
			return ShowOpenOrSave(XPlatform.Current.ShowSaveDialog, parentView);
        }

		/// <summary>
		/// The platform callback receives this dialog, the parent's native dialog or null, and an
		/// optional sheet-placement function.
		/// </summary>
		private Task<bool> ShowOpenOrSave(Func<XFileDialog, IXNativeDialog, Func<Rect32>, Task<bool>> showDialog, XView parentView)
		{
            // Only built when ShowAsSheet is set; otherwise null is passed and the platform gets
            // no sheet target.
            Func<Rect32> getSheetTarget = ShowAsSheet ? new Func<Rect32>(() =>
			{
				// Evaluated lazily each time the platform calls it, so the rectangle reflects the
				// parent's bounds at that moment.
				return parentView.IfNotNull(v => v.Window as XDialog).IfNotNull(dialog =>
				{
                    // Returns the parent's bounds in window coordinates; a parent not inside an
                    // XDialog yields the default rectangle.
                    return parentView.Translate(XTranslation.OffsetToWindow, parentView.OffsetBounds);
				});
			}) : null;

            // A null parent, or one whose window is not an XDialog, gives a null native dialog.
            var nativeDialog = parentView.IfNotNull(v => v.Window as XDialog).IfNotNull(v => v.NativeDialog);
            return showDialog(this, nativeDialog, getSheetTarget);
		}
    }
}
