/*
 * Serves a byte array to XPCOM as a non-blocking input stream, with one read cursor that both Read
 * and ReadSegments advance until Available reaches zero.
 */
using System;
using System.Runtime.InteropServices;
using Skybound.XBrowse.Mozilla.XpcomInterop;

namespace Skybound.XBrowse.Mozilla
{
	/// <summary>
	/// Implements a stream that is backed by a byte array.
	/// </summary>
	internal class ByteArrayInputStream : nsIInputStream
	{
		private byte[] Data;
		private int Position;

		private ByteArrayInputStream(byte[] data)
		{
			Data = data;
		}

		public static ByteArrayInputStream Create(byte[] data)
		{
			if (data != null)
				return new ByteArrayInputStream(data);

			return null;
		}

		public void Close()
		{
		}

		public long Available()
		{
			return Data.Length - Position;
		}

		public int Read(IntPtr aBuf, uint aCount)
		{
			// Clamps the request to the bytes left; for example, with 10 bytes, Position 8 and
			// aCount 5, nRead is 2 and Available then returns 0.
			int nRead = (int)Math.Min(aCount, Available());

			if (nRead > 0)
			{
				Marshal.Copy(Data, Position, aBuf, nRead);
				Position += nRead;
			}

			return nRead;
		}
		
		public unsafe int ReadSegments(IntPtr aWriter, IntPtr aClosure, uint aCount)
		{
			int nRead = (int)Math.Min(aCount, Available());
			int nWritten = 0;

			if (nRead > 0)
			{
				nsWriteSegmentFun writer = (nsWriteSegmentFun)Marshal.GetDelegateForFunctionPointer(aWriter, typeof(nsWriteSegmentFun));
				// Pins the array so the writer callback gets a stable pointer; the cursor then
				// moves by nWritten, which the writer reports, rather than by nRead.
				fixed (byte* pData = &Data[Position])
				{
					writer(this, aClosure, new IntPtr(pData), 0, nRead, out nWritten);
				}

				Position += nWritten;
			}

			return nWritten;
		}
		
		public bool IsNonBlocking()
		{
			return true;
		}
	}
}
