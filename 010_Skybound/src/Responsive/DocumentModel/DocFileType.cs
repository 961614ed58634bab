using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Skybound.Responsive.DocumentModel
{
	/// <summary>
	/// Represents a type of document file that may be opened or saved in a document-based application.
	/// </summary>
	/// <remarks>
	/// <para>A <see cref="DocFileType"/> can contain one or more file name extensions and one or more MIME Content
	/// Types.  Most file types will only contain one extension and one MIME type, although some may have multiple
	/// (<i>e.g.</i> <c>.jpg</c> and <c>.jpeg</c>).  <see cref="DocFileType"/> defines a constructor so
	/// that each extension can have its own corresponding content type:</para>
	/// <code>
	/// DocFileType fileType = new DocFileType(
	///     "JPEG Image",
	///     new string[] { ".jpg", ".jpeg" },
	///     new string[] { "image/jpeg", "image/jpeg" });
	/// </code>
	/// <para>When two extensions are associated with the same content type, as in the example above, be careful to
	/// specify the same value in both cases.  <em>Do not</em> specify both <c>"image/jpg"</c> and <c>"image/jpeg"</c>
	/// as the content types in the example above, for example.  Use the same content type for both extensions.</para>
	/// </remarks>
	public sealed class DocFileType
	{
		/// <summary>
		/// Initializes a new instance of <see cref="DocFileType"/> with a single file extension and a single MIME
		/// Content Type.
		/// </summary>
		/// <param name="description">
		/// A description of the file, which will be shown by the application; for example, "PNG Image".
		/// </param>
		/// <param name="extension">
		/// The file extension associated with the file type, including the leading <c>'.'</c> character; for example,
		/// <c>".png"</c>.
		/// </param>
		/// <param name="mimeType">
		/// The MIME Content Type for the file type; for example, <c>"image/png"</c>.
		/// </param>
		public DocFileType(string description, string extension, string mimeType)
		{
			#region Require

			// Every value is checked before any property is assigned, so a failed check leaves no
			// half-built instance.
			Require.NotNull(description, "description");
			Require.NotNull(extension, "extension");
			Require.NotNull(mimeType, "mimeType");

			#endregion

			Description = description;
			// The single-value form yields one-element lists, so callers can always enumerate
			// Extensions and MimeTypes in parallel by index.
			Extensions = new string[] { extension };
			MimeTypes = new string[] { mimeType };
		}


		/// <summary>
		/// Initializes a new instance of <see cref="DocFileType"/> with multiple file extensions and MIME
		/// Content Types.
		/// </summary>
		/// <param name="description">
		/// A description of the file, which will be shown by the application; for example, "JPEG Image".
		/// </param>
		/// <param name="extensions">
		/// An array of file extensions associated with the file type, including the leading <c>'.'</c> character; for
		/// example, <c>{ ".jpg", ".jpeg" }</c>.  The length of this array must be the same as the <paramref name="mimeTypes"/>
		/// argument.  Each extension at the same index in this array must be logically compatible with the MIME type at
		/// the same index in <paramref name="mimeTypes"/>.
		/// </param>
		/// <param name="mimeTypes">
		/// An array of MIME Content Types for the file type; for example, <c>{ "image/jpeg", "image/jpeg" }</c>.
		/// The length of this array must be the same as the <paramref name="extensions"/> argument.  Two values in this
		/// array may refer to the same MIME type, if multiple extensions are considered valid; however, the file
		/// extension at the same index in <paramref name="extensions"/> must be logically compatible with the MIME type
		/// at the same index in this array.
		/// </param>
		/// <remarks>
		/// <para>For example, <c>"image/jpeg"</c> is the RFC2046-specified content type for a file with a
		/// <c>".jpeg"</c> extension.  However, if you wish to associate multiple extensions with a single file type,
		/// you may specify the same MIME type for both extensions; e.g.:</para>
		/// <code>
		/// DocFileType fileType = new DocFileType(
		///     "JPEG Image",
		///     new string[] { ".jpg", ".jpeg" },
		///     new string[] { "image/jpeg", "image/jpeg" });
		/// </code>
		/// <para>Be especially careful to specify logically compatible extensions and MIME types.  As a counter-example
		/// consider the following:</para>
		/// <code>
		/// DocFileType fileType = new DocFileType(
		///     "JPEG Image",
		///     new string[] { ".jpg", ".jpeg" },
		///     new string[] { "image/jpeg", "image/pjpeg" });
		/// </code>
		/// <para>"image/pjpeg" is not a recognized content type for ".jpg", so the specified arguments would be invalid.
		/// The earlier example is correct because "image/jpeg" supports both ".jpg" and ".jpeg" file types.</para>
		/// </remarks>
		public DocFileType(string description, string[] extensions, string[] mimeTypes)
		{
			#region Require

			Require.NotNull(description, "description");
			Require.NotNull(extensions, "extensions");
			Require.NotNull(mimeTypes, "mimeTypes");

			// The arrays are paired by index: extension i goes with MIME type i. Equal length is
			// the only pairing rule checked; whether each pair is compatible is left to the
			// caller.
			Require.True(extensions.Length == mimeTypes.Length,
				"extensions and mimeTypes must be the same length.");
			// Nulls are rejected up front so that later lookups such as Extensions.Contains never
			// meet a null entry.
			Require.True(extensions.All(s => s != null), "One or more of the specified extensions was null.");
			Require.True(mimeTypes.All(s => s != null), "One or more of the specified mime types was null.");

			#endregion

			Description = description;
			// The arrays are copied, so the caller changing its own arrays afterwards cannot alter
			// this file type.
			Extensions = extensions.ToArray();
			MimeTypes = mimeTypes.ToArray();
		}


		/// <summary>
		/// Gets the description of the file.
		/// </summary>
		/// <value>
		/// A string value that will be shown by the application as the name of the file; for example, "PNG Image".
		/// </value>
		public string Description { get; private set; }

		/// <summary>
		/// Gets the list of supported file extensions.
		/// </summary>
		public IEnumerable<string> Extensions { get; private set; }

		/// <summary>
		/// Gets the list of supported MIME Content Types.
		/// </summary>
		public IEnumerable<string> MimeTypes { get; private set; }
	}
}
