using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Skybound.ApplicationServices {
    /// <summary>
    /// Provides information about the currently active application.
    /// </summary>
    public static class AppInfo {
        private static MethodInfo _AppEntryPoint;

        /// <summary>
        /// Gets the entry point for the application.
        /// </summary>
        public static MethodInfo AppEntryPoint {
            get {
                // Double-checked locking means only the first caller walks the stack. The result
                // depends on the call stack of whichever thread reads this first.
                if (_AppEntryPoint == null) {
                    lock (AppEntryPointLock) {
                        if (_AppEntryPoint == null) {

                            // Use a stack trace to work out where we were called from.
                            var stackTrace = new StackTrace();

                            // Use the last stack frame that isn't in the mscorlib assembly to work out the entry point.
                            // (Yeah, not perfect but probably 'good' enough as the entry point is only used for titles/icons).
                            for (var i = stackTrace.FrameCount - 1; i >= 0; i--) {

                                var method = stackTrace.GetFrame(i).GetMethod() as MethodInfo;
                                if (method != null && method.DeclaringType.Assembly != typeof(int).Assembly) {
                                    _AppEntryPoint = method;
                                    break;
                                }
                            }
                        }
                    }
                }
                return _AppEntryPoint;
            }
        }

        private static Assembly _EntryAssembly;

        /// <summary>
        /// Gets the main assembly for the application.
        /// </summary>
        public static Assembly EntryAssembly {
            get {
                // This is cached without a lock. Concurrent first reads compute the same value.
                return (_EntryAssembly ?? (_EntryAssembly = AppEntryPoint.DeclaringType.Assembly));
            }
        }

        private static String _AssemblyTitle;

        /// <summary>
        /// Gets the assembly title by looking at the <c>Title</c> property in the assembly metadata;
        /// if that is not set, the assembly name is used; if that is not set, then an empty string is returned.
        /// </summary>
        public static String AssemblyTitle {
            get {
                // All cached metadata below is guarded by the same lock on the type object.
                lock (typeof(AppInfo)) {
                    if (_AssemblyTitle == null) {
                        var asm = EntryAssembly;
                        if (asm != null) {
                            var attr = asm.GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                            if (attr != null && attr.Length > 0)
                                _AssemblyTitle = ((AssemblyTitleAttribute)attr[0]).Title;
                            if (_AssemblyTitle == null)
                                _AssemblyTitle = asm.GetName().Name;
                        }
                        if (_AssemblyTitle == null)
                            _AssemblyTitle = "";
                    }
                }

                return _AssemblyTitle;
            }
        }

        private static String _ProductName;

        /// <summary>
        /// Gets the product name by looking at the <c>Product</c> value in the assembly description;
        /// if that is not set, the assembly or executable name is obtained from <see cref="EntryAssembly"/>;
        /// if that is not set, then an empty string is returned.
        /// </summary>
        public static String ProductName {
            get {
                lock (typeof(AppInfo)) {
                    if (_ProductName == null) {

                        // try with the product name
                        var asm = EntryAssembly;
                        if (asm != null) {
                            var attr = asm.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                            if (attr != null && attr.Length > 0)
                                _ProductName = ((AssemblyProductAttribute)attr[0]).Product;
                        }

                        // then try with the executable name
                        if (_ProductName == null || _ProductName.Length == 0) {
                            // The file name comes from the first command-line argument, resolved
                            // against the application base directory, not the argument's own path.
                            _ProductName = GetAppFileVersionInfo().ProductName;
                            if (_ProductName != null)
                                _ProductName = _ProductName.Trim();
                        }

                        // last chance, fill in the type name (suitable for libraries)
                        if (_ProductName == null || _ProductName.Length == 0) {
                            var type = GetAppMainType();

                            if (type != null) {
                                var nameSpace = type.Namespace;

                                if (!String.IsNullOrEmpty(nameSpace)) {
                                    var index = nameSpace.LastIndexOf(".");
                                    // The last namespace segment is used. For example,
                                    // "Skybound.Tools.Viewer" gives "Viewer". A namespace with no
                                    // dot, or one ending in a dot, is used whole.
                                    if (index != -1 && index < (nameSpace.Length - 1))
                                        _ProductName = nameSpace.Substring(index + 1);
                                    else
                                        _ProductName = nameSpace;
                                }
                                else {
                                    _ProductName = type.Name;
                                }
                            }
                        }
                    }

                    return _ProductName;
                }
            }
        }

        private static String _ProductNameAndMajorVersion;

        /// <summary>
        /// Gets a string containing the product name (<see cref="ProductName"/>) and the
        /// major version number (<see cref="ProductVersion"/>).
        /// </summary>
        public static String ProductNameAndMajorVersion {
            get {
                // This is not locked. Concurrent first reads may both compute it, with identical
                // results.
                if (_ProductNameAndMajorVersion == null) {

                    // Only the leading number of ProductVersion is used, so text such as "2.1-beta"
                    // or a single component gives the major version; anything else counts as 0.
                    int major;
                    if (!int.TryParse(ProductVersion.Split('.', '-', '+')[0], out major))
                        major = 0;
                    var ver = new Version(major, 0);

                    // For example, "1.5" gives the product name alone, "3.2" gives "Name 3", and
                    // "100.0.1309.0203" gives "Name (Debug)".
                    if (ver.Major < 2) {
                        _ProductNameAndMajorVersion = ProductName;
                    }
                    else if (ver.Major >= 100) {
                        // building with developer edition, account for the version being like 100.0.1309.0203
                        _ProductNameAndMajorVersion = ProductName + " (Debug)";
                    }
                    else {
                        _ProductNameAndMajorVersion = ProductName + " " + ver.Major;
                    }
                }

                return _ProductNameAndMajorVersion;
            }
        }

        private static String _ProductVersion;

        /// <summary>
        /// Gets the product version string.
        /// </summary>
        public static String ProductVersion {
            get {
                lock (typeof(AppInfo)) {
                    if (_ProductVersion == null) {

                        var asm = EntryAssembly;
                        if (asm != null) {
                            var attr = asm.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
                            if (attr != null && attr.Length > 0)
                                _ProductVersion = ((AssemblyInformationalVersionAttribute)attr[0]).InformationalVersion;
                        }

                        if (_ProductVersion == null || _ProductVersion.Length == 0) {
                            _ProductVersion = asm.GetName().Version.ToString();
                        }

                        if (_ProductVersion == null || _ProductVersion.Length == 0) {
                            _ProductVersion = "1.0.0.0";
                        }
                    }
                }

                return _ProductVersion;
            }
        }

        private static string _CompanyName;
        /// <summary>
        /// Gets the product company name from the assembly metadata.
        /// </summary>
        public static string CompanyName {
            get {
                lock (typeof(AppInfo)) {
                    if (_CompanyName == null) {

                        // from assembly metadata
                        var asm = EntryAssembly;
                        if (asm != null) {
                            var attr = asm.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                            if (attr != null && attr.Length > 0)
                                _CompanyName = ((AssemblyCompanyAttribute)attr[0]).Company;
                        }

                        // then try with the executable version info
                        if (_CompanyName == null || _CompanyName.Length == 0) {
                            // When the assembly has no company attribute, the executable's version
                            // resource is used, and "Skybound" is the last fallback.
                            _CompanyName = GetAppFileVersionInfo().CompanyName;
                            if (_CompanyName != null)
                                _CompanyName = _CompanyName.Trim();
                        }

                        // last chance
                        if (_CompanyName == null || _CompanyName.Length == 0) {
                            _CompanyName = "Skybound";
                        }
                    }
                }

                return _CompanyName;
            }
        }

        private static string _ProductCopyright;

        /// <summary>
        /// Gets the product copyright notice from the assembly metadata.
        /// </summary>
        public static string ProductCopyright {
            get {
                lock (typeof(AppInfo)) {
                    if (_ProductCopyright == null) {

                        // from assembly metadata
                        var asm = EntryAssembly;
                        if (asm != null) {
                            var attr = asm.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                            if (attr != null && attr.Length > 0)
                                _ProductCopyright = ((AssemblyCopyrightAttribute)attr[0]).Copyright;
                        }

                        // then try with the executable version info
                        if (_ProductCopyright == null || _ProductCopyright.Length == 0) {
                            _ProductCopyright = GetAppFileVersionInfo().LegalCopyright;
                            if (_ProductCopyright != null)
                                _ProductCopyright = _ProductCopyright.Trim();
                        }

                        // last chance
                        if (_ProductCopyright == null || _ProductCopyright.Length == 0) {
                            _ProductCopyright = "";
                        }
                    }
                }

                return _ProductCopyright;
            }
        }

        private static FileVersionInfo _AppFileVersion;

        /// <summary>
        /// Gets information about the executable file for the application.
        /// </summary>
        /// <returns></returns>
        private static FileVersionInfo GetAppFileVersionInfo() {
            // This is cached without a lock, so concurrent first calls may each read the version
            // resource once.
            return (_AppFileVersion ??
                    (_AppFileVersion = FileVersionInfo.GetVersionInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(Environment.GetCommandLineArgs()[0])))));
        }

        private static Type _MainType;

        /// <summary>
        /// Gets the main class for the application.
        /// </summary>
        /// <returns></returns>
        private static Type GetAppMainType() {
            return (_MainType ?? (_MainType = AppEntryPoint.DeclaringType));
        }

        private static readonly object AppEntryPointLock = new object();
    }
}
