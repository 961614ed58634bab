/*
 * Checks that XCredentialPrompt stores a credential that has been validated and remembered, and
 * hands it to a later request. An in-memory ICredentialStorage keyed by Uri stands in for real
 * storage.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Skybound.ApplicationServices;
using Skybound.Responsive.Storage;
using Skybound.XApp.DocumentModel;
using Xunit;

namespace Skybound.Tests.XApp
{
	public class CredentialPromptTests
	{
		/// <summary>
		/// Lookups for a missing key return null through TryGetValue, and SetCredential overwrites
		/// any earlier entry.
		/// </summary>
		class Storage : ICredentialStorage
		{
			public readonly Dictionary<Uri, NetworkCredential> Credentials = new Dictionary<Uri, NetworkCredential>();
			public NetworkCredential GetCredential(Uri uri) { NetworkCredential credential; Credentials.TryGetValue(uri, out credential); return credential; }
			public void SetCredential(Uri uri, NetworkCredential credential) { Credentials[uri] = credential; }
			public void DeleteCredential(Uri uri) { Credentials.Remove(uri); }
		}

		[Fact]
		public async Task RememberedPasswordServesTheNextDocumentInTheFolder()
		{
			var prompt = new XCredentialPrompt { CredentialStorage = new Storage() };
			var credential = new NetworkCredential("ann", "secret");
			var origin = new Uri("http://example.com/");
			// A validated credential for site.css, with the remember flag set to true.
			await prompt.CredentialValidated(null, new StorageCredentialEventArgs(new Uri("http://example.com/css/site.css"), HttpStatusCode.Unauthorized, true, credential, origin));

			var e = new StorageCredentialEventArgs(new Uri("http://example.com/css/print.css"), HttpStatusCode.Unauthorized, true, null, origin);
			// The test expects a document in the same folder to receive the same credential
			// instance in e.Credential.
			await prompt.CredentialRequired(null, e);
			Assert.Same(credential, e.Credential);
		}
	}
}
