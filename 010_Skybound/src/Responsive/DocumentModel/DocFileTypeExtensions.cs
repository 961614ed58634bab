using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;

namespace Skybound.Responsive.DocumentModel
{
	/// <summary>
	/// Provides extension methods for facilitating the use of <see cref="DocFileType"/> throughout an application.
	/// </summary>
	public static class DocFileTypeExtensions
	{
		/// <summary>
		/// Determines the correct <see cref="DocFileType"/> instance for a provided <see cref="Uri"/>, given a list of
		/// supported file types.
		/// </summary>
		/// <param name="fileTypes">
		/// A list of supported <see cref="DocFileType"/> options.
		/// </param>
		/// <param name="uri">
		/// An absolute <see cref="Uri"/>, for which the extension will be checked.  If this argument is
		/// <c>null</c>, this method returns <c>null</c>.
		/// </param>
		/// <param name="fallbackFileType">
		/// A value to be returned in the case that the correct <see cref="DocFileType"/> cannot be determined from the
		/// specified <paramref name="uri"/>.  If this value is <c>null</c>, the method returns <c>null</c> when the
		/// correct <see cref="DocFileType"/> cannot be determined from the specified <paramref name="uri"/>.
		/// </param>
		/// <returns>
		/// A <see cref="DocFileType"/> for the specified URI, or <paramref name="fallbackFileType"/> when one cannot be
		/// determined from the URI.
		/// </returns>
		public static DocFileType FileTypeForUri(
			[NotNull] this IEnumerable<DocFileType> fileTypes, [CanBeNull] Uri uri, [CanBeNull] DocFileType fallbackFileType)
		{
			// A null list is an error, while a null URI only yields null; note that a null URI
			// returns null even when a fallback is given.
			Require.NotNull(fileTypes, "fileTypes");

			if (uri == null)
				return null;
			// A relative URI throws instead of falling back, because its file name cannot be taken
			// reliably.
			if (!uri.IsAbsoluteUri)
				throw new ArgumentException("The specified URI must be an absolute path.");

			var fileName = uri.GetFileName();
			// Empty names (such as a URI ending in "/") and names containing invalid path
			// characters would make Path.GetExtension useless or throwing, so they go straight to
			// the fallback.
			if (String.IsNullOrEmpty(fileName) || fileName.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
				return fallbackFileType;

			// Includes the leading dot, e.g. "photo.JPG" gives ".JPG". The match below is ordinal
			// and ignores case, so ".JPG" matches ".jpg".
			var extension = Path.GetExtension(fileName);

			return
				(fileTypes.FirstOrDefault(fileType => fileType.Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase)) ?? fallbackFileType);

		}
	}
}
