/*
 * Reads the outer window ID, returning zero instead of an error status whenever the call isn't
 * NS_OK.
 */
namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
	static class nsIDOMWindowUtilsExtensions
	{
		public static ulong GetOuterWindowIDOrZero(this nsIDOMWindowUtils utils)
		{
			ulong result;
			if (utils.GetOuterWindowID(out result) != Xpcom.NS_OK)
				return 0;
			return result;
		}
	}
}
