using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Skybound.XBrowse.Mozilla.XpcomInterop;

namespace Skybound.XBrowse.Mozilla
{
	/// <summary>
	/// The engine's preferences. A value is a Boolean, an integer or a string; values set here are kept and, while
	/// the engine runs, written to its preference service, and each is read back as the type it has.
	/// </summary>
	public sealed class MozPreferences
	{
		// The engine's preference types (nsIPrefBranch).
		const int PREF_STRING = 32;
		const int PREF_INT = 64;
		const int PREF_BOOL = 128;

		/// <summary>
		/// The user's preferences.
		/// </summary>
		public static readonly MozPreferences User = new MozPreferences();

		/// <summary>
		/// One user_pref("name", value); line of a preferences file, comments already removed. Strings may be quoted
		/// either way.
		/// </summary>
		static readonly Regex PrefPattern = new Regex(@"\b(?:user_pref|pref|sticky_pref)\s*\(\s*(""(?:[^""\\]|\\.)*""|'(?:[^'\\]|\\.)*')\s*,\s*(""(?:[^""\\]|\\.)*""|'(?:[^'\\]|\\.)*'|true|false|[-+]?\d+)\s*\)\s*;", RegexOptions.Singleline);
		static readonly Regex CommentPattern = new Regex(@"(""(?:[^""\\]|\\.)*""|'(?:[^'\\]|\\.)*')|//[^\n]*|#[^\n]*|/\*.*?\*/", RegexOptions.Singleline);

		readonly Dictionary<string, object> Values = new Dictionary<string, object>();

		MozPreferences()
		{
		}

		static nsIPrefBranch Branch
		{
			get { return Xpcom.GetService<nsIPrefService>("@mozilla.org/preferences-service;1").GetBranch(""); }
		}

		/// <summary>
		/// Gets or sets a preference: a <see cref="bool"/>, an <see cref="int"/> or a <see cref="string"/>, or null
		/// when it is not set.
		/// </summary>
		public object this[string name]
		{
			get
			{
				if (name == null)
					throw new ArgumentNullException("name");

				if (Xpcom.IsInitialized)
				{
					var branch = Branch;
					switch (branch.GetPrefType(name))
					{
						case PREF_BOOL:
							return branch._NOTXPCOM_GetBoolPref(name);
						case PREF_INT:
							return branch._NOTXPCOM_GetIntPref(name);
						case PREF_STRING:
							using (var value = new nsACString())
							{
								branch._NOTXPCOM_GetCharPref(name, value);
								return value.ToString();
							}
					}
					return null;
				}

				lock (Values)
				{
					object value;
					return Values.TryGetValue(name, out value) ? value : null;
				}
			}
			set
			{
				if (name == null)
					throw new ArgumentNullException("name");
				if (!(value is bool || value is int || value is string))
					throw new ArgumentException("A preference is a Boolean, an integer or a string.", "value");

				lock (Values)
					Values[name] = value;

				if (Xpcom.IsInitialized)
				{
					var branch = Branch;
					if (value is bool)
						branch.SetBoolPref(name, (bool)value);
					else if (value is int)
						branch.SetIntPref(name, (int)value);
					else
						using (var text = new nsACString((string)value))
							branch.SetCharPref(name, text);
				}
			}
		}

		/// <summary>
		/// Sets the user preferences that a preferences file (such as user.js) holds.
		/// </summary>
		public static void Load(string path)
		{
			string text = CommentPattern.Replace(File.ReadAllText(path), match => match.Groups[1].Value);
			foreach (Match match in PrefPattern.Matches(text))
			{
				string value = match.Groups[2].Value;
				if (value == "true" || value == "false")
					User[Unquote(match.Groups[1].Value)] = value == "true";
				else if (value[0] == '"' || value[0] == '\'')
					User[Unquote(match.Groups[1].Value)] = Unquote(value);
				else
					User[Unquote(match.Groups[1].Value)] = int.Parse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Removes the quotes of a string literal and resolves its escapes (\n, \r, \t, \xNN, \uNNNN and escaped
		/// characters).
		/// </summary>
		static string Unquote(string literal)
		{
			var result = new StringBuilder();
			for (int i = 1; i < literal.Length - 1; i++)
			{
				char c = literal[i];
				if (c != '\\')
				{
					result.Append(c);
					continue;
				}

				c = literal[++i];
				if (c == 'n')
					result.Append('\n');
				else if (c == 'r')
					result.Append('\r');
				else if (c == 't')
					result.Append('\t');
				else if (c == 'x' || c == 'u')
				{
					int length = c == 'x' ? 2 : 4;
					result.Append((char)int.Parse(literal.Substring(i + 1, length), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
					i += length;
				}
				else
					result.Append(c);
			}
			return result.ToString();
		}
	}
}
