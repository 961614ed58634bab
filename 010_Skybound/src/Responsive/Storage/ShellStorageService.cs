/*
 * Local storage service leaving subclasses to judge local-network URIs.
 */
using System;

namespace Skybound.Responsive.Storage
{
	public abstract class ShellStorageService : LocalStorageService
	{
		public abstract Boolean PathIsLocalNetworkUri(Uri uri);
	}
}
