/*
 * Wraps a StringBuilder so that every edit is reported to listeners. Append, Clear, Insert and
 * Remove all pass through Replace. Each call therefore raises exactly one StringChanged event,
 * which gives the index, the removed text and the inserted text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Skybound.TextRendering
{
	public class StringPublisher
	{
		StringBuilder Builder = new StringBuilder();

		public StringPublisher()
		{
		}

		public StringPublisher(string text)
		{
			Builder.Append(text);
		}

		public int Length
		{
			get { return Builder.Length; }
		}

		/// <summary>
		/// Reads the removed text before it is deleted, then splices in the new text, treating null
		/// as empty. For example, on "abc", Replace(1, 1, "XY") gives "aXYc" and raises an event
		/// with Index 1, Removed "b" and Inserted "XY".
		/// </summary>
		public void Replace(int startIndex, int length, string newText)
		{
			var str = Builder.ToString(startIndex, length);
			Builder.Remove(startIndex, length);
			Builder.Insert(startIndex, newText ?? "");

			// The event fires only after the builder has been updated, so handlers see the new
			// text.
			OnStringChanged(new StringPublisherEventArgs(startIndex, str, newText ?? ""));
		}

		public void Append(string text)
		{
			Replace(Length, 0, text);
		}

		public void Clear()
		{
			Replace(0, Length, "");
		}

		public void Insert(int index, string insert)
		{
			Replace(index, 0, insert);
		}

		public void Remove(int index, int count)
		{
			Replace(index, count, "");
		}

		public event StringPublisherEventHandler StringChanged;

		protected virtual void OnStringChanged(StringPublisherEventArgs e)
		{
			if (StringChanged != null)
				StringChanged(this, e);
		}

		public override string ToString()
		{
			return Builder.ToString();
		}

		public string ToString(int startIndex, int length)
		{
			return Builder.ToString(startIndex, length);
		}
	}

	public class StringPublisherEventArgs : EventArgs
	{
		public StringPublisherEventArgs(int index, string removed, string inserted)
		{
			Index = index;
			Removed = removed;
			Inserted = inserted;
		}

		public int Index { get; private set; }
		public string Removed { get; private set; }
		public string Inserted { get; private set; }
	}
}
