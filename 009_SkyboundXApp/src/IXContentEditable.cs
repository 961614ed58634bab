/*
 * Exposes a view's editable state with a change notification.
 */
using System;

namespace Skybound.XApp
{
	public interface IXContentEditable
	{
		bool ContentEditable { get; set; }
		event EventHandler ContentEditableChanged;
	}
}
