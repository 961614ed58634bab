/*
 * Checks that an error report sent for a recoverable exception attaches each open style sheet's
 * current editor text, including unsaved edits. It opens two saved files through
 * DocumentTests.Open, types into one tab, captures the report from the SendData event, then
 * compares the attached .css files by name.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Skybound.ApplicationServices;
using Skybound.Tests.XAppCairo;
using Xunit;

namespace Skybound.Tests.Stylizer
{
	[Collection("XApp")]
	public class ErrorReportTests
	{
		[Fact]
		public void ReportCarriesTheCurrentTextOfEachOpenStyleSheet()
		{
			HostPlatform.Run(async () =>
			{
				var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
				var saved = Path.Combine(folder, "saved.css");
				var edited = Path.Combine(folder, "edited.css");
				File.WriteAllText(saved, "h1 { margin: 0 }");
				File.WriteAllText(edited, "ul { padding: 1em }");

				var dialog = await DocumentTests.Open(saved, edited);
				// Typing "ol, " at the caret turns "ul { padding: 1em }" into "ol, ul { padding:
				// 1em }" in the editor only; the file on disk keeps its old text.
				DocumentTests.Type(dialog.DocWindow.Tabs.Single(t => t.Title == "edited.css"), "ol, ");

				ErrorReport report = null;
				ErrorReportSendEventHandler send = (sender, e) => report = e.Report;
				((ErrorReportHandler)ErrorAgent.ReportHandler).SendData += send;
				try
				{
					ErrorAgent.ReportRecoverableException(new InvalidOperationException("broken"));
				}
				finally
				{
					((ErrorReportHandler)ErrorAgent.ReportHandler).SendData -= send;
					// Closing in finally runs even if reporting throws, and skips the save-changes
					// alert that the unsaved edit would raise.
					dialog.DocWindow.CloseWithoutSaveChangesAlert();
				}

				var texts = report.AttachedFiles.Where(f => f.FileName.EndsWith(".css")).ToDictionary(f => f.FileName, f => Encoding.UTF8.GetString(f.Data));
				Assert.Equal("h1 { margin: 0 }", texts["saved.css"]);
				Assert.Equal("ol, ul { padding: 1em }", texts["edited.css"]);
			});
		}
	}
}
