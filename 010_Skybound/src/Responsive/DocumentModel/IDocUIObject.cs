namespace Skybound.Responsive.DocumentModel {
	/// <summary>
	/// Represents a user interface object that is loaded into a DocUIWindow at runtime to provide a user interface for a DocObjectView&lt;S&gt;.
	/// </summary>
	public interface IDocUIObject {
		/// <summary>
		/// Presents the object to the user.
		/// </summary>
		void Show();
		/// <summary>
		/// Closes the object, shutting down any user interface elements that it has opened.
		/// </summary>
		void CloseImmediately();
	}
}
