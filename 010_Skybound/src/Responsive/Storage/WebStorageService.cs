/*
 * Gives web-backed storage services slash-separated path handling. The constructor sets the
 * separator to '/', and the overridden path methods turn backslashes into slashes. They then split
 * or join paths on slashes as plain strings.
 */
using System;

namespace Skybound.Responsive.Storage
{

	/// <summary>
	/// Queries a web UI for information about the directories and files available on a site.
	/// </summary>
	public abstract class WebStorageService : StorageService
	{

		protected WebStorageService()
		{
			PathSeparatorChar = '/';
		}

		public override string PathGetDirectory(string path)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}
			if (path.Length == 0)
			{
				return System.IO.Path.GetDirectoryName("");
			}
			if (path == "/")
			{
				// No parent directory
				return null;
			}
			if (path == ".")
			{
				return "";
			}

			path = path.Replace("\\", "/");

			// For example, "/a/b/c.txt" has its last slash at 5, giving "/a/b/", while "/file" has
			// it at 0 and returns "/".
			var lastSlash = path.LastIndexOf('/');
			if (lastSlash == 0)
			{
				return "/";
			}
			if (lastSlash == -1)
			{
				return "";
			}
			// TrimEnd folds repeated slashes before the separator is added back, so "a//b" gives
			// "a/".
			path = path.Substring(0, lastSlash).TrimEnd(new[] { '/' });
			return PathWithSeparator(path);
		}

		public override string PathCombine(string path1, string path2)
		{
			if (string.IsNullOrEmpty(path1))
			{
				return path2;
			}
			if (string.IsNullOrEmpty(path2))
			{
				return path1;
			}
			path1 = path1.Replace("\\", "/");
			// Slashes are stripped from both sides of the join so exactly one remains: "a/" and
			// "/b" give "a/b".
			while (path1.EndsWith("/"))
			{
				path1 = path1.Substring(0, path1.Length - 1);
			}
			while (path2.StartsWith("/"))
			{
				path2 = path2.Substring(1);
			}
			return path1 + "/" + path2;
		}

		public override string PathGetFileName(string path)
		{
			if (path == null)
			{
				return null;
			}
			if (path.Length == 0)
			{
				return string.Empty;
			}
			path = path.Replace("\\", "/");
			var lastSlash = path.LastIndexOf('/');
			// A path ending in a slash has no file name and yields "". A path without a slash
			// (lastSlash -1) is returned whole.
			return (lastSlash < (path.Length - 1)) ? path.Substring(lastSlash + 1) : "";
		}

		public override bool PathIsValidPath(string path)
		{
			Uri _;
			return Uri.TryCreate(path, UriKind.RelativeOrAbsolute, out _);
		}

		public override bool PathIsValidFileName(string filename)
		{
			return true;
		}

	}

}
