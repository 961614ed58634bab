namespace Skybound.Stylizer.UI
{
	using System;
	using System.Text;
	using Responsive.DocumentModel;
	using Syntax;
	using Syntax.Css;

	/// <summary>
	/// One version of a style sheet document: its text and the text's parse.
	/// </summary>
	public class StyleSheetState : IDocVersionedState
	{
		public StyleSheetState(string text)
		{
			SetText(text);
		}

		public string Text { get; private set; }

		/// <summary>
		/// The parsed and annotated style sheet for <see cref="Text"/>.
		/// </summary>
		public SyntaxNode StyleSheet { get; private set; }

		/// <summary>
		/// Replaces the text, parses it again and moves to a new version.
		/// </summary>
		public void SetText(string text)
		{
			Text = text ?? "";
			StyleSheet = CssAnnotator.ParseAndAnnotate(Text);

			Version++;
			VersionChanged?.Invoke(this, EventArgs.Empty);
		}

		public long Version { get; private set; }

		public event EventHandler VersionChanged;

		object IDocVersionedState.State
		{
			get { return StyleSheet; }
		}

		public byte[] ToByteArray(DocFileType fileType)
		{
			return Encoding.UTF8.GetBytes(Text);
		}

		public void FreezeVersion()
		{
			// Each edit already makes a new version, so the current one stays as it is.
		}
	}
}
