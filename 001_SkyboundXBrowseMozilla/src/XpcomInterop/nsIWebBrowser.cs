/*
 * Declares the interfaces that embed a browser in a host window. nsIWebBrowser ties the browser to
 * the chrome object the embedder implements and takes listeners by weak reference. nsIBaseWindow
 * places, sizes, shows and focuses the browser inside a parent native window, and nsIWebNavigation
 * loads, reloads, stops and moves through history. nsIWindowWatcher, nsIWindowCreator and
 * nsIAppShellService open and create new windows. A method's position after the three IUnknown
 * slots, not its name, decides which engine function it calls.
 */
using System;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
    [ComImport(), Guid("4052b6da-4faa-4646-b3a1-7e16a01c2dc2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIWebBrowser
    {
        /// <summary>
        /// aListener is an nsIWeakReference pointer; the browser calls the listener through it.
        /// </summary>
        void AddWebBrowserListener(IntPtr aListener, [In] ref Guid aIID);
        /// <summary>
        /// Pass the same IID that was used when adding; aListener is an nsIWeakReference pointer,
        /// such as one returned by nsIWeakReference.Alloc.
        /// </summary>
        void RemoveWebBrowserListener(IntPtr aListener, [In] ref Guid aIID);
        nsIWebBrowserChrome GetContainerWindow();
        void SetContainerWindow(nsIWebBrowserChrome aContainerWindow);
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetParentURIContentListener();
        void SetParentURIContentListener([MarshalAs(UnmanagedType.Interface)] object aParentURIContentListener);
        /// <summary>
        /// Returns the content's outer window, the type that nsICommandManager takes as
        /// aTargetWindow and nsIWindowWatcher takes as aParent.
        /// </summary>
        mozIDOMWindowProxy GetContentDOMWindow();
    }

    /// <summary>
    /// Implemented by the embedder's browse view.
    /// </summary>
    [ComImport(), Guid("e8c414c4-dc38-4ba3-ab4e-ec4cbbe22907"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIWebBrowserChrome
    {
        void SetStatus(int statusType, [MarshalAs(UnmanagedType.LPWStr)] string status);
        nsIWebBrowser GetWebBrowser();
        void SetWebBrowser(nsIWebBrowser aWebBrowser);
        /// <summary>
        /// The engine calls this on the embedder's object; with PreserveSig the managed method
        /// returns the result code itself, 0 for success, and fills retVal instead of throwing.
        /// </summary>
        [PreserveSig]
        int GetChromeFlags(out int retVal);
        void SetChromeFlags(int aChromeFlags);
        void DestroyBrowserWindow();
        void SizeBrowserTo(int aCX, int aCY);
        void ShowAsModal();
        [return: MarshalAs(UnmanagedType.U1)]
        bool IsWindowModal();
        void ExitModalEventLoop(int aStatus);
    }

    internal static class nsIWebBrowserChromeConsts
    {
        /// <summary>
        /// The highest bit of the flags; being uint, it needs an unchecked cast to combine with the
        /// int flags of GetChromeFlags and SetChromeFlags, where it makes the value negative.
        /// </summary>
        public const uint CHROME_OPENAS_CHROME = 0x80000000;
    }

    [ComImport(), Guid("7f8c754e-5b36-44be-bc96-191b49f08ea6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIWebBrowserFocus
    {
        void Activate();
        void Deactivate();
    }

    [ComImport(), Guid("ca635529-a977-4552-9b8a-66187e54d882"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIBaseWindow
    {
        void InitWindow(IntPtr parentNativeWindow, IntPtr parentWidget, int x, int y, int cx, int cy);
        void Create();
        void Destroy();
        void SetPosition(int x, int y);
        void SetPositionDesktopPix(int x, int y);
        void GetPosition(out int x, out int y);
        /// <summary>
        /// Every bool in these interfaces is marshaled as U1 to match the engine's one-byte bool
        /// rather than the four-byte default.
        /// </summary>
        void SetSize(int cx, int cy, [MarshalAs(UnmanagedType.U1)] bool fRepaint);
        void GetSize(out int cx, out int cy);
        /// <summary>
        /// flags: 1 repaints, 2 delays the resize.
        /// </summary>
        void SetPositionAndSize(int x, int y, int cx, int cy, uint flags);
        void GetPositionAndSize(out int x, out int y, out int cx, out int cy);
        void Repaint([MarshalAs(UnmanagedType.U1)] bool force);
        IntPtr GetParentWidget();
        void SetParentWidget(IntPtr aParentWidget);
        IntPtr GetParentNativeWindow();
        void SetParentNativeWindow(IntPtr aParentNativeWindow);
        void GetNativeHandle(nsAString aNativeHandle);
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetVisibility();
        void SetVisibility([MarshalAs(UnmanagedType.U1)] bool aVisibility);
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetEnabled();
        void SetEnabled([MarshalAs(UnmanagedType.U1)] bool aEnabled);
        IntPtr GetMainWidget();
        double GetUnscaledDevicePixelsPerCSSPixel();
        double GetDevicePixelsPerDesktopPixel();
        void SetFocus();
    }

    [ComImport(), Guid("3ade79d4-8cb9-4952-b18d-4f9b63ca0d31"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIWebNavigation
    {
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetCanGoBack();
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetCanGoForward();
        void GoBack();
        void GoForward();
        void GotoIndex(int index);
        /// <summary>
        /// Returns the engine's result code. aTriggeringPrincipal is an nsIPrincipal pointer and may be zero.
        /// </summary>
        [PreserveSig]
        int LoadURI([MarshalAs(UnmanagedType.LPWStr)] string aURI, uint aLoadFlags, nsIURI aReferrer, nsIInputStream aPostData, nsIInputStream aHeaders, IntPtr aTriggeringPrincipal);
        /// <summary>
        /// Unlike LoadURI, this throws on a failed result code; aReferrerPolicy and aBaseURI sit
        /// between the other arguments in exactly this order.
        /// </summary>
        void LoadURIWithOptions([MarshalAs(UnmanagedType.LPWStr)] string aURI, uint aLoadFlags, nsIURI aReferrer, uint aReferrerPolicy, nsIInputStream aPostData, nsIInputStream aHeaders, nsIURI aBaseURI, IntPtr aTriggeringPrincipal);
        void Reload(uint aReloadFlags);
        /// <summary>
        /// aStopFlags: 1 stops the network, 2 the content, 3 both.
        /// </summary>
        void Stop(uint aStopFlags);
    }

    [ComImport(), Guid("641fe945-6902-4b3f-87c2-0daef32499b3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIWindowWatcher
    {
        /// <summary>
        /// aUrl, aName and aFeatures are marshaled as null-terminated ANSI strings, and the new
        /// window comes back as an outer window proxy.
        /// </summary>
        mozIDOMWindowProxy OpenWindow(mozIDOMWindowProxy aParent, [MarshalAs(UnmanagedType.LPStr)] string aUrl, [MarshalAs(UnmanagedType.LPStr)] string aName, [MarshalAs(UnmanagedType.LPStr)] string aFeatures, nsISupports aArguments);
        void RegisterNotification(nsIObserver aObserver);
        void UnregisterNotification(nsIObserver aObserver);
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetWindowEnumerator();
        nsIPrompt GetNewPrompter(mozIDOMWindowProxy aParent);
        nsIAuthPrompt GetNewAuthPrompter(mozIDOMWindowProxy aParent);
        /// <summary>
        /// Installs the object whose CreateChromeWindow builds new chrome windows; HasWindowCreator
        /// reports whether one is set.
        /// </summary>
        void SetWindowCreator(nsIWindowCreator creator);
        [return: MarshalAs(UnmanagedType.U1)]
        bool HasWindowCreator();
        nsIWebBrowserChrome GetChromeForWindow(mozIDOMWindowProxy aWindow);
    }

    [ComImport(), Guid("30465632-a777-44cc-90f9-8145475ef999"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIWindowCreator
    {
        /// <summary>
        /// chromeFlags is uint here but int in nsIWebBrowserChrome, so the same bits,
        /// CHROME_OPENAS_CHROME included, pass between the two only by unchecked cast.
        /// </summary>
        nsIWebBrowserChrome CreateChromeWindow(nsIWebBrowserChrome parent, uint chromeFlags);
    }

    [ComImport(), Guid("19266025-354c-4bb9-986b-3483b2b1cdef"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIAppShellService
    {
        /// <summary>
        /// aParent and the result are nsIXULWindow objects, aOpeningTab an nsITabParent.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        object CreateTopLevelWindow([MarshalAs(UnmanagedType.Interface)] object aParent, nsIURI aUrl, uint aChromeMask, int aInitialWidth, int aInitialHeight, [MarshalAs(UnmanagedType.Interface)] object aOpeningTab, mozIDOMWindowProxy aOpenerWindow);
    }
}
