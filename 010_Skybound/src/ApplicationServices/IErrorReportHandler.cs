using System.Threading.Tasks;

namespace Skybound.ApplicationServices {
    /// <summary>
    /// Sends error reports on behalf of <see cref="ErrorAgent"/>.
    /// </summary>
    public interface IErrorReportHandler {
        /// <summary>
        /// Sends the report's data; the task's result tells whether it was sent.
        /// </summary>
        Task<bool> SendDataAsync(ErrorReport report);

        /// <summary>
        /// Sends the user's feedback for a report whose data was sent.
        /// </summary>
        Task<bool> SendFeedbackAsync(ErrorReport report);
    }
}
