using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Skybound.XBrowse.Mozilla.ManualMarshaling
{
	/// <summary>
	/// Executable memory for the small machine-code thunks that Xpcom builds.
	/// </summary>
	internal static class XpcomThunk
	{
		public static IntPtr Allocate(int size)
		{
			IntPtr address;
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				address = VirtualAlloc(IntPtr.Zero, new UIntPtr((uint)size), 0x3000 /* MEM_COMMIT | MEM_RESERVE */, 0x40 /* PAGE_EXECUTE_READWRITE */);
			}
			else
			{
				// MAP_PRIVATE | MAP_ANON; MAP_ANON is 0x1000 on the Mac and 0x20 on Linux.
				int flags = 0x02 | (File.Exists("/usr/lib/libSystem.dylib") ? 0x1000 : 0x20);
				address = mmap(IntPtr.Zero, new UIntPtr((uint)size), 0x7 /* PROT_READ | PROT_WRITE | PROT_EXEC */, flags, -1, IntPtr.Zero);
				if (address == new IntPtr(-1))
					address = IntPtr.Zero;
			}

			if (address == IntPtr.Zero)
				throw new OutOfMemoryException("Could not allocate executable memory for a thunk.");
			return address;
		}

		public static void Write(IntPtr address, byte[] code)
		{
			Marshal.Copy(code, 0, address, code.Length);
		}

		[DllImport("kernel32", SetLastError = true)]
		static extern IntPtr VirtualAlloc(IntPtr lpAddress, UIntPtr dwSize, uint flAllocationType, uint flProtect);

		[DllImport("libc", SetLastError = true)]
		static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);
	}
}
