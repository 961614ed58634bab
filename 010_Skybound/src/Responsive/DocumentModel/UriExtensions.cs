using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Skybound.Responsive.DocumentModel
{
	/// <summary>
	/// Extension methods for URIs.
	/// </summary>
	public static class UriExtensions
	{
		//A regular expression to parse out the scheme, host and base path of a URI.
		private static readonly Regex RelativePathWithoutAuthorityRegex = new Regex(
			@"^(?<scheme>[A-Za-z][A-Za-z0-9+.-]*)\:(?<slash>\/*)(?<host>[^/]*)(?<path>.*)",
			RegexOptions.Compiled
		);

		/// <summary>
		/// Gets the directory component of the URI.
		/// </summary>
		public static Uri GetDirectoryWithoutAuthority(this Uri uri)
		{
			var directory = DirectoryStringWithoutAuthority(uri);
			if (directory != null) return new Uri(directory, UriKind.Relative);
			return null;
		}

		/// <summary>
		/// Gets the directory component of the URI as a local path string if
		/// it is a file-based URI.
		/// </summary>
		public static string GetLocalDirectoryWithoutAuthority(this Uri uri)
		{
			var directory = DirectoryStringWithoutAuthority(uri);
			if (directory != null && uri.IsAbsoluteUri && uri.IsFile && Environment.OSVersion.Platform == PlatformID.Win32NT)
				directory = directory.Replace('/', '\\');
			return directory;
		}

		private static string DirectoryStringWithoutAuthority(Uri uri)
		{
			var relativePath = RelativePathWithoutAuthority(uri.ToString(), Platform.OS);
			// A trailing slash is ignored when searching, so "a/b/" gives "a/" as its directory
			// rather than itself.
			var slashIndex = (relativePath.Length > 1 && relativePath[relativePath.Length - 1] == '/') ?
				relativePath.LastIndexOf('/', relativePath.Length - 2) : relativePath.LastIndexOf('/');
			if (slashIndex >= 0)
				return relativePath.Substring(0, slashIndex + 1);
			return null;
		}

		/// <summary>
		/// Returns the relative path from a URI, eliding any authority section,
		/// taking into account platform-specific OS style URIs.
		/// </summary>
		internal static string RelativePathWithoutAuthority(string uriString, PlatformOS platform)
		{
			var match = RelativePathWithoutAuthorityRegex.Match(uriString);
			var scheme = match.Groups["scheme"].Value;
			var slashes = match.Groups["slash"].Value;
			var host = match.Groups["host"].Value;
			var path = match.Groups["path"].Value;
			if (scheme.Equals("file", StringComparison.OrdinalIgnoreCase))
			{
				if (platform == PlatformOS.Windows)
				{
					// A host that looks like "C:" means the drive letter was parsed as the host,
					// so host and path join into a DOS path.
					if (host.Length >= 2 && host[1] == ':' && 
						((host[0] >= 'A' && host[0] <= 'Z') || (host[0] >= 'a' && host[0] <= 'z')))
					{
						//DOS path
						return host + path;
					}
					else if ((slashes.Length == 2 || slashes.Length == 5) && host.Length > 0)
					{
						//UNC path
						return "//" + host + path;
					}
				}
				else if (slashes.Length == 2)
				{
					//Unix-style absolute path (Mac, Linux, etc.)
					return path;
				}
				//Best try: Unix-style relative path
				if (slashes.Length == 0 || slashes.Length == 1)
					return slashes + host + path;
				else return slashes.Substring(0, slashes.Length - 2) + host + path;
			}
			// For schemes other than file, the authority is dropped and only the path part is
			// kept.
			return path;
		}

		/// <summary>
		/// Gets the directory component of the URI as a relative URI.
		/// </summary>
		public static Uri GetDirectory(this Uri uri)
		{
			try
			{
				var isRelative = !uri.IsAbsoluteUri;
				if (isRelative)
					uri = new Uri(new UriBuilder { Scheme = "temp", Host = "" }.Uri, uri);
				var builder = new UriBuilder(uri);
				builder.Query = null;
				var path = builder.Path;
				var slashIndex = path.LastIndexOf('/');
				if (slashIndex >= 0)
					builder.Path = path.Substring(0, slashIndex + 1);
				uri = builder.Uri;
				if (isRelative)
					//will compute a relative URI
					uri = new Uri("temp:").MakeRelativeUri(uri);
				return uri;
			}
			catch (UriFormatException x)
			{
				// The rethrown message includes the URI because the original exception does not
				// say which input failed.
				throw new UriFormatException(x.Message + " The original URI was: '" + uri.ToString() + "'");
			}
		}

		/// <summary>
		/// Deep-unescapes and converts a non-null URI to a string, first trying to format
		/// it as a local path string if it is a file URI.
		/// </summary>
		public static string ToStringOrLocalPath(this Uri uri)
		{
			if (uri == null)
				return "";
			if (uri.IsAbsoluteUri && uri.IsFile)
				return uri.LocalPath;
			else return ToStringEscaped(uri);
		}

		/// <summary>
		/// Converts the specified URI to its string representation, using a deep un-escape operation.
		/// </summary>
		public static string ToStringEscaped(this Uri uri)
		{
			if (uri == null)
				return "";
			if (uri.IsAbsoluteUri && uri.IsFile)
				return uri.LocalPath;
			string str;
			if (uri.IsAbsoluteUri)
				str = uri.GetComponents(UriComponents.AbsoluteUri, UriFormat.UriEscaped);
			else if (uri.UserEscaped)
				str = uri.OriginalString;
			else str = Uri.EscapeUriString(uri.OriginalString);

			//This final pass restores tilde-style escapes in the user info of the URI
			//to percent escapes, and turns escaped tildes back into plain tildes.
			if (uri.IsAbsoluteUri && str.IndexOf('~') >= 0)
			{
				const string userInfoPattern = @"^[A-Za-z]+[A-Za-z0-9\+\.\-]*\:\/\/([A-Za-z-_0-9\-\._!$&'()*+,;=:]|(?<pct>~[A-Fa-f0-9]{2}))+\@";
				// Captures are processed from last to first, so removing characters does not shift
				// the indexes of earlier captures.
				str = Regex.Replace(str, userInfoPattern, delegate (Match m)
				{
					var builder = new StringBuilder(m.Value);
					var captures = m.Groups["pct"].Captures;
					for (var i = captures.Count - 1; i >= 0; i--)
					{
						// "~7E" stands for a tilde itself, so the two hex digits are removed; any
						// other "~XX" becomes "%XX".
						if (captures[i].Value == "~7E" || captures[i].Value == "~7e")
							builder.Remove(captures[i].Index + 1, 2);
						else builder[captures[i].Index] = '%';
					}
					return builder.ToString();
				});
			}
			return str;
		}

		/// <summary>
		/// Returns a new URI with the query component removed by using
		/// <see cref="ToStringOrLocalPath(Uri)"/>.
		/// </summary>
		public static Uri RemoveQuery(this Uri absoluteUri)
		{
			try
			{
				var str = absoluteUri.ToStringOrLocalPath();
				var index = str.IndexOf('?');
				// The index must be above zero, so a string that starts with '?' is returned
				// unchanged; the rebuilt URI no longer carries the fragment or credentials lost by
				// ToStringOrLocalPath.
				return index > 0 ? new Uri(str.Substring(0, index)) : absoluteUri;
			}
			catch (UriFormatException x)
			{
				throw new UriFormatException(
					string.Format("{0} The original URI was: '{1}'", x.Message, absoluteUri)
				);
			}
		}

		private static bool ContainsInvalidPathChars(string path)
		{
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				for (var i = 0; i < path.Length; i++)
				{
					switch (path[i])
					{
						case '\"':
						case '<':
						case '>':
						case '|':
						case '*':
						case '?':
							return true;
						default:
							// On Windows, control characters below a space are invalid along with
							// the listed symbols; other platforms reject only the null character.
							if (path[i] < ' ')
								return true;
							break;
					}
				}
			}
			else return path.IndexOf('\0') >= 0;
			return false;
		}

		private static string GetDirectoryNameSafe(string localPath)
		{
			// Path.GetDirectoryName(String) fails when the path is empty or
			// contains one or more of the invalid characters defined in GetInvalidPathChars.
			if (string.IsNullOrEmpty(localPath) || ContainsInvalidPathChars(localPath))
				return null;
			return Path.GetDirectoryName(localPath);
		}

		/// <summary>
		/// Determines whether the URI is a file URI referring to a path that would be
		/// valid for the <see cref="System.IO.Path"/> class.
		/// </summary>
		public static bool IsFileWithValidPath(this Uri uri)
		{
			//We need to remove query from absolute uri, for instance
			//uri: http://localhost/~/file:///c/index.php?param=file:///etc/hosts
			return uri != null && uri.IsFile && uri != null && uri.IsFile && !ContainsInvalidPathChars(uri.RemoveQuery().LocalPath.ToString());
		}

		/// <summary>
		/// Cleans up a URI (from history, for example) to remove unnecessary query string.
		/// </summary>
		public static Uri RemoveQueryIfUseless(this Uri uri)
		{
			// The match on ".css" is case-sensitive, so ".CSS" keeps its query.
			if (uri.GetFileName().EndsWith(".css") || uri.IsFile)
				return uri.RemoveQuery();
			return uri;
		}

		/// <summary>
		/// Returns the UNIX-compatible path and query components of an absolute <see cref="Uri"/>
		/// for saving web content to disk with similar structure to a web server.
		/// </summary>
		public static string GetServerSavePath(this Uri uri)
		{
			if (uri.IsUnc)
				return @"\\" + uri.Host + @"\" +
					uri.GetComponents(UriComponents.Path, UriFormat.Unescaped).Replace('/', '\\');
			if (Path.DirectorySeparatorChar == '\\') //Windows OS (works on Mono Windows too)
				return (uri.IsFile ? "" : "/") + uri.GetComponents(UriComponents.Path, UriFormat.Unescaped);
			else
			{
				//unix-based path. Unix doesn't allow ? as part of directory names and file names,
				//so the query part of the uri is removed.
				var pathAndQuery = Uri.UnescapeDataString(uri.PathAndQuery);
				// The query is cut after unescaping, so an escaped '?' in the path also ends the
				// file path.
				var queryIndex = pathAndQuery.IndexOfAny(new[] { '?' });
				string filePath = queryIndex == -1 ? pathAndQuery : pathAndQuery.Substring(0, queryIndex);
				if (!uri.IsFile && !filePath.StartsWith("/"))
					filePath = "/" + filePath;
				return filePath;
			}
		}

		/// <summary>
		/// Gets the file name component of a URI, ignoring path, query and
		/// any other components.
		/// </summary>
		public static string GetFileName(this Uri uri)
		{
			if (uri == null)
				return "";
			var str = uri.RemoveQuery().RemoveFragment().ToString();
			var index = str.LastIndexOf('/');
			return str.Substring(index + 1);
		}

		/// <summary>
		/// Gets the deep-unescaped user login from the HTTP authority of a URI.
		/// </summary>
		/// <returns>The user login, or an empty string.</returns>
		public static string UserInfoLogin(this Uri uri)
		{
			return UnescapeUserInfoString(uri.UserInfoLoginEscaped());
		}

		/// <summary>
		/// Gets the escaped user login from the HTTP authority of a URI.
		/// </summary>
		public static string UserInfoLoginEscaped(this Uri uri)
		{
			// Only the first colon separates login from password; a password containing a raw
			// colon is cut at its next colon.
			var parts = uri.UserInfo.Split(':');
			if (parts.Length == 0)
				return "";
			return parts[0];
		}

		/// <summary>
		/// Gets the deep-unescaped password from the HTTP authority of a URI.
		/// </summary>
		/// <returns>The password, or an empty string.</returns>
		/// <remarks>This property will return the empty string if the URI does
		/// not contain a password, and there is no way to distinguish this from
		/// an empty password (which is invalid according to RFC 3986).</remarks>
		public static string UserInfoPassword(this Uri uri)
		{
			return UnescapeUserInfoString(uri.UserInfoPasswordEscaped());
		}

		/// <summary>
		/// Gets the escaped password from the HTTP authority of a URI.
		/// </summary>
		/// <returns>The password, or an empty string.</returns>
		public static string UserInfoPasswordEscaped(this Uri uri)
		{
			var parts = uri.UserInfo.Split(':');
			if (parts.Length <= 1)
				return "";
			return parts[1];
		}

		/// <summary>
		/// Escapes a string using RFC 3986 escaping, and encodes tilde characters
		/// as %7E for compatibility with older browsers.
		/// </summary>
		public static void SetUserNameAndEscape(this UriBuilder builder, string unescapedUserName)
		{
			builder.UserName = EscapeUserInfoString(unescapedUserName);
		}
		
		/// <inheritdoc cref="SetUserNameAndEscape(UriBuilder,string)" />
		public static void SetPasswordAndEscape(this UriBuilder builder, string unescapedPassword)
		{
			builder.Password = EscapeUserInfoString(unescapedPassword);
		}

		/// <summary>
		/// Exactly like <see cref="Uri.TryCreate(string,System.UriKind,out Uri)"/>, but handles
		/// Responsive's extended escaping style for tildes and <c>~40</c> escapes for
		/// <c>@</c> characters in authority components.
		/// </summary>
		public static bool TryCreate(string uriString, UriKind kind, out Uri result)
		{
			if (string.IsNullOrEmpty(uriString))
			{
				result = null;
				return false;
			}
			//We find ~ and @ in a URI (excluding file: and Windows DOS-style file paths).
			//Those URIs as possibly containing the intense Responsive escaping style.
			//Turn that style into RFC 3986 escaping.
			if (uriString.IndexOfAny(new[] { '~', '%', '@' }) >= 0 &&
				!uriString.StartsWith("file:", StringComparison.OrdinalIgnoreCase) &&
				(uriString.Length < 2 || !char.IsLetter(uriString[0]) || uriString[1] != ':'))
			{
				const string userInfoPattern = @"^[A-Za-z]+[A-Za-z0-9\+\.\-]*\:\/\/([A-Za-z-_0-9\-\._!$&'()*+,;=:]|(?<tilde>~)|(?<pct>\%)[A-Fa-f0-9]{2})+\@";
				uriString = Regex.Replace(uriString, userInfoPattern, delegate (Match m)
				{
					var buffer = new StringBuilder(m.Value);
					foreach (Capture capture in m.Groups["pct"].Captures)
						buffer[capture.Index] = '~';
					foreach (Capture capture in m.Groups["tilde"].Captures.OfType<Capture>().Reverse())
						buffer.Insert(capture.Index + 1, "7E");
					return buffer.ToString();
				});
			}
			return Uri.TryCreate(uriString, kind, out result);
		}

		private static string EscapeUserInfoString(string str)
		{
			// Tildes are encoded first as %7E and then every '%' becomes '~', so "a~b" turns into
			// "a~7Eb"; UnescapeUserInfoString reverses this.
			return Uri.EscapeDataString(str).Replace("~", "%7E").Replace('%', '~');
		}

		private static string UnescapeUserInfoString(string str)
		{
			return Uri.UnescapeDataString(str.Replace('~', '%'));
		}

		/// <summary>
		/// Returns a new URI with the credential section removed.
		/// </summary>
		public static Uri RemovePassword(this Uri uri)
		{
			var builder = new UriBuilder(uri);
			builder.Password = null;
			return builder.Uri;
		}

		/// <summary>
		/// Returns a new URI with the credential section removed.
		/// </summary>
		public static Uri RemoveCredential(this Uri uri)
		{
			var builder = new UriBuilder(uri);
			// Both parts are cleared because UriBuilder writes the user info from UserName and
			// Password together.
			builder.Password = builder.UserName = null;
			return builder.Uri;
		}

		/// <summary>
		/// Returns a new URI with the hash / fragment removed.
		/// </summary>
		public static Uri RemoveFragment(this Uri uri)
		{
			if (!uri.IsAbsoluteUri)
				//Relative URIs are returned unchanged.
				return uri;
			var builder = new UriBuilder(uri);
			builder.Fragment = "";
			return builder.Uri;
		}

		/// <summary>
		/// Returns a new URI with the path component removed.
		/// </summary>
		public static Uri RemovePath(this Uri uri)
		{
			var builder = new UriBuilder(uri);
			builder.Path = null;
			return builder.Uri;
		}

		/// <summary>
		/// Returns a new URI with the path and query string components removed.
		/// </summary>
		public static Uri RemovePathAndQuery(this Uri uri)
		{
			var builder = new UriBuilder(uri);
			builder.Path = null;
			builder.Query = null;
			return builder.Uri;
		}

		/// <summary>
		/// A shared empty result for null or empty fragments; callers must not cast it back and
		/// change it.
		/// </summary>
		private static readonly IReadOnlyDictionary<string, string> EmptyFragmentDecoded = new Dictionary<string, string>();

		/// <summary>
		/// Encodes the specified collection of headers into a fragment-compatible
		/// string. Does not include a leading pound sign (#).
		/// </summary>
		public static string EncodeFragment(IReadOnlyDictionary<string, string> headers)
		{
			if (headers == null || headers.Count == 0)
				return "";
			return headers.Select(header => Uri.EscapeDataString(header.Key ?? "") + "=" + Uri.EscapeDataString(header.Value ?? ""))
				.JoinToString("&");
		}

		/// <summary>
		/// Decodes name/value pairs from the fragment of a URI.
		/// </summary>
		public static IReadOnlyDictionary<string, string> DecodeFragment(this Uri uri)
		{
			return uri != null ? DecodeFragment(uri.FragmentEscapedWithoutHash()) : EmptyFragmentDecoded;
		}

		/// <summary>
		/// Decodes name/value pairs from a fragment part string.
		/// Fragment strings may include a leading pound sign (#)
		/// </summary>
		public static IReadOnlyDictionary<string, string> DecodeFragment(string fragment)
		{
			if (string.IsNullOrWhiteSpace(fragment) || fragment == "#")
				return EmptyFragmentDecoded;
			var dictionary = new Dictionary<string, string>();
			if (fragment[0] == '#')
				fragment = fragment.Substring(1);
			foreach (var pair in fragment.Split('&'))
			{
				// Only the first '=' separates name from value, so "a=b=c" gives name "a" and
				// value "b=c"; a repeated name keeps its last value.
				var nameValue = pair.Split('=');
				if (nameValue.Length == 1)
					dictionary[Uri.UnescapeDataString(nameValue[0])] = "";
				else if (nameValue.Length >= 2)
					dictionary[Uri.UnescapeDataString(nameValue[0])] =
						Uri.UnescapeDataString(nameValue.Skip(1).JoinToString("="));
			}
			return dictionary;
		}

		/// <summary>
		/// Gets the escaped fragment part of a URI, without a leading pound sign (#).
		/// </summary>
		public static string FragmentEscapedWithoutHash(this Uri uri)
		{
			var result = uri != null && uri.IsAbsoluteUri ? uri.GetComponents(UriComponents.Fragment, UriFormat.UriEscaped) : null;
			if (result != null && result.Length > 0 && result[0] == '#')
				return result.Substring(1);
			return result;
		}
	}
}
