namespace Skybound.ApplicationServices {
    /// <summary>
    /// Stores the user's defaults for error reports, such as the name and email to send; see
    /// <see cref="ErrorReportDefaultsProvider"/> for the settings it holds.
    /// </summary>
    public interface IErrorReportDefaultsProvider {
        string GetDefaultString(string defaultName);
        bool GetDefaultBoolean(string defaultName);
        void SetDefault(string defaultName, string value);
        void SetDefault(string defaultName, bool value);
    }
}
