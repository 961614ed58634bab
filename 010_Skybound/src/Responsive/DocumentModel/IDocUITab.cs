using System.Collections.Generic;

namespace Skybound.Responsive.DocumentModel {
	/// <summary>
	/// Represents a user interface tab which is loaded into a DocUIWindow at runtime to provide a user interface for a DocTab.
	/// </summary>
	public interface IDocUITab: IDocUIObject {
		/// <summary>
		/// Settable, because the window assigns the tab after it has created this object.
		/// </summary>
		DocTab DocTab { get; set; }
		IReadOnlyList<DocFileType> FileTypes { get; }
		/// <summary>
		/// When false, the tab stays loaded but gets no entry on the tab bar.
		/// </summary>
		bool DisplayedOnTabBar { get; set; }
	}
}
