using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Skybound.ApplicationServices
{
    /// <summary>
    /// Centralized logic for capturing and handling crashes and recoverable exceptions.
    /// </summary>
    public static class ErrorAgent {
        private static IErrorReportHandler _ReportHandler = new ErrorReportHandler();
        private static IErrorReportDefaultsProvider _DefaultsProvider;

        /// <summary>
        /// Records an error report for a recoverable exception, triggers events.
        /// </summary>
        /// <param name="exceptionObject">Exception that was thrown.</param>
        public static void ReportRecoverableException(Exception exceptionObject) {
            try {
                var eventArgs = new ErrorAgentEventArgs(false, exceptionObject, null, CreateErrorReport(exceptionObject));
                eventArgs.Report.AddNamedValue("Level", "Error");

                // Fill handlers run before the completion handlers, and both run before the report
                // is sent. Anything added later is not in the sent data.
                OnFillErrorReport(eventArgs);
                OnFillErrorReportComplete(eventArgs);

                // ReportHandler must be set. A null handler throws here, and the catch below
                // escalates it to a critical report, which ends the process.
                var sendDataTask = ReportHandler.SendDataAsync(eventArgs.Report);
                OnShowErrorReport(new ErrorAgentFeedbackEventArgs(eventArgs.Critical, eventArgs.Exception, eventArgs.PathToRecoveryFiles, eventArgs.Report, sendDataTask));
            }
            catch (Exception e) {
                // we really don't expect problems with the above stuff...but just in case :)
                ReportCriticalException(new Exception("An exception was raised while attempting to report a recoverable exception.", e));
            }
        }

        /// <summary>
        /// Handles crashes, writes the error to a file and triggers events to support for creating error reports.
        /// </summary>
        /// <param name="exceptionObject">The exception that was thrown.</param>
        public static void ReportCriticalException(Exception exceptionObject) {

            // Only one thread at a time runs the critical report. A thread that can't take the
            // lock within 1 ms goes straight to Environment.Exit. Monitor is reentrant, so a
            // nested call on the owning thread enters again.
            if (Monitor.TryEnter(ExceptionLock, TimeSpan.FromMilliseconds(1))) {

                var exceptionFile = "";
                // This placeholder, with no report, is what the failure event receives if
                // something throws before the full report is built.
                var eventArgs = new ErrorAgentEventArgs(true, exceptionObject, "", null);

                try {

                    // Folder names have one-second resolution. Two crashes within the same second
                    // share a folder, and Exception.log is overwritten.
                    exceptionFile = Path.Combine(Path.Combine(AppInstance.DataFolder, "Recovery Files"), DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                    if (!Directory.Exists(exceptionFile))
                        Directory.CreateDirectory(exceptionFile);

                    // write a log file somewhere (although we don't mess with the reporting logic, regardless of configuration settings)
                    using (var sw = new StreamWriter(Path.Combine(exceptionFile, "Exception.log")))
                        sw.Write(exceptionObject.ToString());

                    eventArgs = new ErrorAgentEventArgs(true, exceptionObject, exceptionFile, CreateErrorReport(exceptionObject));
                    eventArgs.Report.AddNamedValue("Level", "Fatal");

                    OnFillErrorReport(eventArgs);
                    OnFillErrorReportComplete(eventArgs);

                    var sendDataTask = ReportHandler.SendDataAsync(eventArgs.Report);
                    OnShowErrorReport(new ErrorAgentFeedbackEventArgs(eventArgs.Critical, eventArgs.Exception, eventArgs.PathToRecoveryFiles, eventArgs.Report, sendDataTask));
                    // wait for the handler to send the data (with a time limit, so that we never block indefinitely)
                    try { sendDataTask.Wait(5000); } catch { }

                    // stop the application
                    Environment.Exit(1);
                }
                catch (Exception) {
                    // This runs if creating the folder, writing the log, any handler or the send
                    // call throws. Exit then still happens below.
                    OnShowErrorReportFailed(eventArgs);
                }
                finally {
                    Monitor.Exit(ExceptionLock);
                }
            }

            // This is reached when the lock wasn't taken or when reporting failed, so this method
            // never returns normally: the process always exits with code 1.
            Environment.Exit(1);
        }

        /// <summary>
        /// Creates the standard error report for an exception being reported using <see cref="ReportCriticalException"/>
        /// or <see cref="ReportRecoverableException"/>.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private static ErrorReport CreateErrorReport(Exception e) {
            var report = new ErrorReport();
            report.AddException(e);
            // Skipping one frame leaves out CreateErrorReport itself. This records the reporting
            // thread's stack, which can differ from the exception's own trace.
            report.AddStackTrace("Exception Handler Thread", new StackTrace(1, true));

            var userName = ErrorReportDefaultsProvider.GetUserName(DefaultsProvider);
            var userEmail = ErrorReportDefaultsProvider.GetUserEmail(DefaultsProvider);
            // Only non-empty defaults are added. UserComments is never added here.
            if (!String.IsNullOrEmpty(userName))
                report.AddNamedValue("UserName", userName);
            if (!String.IsNullOrEmpty(userEmail))
                report.AddNamedValue("UserEmail", userEmail);

            return report;
        }

        /// <summary>
        /// Gets the stack trace for another thread. The thread is in a suspended state at the time this function is called.
        /// </summary>
        /// <param name="thread">Thread for which to retrieve the stack.</param>
        /// <returns></returns>
        public static StackTrace GetStackTrace(Thread thread) {
            Require.NotNull(thread, "thread");

            // A thread can't suspend itself, so the current thread's stack is taken directly,
            // skipping this method's frame.
            if (thread == Thread.CurrentThread)
                return new StackTrace(1);

            // StackTrace(Thread, bool) needs the target thread suspended. It is resumed right
            // after capture.
            thread.Suspend();
            StackTrace exceptionStackTrace = new StackTrace(thread, true);
            thread.Resume();
            return exceptionStackTrace;
        }

        /// <summary>
        /// Sets or gets the currently active handler for error reports.
        /// </summary>
        public static IErrorReportHandler ReportHandler {
            get { return _ReportHandler; }
            set { _ReportHandler = value; }
        }

        /// <summary>
        /// Sets or gets the currently active provider for error report defaults.
        /// </summary>
        public static IErrorReportDefaultsProvider DefaultsProvider {
            get { return _DefaultsProvider; }
            set { _DefaultsProvider = value; }
        }

        /// <summary>
        /// Occurs when the error is being captured. Anything relevant should be added to the error report details tree.
        /// </summary>
        public static event EventHandler<ErrorAgentEventArgs> FillErrorReport;
        private static void OnFillErrorReport(ErrorAgentEventArgs e) {
            // Events are static, so the sender passed to handlers is always null.
            if (FillErrorReport != null)
                FillErrorReport(null, e);
        }

        /// <summary>
        /// Occurs when the error is finished being captured.  Anything should be added to the error report details tree.
        /// </summary>
        public static event EventHandler<ErrorAgentEventArgs> FillErrorReportComplete;
        private static void OnFillErrorReportComplete(ErrorAgentEventArgs e) {
            if (FillErrorReportComplete != null)
                FillErrorReportComplete(null, e);
        }

        /// <summary>
        /// Occurs when the error report is to be displayed to the user.
        /// </summary>
        public static event EventHandler<ErrorAgentFeedbackEventArgs> ShowFeedbackDialog;
        private static void OnShowErrorReport(ErrorAgentFeedbackEventArgs e) {
            if (ShowFeedbackDialog != null)
                ShowFeedbackDialog(null, e);
        }

        /// <summary>
        /// Occurs when the default message box error is being shown to the user.
        /// </summary>
        public static event EventHandler<ErrorAgentEventArgs> ShowFeedbackDialogFailed;
        private static void OnShowErrorReportFailed(ErrorAgentEventArgs e) {
            if (ShowFeedbackDialogFailed != null)
                ShowFeedbackDialogFailed(null, e);
        }

        private static readonly object ExceptionLock = new object();
    }

    /// <summary>
    /// Provides helper functions for <see cref="IErrorReportDefaultsProvider"/>.
    /// </summary>
    public static class ErrorReportDefaultsProvider {
        /// <summary>
        /// Gets the default value for the <c>ErrorReportUserName</c> setting.
        /// </summary>
        public static string GetUserName(this IErrorReportDefaultsProvider provider) {
            // These extension methods accept a null provider. Getters then return null or false,
            // and setters do nothing.
            if (provider == null)
                return null;
            return provider.GetDefaultString("ErrorReportUserName");
        }

        /// <summary>
        /// Sets the default value for the <c>ErrorReportUserName</c> setting.
        /// </summary>
        public static void SetUserName(this IErrorReportDefaultsProvider provider, string userName) {
            if (provider != null)
                provider.SetDefault("ErrorReportUserName", userName);
        }

        /// <summary>
        /// Gets the default value for the <c>ErrorReportUserEmail</c> setting.
        /// </summary>
        public static string GetUserEmail(this IErrorReportDefaultsProvider provider) {
            if (provider == null)
                return null;
            return provider.GetDefaultString("ErrorReportUserEmail");
        }

        /// <summary>
        /// Sets the default value for the <c>ErrorReportUserEmail</c> setting.
        /// </summary>
        public static void SetUserEmail(this IErrorReportDefaultsProvider provider, string userEmail) {
            if (provider != null)
                provider.SetDefault("ErrorReportUserEmail", userEmail);
        }

        /// <summary>
        /// Gets the default value for the <c>ErrorReportExcludeScreenshots</c> setting.
        /// </summary>
        public static bool GetExcludeScreenshots(this IErrorReportDefaultsProvider provider) {
            return provider != null && provider.GetDefaultBoolean("ErrorReportExcludeScreenshots");
        }

        /// <summary>
        /// Sets the default value for the <c>ErrorReportExcludeScreenshots</c> setting.
        /// </summary>
        public static void SetExcludeScreenshots(this IErrorReportDefaultsProvider provider, bool excludeScreenshots) {
            if (provider != null)
                provider.SetDefault("ErrorReportExcludeScreenshots", excludeScreenshots);
        }

        /// <summary>
        /// Gets the default value for the <c>ErrorReportExcludeDocuments</c> setting.
        /// </summary>
        public static bool GetExcludeDocuments(this IErrorReportDefaultsProvider provider) {
            return provider != null && provider.GetDefaultBoolean("ErrorReportExcludeDocuments");
        }

        /// <summary>
        /// Sets the default value for the <c>ErrorReportExcludeDocuments</c> setting.
        /// </summary>
        public static void SetExcludeDocuments(this IErrorReportDefaultsProvider provider, bool excludeDocuments) {
            if (provider != null)
                provider.SetDefault("ErrorReportExcludeDocuments", excludeDocuments);
        }
    }

    /// <summary>
    /// Contains parameters for events relating to the <see cref="ErrorAgent"/> error report system.
    /// </summary>
    public class ErrorAgentEventArgs : EventArgs {
        /// <summary>
        /// Initializes a new <see cref="ErrorAgentEventArgs"/> object.
        /// </summary>
        public ErrorAgentEventArgs(Boolean critical, Exception exception, String pathToRecoveryFiles, ErrorReport report) {
            Critical = critical;
            Exception = exception;
            PathToRecoveryFiles = pathToRecoveryFiles;
            Report = report;
        }

        /// <summary>
        /// True if the exception was fatal.
        /// </summary>
        public Boolean Critical { get; private set; }
        /// <summary>
        /// Exception that was thrown.
        /// </summary>
        public Exception Exception { get; private set; }
        /// <summary>
        /// Directory containing recovery files.
        /// </summary>
        public String PathToRecoveryFiles { get; private set; }
        /// <summary>
        /// The current state of the error report.
        /// </summary>
        public ErrorReport Report { get; private set; }
    }

    /// <summary>
    /// Contains parameters for events relating to the <see cref="ErrorAgent"/> user-feedback system.
    /// </summary>
    public class ErrorAgentFeedbackEventArgs : ErrorAgentEventArgs
    {
        /// <summary>
        /// Initializes a new <see cref="ErrorAgentEventArgs"/> object.
        /// </summary>
        public ErrorAgentFeedbackEventArgs(Boolean critical, Exception exception, String pathToRecoveryFiles, ErrorReport report, Task<bool> sendDataTask)
            : base(critical, exception, pathToRecoveryFiles, report) {
            _SendDataTask = sendDataTask;
        }

        private readonly Task<Boolean> _SendDataTask;

        /// <summary>
        /// Gets the task for sending the error report to the server.
        /// </summary>
        public Task<Boolean> SendDataTask {
            get { return _SendDataTask; }
        }

        /// <summary>
        /// Sends user feedback/comment to the error report handler.
        /// </summary>
        /// <returns></returns>
        public async Task<Boolean> SendFeedbackAsync() {
            // Feedback is sent only if the initial send reported true. A false result
            // short-circuits, and the handler is not called.
            return await _SendDataTask && await ErrorAgent.ReportHandler.SendFeedbackAsync(this.Report);
        }
    }
}
