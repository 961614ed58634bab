using System;
using System.Net;

namespace Skybound.ApplicationServices
{
	/// <summary>
	/// Remembers the credentials a user gave for a location, keyed by URI. The storage registry
	/// and the credential prompts read a saved credential before asking and save one after it
	/// was accepted; with no storage assigned they simply ask every time.
	/// </summary>
	public interface ICredentialStorage
	{
		/// <summary>
		/// Returns the credential saved for the URI, or null when there is none.
		/// </summary>
		NetworkCredential GetCredential(Uri uri);
		void SetCredential(Uri uri, NetworkCredential credential);
		void DeleteCredential(Uri uri);
	}
}
