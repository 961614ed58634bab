/*
 * Checks the Mozilla engine binding without the native engine. The interop tests emit a cdecl
 * calli stub and call managed objects through the vtables of pointers from
 * Xpcom.QueryNativeInterface, passing unmanaged memory as native code would. The tests set static
 * state (XBrowsePlatform.Current, Xpcom.BinDirectory, the one-time factory setup), and the xUnit
 * collection keeps its tests from running in parallel.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Skybound.XBrowse;
using Skybound.XBrowse.Mozilla;
using Skybound.XBrowse.Mozilla.XpcomInterop;
using Xunit;

namespace Skybound.Tests.XBrowseMozilla
{
	/// <summary>
	/// An IUnknown interface: its vtable begins with the three IUnknown slots, so SetTitle is slot
	/// 3.
	/// </summary>
	[ComImport, Guid("6f0b1c2e-1111-4a2b-9c3d-0123456789ab"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ITitleSink
	{
		void SetTitle(nsAString title);
	}

	public class TitleSink : ITitleSink
	{
		public string Title;

		public void SetTitle(nsAString title)
		{
			Title = title.ToString();
		}
	}

	[Collection("XBrowsePlatform")]
	public class MozillaTests
	{
		[Fact]
		public void PreferencesFileLoadsValuesByType()
		{
			string path = Path.GetTempFileName();
			// Covers the parser's rules: the # line and the trailing line comment are skipped, the
			// entry inside the block comment is not read, single quotes work for names, and the
			// escapes decode to quote marks and é.
			File.WriteAllText(path, "# prefs\nuser_pref(\"t.bool\", true);\nuser_pref(\"t.int\", -42); // note\n/* user_pref(\"t.off\", 1); */\nuser_pref('t.str', \"a \\\"b\\\" \\u00e9\");\n");
			MozPreferences.Load(path);

			Assert.Equal(true, MozPreferences.User["t.bool"]);
			Assert.Equal(-42, MozPreferences.User["t.int"]);
			Assert.Equal("a \"b\" \u00e9", MozPreferences.User["t.str"]);
			Assert.Null(MozPreferences.User["t.off"]);
		}

		[Fact]
		public void ManualMarshalerRoundTripsStringThroughEngineString()
		{
			var sink = new TitleSink();
			IntPtr pInterface = Xpcom.QueryNativeInterface(sink, typeof(ITitleSink).GUID);
			// The interface's first word points to its vtable; slot 3 is at byte offset 3 *
			// IntPtr.Size, 24 on 64-bit.
			IntPtr setTitle = Marshal.ReadIntPtr(Marshal.ReadIntPtr(pInterface), 3 * IntPtr.Size);

			// Calls the vtable slot as the engine would: a native call with a pointer to the string.
			var call = new DynamicMethod("CallSlot", typeof(int), new[] { typeof(IntPtr), typeof(IntPtr), typeof(IntPtr) }, typeof(MozillaTests).Module);
			var il = call.GetILGenerator();
			il.Emit(OpCodes.Ldarg_0);
			il.Emit(OpCodes.Ldarg_1);
			il.Emit(OpCodes.Ldarg_2);
			// calli takes the last argument as the function pointer, so the slot gets the
			// interface and string pointers and returns an int status, 0 on success.
			il.EmitCalli(OpCodes.Calli, CallingConvention.Cdecl, typeof(int), new[] { typeof(IntPtr), typeof(IntPtr) });
			il.Emit(OpCodes.Ret);

			// The string as the engine lays it out: its data, its length, and no flags (the engine doesn't own the data).
			var text = "Grüße, \u2713";
			IntPtr data = Marshal.StringToHGlobalUni(text);
			// A data pointer, a 32-bit length at offset IntPtr.Size and 32-bit flags after it:
			// offsets 0, 8 and 12, 16 bytes, on 64-bit.
			IntPtr title = Marshal.AllocHGlobal(IntPtr.Size + 8);
			Marshal.WriteIntPtr(title, data);
			Marshal.WriteInt32(title, IntPtr.Size, text.Length);
			Marshal.WriteInt32(title, IntPtr.Size + 4, 0);
			try
			{
				Assert.Equal(0, (int)call.Invoke(null, new object[] { pInterface, title, setTitle }));
			}
			finally
			{
				Marshal.FreeHGlobal(title);
				Marshal.FreeHGlobal(data);
			}
			// Checked after the buffers are freed, so the sink must keep its own copy of the text.
			Assert.Equal("Grüße, \u2713", sink.Title);
		}

		[Fact]
		public async Task CreatingBrowseViewWithoutEngineFailsWithOwnError()
		{
			Xpcom.BinDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
			XBrowsePlatform.Current = new LocalPlatform();
			if (!XBrowseFactory.IsInitialized)
				XBrowseFactory.Initialize(new[] { Xpcom.BrowserFactoryIdentity }, new[] { typeof(MozBrowseView) });

			XBrowseFactory factory = null;
			// The assertion inside the using block passes only if the callback reports the
			// registered factory during this call.
			using (XBrowseFactory.ObserveRegisteredFactories(f => { if (f.Identity == Xpcom.BrowserFactoryIdentity) factory = f; }))
				Assert.NotNull(factory);

			var error = await Assert.ThrowsAsync<TargetInvocationException>(() => factory.CreateView(new XBrowseViewCreateParams { Identity = Xpcom.BrowserFactoryIdentity, Width = 10, Height = 10 }));
			// The reflection wrapper holds the missing-library error, whose message is the library
			// name XUL.
			Assert.Equal("XUL", Assert.IsType<DllNotFoundException>(error.InnerException).Message);
		}

		[Fact]
		public void PromptConfirmCheckAnswersEngineWithStatusAndChoice()
		{
			XBrowsePlatform.Current = new ConfirmingPlatform();
			var assembly = typeof(Xpcom).Assembly;
			var prompt = Activator.CreateInstance(assembly.GetType("Skybound.XBrowse.Mozilla.MozPromptService"), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { null }, null);
			IntPtr pInterface = Xpcom.QueryNativeInterface(prompt, assembly.GetType("Skybound.XBrowse.Mozilla.XpcomInterop.nsIPrompt").GUID);
			// confirmCheck is slot 6, byte offset 48 on 64-bit.
			IntPtr confirmCheck = Marshal.ReadIntPtr(Marshal.ReadIntPtr(pInterface), 6 * IntPtr.Size);

			// Calls the slot as the engine would: the strings, the check state and the answer's slot.
			var call = new DynamicMethod("CallSlot", typeof(int), new[] { typeof(IntPtr), typeof(IntPtr), typeof(IntPtr), typeof(IntPtr), typeof(IntPtr), typeof(IntPtr), typeof(IntPtr) }, typeof(MozillaTests).Module);
			var il = call.GetILGenerator();
			// All seven arguments are loaded; calli takes the seventh as the function pointer.
			for (short i = 0; i < 7; i++)
				il.Emit(OpCodes.Ldarg, i);
			il.EmitCalli(OpCodes.Calli, CallingConvention.Cdecl, typeof(int), new[] { typeof(IntPtr), typeof(IntPtr), typeof(IntPtr), typeof(IntPtr), typeof(IntPtr), typeof(IntPtr) });
			il.Emit(OpCodes.Ret);

			IntPtr text = Marshal.StringToHGlobalUni("Go on?");
			// Byte 0 is the check state and byte 1 takes the answer; the 16-bit zero clears both.
			IntPtr states = Marshal.AllocHGlobal(2);
			Marshal.WriteInt16(states, 0);
			try
			{
				Assert.Equal(0, (int)call.Invoke(null, new object[] { pInterface, text, text, IntPtr.Zero, states, states + 1, confirmCheck }));
				// ConfirmingPlatform's answer of 1 is written as 1 into the answer byte.
				Assert.Equal(1, Marshal.ReadByte(states, 1));
			}
			finally
			{
				Marshal.FreeHGlobal(states);
				Marshal.FreeHGlobal(text);
			}
		}

		/// <summary>
		/// A platform whose confirmations are answered with the first button.
		/// </summary>
		class ConfirmingPlatform : LocalPlatform
		{
			public override int ShowConfirmDialog(XBrowseConfirmArgs args) { return 1; }
		}

		/// <summary>
		/// A platform whose engines need no archive.
		/// </summary>
		class LocalPlatform : XBrowsePlatform
		{
			/// <summary>
			/// No archive, size or hash is needed; every dialog throws, so reaching one fails the
			/// test.
			/// </summary>
			public override string GetFactoryArchivePath(string identity) { return null; }
			public override IXBrowseControl CreateBrowseControl() { throw new NotSupportedException(); }
			public override long GetFactoryFileSize(string identity) { return 0; }
			public override byte[] GetFactoryMD5(string identity) { return new byte[0]; }
			public override int ShowConfirmDialog(XBrowseConfirmArgs args) { throw new NotSupportedException(); }
			public override bool ShowPromptDialog(XBrowsePromptArgs args) { throw new NotSupportedException(); }
			public override bool ShowAuthenticationDialog(XBrowseAuthenticationArgs args) { throw new NotSupportedException(); }
		}
	}
}
