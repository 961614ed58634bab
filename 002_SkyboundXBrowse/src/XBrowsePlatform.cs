using System;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using System.Threading.Tasks;
using Skybound.XBrowse.Internal;

//
// Platform class which abstracts platform services.
//
namespace Skybound.XBrowse {
    /// <summary>
    /// Abstract base class for a platform service wrapper.
    /// </summary>
    public abstract class XBrowsePlatform {
        /// <summary>
        /// Global static instance of the XBrowsePlatform class.
        /// </summary>
        private static XBrowsePlatform _Current;

        /// <summary>
        /// A path whose subfolder hierarchy contains all factory archive data.
        /// </summary>
        private string _FactoryArchiveBasePath;

        /// <summary>
        /// The current version of the factory.
        /// </summary>
        private string _FactoryArchiveBaseVersion;

        /// <summary>
        /// Gets or sets the instance of XBrowsePlatform which all XBrowseFactory 
        /// instances use to obtain platform-specific services.
        /// </summary>
        /// <remarks>
        /// This static property must be set to an instance of the platform-specific 
        /// XBrowsePlatform class by the application prior to active use of 
        /// XBrowse.
        /// </remarks>
        public static XBrowsePlatform Current {
            get { return _Current; }
            set { _Current = value; }
        }

        /// <summary>
        /// Gets or sets a path whose subfolder hierarchy contains all factory 
        /// archive data (i.e. 4.0/com.mycompany.mybrowse/).
        /// </summary>
        /// <remarks>
        /// If this property is null, the base directory of the application domain is used.
        /// </remarks>
        public string FactoryArchiveBasePath {
            get { return _FactoryArchiveBasePath ?? AppDomain.CurrentDomain.BaseDirectory; }
            set { _FactoryArchiveBasePath = value; }
        }

        /// <summary>
        /// Gets the version identifier of the XBrowse factory inside of FactoryArchiveBasePath.
        /// </summary>
        public string FactoryArchiveBaseVersion {
            get { return _FactoryArchiveBaseVersion ?? "7.0"; }
        }

        /// <summary>
        /// Obtains a file system path which conatains the XBrowse engine archive 
        /// given an identity string.
        /// </summary>
        /// <param name="identity">XBrowse engine identity string.</param>
        /// <returns>Returns the engine archive path.</returns>
        public virtual string GetFactoryArchivePath(string identity) {
            if (string.IsNullOrEmpty(identity))
                return null;
            return Path.Combine(FactoryArchiveBasePath, FactoryArchiveBaseVersion, identity + ".plugin");
        }
        /// <summary>
        /// Returns whether to launch XBrowse process with debugging enabled by default.
        /// </summary>
        public bool LaunchProcessWithDebugFlag { get; set; }
        /// <summary>
        /// Returns whether to launch the XBrowse engine process with quiet error 
        /// handling enabled by default.
        /// </summary>
        public bool LaunchProcessWithQuietFlag { get; set; }
        /// <summary>
        /// Initializes the factory asynchronously, extracting it from its archive 
        /// file on disk.
        /// </summary>
        /// <param name="identity">Factory identity string.</param>
        public async Task<bool> InitializeFactoryAsync(string identity) {
            if (GetFactoryArchivePath(identity) != null) {
                // Get extracted folder path, which is located beside its archive and is named 
                // after the identity prefaced with a dot.
                var folder = Path.Combine(Path.GetDirectoryName(Current.GetFactoryArchivePath(identity)), "." + identity);

                // Extract it on a background thread.
                await Task.Run(() => ExtractFactory(identity, folder));
            }
            return true;
        }
        /// <summary>
        /// Extracts an XBrowse factory.
        /// </summary>
        /// <param name="identity">Factory identity.</param>
        /// <param name="baseDirectory">Folder where factory's contents will be extracted.</param>
        private void ExtractFactory(string identity, string baseDirectory) {
            // Get the local path of the archive.
            var plugin = GetFactoryArchivePath(identity);

            // Unpack the archive to the resource folder.
            if (plugin != null) {
                using (var stream = File.Open(plugin, FileMode.Open)) {
                    var path = Path.GetFullPath(baseDirectory);
                    TarReader.ExtractAll(stream, path, TarExtractFlags.SkipOnEqualSize | TarExtractFlags.ExpandCompressedEntries);

                    var folderInfo = new DirectoryInfo(path);
                    // Mark the extracted folder as hidden.
                    folderInfo.Attributes = folderInfo.Attributes | FileAttributes.Hidden;
                }
            }
        }
        /// <summary>
        /// Returns whether a factory archive is available for use in-process.
        /// </summary>
        /// <param name="identity">Factory identity string.</param>
        /// <remarks>
        /// This method determines whether the factory archive already exists and is valid.
        /// 
        /// To launch the factory out-of-process, this method is called with the 
        /// identity string of the factory.  If it returns false, it is assumed that the 
        /// factory has not been downloaded to its proper location on disk and that it 
        /// must be downloaded before launching the factory.
        /// </remarks>
        public bool CanLaunchFactoryProcess(string identity) {
            var plugin = GetFactoryArchivePath(identity);

            if (plugin == null)
                return true;

            if (File.Exists(plugin)) {
                var fileSize = Current.GetFactoryFileSize(identity);

                if (new FileInfo(plugin).Length == fileSize) {
                    // Obtain the md5 checksum.
                    var md5 = Current.GetFactoryMD5(identity);

                    // Open the binary data from the file path and compute its MD5.
                    using (var stream = File.OpenRead(plugin)) {
                        // Compare the determined file checksum with the actual checsum.
                        return md5.SequenceEqual(MD5.Create().ComputeHash(stream));
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Gets an instance of the platform-specific <see cref="IXBrowseControl"/> implementation for 
        /// use with in-process engines.
        /// </summary>
        public abstract IXBrowseControl CreateBrowseControl();

        /// <summary>
        /// Gets the size of a factory in the main factory archive.
        /// </summary>
        /// <param name="identity">Factory identity string.</param>
        /// <returns>Factory file size in bytes of this platform.</returns>
        public abstract long GetFactoryFileSize(string identity);

        /// <summary>
        /// Retrieves the MD5 checksum of a factory in the main factory archive.
        /// </summary>
        /// <param name="identity">Factory identity string.</param>
        /// <returns>Returns the MD5 checksum of the factory for compare purposes.</returns>
        public abstract byte[] GetFactoryMD5(string identity);

        /// <summary>
        /// Shows a confirmation dialog box whose text is specified by an XBrowseConfirmArgs instance.
        /// </summary>
        public abstract int ShowConfirmDialog(XBrowseConfirmArgs args);

        /// <summary>
        /// Shows a prompt dialog box whose text is specified by an XBrowsePromptArgs instance.
        /// </summary>
        public abstract bool ShowPromptDialog(XBrowsePromptArgs args);

        /// <summary>
        /// Shows an authentication dialog box whose text is specified by an XBrowseAuthenticationArgs instance.
        /// </summary>
        public abstract bool ShowAuthenticationDialog(XBrowseAuthenticationArgs args);
    }
}
