/*
 * Holds the process-wide current theme and lets code test a theme against it. Changing Current
 * notifies every open window tree and then the CurrentChanged subscribers.
 */
using System;
using System.Linq;
using Skybound.Selective;

namespace Skybound.XApp
{
	///<summary>
	///Represents a theme, such as Dark or High Contrast.
	///</summary>
	public sealed class XTheme
	{
		//
		// Global
		//

		private static XTheme _Current;
		public static XTheme Current
		{
			get { return _Current; }
			set
			{
				// Assigning the same instance again does nothing. Setting null updates Current and
				// raises CurrentChanged but skips the window notifications.
				if (!Object.ReferenceEquals(_Current, value))
				{
					bool changed = (value != null);
					_Current = value;

					if (changed)
					{
						// Top-level windows and, recursively, their owned windows are collected
						// into a list before any OnThemeChanged call runs.
						foreach (var window in XWindow.TopLevelWindows.SelectRecursive(w => w.OwnedWindows).ToList())
						{
							window.OnThemeChanged(EventArgs.Empty);
						}
					}

					if (CurrentChanged != null)
					{
						CurrentChanged(null, EventArgs.Empty);
					}
				}
			}
		}

		public static event EventHandler CurrentChanged;

		public static IChannel<XTheme> CurrentChannel()
		{
			return Channel.Create
			(
				() => Current,
				e => CurrentChanged += e,
				e => CurrentChanged -= e
			);
		}

		//
		// Identity
		//

		private readonly string _Name;
		public string Name
		{
			get { return _Name; }
		}

		public XTheme(string name)
		{
			_Name = name;
		}

		//
		// Operators
		//

		public static bool operator true(XTheme theme)
		{
			// Lets a theme be used directly as an if condition, which is true when it is the
			// current theme.
			return (Current == theme);
		}

		public static bool operator false(XTheme theme)
		{
			return (Current != theme);
		}

		public static explicit operator bool(XTheme theme)
		{
			return (Current == theme);
		}
	}
}
