/*
 * Hosts a browse view's native NSView inside this Cocoa view and runs delegates on the main
 * thread. Before the browse view is replaced, the changing hook returns the old native view to its
 * earlier superview. After the swap, the changed hook looks up the new native view from its
 * handle, moves it in here and sizes it to these bounds. Focus is passed on asynchronously:
 * becoming first responder asks the browse view to take focus, and SubviewsResignedFirstResponder
 * asks it to drop focus.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
 
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
 
namespace Skybound.XBrowse
{
	/// <summary>
	/// A Mac OS X native view hosting an XBrowse browser view.
	/// </summary>
	public partial class XBrowseNSView: IXBrowseControl
	{
		/// <summary>
		/// The hosted native view and its earlier superview, kept so the view can be handed back;
		/// both are null while nothing is hosted.
		/// </summary>
		NSView NativeView;
		NSView OldNativeViewParent;
		
		public XBrowseNSView(IntPtr handle) : base(handle)
		{
			Initialize();
			// Every constructor wires the same two hooks, which SetBrowseView awaits around the
			// browse view swap.
			GetBrowseViewChangingTask = OnBrowseViewChanging;
			GetBrowseViewChangedTask = OnBrowseViewChanged;
		}

		[Export("initWithCoder:")]
		public XBrowseNSView(NSCoder coder) : base(coder)
		{
			Initialize();
			GetBrowseViewChangingTask = OnBrowseViewChanging;
			GetBrowseViewChangedTask = OnBrowseViewChanged;
		}

		public XBrowseNSView() : base()
		{
			Initialize();
			GetBrowseViewChangingTask = OnBrowseViewChanging;
			GetBrowseViewChangedTask = OnBrowseViewChanged;
		}

		void Initialize()
		{
		}

		IntPtr IXBrowseControl.Handle {
			get {
				return base.Handle;
			}
		}

		public bool IsDisposed {
			get {
				// The native object's handle is zero once it has been released.
				return Handle == IntPtr.Zero;
			}
		}

		public IAsyncResult BeginInvoke(Delegate method, params object[] args)
		{
			return ToAsyncPattern(BeginInvokeAsync(method, args), null, null);
		}
		
		static object EndInvoke(IAsyncResult asyncResult)
		{
			try {
				// The IAsyncResult is the Task<object> from ToAsyncPattern; unwrapping
				// AggregateException rethrows the delegate's own exception.
				return ((Task<object>)asyncResult).Result;
			}
			catch (AggregateException ex) {
				throw ex.InnerException;
			}
		}
		static Task<TResult> ToAsyncPattern<TResult>(Task<TResult> task, AsyncCallback callback, object state)
		{
			var tcs = new TaskCompletionSource<TResult>(state);
			// Copies the fault, cancellation or result onto a task that carries the state object,
			// then passes that task to the callback.
			task.ContinueWith(_ => {
				if (task.IsFaulted)
					tcs.TrySetException(task.Exception.InnerExceptions);
				else if (task.IsCanceled)
					tcs.TrySetCanceled();
				else
					tcs.TrySetResult(task.Result);
				if (callback != null)
					callback(tcs.Task);
			}, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
			return tcs.Task;
		}
		
		public Task<object> BeginInvokeAsync(Delegate method, params object[] args)
		{
			var tcs = new TaskCompletionSource<object>();
			// The delegate's return value or exception completes the returned task.
			BeginInvokeOnMainThread(() => {
				try {
					var result = method.DynamicInvoke(args);
					tcs.SetResult(result);
				} catch (Exception e) {
					tcs.SetException(e);
				}
			});
			return tcs.Task;
		}
		
		Task OnBrowseViewChanging()
		{
			if (NativeView != null) {
				// Focus moves to this view first if the outgoing native view holds it.
				if (Window != null && Window.FirstResponder == NativeView) {
					base.BecomeFirstResponder();
				}
				NativeView.RemoveFromSuperview();
				if (OldNativeViewParent != null) {
					OldNativeViewParent.AddSubview(NativeView);
				}
				NativeView = null;
				OldNativeViewParent = null;
			}
			return Task.FromResult(0);
		}
		
		Task OnBrowseViewChanged()
		{
			return UpdateBrowseViewParent();
		}
		
		async Task UpdateBrowseViewParent()
		{
			if (BrowseView != null) {
				var nativeWindow = await BrowseView.NativeWindowAsync();
				if (nativeWindow != IntPtr.Zero) {
					NativeView = Runtime.GetNSObject<NSView>(nativeWindow);
					OldNativeViewParent = NativeView.Superview;
					NativeView.RemoveFromSuperview();
					AddSubview(NativeView);
					await BrowseView.SetBoundsAsync(0, 0, (int)Bounds.Width, (int)Bounds.Height - 1);
					// BrowseView is checked again because the awaits above let it change.
					if (Window != null && Window.FirstResponder == this && BrowseView != null) {
						BecomeFirstResponder();
					}
				}
			}
		}
		
		/// <summary>
		/// The native size is set at once; the browse view resize is awaited afterwards without
		/// blocking, with the sizes truncated to int.
		/// </summary>
		public async override void SetFrameSize(CGSize newSize)
		{
			base.SetFrameSize(newSize);
			if (BrowseView != null) {
				await BrowseView.SetBoundsAsync(0, 0, (int)newSize.Width, (int)newSize.Height);
			}
		}
 		
 		public override bool AcceptsFirstResponder()
 		{
 			return true;
 		}

		public override bool BecomeFirstResponder()
		{
			if (BrowseView != null) {
				// BrowseView is checked again when the queued focus request runs; the method
				// returns true either way.
				BeginInvokeOnMainThread(async () => {
					if (BrowseView != null) {
						await BrowseView.SetFocusAsync(true);
					}
				});
			}
			return true;
		}
		
		public void SubviewsResignedFirstResponder()
		{
			if (BrowseView != null) {
				BeginInvokeOnMainThread(async () => {
					if (BrowseView != null) {
						await BrowseView.SetFocusAsync(false);
					}
				});
			}
		}
		
		public override bool MouseDownCanMoveWindow {
			get {
				return false;
			}
		}
	}
}
