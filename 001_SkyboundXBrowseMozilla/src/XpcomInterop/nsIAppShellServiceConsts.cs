/*
 * Holds one app shell service constant, SIZE_TO_CONTENT, whose value is -1.
 */
namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
	class nsIAppShellServiceConsts
	{
		public const long SIZE_TO_CONTENT = -1;
	}
}
