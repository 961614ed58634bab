// Stand-in of the macOS host API (Xamarin.Mac) for building off the Mac: only the members that
// the project's code uses, with plain bodies. It is not a working macOS.
using System;
using System.Reflection;
using Foundation;

namespace ObjCRuntime
{
	public class Class
	{
		public Class(string name) { Name = name; }

		public string Name { get; private set; }
		public IntPtr Handle { get { return IntPtr.Zero; } }

		public static IntPtr GetHandle(string name) { return IntPtr.Zero; }
	}

	public class Selector
	{
		public Selector(string name) { Name = name; }

		public string Name { get; private set; }
		public IntPtr Handle { get { return IntPtr.Zero; } }

		public static IntPtr GetHandle(string name) { return IntPtr.Zero; }
		public static Selector FromHandle(IntPtr handle) { return null; }
	}

	public static class Runtime
	{
		public static NSObject GetNSObject(IntPtr ptr) { return null; }
		public static T GetNSObject<T>(IntPtr ptr) where T : NSObject { return null; }
		public static void RegisterAssembly(Assembly a) { }
	}

	public static class Dlfcn
	{
		public static IntPtr dlopen(string path, int mode) { return IntPtr.Zero; }
	}
}
