using System;

namespace Skybound.XApp
{

    /// <summary>
    /// Provides the default platform images used when the <see cref="XAlert.Icon" /> property is set.
    /// </summary>
    /// <remarks>
    /// The <see cref="XPlatform" /> constructor specifies default images, however these values can be replaced
    /// with custom images for greater platform conformance. These static properties are shared across all X app
    /// instances in a single <c>AppDomain</c>.
    /// </remarks>
    public static class XAlertIcons
    {

        /// <summary>
        /// Gets or sets the icon used for application-wide alerts.
        /// </summary>
        public static IXImage ApplicationLarge { get; set; }


        /// <summary>
        /// Gets or sets the icon used for dialogs that require a smaller representation of an icon.
        /// </summary>
        public static IXImage ApplicationSmall { get; set; }


        /// <summary>
        /// Gets or sets the icon indicating general information.
        /// </summary>
        public static IXImage InfoLarge { get; set; }


        /// <summary>
        /// Gets or sets the icon used for dialogs that require a smaller representation of an icon.
        /// </summary>
        public static IXImage InfoSmall { get; set; }


        /// <summary>
        /// Gets or sets the icon used far warns about a limitation.
        /// </summary>
        public static IXImage WarningLarge { get; set; }


        /// <summary>
        /// Gets or sets the icon used for dialogs that require a smaller representation of an icon.
        /// </summary>
        public static IXImage WarningSmall { get; set; }


        /// <summary>
        /// Gets or sets the icon used for dialogs when an error has occurred.
        /// </summary>
        public static IXImage ErrorLarge { get; set; }


        /// <summary>
        /// Gets or sets the icon used for dialogs that require a smaller representation of an icon.
        /// </summary>
        public static IXImage ErrorSmall { get; set; }


        /// <summary>
        /// Gets or sets the icon used for making a decisions.
        /// </summary>
        public static IXImage QuestionLarge { get; set; }


        /// <summary>
        /// Gets or sets the icon used for dialogs that require a smaller representation of an icon.
        /// </summary>
        public static IXImage QuestionSmall { get; set; }


        /// <summary>
        /// Gets or sets the icon used for credential sign-in and lock scenarios.
        /// </summary>
        public static IXImage SecurityPromptLarge { get; set; }


        /// <summary>
        /// Gets or sets the icon used for dialogs that require a smaller representation of an icon.
        /// </summary>
        public static IXImage SecurityPromptSmall { get; set; }


        /// <summary>
        /// Gets or sets the icon used for data transfer displays.
        /// </summary>
        public static IXImage DownloadLarge { get; set; }


        /// <summary>
        /// Gets or sets the icon used for dialogs that require a smaller representation of an icon.
        /// </summary>
        public static IXImage DownloadSmall { get; set; }

    }
}
