using Skybound.Responsive;

namespace Skybound.XApp
{
	/// <summary>
	/// Represents a submenu of <see cref="XMenuItem"/> shortcuts displayed inline with the parent <see cref="XMenu"/> or <see cref="XMenuBar"/>.
	/// </summary>
	public class XInlineMenu : XMenuItem
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="XInlineMenu"/> class.
		/// </summary>
		public XInlineMenu()
		{
		}
	}
}
