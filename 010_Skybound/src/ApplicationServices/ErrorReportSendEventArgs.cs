using System;
using System.Security.Principal;

namespace Skybound.ApplicationServices {
    /// <summary>
    /// Provides data indicating what report is about to be sent.
    /// </summary>
    public class ErrorReportSendEventArgs : EventArgs {
        /// <summary>
        /// Assigned only in the constructor and exposed read-only, so handlers can inspect the
        /// report but cannot swap it for another.
        /// </summary>
        private ErrorReport _Report;

        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorReportSendEventArgs"/> class.
        /// </summary>
        /// <param name="report">The report.</param>
        public ErrorReportSendEventArgs(ErrorReport report) {
            _Report = report;
        }

        /// <summary>
        /// Gets the Error Report.
        /// </summary>
        public ErrorReport Report {
            get { return _Report; }
        }

        /// <summary>
        /// Gets or sets the sending status.
        /// </summary>
        public string Status {
            // Settable by any listener; with several handlers, the last one to assign wins.
            get; set;
        }
    }
}
