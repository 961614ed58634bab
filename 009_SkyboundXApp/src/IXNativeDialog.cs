/*
 * A native window used as a dialog. It covers the title, frame metrics and edge extents, modal
 * showing, window state, full screen and placement of hosted native controls.
 */
namespace Skybound.XApp
{
	public interface IXNativeDialog : IXNativeWindow
	{
		void SetTitle(string title);
		Padding32 EdgeExtents { get; }
		void SetCustomFrameMetrics(Padding32 extendFrameIntoContent, Padding32 extendContentIntoFrame);
		void Show(IXNativeDialog modalParent, bool activate);
		void UpdateNativeControl(object nativeControl, bool visible, Rect32 bounds);
		void FocusNativeControl(object nativeControl, bool focus);
		void SetWindowState(XWindowState windowState);
		void ToggleFullScreen();
	}
}
