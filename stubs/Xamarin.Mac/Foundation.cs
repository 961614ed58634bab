// Stand-in of the macOS host API (Xamarin.Mac) for building off the Mac: only the members that
// the project's code uses, with plain bodies. It is not a working macOS.
using System;
using CoreGraphics;
using ObjCRuntime;

namespace Foundation
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class RegisterAttribute : Attribute
	{
		public RegisterAttribute(string name) { Name = name; }

		public string Name { get; set; }
	}

	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property)]
	public sealed class ExportAttribute : Attribute
	{
		public ExportAttribute(string selector) { Selector = selector; }

		public string Selector { get; set; }
	}

	[AttributeUsage(AttributeTargets.Assembly)]
	public sealed class LinkerSafeAttribute : Attribute
	{
	}

	public class NSObject : IDisposable
	{
		public NSObject() { }
		public NSObject(IntPtr handle) { Handle = handle; }

		public IntPtr Handle { get; protected set; }
		public Class Class { get { return new Class(GetType().Name); } }
		public virtual string Description { get { return ToString(); } }

		/// <summary>
		/// Always false here, where Xamarin.Mac asks the Objective-C object whether it implements
		/// the selector.
		/// </summary>
		public virtual bool RespondsToSelector(Selector sel) { return false; }

		public virtual NSObject ValueForKey(NSString key) { return null; }
		public virtual void SetValueForKey(NSObject value, NSString key) { }

		/// <summary>
		/// Both methods drop the action without running it, where Xamarin.Mac runs it on the main
		/// thread.
		/// </summary>
		public void BeginInvokeOnMainThread(Action action) { }
		public void InvokeOnMainThread(Action action) { }

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing) { Handle = IntPtr.Zero; }
	}

	public class NSCoder : NSObject
	{
	}

	public class NSString : NSObject
	{
		readonly string Value;

		public NSString(string str) { Value = str; }

		public static IntPtr CreateNative(string str) { return IntPtr.Zero; }

		public void DrawInRect(CGRect rect, AppKit.NSStringAttributes attributes) { }

		public override string ToString() { return Value; }

		public static implicit operator string(NSString str) { return str == null ? null : str.Value; }
		public static explicit operator NSString(string str) { return str == null ? null : new NSString(str); }
	}

	public class NSData : NSObject
	{
		public nuint Length { get; private set; }
		public IntPtr Bytes { get; private set; }

		/// <summary>
		/// Only Length is set and Bytes stays zero, where Xamarin.Mac copies the array into native
		/// memory.
		/// </summary>
		public static NSData FromArray(byte[] buffer) { return new NSData { Length = (nuint)buffer.Length }; }

		public bool Save(string file, bool auxiliaryFile) { return false; }
	}

	public class NSNumber : NSObject
	{
		public static NSNumber FromObject(object value) { return new NSNumber(); }
	}

	public class NSArray : NSObject
	{
		public static NSArray FromStrings(params string[] items) { return new NSArray(); }
	}

	public class NSDictionary : NSObject
	{
	}

	public class NSMutableDictionary : NSDictionary
	{
		public NSObject this[NSString key] { get { return ValueForKey(key); } set { SetValueForKey(value, key); } }
	}

	public class NSDate : NSObject
	{
		public static NSDate DistantPast { get { return new NSDate(); } }
	}

	public class NSUrl : NSObject
	{
		public NSUrl(string urlString) { AbsoluteString = urlString; }
		/// <summary>
		/// The path is prefixed as it stands and isDir is ignored, where Xamarin.Mac escapes the
		/// path and marks a folder with a trailing slash.
		/// </summary>
		public NSUrl(string path, bool isDir) { AbsoluteString = "file://" + path; }

		public string AbsoluteString { get; private set; }

		public override string ToString() { return AbsoluteString; }
	}

	public enum NSUrlRequestCachePolicy : ulong { UseProtocolCachePolicy, ReloadIgnoringLocalCacheData }

	public class NSUrlRequest : NSObject
	{
		public NSUrlRequest(NSUrl url) { Url = url; }
		public NSUrlRequest(NSUrl url, NSUrlRequestCachePolicy cachePolicy, double timeoutInterval) { Url = url; }

		public NSUrl Url { get; private set; }
	}

	public struct NSRange
	{
		public nint Location;
		public nint Length;

		public NSRange(nint start, nint len) { Location = start; Length = len; }
	}

	public enum NSStringEncoding : ulong { UTF16LittleEndian = 0x94000100 }

	public class NSAttributedString : NSObject
	{
		protected string Text;

		public NSAttributedString(string str) { Text = str; }
		public NSAttributedString(string str, AppKit.NSStringAttributes attributes) : this(str) { }

		public nint Length { get { return Text.Length; } }
		public IntPtr LowLevelValue { get { return IntPtr.Zero; } }
		public CGSize Size { get { return CGSize.Empty; } }

		public void DrawInRect(CGRect rect) { }
		public void DrawString(CGRect rect, AppKit.NSStringDrawingOptions options) { }
	}

	public class NSMutableAttributedString : NSAttributedString
	{
		public NSMutableAttributedString(string str) : base(str) { }

		public void Replace(NSRange range, string newValue) { Text = Text.Remove((int)range.Location, (int)range.Length).Insert((int)range.Location, newValue); }
		public void AddAttribute(NSString attributeName, NSObject value, NSRange range) { }
		public void SetAttributes(NSDictionary attributes, NSRange range) { }
	}

	public class NSUndoManager : NSObject
	{
		public void Undo() { }
		public void Redo() { }
	}

	public static class NSThread
	{
		/// <summary>
		/// Always false here, unlike Xamarin.Mac, which reports true on the main thread.
		/// </summary>
		public static bool IsMain { get { return false; } }
	}

	public class NSRunLoop : NSObject
	{
		public static readonly NSString NSDefaultRunLoopMode = new NSString("kCFRunLoopDefaultMode");

		public static NSRunLoop Main { get; } = new NSRunLoop();
		public static NSRunLoop Current { get { return Main; } }

		public NSDate LimitDateForMode(NSString mode) { return null; }
	}

	public class NSUserDefaults : NSObject
	{
		public static NSUserDefaults StandardUserDefaults { get; } = new NSUserDefaults();

		public string StringForKey(string defaultName) { return null; }
		public bool BoolForKey(string defaultName) { return false; }
		public void SetString(string value, string defaultName) { }
		public void SetBool(bool value, string defaultName) { }
		public void RemoveObject(string defaultName) { }
	}

	public class NSBundle : NSObject
	{
		public static NSBundle FromPath(string path) { return null; }
	}

	public class NSAppleEventDescriptor : NSObject
	{
	}

	public enum AEEventClass : uint { }

	public enum AEEventID : uint { }

	public class NSAppleEventManager : NSObject
	{
		public static NSAppleEventManager SharedAppleEventManager { get; } = new NSAppleEventManager();

		public void SetEventHandler(NSObject handler, Selector handleEventSelector, AEEventClass eventClass, AEEventID eventID) { }
	}
}
