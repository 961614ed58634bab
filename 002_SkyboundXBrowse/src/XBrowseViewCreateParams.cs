using System;

namespace Skybound.XBrowse
{
    /// <summary>
    /// XBrowse view creation options.
    /// </summary>
    public class XBrowseViewCreateParams
    {
        /// <summary>
        /// Factory identity string.
        /// </summary>
        public string Identity { get; set; }

        /// <summary>
        /// Parent window handle.
        /// </summary>
        public IntPtr ParentWindow { get; set; }

        /// <summary>
        /// Initial width of the view window.
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// Initial height of the view window.
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// Initial URL.
        /// </summary>
        public string Url { get; set; }
    }

}
