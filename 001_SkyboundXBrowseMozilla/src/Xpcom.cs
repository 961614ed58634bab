using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Skybound.XBrowse.Mozilla.ManualMarshaling;
using Skybound.XBrowse.Mozilla.XpcomInterop;

namespace Skybound.XBrowse.Mozilla
{
	/// <summary>
	/// Initializes XPCOM (Cross-Platform Component Object Model), the backend system for Mozilla's Gecko runtime environment.
	/// This is the entry point for XPCOM and Gecko in this library, and is required before any Gecko instances are created.
	/// </summary>
	/// <remarks>
	/// <para>
	/// XPCOM (Cross-Platform Component Object Model) is the backend system for Gecko, Mozilla's runtime environment, which is
	/// used by Firefox and SeaMonkey. To better understand XPCOM and how to use it, please refer to these MDN articles:
	/// https://developer.mozilla.org/en/XPCOM, https://developer.mozilla.org/en/Initializing_XPCOM_in_an_Embedded_Apllication and
	/// https://developer.mozilla.org/en/XPCOM_Interface_Reference
	/// </para>
	/// <para>
	/// The <b>Xpcom</b> class provides a point of contact between .NET and XPCOM. Using this class, it is possible to create and
	/// call methods of Gecko-based objects and services, just like in mainstream XULRunner applications.
	/// </para>
	/// <para>
	/// This class can also be used independently of other classes in this library to access Gecko-based functionality
	/// (for instance, parsing a URL via <c>nsIIOService</c>).
	/// </para>
	/// <para>
	/// If you wish to use Gecko for hosting content in .NET Windows Forms, use the <see cref="GeckoWebBrowser"/> class instead.
	/// </para>
	/// </remarks>
	public static class Xpcom
	{
		/// <summary>
		/// Gets the version number of the library. This is the assembly version.
		/// </summary>
		/// <value>The version number of the library.</value>
		public static Version Version { get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version; } }

		/// <summary>
		/// Gets the version number of the library, in human-readable form. Build and revision numbers are omitted if zero.
		/// </summary>
		/// <value>The version number of the library in human-readable form.</value>
		public static string VersionString
		{
			get
			{
				var version = Version;
				return version.Major + "." + version.Minor + (version.Build > 0 || version.Revision > 0 ? "." + version.Build : "")
					+ (version.Revision > 0 ? "." + version.Revision : "");
			}
		}

		/// <summary>
		/// Gets the unique identity string for the browser factory. The browser factory, which creates browser instances,
		/// gets registered with XPCOM for the duration of the application so that it is possible to create new browser instances
		/// within Gecko itself.
		/// </summary>
		/// <value>The identity string.</value>
		public static string BrowserFactoryIdentity
		{
			get
			{
				var version = Version;
				// For example, version 1.2 on 64-bit Windows gives "Mozilla_1.2_Win64". Every
				// non-Win32NT platform is labelled Mac or Mac64.
				return "Mozilla_" + version.Major + "." + version.Minor + "_" + (Environment.OSVersion.Platform == PlatformID.Win32NT ?
					(IntPtr.Size == 8 ? "Win64" : "Win32") : (IntPtr.Size == 8 ? "Mac64" : "Mac"));
			}
		}

		/// <summary>
		/// Gets or sets the directory where XULRunner executables and DLLs are located. Attempting to access any Gecko-related functionality
		/// before setting this property will throw an exception.
		/// </summary>
		/// <value>The bin directory.</value>
		public static string BinDirectory { get { return _BinDirectory; } set { _BinDirectory = value; } }
		private static string _BinDirectory = null;

		private static IntPtr ServiceManagerPtr;
		private static nsIServiceManager ServiceManager;
		private static nsIComponentManager ComponentManager;
		private static nsIComponentRegistrar ComponentRegistrar;

		internal const int NS_OK = 0;
		internal const int NS_NOINTERFACE = unchecked((int)0x80004002);
		static IXpcomMarshaler XpcomMarshaler;

		static Xpcom()
		{
			// Only Unix gets the manual marshaler. Every other platform uses the COM marshaler.
			XpcomMarshaler = Environment.OSVersion.Platform == PlatformID.Unix ? ((IXpcomMarshaler)XpcomManualMarshaler.Instance) : XpcomInterop.ComMarshaler.Instance;
		}

		/// <summary>Initializes the XPCOM runtime.</summary>
		public static void Initialize()
		{
			// Calling Initialize again after success returns early. A failed attempt leaves
			// ServiceManager null, so the whole sequence can run again.
			if (ServiceManager != null) return;
			if (BinDirectory != null)
			{
				// help windows automatically load ucrtbase.dll from the correct place
				if (Environment.OSVersion.Platform == PlatformID.Win32NT)
				{
					// BinDirectory is placed at both the front and the end of the process PATH.
					// The LoadLibrary call right after then resolves ucrtbase from it, and a load
					// failure stops initialization before any engine code runs.
					Environment.SetEnvironmentVariable("path", BinDirectory + ";" + Environment.GetEnvironmentVariable("path") + ";" + BinDirectory, EnvironmentVariableTarget.Process);
					if (LoadLibrary("ucrtbase") == IntPtr.Zero) throw new Exception("Failed to load ucrtbase.dll.");
				}
			}
			// The order is required. Entry points must be bound before they are called, and
			// logging and the profiler are set up before NS_InitXPCOM2.
			InitializeDllInterop();
			IntPtr bootstrap;
			XRE_GetBootstrap(out bootstrap);
			NS_LogInit(bootstrap);
			LogModule_Init(0, IntPtr.Zero);

			profiler_init(IntPtr.Zero);

			// When BinDirectory is null, binDirectory stays IntPtr.Zero and NS_InitXPCOM2 receives
			// no directory. The current directory value is computed but only used inside the
			// BinDirectory branch.
			var path = BinDirectory ?? Environment.CurrentDirectory;
			var binDirectory = IntPtr.Zero;

			if (BinDirectory != null)
			{
				// create a native file object out of the Bin Directory
				binDirectory = NewNativeLocalFile(Path.GetFullPath(path), true);
				if (binDirectory == IntPtr.Zero) throw new Exception("Call to NS_NewNativeLocalFile() failed.");
			}

			// Both a failure code and a null service manager pointer are treated as fatal.
			// ServiceManager stays null in either case, so ThrowIfNotInitialized keeps rejecting
			// calls.
			var result = NS_InitXPCOM2(out ServiceManagerPtr, binDirectory, IntPtr.Zero);
			if (result != NS_OK) throw new Exception("Failed on NS_InitXPCOM2");
			if (ServiceManagerPtr == IntPtr.Zero) throw new Exception("Couldn't obtain pointer to nsIServiceManager");

			// wrap the service manager
			ServiceManager = Wrap<nsIServiceManager>(ServiceManagerPtr, XpcomWrapApproach.DirectNoAddRef);

			// get the services we need
			var clsidServiceManager = new Guid("91775d60-d5dc-11d2-92fb-00e09805570f"); // nsServiceManager
			// Both managers are obtained from the same CLSID and queried for different interfaces.
			// ServiceManager must already be set, because GetService calls ThrowIfNotInitialized.
			ComponentManager = GetService<nsIComponentManager>(clsidServiceManager);
			ComponentRegistrar = GetService<nsIComponentRegistrar>(clsidServiceManager);

			// notify event listeners
			if (_InitializationComplete != null)
			{
				// The field is cleared before invoking the handlers, so each handler runs once.
				// Handlers that subscribe during the callback run immediately through the add
				// accessor, because ServiceManager is already set.
				var handler = _InitializationComplete;
				_InitializationComplete = null;
				handler(null, EventArgs.Empty);
			}

			// initialize the profile
			InitializeProfile();

			MozPreferences.User["layers.offmainthreadcomposition.force-disabled"] = true;
			MozPreferences.User["browser.xul.error_pages.enabled"] = true;
		}

		private static EventHandler _InitializationComplete;
		/// <summary>
		/// Occurs when XPCOM is initialized and ready to use.
		/// </summary>
		public static event EventHandler InitializationComplete
		{
			add
			{
				// Late subscribers are called synchronously at once instead of being stored. A
				// null handler added after initialization is ignored.
				if (Xpcom.ServiceManager == null)
					Xpcom._InitializationComplete += value;
				else if (value != null)
					value(null, EventArgs.Empty);
			}
			remove
			{
				Xpcom._InitializationComplete -= value;
			}
		}

		#region Shutdown
		/// <summary>
		/// Shuts down the XPCOM runtime.
		/// </summary>
		public static void Shutdown()
		{
			// ServiceManagerPtr is cleared even when the native shutdown is skipped, so a second
			// call does nothing.
			if (NS_ShutdownXPCOM != null && ServiceManagerPtr != IntPtr.Zero)
			{
				if (Environment.OSVersion.Platform != PlatformID.Win32NT)
				{
					// shutdown completely fails on Windows
					NS_ShutdownXPCOM(ServiceManagerPtr);
				}
				ServiceManagerPtr = IntPtr.Zero;
			}
		}
		#endregion
		#region AutoRegisterComponent
		public static void AutoRegisterComponent(string manifestFile)
		{
			ThrowIfNotInitialized();
			// Any nonempty path is accepted and made absolute. If the native file cannot be
			// created, registration is silently skipped.
			if (string.IsNullOrEmpty(manifestFile)) throw new ArgumentException("manifestFile");

			using (var nsManifestFile = new nsACString(Path.GetFullPath(manifestFile)))
			{
				IntPtr app;
			    if (NS_NewNativeLocalFile(nsManifestFile, true, out app) == NS_OK)
					ComponentRegistrar.AutoRegister(app);
			}
		}
		#endregion
		#region ThrowIfNotInitialized
		private static void ThrowIfNotInitialized()
		{
			if (ServiceManager == null) throw new InvalidOperationException();
		}

		/// <summary>
		/// Gets a value indicating whether the engine has been initialized.
		/// </summary>
		internal static bool IsInitialized
		{
			get { return ServiceManager != null; }
		}
		#endregion
		#region InitializeProfile
		private static string _ProfileDirectory;
		private static void InitializeProfile()
		{
			var store = GetService<nsIDirectoryService>("@mozilla.org/file/directory_service;1");
			store.RegisterProvider(new ProfileProvider());
			var userPrefPath = Path.Combine(ProfileDirectory, "user.js");
			if (File.Exists(userPrefPath))
			{
				MozPreferences.Load(userPrefPath);
				Console.WriteLine("Loaded '" + userPrefPath + "'");
			}
		}
		/// <summary>
		/// Answers only the "ProfD" key, creating the directory on demand. Every other key gets
		/// IntPtr.Zero, and persistent is always false.
		/// </summary>
		private sealed class ProfileProvider : nsIDirectoryServiceProvider
		{
			public IntPtr GetFile(string prop, out bool persistent)
			{
				persistent = false;
				if (prop == "ProfD")
				{
					// create if doesn't exist
					var dir = ProfileDirectory;
					if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
					// create profile folder
					IntPtr path;
					using (var nsHomePath = new nsACString(ProfileDirectory))
					{
						if (NS_NewNativeLocalFile(nsHomePath, true, out path) == NS_OK)
							return path;
					}
				}
				return IntPtr.Zero;
			}
		}

		/// <summary>
		/// Gets or sets the profile directory. Has no effect if called after <see cref="Initialize" />.
		/// </summary>
		/// <value>The profile directory.</value>
		public static string ProfileDirectory
		{
			// If no directory is set, the path includes VersionString, so each library version
			// gets a separate default profile.
			get { return _ProfileDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Skybound\XBrowse\Browsers\Mozilla\" + VersionString + @"\DefaultProfile"); }
			set { _ProfileDirectory = value; }
		}
		#endregion
		#region CreateInstance
		/// <overloads>Creates a component instance by contract ID or CLSID.</overloads>
		/// <summary>Creates a component instance by CLSID.</summary>
		/// <param name="classIID">The CLSID of the component to instantiate.</param>
		/// <returns>The newly created instance.</returns>
		public static object CreateInstance(Guid classIID)
		{
			ThrowIfNotInitialized();

			var supportsIID = typeof(nsISupports).GUID;
			// The result is wrapped without AddRef, taking over the reference CreateInstance
			// returned.
			var p = ComponentManager.CreateInstance(ref classIID, null, ref supportsIID);

			return Wrap(p, typeof(nsISupports), XpcomWrapApproach.DirectNoAddRef);
		}
		#endregion
		#region CreateInstance
		/// <summary>
		/// Creates a component instance by contract ID.
		/// </summary>
		/// <param name="contractID">The contract ID of the component to create.</param>
		/// <returns>The newly created instance.</returns>
		public static object CreateInstance(string contractID)
		{
			return CreateInstance<nsISupports>(contractID);
		}

		/// <summary>
		/// Creates a component instance by contract ID.
		/// </summary>
		/// <param name="contractID">The contract ID of the component to create.</param>
		/// <typeparam name="TInterfaceType">The interface type.</typeparam>
		/// <returns>The newly created instance.</returns>
		public static TInterfaceType CreateInstance<TInterfaceType>(string contractID)
		{
			ThrowIfNotInitialized();

			var iid = typeof(TInterfaceType).GUID;
			var p = Xpcom.ComponentManager.CreateInstanceByContractID(contractID, IntPtr.Zero, ref iid);
			return (TInterfaceType)Wrap(p, typeof(TInterfaceType), XpcomWrapApproach.DirectNoAddRef);
		}
		#endregion
		#region GetService
		#region GetService(Guid classIID)
		/// <overloads>Retrieves a service object by CLSID or contract ID.</overloads>
		/// <summary>
		/// Retrieves a service object by CLSID.
		/// </summary>
		/// <typeparam name="classIID">The CLSID of the service.</typeparam>
		/// <returns>The service instance.</returns>
		public static object GetService(Guid classIID)
		{
			ThrowIfNotInitialized();

			var supportsIID = typeof(nsISupports).GUID;
			var p = ServiceManager.GetService(ref classIID, ref supportsIID);

			return Wrap<nsISupports>(p, XpcomWrapApproach.DirectNoAddRef);
		}

		/// <summary>
		/// Retrieves a service object by CLSID.
		/// </summary>
		/// <param name="classIID">The CLSID of the service.</param>
		/// <typeparam name="TInterfaceType">The interface type.</typeparam>
		/// <returns>The service instance.</returns>
		public static TInterfaceType GetService<TInterfaceType>(Guid classIID)
		{
			ThrowIfNotInitialized();

			var supportsIID = typeof(TInterfaceType).GUID;
			var p = ServiceManager.GetService(ref classIID, ref supportsIID);

			return Wrap<TInterfaceType>(p, XpcomWrapApproach.DirectNoAddRef);
		}
		#endregion
		#region GetService(string contractID)
		/// <summary>
		/// Retrieves a service object by contract id.
		/// </summary>
		/// <param name="contractID">The contract id.</param>
		/// <returns>The service instance.</returns>
		public static object GetService(string contractID)
		{
			return GetService<nsISupports>(contractID);
		}

		/// <summary>
		/// Retrieves a service object by contract id.
		/// </summary>
		/// <param name="contractID">The contract id.</param>
		/// <typeparam name="TInterfaceType">The interface type.</typeparam>
		/// <returns>The service instance.</returns>
		public static TInterfaceType GetService<TInterfaceType>(string contractID)
		{
			ThrowIfNotInitialized();

			var iid = typeof(TInterfaceType).GUID;
			var iface = ServiceManager.GetServiceByContractID(contractID, ref iid);
			return Wrap<TInterfaceType>(iface, XpcomWrapApproach.DirectNoAddRef);
		}
		#endregion
		#endregion

		#region Component Registration Helpers
		internal static void RegisterFactory(Guid classID, string className, string contractID, nsIFactory factory)
		{
			ComponentRegistrar.RegisterFactory(ref classID, className, contractID, factory);
		}
		internal static void UnregisterFactory(Guid classID, nsIFactory factory)
		{
			ComponentRegistrar.UnregisterFactory(ref classID, factory);
		}
		#endregion

		#region String allocation helpers
		/// <summary>
		/// Allocates a string using the heap allocation scheme used by XPCOM for CString/WString types.
		/// You must manually free this pointer using <see cref="System.Runtime.InteropServices.Marshal.FreeCoTaskMem"/>.
		/// </summary>
		/// <param name="str">The string to allocate.</param>
		/// <returns>A pointer to the string.</returns>
		public static IntPtr AllocWString(string str)
		{
			// A null string gives IntPtr.Zero and allocates nothing.
			if (str == null) return IntPtr.Zero;

			// UTF-16 uses two bytes per char, plus two zero bytes for the terminator. For example,
			// "ab" needs 6 bytes. The array starts zeroed, so the terminator needs no explicit
			// write.
			var bytes = new Byte[(str.Length * 2) + 2];
			Encoding.Unicode.GetBytes(str, 0, str.Length, bytes, 0);

			// for reasons yet to be explained, this heap is not the same as that in Marshal.AllocCoTaskMem.
			// Marshal.AllocCoTaskMem seems to use the IMalloc from OLE; however Xpcom seems to use its own heap allocation mechanism,
			// which is documented in several places to be "nsMemory".
			IntPtr pBuffer = Environment.OSVersion.Platform == PlatformID.Win32NT ? AllocWin32(bytes.Length) : AllocMac64(bytes.Length);

			Marshal.Copy(bytes, 0, pBuffer, bytes.Length);
			return pBuffer;
		}
		#endregion
		#region QueryInterface
		/// <overloads>Queries an object for an interface.</overloads>
		/// <summary>
		/// Queries an object for an interface.
		/// </summary>
		/// <typeparam name="T">The requested interface.</typeparam>
		/// <param name="instance">The object to query.</param>
		/// <returns>An instance of the queried interface for the specified object, or <b>null</b> if
		/// not available.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="instance"/> is a null reference.</exception>
		/// <exception cref="ArgumentException">CCW or <see cref="T"/> is not an interface.</exception>
		public static T QueryInterface<T>(object instance)
		{
			if (instance == null) throw new ArgumentNullException("instance");
			// Value types are rejected, because only reference-type wrappers can carry an XPCOM
			// interface.
			if (!instance.GetType().IsClass) throw new ArgumentException("instance");

			// If the object already implements T, the marshaler is skipped entirely.
			if (instance is T) return (T)instance;
			return (T)QueryInterface(instance, typeof(T));
		}

		public static object QueryInterface(object instance, Type interfaceType)
		{
			// Unlike the generic overload, this one returns null for a null instance instead of
			// throwing.
			if (instance == null) return null;

			if (!instance.GetType().IsClass) throw new ArgumentException("instance");

			return XpcomMarshaler.QueryInterface(instance, interfaceType);
		}
		#endregion

		#region Wrap / Dispose
		/// <summary>
		/// Wraps the specified XPCOM interface pointer with its managed implementation.
		/// </summary>
		/// <typeparam name="T">The COM interface type to wrap the object in.</typeparam>
		/// <param name="pInterface">The interface pointer to wrap.</param>
		/// <param name="approach">The approach to use when wrapping the specified interface pointer.</param>
		/// <returns>An object representing the interface pointer.</returns>
		/// <exception cref="ArgumentException"><paramref name="pInterface"/> is null.</exception>
		public static T Wrap<T>(IntPtr pInterface, XpcomWrapApproach approach = XpcomWrapApproach.Default)
		{
			// The generic form throws on a null pointer, while the non-generic form returns null.
			if (pInterface == IntPtr.Zero) throw new ArgumentException("pInterface");
			return (T)Wrap(pInterface, typeof(T), approach);
		}

		/// <summary>
		/// Wraps the specified XPCOM interface pointer with its managed implementation.
		/// </summary>
		/// <param name="pInterface">The interface pointer to wrap.</param>
		/// <param name="interfaceType">The interface to query the pointer for.</param>
		/// <param name="approach">The approach to use when wrapping the specified interface pointer.</param>
		/// <returns>An object representing the interface pointer, or <b>NULL</b> if <paramref name="pInterface"/> is null.</returns>
		public static object Wrap(IntPtr pInterface, Type interfaceType, XpcomWrapApproach approach = XpcomWrapApproach.Default)
		{
			if (interfaceType == null) throw new ArgumentNullException("interfaceType");
			// The GUID is the IID sent to QueryInterface, so an interface without one cannot be
			// wrapped.
			if (!interfaceType.IsInterface || interfaceType.GUID == Guid.Empty) throw new ArgumentException("interfaceType");

			// null is null
			if (pInterface == IntPtr.Zero) return null;

			// delegate to the marshaler
			return XpcomMarshaler.Wrap(pInterface, interfaceType, approach);
		}
		#endregion

		#region QueryNativeInterface
		public static IntPtr QueryNativeInterface(object instance, Guid uid)
		{
			IntPtr output;
			Marshal.ThrowExceptionForHR(QueryNativeInterface(instance, uid, out output));
			return output;
		}

		public static int QueryNativeInterface(object instance, Guid uid, out IntPtr ppv)
		{
			// A null instance yields a null pointer with success, so ThrowExceptionForHR does not
			// throw for it.
			if (instance == null)
			{
				ppv = IntPtr.Zero;
				return NS_OK;
			}

			return XpcomMarshaler.QueryNativeInterface(instance, uid, out ppv);
		}
		#endregion

		#region Library base address
		static IntPtr _LibraryBaseAddress;
		public static IntPtr LibraryBaseAddress { get { return _LibraryBaseAddress; } }
		#endregion

		#region NewNativeLocalFile
		/// <summary>
		/// Creates a new native file using XPCOM.
		/// </summary>
		/// <param name="path">The path of the file to create.</param>
		/// <param name="followLinks">if set to <c>true</c> [follow links].</param>
		/// <returns>A pointer to the new nsIFile instance, or IntPtr.Zero.</returns>
		public static IntPtr NewNativeLocalFile(string path, bool followLinks)
		{
			IntPtr result;
			using (var newFile = new nsACString(path))
			{
				// A failed native call gives IntPtr.Zero, which callers must check. The native
				// string is released by the using block either way.
				if (NS_NewNativeLocalFile(newFile, followLinks, out result) != NS_OK)
					return IntPtr.Zero;
			}
			return result;
		}
		#endregion

		#region DLL imports
		[DllImport("kernel32", PreserveSig = true)]
		private static extern IntPtr LoadLibrary(
			[MarshalAs(UnmanagedType.LPStr)] string lpFileName);

		private struct dl_info
		{
			public IntPtr dli_fname;   /* Pathname of shared object that contains address */
            public IntPtr dli_fbase;      /* Address at which shared object is loaded */
            public IntPtr dli_sname;      /* Name of nearest symbol with address lower than addr */
            public IntPtr dli_saddr;      /* Exact address of symbol named in dli_sname */
        }

		/// <summary>
		/// Loads the specified shared library into the address space of the calling process.
		/// </summary>
		[DllImport("dl", PreserveSig = true, CharSet = CharSet.Ansi)]
		private static extern IntPtr dlopen(
			[MarshalAs(UnmanagedType.LPStr)] string path, int mode);

		/// <summary>
		/// Obtains the address of a symbol in a shared object or executable.
		/// </summary>
		[DllImport("dl", PreserveSig = true, CharSet = CharSet.Ansi)]
		private static extern IntPtr dlsym(IntPtr handle,
			[MarshalAs(UnmanagedType.LPStr)] string symbol);
		
		[DllImport("dl", PreserveSig = true, CharSet = CharSet.Ansi)]
		private static extern int dladdr(IntPtr addr, out dl_info info);

		/// <summary>
		/// Allocates CoTaskMem using Mozilla's allocator.
		/// </summary>
		[DllImport("mozglue", PreserveSig = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "malloc")]
		private static extern IntPtr AllocWin32(int size);

		/// <summary>
		/// Allocates memory using the C runtime allocator (Apple).
		/// </summary>
		[DllImport("libc", PreserveSig = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "malloc")]
		private static extern IntPtr AllocMac64(int size);

		[DllImport("xul", EntryPoint = "XRE_GetBootstrap", CallingConvention = CallingConvention.Cdecl, PreserveSig = true)]
		private static extern void XRE_GetBootstrap(out IntPtr pVal);
		#endregion DLL imports

		#region NS_* DLL Interop
		[UnmanagedFunctionPointer(CallingConvention.ThisCall)]
		internal delegate void NS_LogInit_Delegate(IntPtr pBootstrap);
		internal static NS_LogInit_Delegate NS_LogInit;
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate void LogModule_Init_Delegate(int argc, IntPtr argv);
		internal static LogModule_Init_Delegate LogModule_Init;
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate void profiler_init_Delegate(IntPtr aStackTop);
		internal static profiler_init_Delegate profiler_init;
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int NS_InitXPCOM2_Delegate(out IntPtr serviceManager, IntPtr binDirectory, IntPtr appFileLocationProvider);
		private static NS_InitXPCOM2_Delegate NS_InitXPCOM2;
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int NS_ShutdownXPCOM_Delegate(IntPtr serviceManager);
		private static NS_ShutdownXPCOM_Delegate NS_ShutdownXPCOM;
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int NS_NewNativeLocalFile_Delegate(nsACString path, [MarshalAs(UnmanagedType.U1)]bool followLinks, out IntPtr result);
		private static NS_NewNativeLocalFile_Delegate NS_NewNativeLocalFile;

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate int nsSubstring_ReleaseData_Delegate(IntPtr data, ushort flags);
		internal static nsSubstring_ReleaseData_Delegate nsSubstring_ReleaseData;

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate int nsTSubstring_Finalize_Delegate(IntPtr @this);
		internal static nsTSubstring_Finalize_Delegate nsTSubstring_Finalize;
		#endregion NS_* DLL Interop

		#region InitializeDllInterop
		/// <summary>
		/// Sets _LibraryBaseAddress and binds every native entry point. It must run before any of
		/// the NS_* delegates are called in Initialize.
		/// </summary>
		private static void InitializeDllInterop()
		{
			// get XUL base address
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				_LibraryBaseAddress = LoadLibrary("XUL");
				if (LibraryBaseAddress == IntPtr.Zero) throw new DllNotFoundException("XUL");
			}
			else
			{
				// The second argument is RTLD_NOW, so unresolved symbols fail here rather than at
				// first call. This path needs BinDirectory set, because Path.GetFullPath throws on
				// null.
				var lib = dlopen(Path.Combine(Path.GetFullPath(BinDirectory), "XUL"), 2);//RTLD_NOW 
				if (lib == IntPtr.Zero) throw new DllNotFoundException("XUL");
				// dlopen returns a handle, not a base address. dladdr on a known exported symbol
				// yields dli_fbase, the address where the image is mapped.
				var func = dlsym(lib, "XRE_GetBootstrap");
				var dlinfo = new dl_info();
				dladdr(func, out dlinfo);
				_LibraryBaseAddress = dlinfo.dli_fbase;
			}

			// Every offset below is relative to the library base and valid only for one exact
			// build of XUL. The assembly version is used as the guard, so both must change
			// together.
			if (Xpcom.Version != new Version(0x3d, 0, 1, 0))
				throw new Exception("This code only works with Firefox 61.0, it must be changed to support other versions.");
			else if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				// NS_LogInit is bound directly with ThisCall, while the others go through the
				// fastcall helper. On 64-bit both paths end in
				// Marshal.GetDelegateForFunctionPointer.
				NS_LogInit = (NS_LogInit_Delegate)Marshal.GetDelegateForFunctionPointer(IntPtr.Add(LibraryBaseAddress, (IntPtr.Size == 8 ? 0xD12C14 : 0xB6A305)), typeof(NS_LogInit_Delegate));
				LogModule_Init = (LogModule_Init_Delegate)GetDelegateForFastcallFunctionPointer(IntPtr.Add(LibraryBaseAddress, (IntPtr.Size == 8 ? 0xC10FB4 : 0xA52F20)), typeof(LogModule_Init_Delegate));
				profiler_init = (profiler_init_Delegate)GetDelegateForFastcallFunctionPointer(IntPtr.Add(LibraryBaseAddress, (IntPtr.Size == 8 ? 0x920B20 : 0x662B74)), typeof(profiler_init_Delegate));
				NS_InitXPCOM2 = (NS_InitXPCOM2_Delegate)GetDelegateForFastcallFunctionPointer(IntPtr.Add(LibraryBaseAddress, (IntPtr.Size == 8 ? 0x994748 : 0x93E8EF)), typeof(NS_InitXPCOM2_Delegate));
				NS_ShutdownXPCOM = (NS_ShutdownXPCOM_Delegate)GetDelegateForFastcallFunctionPointer(IntPtr.Add(LibraryBaseAddress, (IntPtr.Size == 8 ? 0x1074984 : 0x7CB388)), typeof(NS_ShutdownXPCOM_Delegate));
				NS_NewNativeLocalFile = (NS_NewNativeLocalFile_Delegate)GetDelegateForFastcallFunctionPointer(IntPtr.Add(LibraryBaseAddress, (IntPtr.Size == 8 ? 0xB117F8 : 0xB9C49D)), typeof(NS_NewNativeLocalFile_Delegate));
				nsSubstring_ReleaseData = (nsSubstring_ReleaseData_Delegate)GetDelegateForFastcallFunctionPointer(IntPtr.Add(LibraryBaseAddress, (IntPtr.Size == 8 ? 0x543450 : 0x529360)), typeof(nsSubstring_ReleaseData_Delegate));
			}
			else
			{
				// The non-Windows branch binds nsTSubstring_Finalize but not
				// nsSubstring_ReleaseData. The Windows branch binds the reverse, so the unbound
				// one stays null on each platform.
				NS_LogInit = (NS_LogInit_Delegate)Marshal.GetDelegateForFunctionPointer(IntPtr.Add(LibraryBaseAddress, 0x311FAE0), typeof(NS_LogInit_Delegate));
				LogModule_Init = (LogModule_Init_Delegate)GetDelegateForFastcallFunctionPointer(IntPtr.Add(LibraryBaseAddress, 0x378C0), typeof(LogModule_Init_Delegate));
				profiler_init = (profiler_init_Delegate)GetDelegateForFastcallFunctionPointer(IntPtr.Add(LibraryBaseAddress, 0x2ED2110), typeof(profiler_init_Delegate));
				NS_InitXPCOM2 = (NS_InitXPCOM2_Delegate)GetDelegateForFastcallFunctionPointer(IntPtr.Add(LibraryBaseAddress, 0xC8080), typeof(NS_InitXPCOM2_Delegate));
				NS_ShutdownXPCOM = (NS_ShutdownXPCOM_Delegate)GetDelegateForFastcallFunctionPointer(IntPtr.Add(LibraryBaseAddress, 0xC8A40), typeof(NS_ShutdownXPCOM_Delegate));
				NS_NewNativeLocalFile = (NS_NewNativeLocalFile_Delegate)GetDelegateForFastcallFunctionPointer(IntPtr.Add(LibraryBaseAddress, 0x6E350), typeof(NS_NewNativeLocalFile_Delegate));
				nsTSubstring_Finalize = (nsTSubstring_Finalize_Delegate)Marshal.GetDelegateForFunctionPointer(IntPtr.Add(LibraryBaseAddress, 0x23CF0), typeof(nsTSubstring_Finalize_Delegate));
			}
		}

		/// <summary>
		/// On 64-bit the entry point is wrapped directly. On 32-bit a small machine-code thunk is
		/// built so a cdecl-typed delegate can call a fastcall entry point. The thunk copies the
		/// first stack argument into ECX and the second into EDX, and pushes any further arguments
		/// again.
		/// </summary>
		static Delegate GetDelegateForFastcallFunctionPointer(IntPtr entryPoint, Type cdeclDelegateType)
		{
			if (IntPtr.Size == 8)
				return Marshal.GetDelegateForFunctionPointer(entryPoint, cdeclDelegateType);
			else
			{
				// The bytes are assembled in order. The four call-target bytes are left as
				// placeholders and are patched once the thunk's final address is known.
				var thunk = new System.Collections.Generic.List<byte>();
				int paramCount = cdeclDelegateType.GetMethod("Invoke").GetParameters().Length;
				// With zero parameters, no registers are loaded. With one parameter, only ECX is
				// loaded.
				if (paramCount > 0)
				{
					thunk.AddRange(new byte[] { 0x8B, 0x4C, 0x24, 0x04 }); // mov ecx,dword ptr [ESP+4]
					if (paramCount > 1)
					{
						thunk.AddRange(new byte[] { 0x8B, 0x54, 0x24, 0x08 }); // mov edx,dword ptr [ESP+8]
						// Each remaining argument is re-pushed so the callee sees it above the new
						// return address. When paramCount is 2 or less, this loop runs zero times.
						for (int i = 0; i < paramCount - 2; i++)
							thunk.AddRange(new byte[] { 0xFF, 0x74, 0x24, (byte)(0x0C + i * 4) }); // push dword ptr [ESP+0x0C+i*4]
					}
				}
				// This is the index of the rel32 field, one byte past the E8 opcode. With 3
				// parameters, the prefix is 12 bytes, so the field sits at index 13.
				int callOffset = thunk.Count + 1;
				thunk.AddRange(new byte[] { 0xE8, 0xCC, 0xCC, 0xCC, 0xCC }); // call <entrypoint>
				// The pops undo the re-pushed arguments, so the thunk returns with ESP where the
				// cdecl caller expects it. ECX is used only as a scratch register here.
				for (int i = 0; i < paramCount - 2; i++)
					thunk.Add(0x59); // pop ecx
				thunk.Add(0xC3); // ret
				// The rel32 can only be computed after the thunk has a real address, so allocation
				// comes before patching.
				var thunkAddress = Skybound.XBrowse.Mozilla.ManualMarshaling.XpcomThunk.Allocate(thunk.Count);
				// A near call's displacement is measured from the end of the 5-byte call
				// instruction, which is thunk start + callOffset + 4. The pointer-to-int casts are
				// valid only because this branch runs only when pointers are 4 bytes.
				var callDistance = (int)entryPoint - ((int)thunkAddress + callOffset + 4);
				// Writes the displacement little-endian, lowest byte first.
				thunk[callOffset] = (byte)(callDistance & 0xFF);
				thunk[callOffset + 1] = (byte)((callDistance >> 8) & 0xFF);
				thunk[callOffset + 2] = (byte)((callDistance >> 16) & 0xFF);
				thunk[callOffset + 3] = (byte)((callDistance >> 24) & 0xFF);
				Skybound.XBrowse.Mozilla.ManualMarshaling.XpcomThunk.Write(thunkAddress, thunk.ToArray());

				return Marshal.GetDelegateForFunctionPointer(thunkAddress, cdeclDelegateType);
			}
		}
		#endregion
	}
}
