/*
 * Reads a tar archive from a stream one 512-byte header block at a time and writes its entries to
 * disk. MoveNext fills the shared header buffer, and the Entry* properties decode fields from that
 * buffer. ExtractEntry either copies the entry's data out or leaves it for the next MoveNext to
 * skip. On seekable streams, extraction rewinds to the start of the data so MoveNext can seek past
 * it; on non-seekable streams, extraction consumes the data and its padding and clears CanExtract
 * so nothing is skipped twice. Once the end is detected the stream reference is nulled, and from
 * then on the properties return their defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Skybound.XBrowse.Internal
{
    internal class TarReader
    {
        /// <summary>
        /// Native chmod from the C library; it is called only on Unix or macOS platform IDs, to
        /// apply the header's permission bits to an extracted file.
        /// </summary>
        [DllImport("libc", EntryPoint = "chmod", CharSet = CharSet.Ansi)]
        private static extern int chmod(string path, uint mode);

        /// <summary>
        /// Walks every entry and extracts it under baseDirectory; a null baseDirectory means the
        /// current directory. The checksum is checked before each extraction, so a bad header stops
        /// the whole run with an exception, and entries extracted before it stay on disk.
        /// </summary>
        public static void ExtractAll(Stream input, string baseDirectory, TarExtractFlags flags = TarExtractFlags.None)
        {
            baseDirectory = baseDirectory ?? Environment.CurrentDirectory;

            TarReader reader = new TarReader(input);
            while (reader.MoveNext())
            {
                if (reader.VerifyChecksum() == false)
                {
                    throw new InvalidOperationException("VerifyChecksum() failed for the file " + reader.EntryName);
                }

                reader.ExtractEntry(baseDirectory, flags);
            }
        }

        /// <summary>
        /// Source of archive bytes. It is set to null once the end of the archive is detected, and
        /// that null is what EndOfFile reports.
        /// </summary>
        private Stream InputStream;
        /// <summary>
        /// Current header block. It is allocated on the first MoveNext and overwritten for each
        /// later entry.
        /// </summary>
        private byte[] Header512;
        /// <summary>
        /// True while the current entry's data still lies ahead in the stream. MoveNext uses it to
        /// decide whether to skip that data, and ExtractEntry refuses to run when it is false.
        /// </summary>
        private bool CanExtract;

        public TarReader(Stream input)
        {
            InputStream = input;
        }

        public bool EndOfFile
        {
            get { return InputStream == null; }
        }

        /// <summary>
        /// Advances to the next header and returns false at the end of the archive. Data of the
        /// previous entry that was not consumed is skipped first.
        /// </summary>
        public bool MoveNext()
        {
            if (EndOfFile)
            {
                return false; // previously detected eof
            }

            // If CanExtract is still true, the previous entry's data lies ahead of the stream
            // position, either never read or rewound after a seekable extraction. It must be
            // skipped, or the next read would treat file contents as a header.
            if (Header512 != null && CanExtract)
            {
                if (EntrySize > 0)
                {
                    // skip to beginning of next header
                    SeekToNext();
                }
            }

            if (Header512 == null)
            {
                Header512 = new byte[512];
            }

            int read = ReadFully(Header512);
            if (read <= 0)
            {
                // end of stream (no more header blocks)
                InputStream = null;
                return false;
            }

            if (read < 512)
            {
                // incomplete header block
                InputStream = null;
                return false;
            }

            // Bytes 0, 124 and 156 are the first bytes of the name, size and type fields. If all
            // three are zero, the block is taken as the zero-filled block that ends an archive.
            if (Header512[0] == 0 && Header512[124] == 0 && Header512[156] == 0)
            {
                // empty block (end of archive)
                InputStream = null;
                return false;
            }

            CanExtract = true;
            return true;
        }

        /// <summary>
        /// Moves past the current entry's data, rounded up to whole 512-byte blocks: size 1000
        /// gives ((999 / 512) + 1) * 512 = 1024, and size 512 gives 512. Seekable streams jump
        /// ahead; other streams are read and discarded, and an early end of stream throws.
        /// </summary>
        private void SeekToNext()
        {
            int size = (((EntrySize - 1) / 512) + 1) * 512;

            if (InputStream.CanSeek)
            {
                InputStream.Position += size;
                return;
            }

            byte[] buffer = new byte[4096];
            while (size > 0)
            {
                int read = InputStream.Read(buffer, 0, Math.Min(buffer.Length, size));
                if (read == 0)
                {
                    throw new InvalidOperationException("Attempted to read past end of stream.");
                }

                size -= read;
            }
        }

        private bool IsHeaderAvailable
        {
            get { return Header512 != null && EndOfFile == false; }
        }

        /// <summary>
        /// Decodes a fixed-width header field. A field whose first byte is NUL gives an empty
        /// string; otherwise leading and trailing spaces and NULs are trimmed from the decoded
        /// text.
        /// </summary>
        private string GetAsciiString(int offset, int length)
        {
            return Header512[offset] == 0 ? "" : TrimNull(Encoding.ASCII.GetString(Header512, offset, length));
        }

        private static string TrimNull(string str)
        {
            return str.Trim(' ', '\0');
        }

        public string EntryName
        {
            get
            {
                if (IsHeaderAvailable == false) return null;

                // Only the ustar magic enables the 155-byte prefix field at 345, which is
                // joined to the name with a '/' separator when present.
                bool // (position 257 = TMAGIC = "ustar")
                    ustarFileNames = GetAsciiString(257, 6) == "ustar";

                // compose full path
                return (ustarFileNames && GetAsciiString(345, 155) != "" ? GetAsciiString(345, 155) + "/" : "")
                       + // TSTNAME = File name (ustar)
                       GetAsciiString(0, 100); // TTFILENAME = File name
            }
        }

        public TarEntryType EntryType
        {
            get
            {
                if (IsHeaderAvailable == false) return TarEntryType.File;

                // The type flag sits at offset 156, and a NUL flag counts as a regular file just
                // like '0'. Any flag other than file, hard link, symlink or directory maps to
                // Unsupported, which ExtractEntry ignores.
                char TBLOCK = (char)Header512[156];

                switch (TBLOCK)
                {
                    case '\0':
                    case '0':
                        return TarEntryType.File;
                    case '1':
                        return TarEntryType.HardLink;
                    case '2':
                        return TarEntryType.SymbolicLink;
                    case '5':
                        return TarEntryType.Directory;
                    default:
                        return TarEntryType.Unsupported;
                }
            }
        }

        public TarModeFlags EntryFlags
        {
            get
            {
                if (IsHeaderAvailable == false) return 0;

                // The mode is stored as octal text: "0000755" becomes 493 (rwxr-xr-x), which is
                // cast straight to the flags enum.
                return (TarModeFlags)Convert.ToInt32(GetAsciiString(100, 8), 8);
            }
        }

        public DateTime EntryLastModifiedDate
        {
            get
            {
                if (IsHeaderAvailable == false) return DateTime.MinValue;

                // The modification time is stored as octal seconds since the Unix epoch and read
                // as UTC. Parsing into an int limits it to the Int32 range.
                int time = Convert.ToInt32(GetAsciiString(136, 12), 8);
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(time);
            }
        }

        public int EntrySize
        {
            get
            {
                if (IsHeaderAvailable == false) return 0;

                // The size is stored as octal text, so "00000001750" parses to 1000.
                // Convert.ToInt32 throws on sizes beyond the Int32 range.
                return Convert.ToInt32(GetAsciiString(124, 12), 8);
            }
        }

        public bool VerifyChecksum()
        {
            if (IsHeaderAvailable == false) return false;

            // see http://en.wikipedia.org/wiki/Tar_(file_format)#File_header.
            // there's no clear agreement on whether to expect XSI ('0x00 0x20') or GNU ('0x20 0x00') terminatation for the checksum string,
            // so I test for both
            if (!(Header512[154] == '\0' && Header512[155] == ' ')
                && !(Header512[154] == ' ' && Header512[155] == '\0'))
            {
                return false;
            }

            // The checksum is the byte sum of the header with its own 8-byte field counted as
            // spaces. The 256 (8 * 32) accounts for that field, while the two loops skip offsets
            // 148 to 155.
            int checksum = 256;
            for (var i = 0; i < 148; i++)
            {
                checksum += Header512[i];
            }
            for (var i = 156; i < 512; i++)
            {
                checksum += Header512[i];
            }

            // The comparison is on octal text with leading zeros removed: a sum of 4660 gives
            // "11064", which matches a stored field of "011064".
            return Convert.ToString(checksum, 8) == GetAsciiString(148, 6).TrimStart('0');
        }

        /// <summary>
        /// Writes the current entry under baseDirectory. With ExpandCompressedEntries, a name
        /// ending in ".gz" is decompressed and written without that suffix. With SkipOnEqualSize,
        /// an existing file of the expected size is left untouched. Only directory and file entries
        /// produce output.
        /// </summary>
        public void ExtractEntry(string baseDirectory, TarExtractFlags flags = TarExtractFlags.None)
        {
            if (IsHeaderAvailable == false) throw new InvalidOperationException();
            if (CanExtract == false) throw new InvalidOperationException();

            string fileName = EntryName;
            bool gz = (flags & TarExtractFlags.ExpandCompressedEntries) == TarExtractFlags.ExpandCompressedEntries
                && fileName.EndsWith(".gz");
            string fullPath = Path.Combine(baseDirectory, gz ? fileName.Remove(fileName.Length - 3) : fileName);

            // A resolved path that lands outside baseDirectory, such as one built from "../x",
            // raises an exception before anything is created.
            if (IsWithinDirectory(baseDirectory, fullPath) == false)
            {
                throw new InvalidOperationException("The entry " + fileName + " lies outside the target directory.");
            }

            bool skip = (flags & TarExtractFlags.SkipOnEqualSize) == TarExtractFlags.SkipOnEqualSize
                && File.Exists(fullPath);

            switch (EntryType)
            {
                case TarEntryType.Directory:
                    Directory.CreateDirectory(fullPath);
                    break;
                case TarEntryType.File:
                    if (gz)
                    {
                        // UncompressedEntrySize returns -1 on non-seekable streams, so the sizes
                        // never match there and the entry is always extracted. A skip leaves the
                        // data unread with CanExtract true, so MoveNext skips it, and the chmod
                        // further down is not reached.
                        if (skip && new FileInfo(fullPath).Length == UncompressedEntrySize())
                        {
                            // skip: the file is already there and has the correct size
                            break;
                        }
                        else
                        {
                            // The compressed bytes are staged in memory and rewound to position 0,
                            // so GZipStream starts reading at the gzip header.
                            var temp = new MemoryStream(EntrySize);
                            ExtractEntry(temp);
                            temp.Position = 0;

                            // The parent directory is created here, as archives may omit
                            // directory entries.
                            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));

                            using (var work = new System.IO.Compression.GZipStream(temp, System.IO.Compression.CompressionMode.Decompress))
                            using (var target = File.Create(fullPath))
                            {
                                work.CopyTo(target);
                            }
                        }
                    }
                    else
                    {
                        if (skip && new FileInfo(fullPath).Length == EntrySize)
                        {
                            // skip: the file is already there and has the correct size
                            break;
                        }
                        else
                        {
                            string parent = Path.GetDirectoryName(fullPath);
                            if (!string.IsNullOrEmpty(parent))
                            {
                                Directory.CreateDirectory(parent);
                            }

                            using (FileStream target = File.Create(fullPath))
                            {
                                ExtractEntry(target);
                            }
                        }
                    }

                    // Header permissions are applied only when the platform ID is Unix or macOS.
                    PlatformID pid = Environment.OSVersion.Platform;
                    if (pid == PlatformID.Unix || pid == PlatformID.MacOSX)
                    {
                        chmod(fullPath, (uint)EntryFlags);
                    }
                    break;
                case TarEntryType.HardLink:
                case TarEntryType.SymbolicLink:
                default:
                    break;
            }
        }

        /// <summary>
        /// Turns baseDirectory (an empty one means ".") into an absolute path with exactly one
        /// trailing separator, so "/data/out" admits targets under "/data/out/" but not
        /// "/data/outside". The second test admits the root itself: target "/data/out" becomes
        /// "/data/out/". The comparison is case-sensitive on Unix and macOS and case-insensitive
        /// elsewhere.
        /// </summary>
        private static bool IsWithinDirectory(string baseDirectory, string fullPath)
        {
            string root = Path.GetFullPath(baseDirectory.Length == 0 ? "." : baseDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string target = Path.GetFullPath(fullPath);
            PlatformID pid = Environment.OSVersion.Platform;
            StringComparison comparison = pid == PlatformID.Unix || pid == PlatformID.MacOSX
                ? StringComparison.Ordinal
                : StringComparison.OrdinalIgnoreCase;
            return target.StartsWith(root, comparison)
                || (target.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar).Equals(root, comparison);
        }

        /// <summary>
        /// Reads the last 4 bytes of the entry's data as a little-endian int; for example, bytes 10
        /// 27 00 00 (hex) give 10000. The position moves forward by size - 4, advances 4 during the
        /// reads, then moves back by size, ending at the start of the data. Returns -1 when the
        /// stream cannot seek.
        /// </summary>
        private long UncompressedEntrySize()
        {
            // gzip's ISIZE, see http://www.faqs.org/rfcs/rfc1952.html#ref-8
            if (InputStream.CanSeek)
            {
                int size = EntrySize;
                InputStream.Position += size - 4;

                int ISIZE = InputStream.ReadByte()
                    + (InputStream.ReadByte() << 8)
                    + (InputStream.ReadByte() << 16)
                    + (InputStream.ReadByte() << 24);

                InputStream.Position -= size;
                return ISIZE;
            }

            return -1;
        }

        /// <summary>
        /// Copies the current file entry's data to output in chunks of up to 4096 bytes, and throws
        /// if the stream ends early. A zero-size entry returns at once without touching the stream.
        /// </summary>
        public void ExtractEntry(Stream output)
        {
            if (output == null) throw new ArgumentNullException("output");
            if (IsHeaderAvailable == false) throw new InvalidOperationException("There is no current entry.");
            if (CanExtract == false) throw new InvalidOperationException("This stream does not support seeking and the current entry has already been extracted.");
            if (EntryType != TarEntryType.File) throw new InvalidOperationException("Only file entries can be extracted using this method.");

            int size = EntrySize;
            if (size == 0)
            {
                return;
            }

            byte[] buffer = new byte[4096];
            while (size > 0)
            {
                int read = InputStream.Read(buffer, 0, Math.Min(buffer.Length, size));
                if (read <= 0)
                {
                    throw new InvalidOperationException();
                }

                output.Write(buffer, 0, read);
                size -= read;
            }

            // Restores the state MoveNext expects: a seekable stream goes back to the start of the
            // data, and a non-seekable one consumes the padding and marks the data as used.
            RewindOrPreventRead();
        }

        /// <summary>
        /// A single Read may return fewer bytes than asked on network streams, so reads repeat
        /// until the buffer is full or the stream ends. Returns the count read.
        /// </summary>
        private int ReadFully(byte[] buffer)
        {
            int read = 0;
            int n;
            while (read < buffer.Length && (n = InputStream.Read(buffer, read, buffer.Length - read)) > 0)
            {
                read += n;
            }
            return read;
        }

        private void RewindOrPreventRead()
        {
            if (InputStream.CanSeek)
            {
                InputStream.Position -= EntrySize;
            }
            else
            {
                // Padding brings the data up to a 512-byte boundary: for size 1000, 1000 % 512 =
                // 488, so 24 bytes are read. A size that is a multiple of 512 needs no padding.
                if (EntrySize % 512 != 0)
                {
                    // rewind to file end (pad to 512)
                    byte[] buffer = new byte[512 - EntrySize % 512];
                    ReadFully(buffer);
                }

                // Without seeking, the data cannot be read again, so further ExtractEntry calls
                // fail and MoveNext does not skip anything.
                CanExtract = false;
            }
        }
    }
}
