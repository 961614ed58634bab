using System.Threading.Tasks;

namespace Skybound.ApplicationServices {
    /// <summary>
    /// The report handler that <see cref="ErrorAgent"/> starts with: it hands each report to the
    /// subscribers of its events, who send it.
    /// </summary>
    public class ErrorReportHandler : IErrorReportHandler {
        /// <summary>
        /// Occurs when a report's data is to be sent.
        /// </summary>
        public event ErrorReportSendEventHandler SendData;

        /// <summary>
        /// Occurs when the user's feedback for a report is to be sent.
        /// </summary>
        public event ErrorReportSendEventHandler SendFeedback;

        /// <summary>
        /// Raises <see cref="SendData"/>; the result is false when no one subscribes to it.
        /// </summary>
        public Task<bool> SendDataAsync(ErrorReport report) {
            return Send(SendData, report);
        }

        /// <summary>
        /// Raises <see cref="SendFeedback"/>; the result is false when no one subscribes to it.
        /// </summary>
        public Task<bool> SendFeedbackAsync(ErrorReport report) {
            return Send(SendFeedback, report);
        }

        private Task<bool> Send(ErrorReportSendEventHandler handler, ErrorReport report) {
            if (handler == null)
                return Task.FromResult(false);
            handler(this, new ErrorReportSendEventArgs(report));
            return Task.FromResult(true);
        }
    }
}
