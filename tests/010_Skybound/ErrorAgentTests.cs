/*
 * Checks error reports in two ways. A recoverable exception passes through the FillErrorReport
 * subscribers, which add a named value and a file, and then reaches the report handler's SendData
 * event. A report saved as a gzip-compressed tar keeps every line of a multi-line exception
 * message.
 */
using System;
using System.IO;
using System.IO.Compression;
using Skybound.ApplicationServices;
using Xunit;

namespace Skybound.Tests.Base
{
	public class ErrorAgentTests
	{
		[Fact]
		public void FilledReportReachesSendEvent()
		{
			ErrorReport sent = null;
			EventHandler<ErrorAgentEventArgs> fill = (s, e) =>
			{
				e.Report.AddNamedValue("Platform", "test");
				e.Report.AddAttachedFile("notes.txt", new byte[] { 1, 2, 3 });
			};
			((ErrorReportHandler)ErrorAgent.ReportHandler).SendData += (s, e) => sent = e.Report;
			ErrorAgent.FillErrorReport += fill;
			try
			{
				ErrorAgent.ReportRecoverableException(new InvalidOperationException("broken"));
			}
			finally
			{
				// The event is static, so the filler is removed in finally; otherwise a failing
				// report would leave it attached for later reports.
				ErrorAgent.FillErrorReport -= fill;
			}

			Assert.NotNull(sent);
			Assert.Equal("Error", sent.GetNamedValue("Level"));
			Assert.Equal("test", sent.GetNamedValue("Platform"));
			Assert.Equal("notes.txt", sent.AttachedFiles[0].FileName);
			Assert.Equal("broken", sent.AttachedExceptions[0].Message);
		}

		[Fact]
		public void SavedReportKeepsEachLineOfAnExceptionMessage()
		{
			var report = new ErrorReport();
			report.AddException(new InvalidOperationException("first line\nsecond line"));
			var stream = new MemoryStream();
			report.SaveTarGZip(stream, "Report.txt");

			stream.Position = 0;
			// The decompressed tar is read as plain text. The second line of the message must
			// follow on a new CRLF line, indented by four spaces.
			using (var reader = new StreamReader(new GZipStream(stream, CompressionMode.Decompress)))
				Assert.Contains("first line\r\n    second line", reader.ReadToEnd());
		}
	}
}
