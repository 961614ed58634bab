/*
 * Text input event arguments whose Text reads as an empty string when it was set to null.
 */
using System;

namespace Skybound.XApp
{
	[Serializable]
	public class XTextInputEventArgs : XReviewEventArgs
	{
		string _Text;

		public XTextInputEventArgs(XView target, XEventPhase phase, string text) : base(target, XView.TextInputEvent, phase)
		{
			Text = text;
		}

		public string Text
		{
			get {return _Text ?? "";}
			set {_Text = value;}
		}
	}
}
