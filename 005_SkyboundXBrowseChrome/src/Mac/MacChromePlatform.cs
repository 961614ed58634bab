/*
 * Wraps the Core Foundation, Objective-C runtime and malloc calls that the Chrome host needs on
 * macOS. InitializeMessageLoopObserver adds one observer to the main run loop, which calls
 * CefRuntime.DoMessageLoopWork each time the loop wakes, so CEF work is pumped by the
 * application's own loop. The other methods act on native view handles passed in: they resize a
 * view with a rectangle sized for the pointer width, remove a view and dispose its Xamarin.Mac
 * wrapper, and turn off accelerated scrolling on a view's window.
 * InitializeSafariCompatibilityPatch edits malloc zone records in place.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;

namespace Skybound.XBrowse.Chrome.Mac {
	public static class MacChromePlatform {

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint="CFBundleGetDataPointerForName")]
		private static extern IntPtr CFBundleGetDataPointerForName(IntPtr CFBundleRef, IntPtr CFStringRef_symbolName);

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "CFBundleGetBundleWithIdentifier")]
		private static extern IntPtr CFBundleGetBundleWithIdentifier(IntPtr CFStringRef_bundleID);

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "CFRunLoopObserverCreate")]
		private static extern IntPtr CFRunLoopObserverCreate(IntPtr CFAllocatorRef_allocator, int activities, bool repeats, IntPtr CFIndex_order, CFRunLoopObserverCallback CFRunLoopObserverCallBack_callout, IntPtr CFRunLoopObserverContext_context);

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "CFRunLoopAddObserver")]
		private static extern void CFRunLoopAddObserver(IntPtr CFRunLoopRef_rl, IntPtr CFRunLoopObserverRef_observer, IntPtr CFStringRef_mode);

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "CFRunLoopGetMain")]
		private static extern IntPtr CFRunLoopGetMain();

		[DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "__CFStringMakeConstantString")]
		private static extern IntPtr __CFStringMakeConstantString(string cString);

		/// <summary>
		/// Matches the CFRunLoopObserverCallBack signature; info is the context pointer, which is
		/// passed as zero here.
		/// </summary>
		delegate void CFRunLoopObserverCallback(IntPtr CFRunLoopObserverRef_observer, IntPtr CFRunLoopActivity_activity, IntPtr info);

		public static void InitializeMessageLoopObserver() {
			// The CurrentObserver guard means repeated calls add at most one observer. If creation
			// returns zero, a later call tries again.
			if (CurrentObserver == IntPtr.Zero) {
				// The delegate is stored in RunLoopObserverInstance because native code keeps only
				// a function pointer. Without that field the delegate could be collected while the
				// run loop still calls it. Repeats is true, so the observer fires on every
				// wake-up.
				CurrentObserver = CFRunLoopObserverCreate(
					IntPtr.Zero,
					32, // kCFRunLoopAfterWaiting = (1 << 5)
					true,
					IntPtr.Zero,
					RunLoopObserverInstance = new CFRunLoopObserverCallback(RunLoopObserver),
					IntPtr.Zero
				);

				if (CurrentObserver != IntPtr.Zero) {
					// Adding the observer for the common modes lets it fire in every mode marked
					// common, not only in the default mode.
					CFRunLoopAddObserver(CFRunLoopGetMain(), CurrentObserver, GetFrameworkConstant("com.apple.CoreFoundation", "kCFRunLoopCommonModes"));
				}
			}
		}

		/// <summary>
		/// Zero until an observer is created; it is never cleared here.
		/// </summary>
		private static IntPtr CurrentObserver;
		private static CFRunLoopObserverCallback RunLoopObserverInstance;

		private static void RunLoopObserver(IntPtr CFRunLoopObserverRef_observer, IntPtr CFRunLoopActivity_activity, IntPtr info) {
			// Runs from the main run loop, so CEF message loop work happens on the main thread.
			Xilium.CefGlue.CefRuntime.DoMessageLoopWork();
		}



		[DllImport("libobjc", CharSet = CharSet.Ansi)]
		private static extern IntPtr sel_registerName(string name);

		[DllImport("libobjc", EntryPoint = "objc_msgSend")]
		private static extern IntPtr objc_msgSend_IntPtr(IntPtr receiver, IntPtr selector);

		[DllImport("libobjc", EntryPoint = "objc_msgSend")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool objc_msgSend_IntPtr_bool(IntPtr receiver, IntPtr selector, IntPtr a);

		[DllImport("libobjc", EntryPoint = "objc_msgSend")]
		private static extern IntPtr objc_msgSend_void(IntPtr receiver, IntPtr selector);


		/// <summary>
		/// Finds an exported data symbol in the bundle and reads the pointer stored there.
		/// Constants such as kCFRunLoopCommonModes are globals holding a CFStringRef, not the
		/// string itself.
		/// </summary>
		private static IntPtr GetFrameworkConstant(string bundle, string identifier) {
			return Marshal.ReadIntPtr(
				CFBundleGetDataPointerForName(
					CFBundleGetBundleWithIdentifier(__CFStringMakeConstantString(bundle)),
					__CFStringMakeConstantString(identifier)
				)
			);
		}

		public static void DisableAcceleratedScrolling(IntPtr nsViewHandle) {
			var nsWindow = objc_msgSend_IntPtr(nsViewHandle, sel_registerName("window"));
			// The message is sent only when the window answers respondsToSelector:, because an
			// unrecognized selector raises an Objective-C exception.
			if (objc_msgSend_IntPtr_bool(nsWindow, sel_registerName("respondsToSelector:"), sel_registerName("disableAcceleratedScrolling"))) {
				objc_msgSend_void(nsWindow, sel_registerName("disableAcceleratedScrolling"));
			}
		}



		/// <summary>
		/// This is a work-around for crashes related to a WebKit bug. When a malloc zone is missing allocator/deallocator functions,
		/// WebKit will sometimes use the wrong zone for a particular action, resulting in an exception and crash.
		/// </summary>
		public static void InitializeSafariCompatibilityPatch() {
			IntPtr addresses;
			long count;
			malloc_get_all_zones(mach_task_self(), IntPtr.Zero, out addresses, out count);
			// Index 0 is read as the default zone and serves as the source, so the scan starts at
			// 1.
			for (int i = 1; i < count; i++) {
				var address = Marshal.ReadIntPtr(addresses, IntPtr.Size * i);
				var zone = (ChromeMallocZone)Marshal.PtrToStructure(address, typeof(ChromeMallocZone));
				// Only zones with exactly this name are changed, and only when at least one of the
				// six listed entry points is zero.
				if (zone.zone_name == "WebKit Malloc") {
					if (zone.malloc == IntPtr.Zero || zone.calloc == IntPtr.Zero || zone.valloc == IntPtr.Zero || zone.free == IntPtr.Zero || zone.realloc == IntPtr.Zero || zone.size == IntPtr.Zero) {
						var defaultZone = (ChromeMallocZone)Marshal.PtrToStructure(Marshal.ReadIntPtr(addresses, 0), typeof(ChromeMallocZone));
						zone.malloc = defaultZone.malloc;
						zone.calloc = defaultZone.calloc;
						zone.valloc = defaultZone.valloc;
						zone.free = defaultZone.free;
						zone.realloc = defaultZone.realloc;
						zone.size = defaultZone.size;
						// Writes the copied pointers back into the live zone record; fDeleteOld is
						// false, so nothing referenced by the old record is freed.
						Marshal.StructureToPtr(zone, address, false);
					}
				}
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct ChromeMallocZone {
			public IntPtr reserved1;
			public IntPtr reserved2;
			public IntPtr size;
			public IntPtr malloc;
			public IntPtr calloc;
			public IntPtr valloc;
			public IntPtr free;
			public IntPtr realloc;
			public IntPtr destroy;
			[MarshalAs(UnmanagedType.LPStr)] public string zone_name;
			public IntPtr batch_malloc;
			public IntPtr batch_free;
			public IntPtr introspect;
			public long version;
		}

		[DllImport("/usr/lib/system/libsystem_malloc.dylib")]
		private static extern int malloc_get_all_zones(IntPtr task, IntPtr reader, out IntPtr addresses, out long count);

		[DllImport("/usr/lib/system/libsystem_kernel.dylib")]
		private static extern IntPtr mach_task_self();



		[DllImport("libobjc")]
		private static extern void objc_msgSend(IntPtr receiver, IntPtr selector, NSRect32 frame);

		[DllImport("libobjc")]
		private static extern void objc_msgSend(IntPtr receiver, IntPtr selector, NSRect64 frame);

		public static void SetBounds(IntPtr nsViewHandle, int x, int y, int width, int height) {
			// NSRect uses CGFloat, which is double in 64-bit processes and float in 32-bit ones,
			// so the struct must match the pointer size. An IntPtr.Size of 8 picks NSRect64.
			if (IntPtr.Size == 8) {
				objc_msgSend(nsViewHandle, sel_registerName("setFrame:"), new NSRect64() { X = x, Y = y, Width = width, Height = height });
			}
			else {
				objc_msgSend(nsViewHandle, sel_registerName("setFrame:"), new NSRect32() { X = x, Y = y, Width = width, Height = height });
			}
		}

		struct NSRect64 {
			public double X, Y, Width, Height;
		}

		struct NSRect32 {
			public float X, Y, Width, Height;
		}

		public static void DestroyWindow(IntPtr nsViewHandle) {
			objc_msgSend_void(nsViewHandle, sel_registerName("removeFromSuperview"));

			// Xamarin.Mac is looked up by name; without it, only the view removal happens.
			var runtimeType = Type.GetType("ObjCRuntime.Runtime, Xamarin.Mac");
			if (runtimeType != null) {
				// Picks the public static, non-generic GetNSObject overload that takes one IntPtr,
				// so generic overloads are skipped.
				var getNSObjectMethodInfo = runtimeType.GetMethods(BindingFlags.Static | BindingFlags.Public).FirstOrDefault(method => method.Name == "GetNSObject" && method.ContainsGenericParameters == false && method.GetParameters().Length == 1 && method.GetParameters()[0].ParameterType == typeof(IntPtr));
				if (getNSObjectMethodInfo != null) {
					var ns = getNSObjectMethodInfo.Invoke(null, new object[] { nsViewHandle }) as IDisposable;
					// Only a result that implements IDisposable is disposed; a null or other
					// result is ignored.
					if (ns != null) ns.Dispose();
				}
			}
		}
		
	}
}
