/*
 * Declares managed views of native XPCOM interfaces that the embedding code calls through COM
 * interop, plus bit-flag constants for window dimension calls. Each interface has a fixed GUID and
 * an IUnknown-based layout, so the runtime calls native methods by vtable slot in declaration
 * order and wraps returned interface pointers in runtime callable wrappers. Most methods let the
 * marshaller turn a failing status into an exception and hand back the native out-result as the
 * managed return value. The few marked PreserveSig return the raw status instead. Strings cross as
 * nsAString or nsACString objects or as ANSI pointers, and some results come back as raw IntPtr
 * values.
 */
using System;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.XpcomInterop
{
    /// <summary>
    /// Because this interface derives directly from IUnknown, the first declared method maps to the
    /// slot after QueryInterface, AddRef and Release, and each later method takes the next slot.
    /// Inserting, removing or reordering any member shifts every slot after it and sends calls to
    /// the wrong native method, so the member list has to match the native layout exactly.
    /// </summary>
    [ComImport]
    [Guid("4d6732ca-9da7-4176-b8a1-8dde15cd0bf9")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIDOMWindowUtils
    {
        /// <summary>
        /// Without PreserveSig, the managed return value stands for the native trailing result
        /// pointer, and a failing status is raised as an exception. A pair such as this getter and
        /// setter therefore reads and writes the 16-bit value directly.
        /// </summary>
        ushort GetImageAnimationMode();
        void SetImageAnimationMode(ushort aImageAnimationMode);
        /// <summary>
        /// U1 reads the native result as a single byte. The default four-byte boolean marshalling
        /// would read three extra bytes beyond it.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetDocCharsetIsForced();
        float GetPhysicalMillimeterInCSSPixels();
        /// <summary>
        /// Declared void, so the metadata text arrives through the caller-supplied retval string
        /// object and not through the return value.
        /// </summary>
        void GetDocumentMetadata(nsAString aName, nsAString retval);
        uint Redraw(uint aCount);
        void UpdateLayerTree();
        long GetLastTransactionId();
        /// <summary>
        /// The two display sizes go in by value. Each ref argument is passed as a pointer, so the
        /// caller's current value goes in and whatever the native side writes is copied back. The
        /// two bool refs use one-byte storage, like the boolean returns.
        /// </summary>
        void GetViewportInfo(uint aDisplayWidth, uint aDisplayHeight, ref double aDefaultZoom, [MarshalAs(UnmanagedType.U1)] ref bool aAllowZoom, ref double aMinZoom, ref double aMaxZoom, ref uint aWidth, ref uint aHeight, [MarshalAs(UnmanagedType.U1)] ref bool aAutoSize);
        /// <summary>
        /// Out arguments are passed as pointers whose initial contents are not sent in. Only the
        /// values written natively reach the caller.
        /// </summary>
        void GetContentViewerSize(out uint aDisplayWidth, out uint aDisplayHeight);
        /// <summary>
        /// Object parameters marked Interface are passed as IUnknown pointers. A runtime callable
        /// wrapper is unwrapped to its native pointer, so the element must already be a wrapped
        /// native object for the call to reach it.
        /// </summary>
        void SetDisplayPortForElement(float aXPx, float aYPx, float aWidthPx, float aHeightPx, [MarshalAs(UnmanagedType.Interface)] object aElement, uint aPriority);
        void SetDisplayPortMarginsForElement(float aLeftMargin, float aTopMargin, float aRightMargin, float aBottomMargin, [MarshalAs(UnmanagedType.Interface)] object aElement, uint aPriority);
        void SetDisplayPortBaseForElement(int aX, int aY, int aWidth, int aHeight, [MarshalAs(UnmanagedType.Interface)] object aElement);
        void SetResolution(float aResolution);
        void GetResolution(out float aResolution);
        void SetResolutionAndScaleTo(float aResolution);
        void SetRestoreResolution(float aResolution, uint aDisplayWidth, uint aDisplayHeight);
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetIsResolutionSet();
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetIsFirstPaint();
        /// <summary>
        /// The bool argument is marshalled as one byte, matching the U1 getter above it.
        /// </summary>
        void SetIsFirstPaint([MarshalAs(UnmanagedType.U1)] bool aIsFirstPaint);
        int GetPresShellId();
        [return: MarshalAs(UnmanagedType.U1)]
        bool SendMouseEvent(nsAString aType, float aX, float aY, int aButton, int aClickCount, int aModifiers, [MarshalAs(UnmanagedType.U1)] bool aIgnoreRootScrollFrame, float aPressure, ushort aInputSourceArg, [MarshalAs(UnmanagedType.U1)] bool aIsSynthesized, [MarshalAs(UnmanagedType.U1)] bool aIsWidgetEventSynthesized, int aButtons, uint aIdentifier);
        /// <summary>
        /// Each per-touch array travels with the separate count argument. The caller keeps count in
        /// step with the arrays it passes, because the native side is given no other length.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool SendTouchEvent(nsAString aType, uint[] aIdentifiers, int[] aXs, int[] aYs, uint[] aRxs, uint[] aRys, float[] aRotationAngles, float[] aForces, uint count, int aModifiers, [MarshalAs(UnmanagedType.U1)] bool aIgnoreRootScrollFrame);
        /// <summary>
        /// PreserveSig turns off exception mapping. The int is the native status code itself, so a
        /// failure does not throw, and the caller must test the value. Unlike SendMouseEvent above,
        /// no boolean result is returned.
        /// </summary>
        [PreserveSig]
        int SendMouseEventToWindow(nsAString aType, float aX, float aY, int aButton, int aClickCount, int aModifiers, [MarshalAs(UnmanagedType.U1)] bool aIgnoreRootScrollFrame, float aPressure, ushort aInputSourceArg, [MarshalAs(UnmanagedType.U1)] bool aIsSynthesized, [MarshalAs(UnmanagedType.U1)] bool aIsWidgetEventSynthesized, int aButtons, uint aIdentifier);
        [return: MarshalAs(UnmanagedType.U1)]
        bool SendTouchEventToWindow(nsAString aType, uint[] aIdentifiers, int[] aXs, int[] aYs, uint[] aRxs, uint[] aRys, float[] aRotationAngles, float[] aForces, uint count, int aModifiers, [MarshalAs(UnmanagedType.U1)] bool aIgnoreRootScrollFrame);
        /// <summary>
        /// All arguments are plain values, so nothing is copied back to the caller.
        /// </summary>
        void SendWheelEvent(float aX, float aY, double aDeltaX, double aDeltaY, double aDeltaZ, uint aDeltaMode, int aModifiers, int aLineOrPageDeltaX, int aLineOrPageDeltaY, uint aOptions);
        /// <summary>
        /// The observer is passed as an interface pointer to the native side.
        /// </summary>
        void SendNativeKeyEvent(int aNativeKeyboardLayout, int aNativeKeyCode, int aModifierFlags, nsAString aCharacters, nsAString aUnmodifiedCharacters, nsIObserver aObserver);
        void SendNativeMouseEvent(int aScreenX, int aScreenY, int aNativeMessage, int aModifierFlags, [MarshalAs(UnmanagedType.Interface)] object aElement, nsIObserver aObserver);
        void sendNativeMouseMove(int aScreenX, int aScreenY, [MarshalAs(UnmanagedType.Interface)] object aElement, nsIObserver aObserver);
        void SuppressAnimation([MarshalAs(UnmanagedType.U1)] bool aSuppress);
        void SendNativeMouseScrollEvent(int aScreenX, int aScreenY, uint aNativeMessage, double aDeltaX, double aDeltaY, double aDeltaZ, uint aModifierFlags, uint aAdditionalFlags, [MarshalAs(UnmanagedType.Interface)] object aElement, nsIObserver aObserver);
        void SendNativeTouchPoint(int aPointerId, uint aTouchState, uint aScreenX, int aScreenY, double aPressure, int aOrientation, nsIObserver aObserver);
        void SendNativeTouchTap(int aScreenX, int aScreenY, [MarshalAs(UnmanagedType.U1)] bool aLongTap, nsIObserver aObserver);
        void ClearNativeTouchSequence(nsIObserver aObserver);
        void ActivateNativeMenuItemAt(nsAString indexString);
        void ForceUpdateNativeMenuAt(nsAString indexString);
        void GetSelectionAsPlaintext(nsAString retval);
        void GarbageCollect([MarshalAs(UnmanagedType.Interface)] object aListener);
        void CycleCollect([MarshalAs(UnmanagedType.Interface)] object aListener);
        void RunNextCollectorTimer();
        void SendSimpleGestureEvent(nsAString aType, float aX, float aY, uint aDirection, double aDelta, int aModifiers, uint aClickCount);
        /// <summary>
        /// The returned interface pointer is wrapped and typed as object. Callers cast it to the
        /// interface they need, and a null native pointer arrives as null.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        object ElementFromPoint(float aX, float aY, [MarshalAs(UnmanagedType.U1)] bool aIgnoreRootScrollFrame, [MarshalAs(UnmanagedType.U1)] bool aFlushLayout);
        [return: MarshalAs(UnmanagedType.Interface)]
        object NodesFromRect(float aX, float aY, float aTopSize, float aRightSize, float aBottomSize, float aLeftSize, [MarshalAs(UnmanagedType.U1)] bool aIgnoreRootScrollFrame, [MarshalAs(UnmanagedType.U1)] bool aFlushLayout);
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetTranslationNodes([MarshalAs(UnmanagedType.Interface)] object aRoot);
        /// <summary>
        /// aMaxDifference is in-out: the caller's value is sent and the native value is copied back
        /// after the call.
        /// </summary>
        uint CompareCanvases([MarshalAs(UnmanagedType.Interface)] object aCanvas1, [MarshalAs(UnmanagedType.Interface)] object aCanvas2, ref uint aMaxDifference);
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetIsMozAfterPaintPending();
        void SuppressEventHandling([MarshalAs(UnmanagedType.U1)] bool aSuppress);
        void DisableNonTestMouseEvents([MarshalAs(UnmanagedType.U1)] bool aDisable);
        /// <summary>
        /// The flag is sent as one byte, and both scroll values come back only through the out
        /// arguments.
        /// </summary>
        void GetScrollXY([MarshalAs(UnmanagedType.U1)] bool aFlushLayout, out int aScrollX, out int aScrollY);
        void GetScrollXYFloat([MarshalAs(UnmanagedType.U1)] bool aFlushLayout, out float aScrollX, out float aScrollY);
        void GetScrollbarSize([MarshalAs(UnmanagedType.U1)] bool aFlushLayout, out int aWidth, out int aHeight);
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetBoundsWithoutFlushing([MarshalAs(UnmanagedType.Interface)] object aElement);
        [return: MarshalAs(UnmanagedType.U1)]
        bool NeedsFlush(int aFlushtype);
        void FlushLayoutWithoutThrottledAnimations();
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetRootBounds();
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetIMEIsOpen();
        uint GetIMEStatus();
        float GetScreenPixelsPerCSSPixel();
        float GetFullZoom();
        [return: MarshalAs(UnmanagedType.U1)]
        bool DispatchDOMEventViaPresShell([MarshalAs(UnmanagedType.Interface)] object aTarget, [MarshalAs(UnmanagedType.Interface)] object aEvent, [MarshalAs(UnmanagedType.U1)] bool aTrusted);
        [return: MarshalAs(UnmanagedType.U1)]
        bool DispatchEventToChromeOnly([MarshalAs(UnmanagedType.Interface)] object aTarget, [MarshalAs(UnmanagedType.Interface)] object aEvent);
        /// <summary>
        /// The marshaller copies the returned ANSI string into a managed string and frees the
        /// native buffer with the COM task allocator. The 64-bit value and context pointer are
        /// passed through unchanged.
        /// </summary>
        [return: MarshalAs(UnmanagedType.LPStr)]
        string GetClassName(long jsValObject, IntPtr jsContext);
        void SendContentCommandEvent(nsAString aType, [MarshalAs(UnmanagedType.Interface)] object aTransferable);
        [return: MarshalAs(UnmanagedType.Interface)]
        object SendQueryContentEvent(uint aType, int aOffset, uint aLength, int aX, int aY, int aAdditionalFlags);
        void RemoteFrameFullscreenChanged([MarshalAs(UnmanagedType.Interface)] object aFrameElement);
        void RemoteFrameFullscreenReverted();
        [return: MarshalAs(UnmanagedType.U1)]
        bool HandleFullscreenRequests();
        void ExitFullscreen();
        [return: MarshalAs(UnmanagedType.U1)]
        bool SendSelectionSetEvent(uint aOffset, uint aLength, int aAdditionalFlags);
        [return: MarshalAs(UnmanagedType.U1)]
        bool SelectAtPoint(float aX, float aY, uint aSelectBehavior);
        void GetVisitedDependentComputedStyle([MarshalAs(UnmanagedType.Interface)] object aElement, nsAString aPseudoElement, nsAString aPropertyName, nsAString retval);
        /// <summary>
        /// The status comes back as the int and the ID through the out argument. Since failure does
        /// not throw here, the caller should read the ID only after checking the status.
        /// </summary>
        [PreserveSig]
        int GetOuterWindowID(out ulong result);
        /// <summary>
        /// This is the ordinary mapped form: the 64-bit ID is the return value, and a failure
        /// throws.
        /// </summary>
        ulong GetCurrentInnerWindowID();
        void EnterModalState();
        void LeaveModalState();
        [return: MarshalAs(UnmanagedType.U1)]
        bool IsInModalState();
        void SetDesktopModeViewport([MarshalAs(UnmanagedType.U1)] bool aDesktopModeViewport);
        void SuspendTimeouts();
        void ResumeTimeouts();
        void GetLayerManagerType(nsAString aLayerManagerType);
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetLayerManagerRemote();
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetUsingAdvancedLayers();
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetIsWebRenderBuilt();
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetIsWebRenderRequested();
        void GetCurrentAudioBackend(nsAString aCurrentAudioBackend);
        int GetCurrentMaxAudioChannels();
        uint GetCurrentPreferredSampleRate();
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetAudioDevices(ushort aSide);
        /// <summary>
        /// The startIndex produced here is the value StopFrameTimeRecording takes, so the two calls
        /// go in that order. frameCount is then in-out, and frameIntervals is a caller-allocated
        /// array.
        /// </summary>
        void StartFrameTimeRecording(out uint startIndex);
        void StopFrameTimeRecording(uint startIndex, ref uint frameCount, float[] frameIntervals);
        float GetDisplayDPI();
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetContainerElement();
        /// <summary>
        /// Declared with no parameters and no result. It occupies a vtable slot, so every method
        /// after it keeps its position.
        /// </summary>
        void STUB_RenderDocument();
        void AdvanceTimeAndRefresh(long aMilliseconds);
        void RestoreNormalRefresh();
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetIsTestControllingRefreshes();
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetAsyncPanZoomEnabled();
        void SetAsyncScrollOffset([MarshalAs(UnmanagedType.Interface)] object aNode, float aX, float aY);
        void SetAsyncZoom([MarshalAs(UnmanagedType.Interface)] object aRootElement, float aValue);
        /// <summary>
        /// This return value uses one-byte marshalling, like the neighbouring
        /// boolean returns.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool FlushApzRepaints();
        void ZoomToFocusedInput();
        double ComputeAnimationDistance([MarshalAs(UnmanagedType.Interface)] object element, nsAString property, nsAString value1, nsAString value2);
        void GetUnanimatedComputedStyle([MarshalAs(UnmanagedType.Interface)] object aElement, nsAString aPseudoElement, nsAString aProperty, nsAString aString, int aFlushType);
        void GetFocusedInputType(nsAString aString);
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetViewId([MarshalAs(UnmanagedType.Interface)] object aElement);
        [return: MarshalAs(UnmanagedType.U1)]
        bool LeafLayersPartitionWindow();
        [return: MarshalAs(UnmanagedType.U1)]
        bool CheckAndClearPaintedState([MarshalAs(UnmanagedType.Interface)] object aElement);
        [return: MarshalAs(UnmanagedType.U1)]
        bool checkAndClearDisplayListState([MarshalAs(UnmanagedType.Interface)] object aElement);
        [return: MarshalAs(UnmanagedType.U1)]
        bool IsPartOfOpaqueLayer([MarshalAs(UnmanagedType.Interface)] object aElement);
        /// <summary>
        /// Like the other STUB_ member, it holds a slot so that the following methods line up with
        /// the native table.
        /// </summary>
        void STUB_NumberOfAssignedPaintedLayers();
        /// <summary>
        /// The 64-bit value and the raw context pointer are passed as given, with no conversion or
        /// wrapping.
        /// </summary>
        int GetFileId(long jsValFile, IntPtr jsContext);
        /// <summary>
        /// Another PreserveSig method: the file is a raw pointer, the path arrives in _retval, and
        /// the int status must be checked by the caller.
        /// </summary>
        [PreserveSig]
        int GetFilePath(IntPtr aFile, nsAString _retval);
        /// <summary>
        /// The three counts are in-out refs, so each caller value is sent and the native result is
        /// written back, while the bool reports the outcome.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetFileReferences(nsAString aDatabaseName, long aId, ref int aRefCnt, ref int aDBRefCnt, ref int aSliceRefCnt);
        void FlushPendingFileDeletions();
        /// <summary>
        /// Each profiling method takes the same kind of raw context pointer, which the marshaller
        /// passes along untouched.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool IsIncrementalGCEnabled(IntPtr jsContext);
        void StartPCCountProfiling(IntPtr jsContext);
        void StopPCCountProfiling(IntPtr jsContext);
        void PurgePCCounts(IntPtr jsContext);
        int GetPCCountScriptCount(IntPtr jsContext);
        /// <summary>
        /// The script argument is an integer index, and the text arrives through the retval string
        /// object.
        /// </summary>
        void GetPCCountScriptSummary(int script, IntPtr jsContext, nsAString retval);
        void GetPCCountScriptContents(int script, IntPtr jsContext, nsAString retval);
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetPaintingSuppressed();
        long GetPlugins(IntPtr jsContext);
        void SetScrollPositionClampingScrollPortSize(float aWidth, float aHeight);
        void DisableDialogs();
        void EnableDialogs();
        [return: MarshalAs(UnmanagedType.U1)]
        bool AreDialogsEnabled();
        /// <summary>
        /// Two forms load a sheet: an interface-typed URI here and a narrow string form below.
        /// RemoveSheet and RemoveSheetUsingURIString follow the same split.
        /// </summary>
        void LoadSheet([MarshalAs(UnmanagedType.Interface)] nsIURI sheetURI, uint type);
        void LoadSheetUsingURIString(nsACString sheetURI, uint type);
        void AddSheet([MarshalAs(UnmanagedType.Interface)] object sheet, uint type);
        void RemoveSheet([MarshalAs(UnmanagedType.Interface)] nsIURI sheetURI, uint type);
        void RemoveSheetUsingURIString(nsACString sheetURI, uint type);
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetIsHandlingUserInput();
        double GetMillisSinceLastUserInput();
        void AllowScriptsToClose();
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetIsParentWindowMainWidgetVisible();
        [return: MarshalAs(UnmanagedType.U1)]
        bool IsNodeDisabledForEvents([MarshalAs(UnmanagedType.Interface)] object aNode);
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetPaintFlashing();
        void GetOMTAStyle([MarshalAs(UnmanagedType.Interface)] object aElement, nsAString aProperty, nsAString aPseudoElement, nsAString retVal);
        void GetOMTCTransform([MarshalAs(UnmanagedType.Interface)] object aElement, nsAString aPseudoElement, nsAString retVal);
        float RequestCompositorProperty(nsAString aProperty);
        /// <summary>
        /// The returned native object is wrapped and typed as object. Callers keep or release it
        /// like any other wrapper.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        object SetHandlingUserInput([MarshalAs(UnmanagedType.U1)] bool aHandlingInput);
        long GetContentAPZTestData();
        long GetCompositorAPZTestData();
        void PostRestyleSelfEvent([MarshalAs(UnmanagedType.Interface)] object aElement);
        int GetMediaSuspended();
        void SetAudioMuted([MarshalAs(UnmanagedType.U1)] bool aAudioMuted);
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetAudioMuted();
        void SetAudioVolume(float aAudioVolume);
        float GetAudioVolume();
        /// <summary>
        /// The parameter is this same interface type, so the marshaller passes a pointer for this
        /// interface's IID.
        /// </summary>
        void XpconnectArgument(nsIDOMWindowUtils aThis);
        void AskPermission([MarshalAs(UnmanagedType.Interface)] object aRequest);
        long GetRestyleGeneration();
        int GetFramesConstructed();
        int GetFramesReflowed();
        void SetChromeMargin(int aTop, int aRight, int aBottom, int aLeft);
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetServiceWorkersTestingEnabled();
        void SetServiceWorkersTestingEnabled([MarshalAs(UnmanagedType.U1)] bool aServiceWorkersTestingEnabled);
        long GetFrameUniformityTestData();
        void EnterChaosMode();
        void LeaveChaosMode();
        void TriggerDeviceReset();
        [return: MarshalAs(UnmanagedType.U1)]
        bool HasRuleProcessorUsedByMultipleStyleSets(ulong aSheetType);
        /// <summary>
        /// A raw pointer argument, passed with no wrapping or reference counting by the marshaller.
        /// </summary>
        void ForceUseCounterFlush(IntPtr aNode);
        /// <summary>
        /// This bool has no MarshalAs attribute, so it uses default boolean marshalling.
        /// </summary>
        void RespectDisplayPortSuppression(bool aEnabled);
        void ForceReflowInterrupt();
        void TerminateGPUProcess();
        int GetGpuProcessPid();
        [return: MarshalAs(UnmanagedType.U1)]
        bool IsTimeoutTracking(uint timeoutId);
        void AddManuallyManagedState([MarshalAs(UnmanagedType.Interface)] object aElement, nsAString state);
        void RemoveManuallyManagedState([MarshalAs(UnmanagedType.Interface)] object aElement, nsAString state);
        long GetStorageUsage([MarshalAs(UnmanagedType.Interface)] object aStorage);
        int GetDirectionFromText(nsAString aString);
        void EnsureDirtyRootFrame();
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetIsStyledByServo();
        void WRCapture();
    }

    /// <summary>
    /// Each value occupies its own bit: 1, 2, 4, 8, 16, 32 and 64. Any subset can therefore be
    /// combined with | and tested with &amp;. For example, DIM_FLAGS_POSITION | DIM_FLAGS_IGNORE_Y
    /// is 17, and 17 &amp; DIM_FLAGS_SIZE_INNER is 0. The constants are int while SetDimensions and
    /// GetDimensions take uint, so a combination needs a cast before it is passed.
    /// </summary>
    internal static class nsIEmbeddingSiteWindowConstants
    {
        public const int DIM_FLAGS_POSITION = 1;

        public const int DIM_FLAGS_SIZE_INNER = 2;

        public const int DIM_FLAGS_SIZE_OUTER = 4;

        public const int DIM_FLAGS_IGNORE_X = 8;

        public const int DIM_FLAGS_IGNORE_Y = 16;

        public const int DIM_FLAGS_IGNORE_CX = 32;

        public const int DIM_FLAGS_IGNORE_CY = 64;
    }

    /// <summary>
    /// Its slots start after the IUnknown methods in the order shown. The flags argument of both
    /// dimension methods takes combinations of the constants above.
    /// </summary>
    [ComImport]
    [Guid("0b976267-4aaa-4f36-a2d4-27b5ca8d73bb")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIEmbeddingSiteWindow
    {
        void SetDimensions(uint flags, int x, int y, int cx, int cy);
        /// <summary>
        /// The four coordinates are in-out refs. The caller's values are sent, and the native
        /// values are copied back after the call.
        /// </summary>
        void GetDimensions(uint flags, ref int x, ref int y, ref int cx, ref int cy);
        void SetFocus();
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetVisibility();
        /// <summary>
        /// Unlike the U1 getter above it, this bool argument has no MarshalAs attribute, so it uses
        /// default boolean marshalling.
        /// </summary>
        void SetVisibility(bool aVisibility);
        void GetTitle(nsAString aString);
        void SetTitle(nsAString aString);
        /// <summary>
        /// The result is returned as a raw IntPtr, so no wrapper is created, and the value is
        /// handed to the caller unchanged.
        /// </summary>
        IntPtr GetSiteWindow();
        void Blur();
    }

    /// <summary>
    /// RegisterProvider and UnregisterProvider take the provider interface below. A managed object
    /// implementing it is exposed to native code through a COM callable wrapper, so native code can
    /// call back into managed GetFile.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("57a66a60-d43a-11d3-8cc2-00609792278c")]
    internal interface nsIDirectoryService
    {
        void Init();
        void RegisterProvider(nsIDirectoryServiceProvider provider);
        void UnregisterProvider(nsIDirectoryServiceProvider provider);
    }

    [ComImport]
    [Guid("bbf8cab0-d43a-11d3-8cc2-00609792278c")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIDirectoryServiceProvider
    {
        /// <summary>
        /// The property name is sent as an ANSI string, and the persistent flag comes back as one
        /// byte. The file is returned as a raw IntPtr, so its reference counting is left to the
        /// code that produces and consumes it.
        /// </summary>
        IntPtr GetFile([MarshalAs(UnmanagedType.LPStr)] string prop, [MarshalAs(UnmanagedType.U1)] out bool persistent);
    }

    /// <summary>
    /// Factory interface with two slots after the IUnknown methods.
    /// </summary>
    [ComImport]
    [Guid("00000001-0000-0000-c000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface nsIFactory
    {
        /// <summary>
        /// [In] ref passes a pointer to the caller's Guid without copying anything back. The new
        /// object comes back as a raw IntPtr, which the caller must wrap or release itself.
        /// </summary>
        void CreateInstance(nsISupports aOuter, [In] ref Guid iid, out IntPtr result);
        /// <summary>
        /// The bool argument has no MarshalAs attribute, so it uses default boolean marshalling.
        /// </summary>
        void LockFactory(bool @lock);
    }
}
