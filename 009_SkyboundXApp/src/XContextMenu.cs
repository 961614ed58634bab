/*
 * A menu whose MenuBar getter always returns null.
 */
namespace Skybound.XApp
{
	public class XContextMenu : XMenu
	{
		public XContextMenu()
		{
		}

		public override XMenuBar MenuBar
		{
			get { return null; }
		}
	}
}
