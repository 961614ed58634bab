using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Skybound.ApplicationServices;
using Skybound.Responsive.DocumentModel;

namespace Skybound.Responsive.Storage
{
	/// <summary>
	/// Downloads files over HTTP(S) and treats a URI as existing when a HEAD request succeeds;
	/// headers come from name/value pairs in the origin URI's fragment.
	/// </summary>
	public class HttpStorageConnection : StorageConnection
	{
		/// <summary>
		/// WebClient that asks for gzip/deflate responses and accepts one certificate by hash after
		/// the user approves it.
		/// </summary>
		private class WebClientCompressed : WebClient
		{
			public string CertHash { get; private set; }
		
			public string AllowedCertHash { get; set; }

			protected override WebRequest GetWebRequest(Uri address)
			{
				WebRequest req = base.GetWebRequest(address);

				// enable decompression if it's a standard web request
				if (req is HttpWebRequest)
				{
					// Cleared on every request so a hash left from an earlier attempt can't
					// trigger another certificate prompt.
					CertHash = null;
					(req as HttpWebRequest).AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
					(req as HttpWebRequest).ServerCertificateValidationCallback = (sender, certificate, chain, sslErrors) =>
					{
						if (sslErrors == System.Net.Security.SslPolicyErrors.None) return true;
						string certHash = certificate.GetCertHashString();
						if (certHash == AllowedCertHash)
						{
							// cert was explicitly allowed, all good
							return true;
						}
						// Recorded only when validation fails, so the caller knows which
						// certificate to offer the user for approval.
						CertHash = certHash;
						return false;
					};
				}

				return req;
			}
		}
		
		public HttpStorageConnection(StorageService service, Uri originUri) :
			base(service, originUri)
		{ }

		/// <summary>
		/// Retries the same download after each proxy login, site login or certificate approval,
		/// and stops when data arrives, the user declines, or the token is cancelled.
		/// </summary>
		protected override async Task<byte[]> DownloadFileOverride(string path, CancellationToken cancellationToken)
		{
			// create a web client we can use
			WebClientCompressed webClient = new WebClientCompressed();
			webClient.Encoding = System.Text.Encoding.UTF8;
			webClient.DownloadProgressChanged += (s, e) =>
			{
				OnProgressUpdated(new StorageProgressEventArgs(path, e.BytesReceived, e.TotalBytesToReceive, OriginUri, this));
			};

			// pull out all headers and apply to client
			var headerMap = new Dictionary<string, string>();
			// Fragment pairs are copied first so the User-Agent set below overrides any fragment
			// value with that name.
			foreach (var pair in OriginUri.DecodeFragment())
			{
				headerMap[pair.Key] = pair.Value;
			}

			// set the user agent
			if (Platform.OS == PlatformOS.Windows && path.Contains("://fonts.googleapis.com/css?"))
			{
				//we need to pretend we are IE11 in order to get back for font formats:
				//https://developers.google.com/fonts/docs/getting_started
				headerMap["User-Agent"] = "Mozilla/5.0 (Windows NT 6.1; WOW64; Trident/7.0; rv:11.0) like Gecko";
			}
			else
			{
				headerMap["User-Agent"] = AppInfo.ProductName + "/" + AppInfo.ProductVersion;
			}

			// local function to determine if cancel has been requested
			Int32 cancelled = 0;
			// CancelAsync makes the pending download throw, so this flag is what tells a
			// cancellation apart from a real error.
			cancellationToken.Register(() => Interlocked.CompareExchange(ref cancelled, 1, 0));
			cancellationToken.Register(webClient.CancelAsync);

			// we try multiple times (like for credentials)
			StorageCredentialEventArgs proxyCredentialEvent = null;
			StorageCredentialEventArgs authCredentialEvent = null;

			// extract the URI for the url
			Uri sourceUri;
			// The fragment carries headers and must not be sent, so it is stripped; a path that
			// isn't absolute gives null.
			sourceUri = Uri.TryCreate(path, UriKind.Absolute, out sourceUri) ? sourceUri.RemoveFragment() : null;

			byte[] data = null;
			// Each continue below restarts the request with the new credentials or approved hash,
			// and the headers are applied again.
			while (data == null)
			{
				// apply all headers
				foreach (var pair in headerMap)
				{
					webClient.Headers[pair.Key] = pair.Value;
				}

				// attempt to download
				Exception exception = null;
				try { data = await webClient.DownloadDataTaskAsync(sourceUri); }
				catch (Exception e) { exception = e; }

				// refresh current value
				Thread.MemoryBarrier();

				// abort if it's cancelled
				if (cancelled == 1) return null;

				// if it wasn't an expected exception, then throw it
				if (exception as WebException != null)
				{
					WebException e = exception as WebException;
					WebExceptionStatus status = e.Status;
					HttpWebResponse response = e.Response as HttpWebResponse;
					HttpStatusCode statusCode = 0;
					if (e.Status == WebExceptionStatus.ProtocolError && response != null)
					{
						statusCode = (e.Response as HttpWebResponse).StatusCode;
						if (statusCode == HttpStatusCode.ProxyAuthenticationRequired)
						{
							// The third argument is true only on the first prompt; on a retry the
							// credential that was rejected is passed back.
							proxyCredentialEvent = new StorageCredentialEventArgs(webClient.Proxy.GetProxy(sourceUri), (Object) statusCode, proxyCredentialEvent == null,
								proxyCredentialEvent == null ? null : proxyCredentialEvent.Credential, OriginUri, this);
							await OnCredentialRequired(proxyCredentialEvent);

							// auth cancelled?
							if (proxyCredentialEvent.Credential != null)
							{ webClient.Proxy.Credentials = proxyCredentialEvent.Credential; continue; }
							else
							{ proxyCredentialEvent = null; }

						}
						else if (statusCode == HttpStatusCode.Unauthorized)
						{
							authCredentialEvent = new StorageCredentialEventArgs(sourceUri, (Object) statusCode, authCredentialEvent == null,
								authCredentialEvent == null ? null : authCredentialEvent.Credential, OriginUri, this);
							await OnCredentialRequired(authCredentialEvent);

							// auth cancelled?
							if (authCredentialEvent.Credential != null)
							{ webClient.Credentials = authCredentialEvent.Credential; continue; }
							else
							{ authCredentialEvent = null; }
						}
					}
					else if (e.Status == WebExceptionStatus.SendFailure && IsMonoTlsException(e))
					{
						// Mono's default certificate trust failure occurs in a wrapped TLS exception
						status = WebExceptionStatus.TrustFailure;
					}

					// abort if it's cancelled
					if (cancelled == 1) return null;

					// was it an SSL failure?
					if (status == WebExceptionStatus.TrustFailure && webClient.CertHash != null)
					{
						// give the user a chance to accept the cert anyway
						string certHash = webClient.CertHash;
						StorageCertificateEventArgs certificateEvent = new StorageCertificateEventArgs(sourceUri, certHash, OriginUri, this);
						await OnCertificateUntrusted(certificateEvent);

						// did they allow it?
						if (certificateEvent.IsCertificateAllowed)
						{ webClient.AllowedCertHash = certHash; continue; }
						else
						{ certificateEvent = null; }
					}
					// Rethrows when no prompt applied or the user declined, so the caller sees the
					// original WebException.
					throw e;
				}
				else if (exception != null)
				{ throw exception; }
				// Success leaves the loop here; failures either continue or throw above.
				exception = null;
			}

			// and we're done!
			if (proxyCredentialEvent != null && proxyCredentialEvent.RaiseValidatedEvent)
			{ await OnCredentialValidated(proxyCredentialEvent); }
			// Validated events fire only after a download succeeds, so a credential is confirmed
			// only once it has worked.
			if (authCredentialEvent != null && authCredentialEvent.RaiseValidatedEvent)
			{ await OnCredentialValidated(authCredentialEvent); }
			return data;
		}

		/// <summary>
		/// Walks the whole InnerException chain because Mono can nest the TLS exception several
		/// levels down.
		/// </summary>
		static private Boolean IsMonoTlsException(Exception e)
		{
			for (; e != null; e = e.InnerException)
			{
				if (e.GetType().FullName == "Mono.Security.Protocol.Tls.TlsException") return true;
			}
			return false;
		}

		/// <summary>
		/// The HEAD request runs synchronously. Network and IO failures, including 404, count as
		/// "not found"; other exceptions propagate.
		/// </summary>
		protected override Task<bool> ItemExistsOverride(string path, CancellationToken cancellationToken)
		{
			// make a client
			try
			{
				WebRequest wr = WebRequest.Create(path);
				wr.Method = "HEAD";
				foreach (var pair in OriginUri.DecodeFragment())
				{
					wr.Headers[pair.Key] = pair.Value;
				}
				using (var response = wr.GetResponse())
				{ return Task.FromResult(true); }
			}
			catch (WebException) { }
			catch (System.IO.IOException) { }
			return Task.FromResult(false);
		}

		public override IEnumerable<string> PathEnumDirectories(string storagePath)
		{
			Uri uri;
			if (!Uri.TryCreate(storagePath, UriKind.Absolute, out uri)) return new string[0];
			// Only the path part of the URI is listed, without scheme or host.
			return base.PathEnumDirectories(uri.GetLocalDirectoryWithoutAuthority());
		}
	}
}
