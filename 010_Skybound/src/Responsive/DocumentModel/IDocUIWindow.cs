using System.Collections.Generic;

namespace Skybound.Responsive.DocumentModel {
	/// <summary>
	/// Represents a user interface implementation of a visual DocWindow.
	/// </summary>
	public interface IDocUIWindow: IDocUIObject {
		DocWindow DocWindow { get; set; }
		event System.EventHandler ViewClosed;
		/// <summary>
		/// Each tab is made for one file type, so a window can hold tabs of different types.
		/// </summary>
		IDocUITab CreateUITab(DocFileType fileType);
		IList<IDocUITab> UITabs { get; }
		/// <summary>
		/// Lets callers hold off opening another dialog while one is already showing.
		/// </summary>
		bool HasModalDialog { get; }
	}
}
