/*
 * Accepts files dragged onto a visual and opens each as a tab in a document window. Both the
 * drag-over and drop handlers read the dragged URI list plus the plain text. They keep only
 * absolute URIs whose path ends with an extension of one of the workspace's file types, and offer
 * a copy effect when any remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Skybound.Responsive;
using Skybound.Responsive.DocumentModel;

namespace Skybound.XApp.DocumentModel
{
	public class XFileDropExtender : Extender<XVisual>
	{
		private DocWindow _DocWindow;
		public DocWindow DocWindow
		{
			get { return this._DocWindow; }
			set { this._DocWindow = value; }
		}

		/// <summary>
		/// Uses the set DocWindow, else the one belonging to the dialog that holds the visual; with
		/// neither, drops are refused.
		/// </summary>
		private DocWindow FindDocWindow()
		{
			return DocWindow ??
				Source.IfNotNull(s => s.Window as XDialog)
					.IfNotNull(dialog => dialog.DocWindow);
		}

		private static IEnumerable<Uri> SelectUris(IEnumerable<string> uriList)
		{
			Uri result;
			// Strings that are not absolute URIs are dropped, so dragged text such as "hello" adds
			// nothing.
			return from uriString in uriList
				   let uri = Uri.TryCreate(uriString, UriKind.Absolute, out result) ? result : null
				   where uri != null
				   select uri;
		}

		private static IEnumerable<Uri> SelectUrisWithValidExtension(IEnumerable<string> uriList)
		{
			return
				from uri in SelectUris(uriList)
				let fileName = uri.AbsolutePath
				from fileType in DocWorkspace.Handler.FileTypes
				where fileType.Extensions.Any(ex => fileName.EndsWith(ex))
				select uri;
		}

		[EventHandler]
		protected virtual void ReviewDragOverFeedback(object sender, XDragOverEventArgs e)
		{
			if (FindDocWindow() != null && SelectUrisWithValidExtension(e.Data.UriList.EmptyIfNull().Append(e.Data.Text).ToArray()).Any())
				e.Effect = XDragEffects.Copy;
		}

		[EventHandler]
		protected async virtual void ReviewDragOverDropped(object sender, XDragOverEventArgs e)
		{
			var docWindow = FindDocWindow();
			if (docWindow != null)
			{
				var uris = SelectUrisWithValidExtension(e.Data.UriList.EmptyIfNull().Append(e.Data.Text).ToArray()).ToList();
				e.Effect = uris.Count > 0 ? XDragEffects.Copy : XDragEffects.None;
				foreach (var uri in uris)
					await docWindow.OpenTab(uri, DocWorkspace.DefaultFileType);
			}
		}
	}
}
