/*
 * Holds one settable static image per kind of storage location or item. Nothing here assigns them,
 * so each stays null until other code sets it.
 */
using System.IO;
using Skybound.TextRendering;

namespace Skybound.XApp.Storage {
    public static class XStorageIcons {
        public static IXImage File { get; set; }
        public static IXImage Computer { get; set; }
        public static IXImage Drive { get; set; }
        public static IXImage FtpSite { get; set; }
        public static IXImage SharedFolder { get; set; }
        public static IXImage Optical { get; set; }
        public static IXImage Folder { get; set; }
        public static IXImage Clipboard { get; set; }
    }

}
