/*
 * An edit mode switch with a change notification.
 */
using System;

namespace Skybound.XApp
{
	public interface IXEditMode
	{
		bool EditMode { get; set; }
		event EventHandler EditModeChanged;
	}
}
