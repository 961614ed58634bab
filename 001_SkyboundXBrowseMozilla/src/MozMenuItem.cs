/*
 * Describes one context-menu entry for MozPlatform.ShowContextMenu; a platform calls RaiseClick to
 * run the handler given at construction.
 */
using System;

namespace Skybound.XBrowse.Mozilla
{
	public class MozMenuItem
	{
		public MozMenuItem(string text, EventHandler onClick)
			: this(text, onClick, true)
		{
		}

		public MozMenuItem(string text, EventHandler onClick, bool enabled)
		{
			Text = text;
			Click += onClick;
			Enabled = enabled;
		}

		/// <summary>
		/// A separator is an item with the text "-", no handler and Enabled set to false.
		/// </summary>
		public static MozMenuItem CreateSeparator()
		{
			return new MozMenuItem("-", null, false);
		}

		public string Text
		{
			get;
			set;
		}

		public bool Enabled
		{
			get;
			set;
		}

		public event EventHandler Click;

		public void RaiseClick(EventArgs e)
		{
			Click(this, e);
		}
	}
}
