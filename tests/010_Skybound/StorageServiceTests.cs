/*
 * Exercises the storage services chosen by URI scheme: the local file service over a temporary
 * folder, decoding of URI fragments into name–value pairs, and the HTTP service against a loopback
 * HttpListener that demands Basic authentication. Connections are used only inside
 * UsingConnectionReferenceAsync callbacks. For HTTP, a subscribed StorageObserver supplies the
 * credential when the server answers 401.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Skybound.Responsive.DocumentModel;
using Skybound.Responsive.Storage;
using Xunit;

namespace Skybound.Tests.Base
{
	public class StorageServiceTests
	{
		[Fact]
		public async Task LocalServiceListsReadsAndWritesFiles()
		{
			var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "a.css"), "a{}");
			var service = StorageService.FromScheme("file");
			Assert.Same(StorageService.Local, service);

			await service.UsingConnectionReferenceAsync(new Uri(dir), CancellationToken.None, async connection =>
			{
				var b = Path.Combine(dir, "b.css");
				// With the last argument false, an upload succeeds for a new file and returns
				// false for an existing one. The download shows the first content stays in place.
				Assert.True(await connection.UploadFile(b, Encoding.UTF8.GetBytes("b{}"), false));
				Assert.False(await connection.UploadFile(b, Encoding.UTF8.GetBytes("c{}"), false));
				Assert.Equal("b{}", Encoding.UTF8.GetString(await connection.DownloadFile(b)));
				Assert.True(await connection.ItemExists(b));
				var items = await connection.GetItems(dir, null);
				// Only file items are compared, and they are sorted first, so listing order and
				// other item kinds do not affect the check.
				Assert.Equal(new[] { "a.css", "b.css" }, items.Where(i => i.Kind == StorageItemKind.File).Select(i => i.FileName).OrderBy(n => n));
				return true;
			});
			Directory.Delete(dir, true);
		}

		[Fact]
		public void FragmentWithRepeatedNameDecodesToLastValue()
		{
			// The fragment is decoded as percent-encoded name–value pairs; X appears twice and the
			// later value wins.
			var pairs = new Uri("http://example.com/a.css#Accept=text%2Fcss&X=1&X=2").DecodeFragment();
			Assert.Equal("text/css", pairs["Accept"]);
			Assert.Equal("2", pairs["X"]);
		}

		[Fact]
		public async Task HttpServiceAsksForCredentialOn401AndReadsFile()
		{
			// Binding to port 0 lets the system pick a free loopback port, which is released again
			// so HttpListener can take it.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			var server = new HttpListener();
			server.Prefixes.Add($"http://127.0.0.1:{port}/");
			server.Start();
			// The server loop runs on a pool thread and answers requests one at a time until the
			// listener is closed.
			_ = Task.Run(() =>
			{
				while (true)
				{
					var context = server.GetContext();
					// Any request without exactly this Authorization header gets 401 with a Basic
					// challenge. A matching request gets the stylesheet body.
					var expected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:secret"));
					if (context.Request.Headers["Authorization"] != expected)
					{
						context.Response.StatusCode = 401;
						context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"test\"");
					}
					else
					{
						var body = Encoding.UTF8.GetBytes("p{color:red}");
						context.Response.OutputStream.Write(body, 0, body.Length);
					}
					context.Response.Close();
				}
			});

			var url = new Uri($"http://127.0.0.1:{port}/style.css");
			var service = StorageService.FromScheme(url.Scheme);
			StorageCredentialEventArgs asked = null;
			// The observer answers the credential request for this URL by setting e.Credential.
			// The event arguments are kept so the status and the attempt flag can be checked
			// afterwards.
			var observer = new StorageObserver(url, credentialRequired: (s, e) =>
			{
				asked = e;
				e.Credential = new NetworkCredential("user", "secret");
				return Task.FromResult(0);
			});
			byte[] data;
			// The subscription lasts only for the download, which is when the 401 makes the
			// service ask the observer.
			using (await service.SubscribeAsync(observer))
				data = await service.UsingConnectionReferenceAsync(url, CancellationToken.None, connection => connection.DownloadFile(url.ToString()));
			server.Close();

			Assert.Equal("p{color:red}", Encoding.UTF8.GetString(data));
			Assert.Equal(HttpStatusCode.Unauthorized, asked.Status);
			// The first unauthenticated request is the one that failed, so the observer is told it
			// is the first attempt.
			Assert.True(asked.FirstAttempt);
		}
	}
}
