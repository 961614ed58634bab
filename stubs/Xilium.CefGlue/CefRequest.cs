// Stand-in of the Xilium.CefGlue binding (the Chrome engine's .NET binding). The native engine is
// not rebuilt: this holds only the members that Skybound.XBrowse.Chrome calls, with plain bodies.
using System.IO;

namespace Xilium.CefGlue
{
	public sealed class CefRequest
	{
		public CefPostData PostData { get; set; }
	}

	public sealed class CefPostData
	{
		/// <summary>
		/// No elements here, where CefGlue lists the parts of the request body.
		/// </summary>
		public CefPostDataElement[] GetElements() { return new CefPostDataElement[0]; }
	}

	public sealed class CefPostDataElement
	{
		public long BytesCount { get; set; }

		/// <summary>
		/// Empty even when BytesCount is set, unlike CefGlue.
		/// </summary>
		public byte[] GetBytes() { return new byte[0]; }
	}

	public sealed class CefResponse
	{
		public int Status { get; set; }

		public string StatusText { get; set; }

		public string MimeType { get; set; }
	}

	public sealed class CefCookie
	{
	}

	public sealed class CefCallback
	{
		public void Continue() { }
	}

	public abstract class CefSchemeHandlerFactory
	{
		protected abstract CefResourceHandler Create(CefBrowser browser, CefFrame frame, string schemeName, CefRequest request);
	}

	public abstract class CefResourceHandler
	{
		protected abstract bool ProcessRequest(CefRequest request, CefCallback callback);

		protected abstract void GetResponseHeaders(CefResponse response, out long responseLength, out string redirectUrl);

		protected abstract bool ReadResponse(Stream response, int bytesToRead, out int bytesRead, CefCallback callback);

		protected abstract bool CanGetCookie(CefCookie cookie);

		protected abstract bool CanSetCookie(CefCookie cookie);

		protected abstract void Cancel();
	}
}
