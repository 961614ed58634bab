namespace Skybound.ApplicationServices {
    /// <summary>
    /// Represents the method that handles a task event.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">Event arguments.</param>
    public delegate void ErrorReportSendEventHandler(object sender, ErrorReportSendEventArgs e);
}
