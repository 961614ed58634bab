using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Skybound.ApplicationServices {
    /// <summary>
    /// Describes an error report, which can be transferred to an error report handler.
    /// </summary>
    public class ErrorReport
    {
        /// <summary>
        /// Initializes a new <see cref="ErrorReport"/> object.
        /// </summary>
        public ErrorReport() {
            NamedValues = new List<NamedValue>();
            AttachedFiles = new List<AttachedFile>();
            AttachedExceptions = new List<AttachedException>();

            AddNamedValue("ProductName", AppInfo.ProductName);
            AddNamedValue("ProductVersion", AppInfo.ProductVersion);
            AddNamedValue("OS", Environment.OSVersion.VersionString);
            AddNamedValue("CLR", Environment.Version.ToString());
        }

        /// <summary>
        /// Gets the list of named values recorded in the error report.
        /// </summary>
        public List<NamedValue> NamedValues { get; private set; }
        
        /// <summary>
        /// Gets the list of files attached to the error report.
        /// </summary>
        public List<AttachedFile> AttachedFiles { get; private set; }

        /// <summary>
        /// Gets the list of stack frames attached to the error report.
        /// </summary>
        public List<AttachedException> AttachedExceptions { get; private set; }

        /// <summary>
        /// Adds an exception to the error report.
        /// </summary>
        /// <param name="exception"></param>
        public void AddException(Exception exception) {
            Require.NotNull(exception, "exception");

            // An AggregateException contributes its direct inner exceptions, and a
            // TargetInvocationException contributes its single inner exception. Only one level is
            // unwrapped. Element 0 is always the exception that was passed in.
            var aggregateLabel = exception is AggregateException ? " via AggregateException" : exception is TargetInvocationException ? " via TargetInvocationException" : "";
            var exceptions = exception is AggregateException ? new[] { exception }.Concat(((AggregateException)exception).InnerExceptions).ToArray() : exception is TargetInvocationException ? new[] { exception, ((TargetInvocationException)exception).InnerException } : new[] { exception };

            // we write the exception stack in reverse, for similar purposes to full .NET framework stack traces
            foreach (var ex in exceptions.Reverse()) {
                // A TargetInvocationException's InnerException can be null; a null entry is
                // skipped.
                if (ex == null)
                    continue;
                // Only the outer exception keeps its bare type name. Unwrapped inner exceptions
                // are labelled with the wrapper type.
                var exTypeName = ex == exceptions[0] ? ex.GetType().FullName : ex.GetType().FullName + aggregateLabel;
                var attached = new AttachedException {
                       Message = ex.Message, ExceptionType = exTypeName, Module = ex.Source
                };
                StackFrame[] stackFrames = null;
                try {
                    // If building or reading the stack trace throws, the exception is still
                    // recorded without frames.
                    stackFrames = new StackTrace(ex, true /* attach source locations to the stack frame if they are available */).GetFrames();
                }
                catch { }
                AddAttachedException(attached, stackFrames);
            }
        }

        /// <summary>
        /// Adds a stack trace to the error report.
        /// </summary>
        /// <param name="threadName"></param>
        /// <param name="stackTrace"></param>
        public void AddStackTrace(String threadName, StackTrace stackTrace) {
            Require.NotNull(stackTrace, "stackTrace");

            var attached = new AttachedException {
                   ExceptionType = "", Module = "", Message = "Stack Trace: " + (threadName ?? "<unnamed thread>")
            };
            StackFrame[] stackFrames = null;
            try {
                stackFrames = stackTrace.GetFrames();
            }
            catch { }
            AddAttachedException(attached, stackFrames);
        }

        private void AddAttachedException(AttachedException attached, StackFrame[] stackFrames) {
            // StackFrames is left null when there are no frames; the writer treats null as empty.
            if (stackFrames != null && stackFrames.Length != 0)
                attached.StackFrames = stackFrames.Select(f => new AttachedStackFrame(f)).ToList();
            
            AttachedExceptions.Add(attached);
        }

        /// <summary>
        /// Adds a named value to the error report.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void AddNamedValue(String name, Object value) {
            Require.NotNull(name, "name");

            // Newlines and '=' in a name would break the one-entry-per-line "name=value" format,
            // so both become '-'.
            name = name.Replace('\n', '-').Replace('=', '-');
            String valueStr;
            if (value == null) {
                valueStr = "<null>";
            }
            else {
                try {
                    // The invariant culture keeps numbers and dates identical whatever the user's
                    // locale. Trailing whitespace is trimmed so it doesn't leave blank
                    // continuation lines.
                    valueStr = Convert.ToString(value, CultureInfo.InvariantCulture).TrimEnd();
                }
                catch (Exception e) {
                    // A value whose conversion throws is still recorded, with the exception
                    // message in place of the value.
                    valueStr = "<ToString() Exception: " + e.Message + ">";
                }
            }
            // A duplicate name replaces the earlier value in its existing position. This is how
            // callers can overwrite the constructor defaults.
            var index = NamedValues.FindIndex(namedValue => namedValue.Name == name);
            if (index >= 0)
                NamedValues[index] = new NamedValue { Name = name, Value = valueStr };
            else
                NamedValues.Add(new NamedValue { Name = name, Value = valueStr });
        }

        /// <summary>
        /// Gets the value of a named value if it exists, otherwise <c>null</c>.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public String GetNamedValue(String name) {
            foreach (var t in NamedValues) {
                if (t.Name == name) 
                    return t.Value;
            }
            return null;
        }

        /// <summary>
        /// Adds a file attachment to the error report.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="data"></param>
        public void AddAttachedFile(String fileName, Byte[] data) {
            AttachedFiles.Add(new AttachedFile { FileName = fileName, Data = data });
        }

        /// <summary>
        /// Saves the error report to a stream in GZip compressed TAR format.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="namedValuesFileName"></param>
        public void SaveTarGZip(Stream stream, String namedValuesFileName) {
            Require.NotNull(stream, "stream");
            Require.NotNull(namedValuesFileName, "namedValuesFileName");

            // leaveOpen is true, so the caller's stream stays open after this method. Disposing
            // the GZipStream at the end of the using block writes the gzip trailer, so the stream
            // holds a complete archive only after this block exits.
            using (var output = new GZipStream(stream, CompressionMode.Compress, true)) {

                // write named values and exception stack, in order...
                var reportStream = new MemoryStream(2000);
                var reportWriter = new BinaryWriter(reportStream);

                // ... but we write certain named values at predictable locations
                var sortedNamedValues = NamedValues.OrderBy(value => value.Name == "UserName" ? "___UserName" : value.Name == "UserEmail" ? "__UserEmail" : value.Name == "UserComments" ? "_UserComments" : value.Name);

                var hasAttachedExceptions = false;
                foreach (var nv in sortedNamedValues) {
                    var name = (nv.Name ?? "").Trim();
                    if (name.Length > 0) {

                        // once we've hit our first named value, write our stack trace first
                        if (!hasAttachedExceptions && nv.Name != "UserName" && nv.Name != "UserEmail" && nv.Name != "UserComments") {
                            for (int i = 0; i < AttachedExceptions.Count; i++) {
                                var attachedException = AttachedExceptions[i];
                                reportWriter.Write(Encoding.UTF8.GetBytes(
                                        "Exception[" + i + "]=" + (attachedException.ExceptionType ?? "<unknown>") + ": " + RewriteLineBreaks(attachedException.Message ?? "") +
                                                                    "\r\n"));
                                foreach (var stackFrame in attachedException.StackFrames.EmptyIfNull()) {
                                    reportWriter.Write(Encoding.UTF8.GetBytes(
                                            "    " + (stackFrame.DeclaringType ?? "<unknown type>") + "." +
                                                                                (stackFrame.MethodName ?? "<unknown method>") + " @ IL=0x" + stackFrame.ILOffset.ToString("X") + " / NI=0x" + stackFrame.NativeOffset.ToString("X") + "\r\n"));
                                }
                            }
                            hasAttachedExceptions = true;
                        }

                        // and now write the actual name-value pair
                        var value = (nv.Value ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n ");
                        reportWriter.Write(Encoding.UTF8.GetBytes(name + "=" + RewriteLineBreaks(value) + "\r\n"));
                    }
                }

                // write the TAR index for named values
                var t1 = new TarFile(String.IsNullOrEmpty(namedValuesFileName) ? "Report.txt" : ReplaceInvalidFileNameChars(namedValuesFileName, '-'));
                t1.Write(output, reportStream.ToArray());

                // write attached files
                foreach (var attached in AttachedFiles) {
                    // A null attachment name stays null here, and TarFile turns a null name into
                    // an empty one.
                    var t2 = new TarFile(ReplaceInvalidFileNameChars(attached.FileName, '-'));
                    t2.Write(output, attached.Data);
                }

                // write the end of file marker
                TarFile.EndWrite(output);
            }
        }

        private static String RewriteLineBreaks(String str) {
            // Only strings that contain '\n' are rewritten. Each break becomes CRLF followed by
            // four spaces, which keeps multi-line text inside a single name=value entry or
            // exception line.
            return str.IndexOf('\n') >= 0 ?  Regex.Replace(str, @"\r?\n", "\r\n    ", RegexOptions.Multiline) : str;
        }

        private class TarFile
        {
            public TarFile(String fileName) {
                FileName = fileName;
                FileMode = 511;
                OwnerID = 61; // 32 (operator) + 29 (Mac OS X nogroup)
                GroupID = 61; // 32 (operator) + 29 (Mac OS X nogroup)
                FileType = TarFileType.NormalFile;
            }

            public static void EndWrite(Stream writeTo) {
                var buffer = new byte[1024]; // TAR records must be 512-byte aligned; we write 2 blocks of 512 blank bytes to indicate the end of the file
                writeTo.Write(buffer, 0, buffer.Length);
            }

            public void Write(Stream writeTo, Byte[] contents) {
                var header = new Byte[512];

                // The name field spans bytes 0–99, and the mode field starts at offset 100.
                Encoding.ASCII.GetBytes(FileName).CopyTo(header, 0);
                // Each numeric field is written as zero-or-more pad bytes, the octal digits, and a
                // trailing space, so it is minimumDigits + 1 bytes long. For example, a size of
                // 1000 is octal 1750, written at 124 as seven spaces, "1750" and a space, filling
                // bytes 124–135.
                CopyOctalBytesTo(header, 100, FileMode, 32, 6);
                CopyOctalBytesTo(header, 108, OwnerID, 32, 6);
                CopyOctalBytesTo(header, 116, GroupID, 32, 6);
                CopyOctalBytesTo(header, 124, contents.Length, 32, 11);
                CopyOctalBytesTo(header, 136, ToUnixTime(LastModified), 32, 11);
                // The checksum field must hold eight spaces while the header bytes are summed.
                // That is what the tar format defines as the checksum input.
                Encoding.ASCII.GetBytes("        " /* eight spaces */).CopyTo(header, 148);
                header[156] = (Byte)FileType;
                Encoding.ASCII.GetBytes(LinkedFileName).CopyTo(header, 157);

                // update the checksum
                var checksum = 0;
                for (int i = 0; i < header.Length; i++)
                    checksum += header[i];

                // Six digits plus a space fill bytes 148–154. Byte 155 keeps the space written at
                // 242.
                CopyOctalBytesTo(header, 148, checksum, 32, 6);

                // write everything out
                writeTo.Write(header, 0, 512);
                writeTo.Write(contents, 0, contents.Length);
                // Contents are padded to the next 512-byte boundary. For example, 1000 bytes needs
                // 24 bytes of padding, and 512 bytes needs none.
                var padding = new byte[(512 - (contents.Length % 512)) % 512];
                writeTo.Write(padding, 0, padding.Length);
            }

            private Int64 ToUnixTime(DateTime time) {
                // The subtraction ignores DateTime.Kind, so LastModified (local time by default)
                // is stored as seconds from 1970 in local wall-clock time.
                return (Int64)(time - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
            }

            private void CopyOctalBytesTo(Byte[] array, Int32 offset, Int64 value, Byte pad, Int32 minimumDigits) {
                var str = Convert.ToString(value, 8);
                // A value needing more than minimumDigits digits makes paddingDigits negative. In
                // that case only its leading minimumDigits digits are written.
                var paddingDigits = minimumDigits - str.Length;
                for (var i = 0; i < minimumDigits; i++) {
                    if (i < paddingDigits)
                        array[offset++] = pad;
                    else
                        array[offset++] = (Byte)str[i - paddingDigits];
                }
                array[offset++] = (Byte)' ';
            }

            private String _FileName;

            public String FileName {
                get { return _FileName ?? ""; }
                set { _FileName = value; }
            }

            private Int32 _FileMode;

            public Int32 FileMode {
                get { return _FileMode; }
                set { _FileMode = value; }
            }

            private Int64 _OwnerID;

            public Int64 OwnerID {
                get { return _OwnerID; }
                set { _OwnerID = value; }
            }

            private Int64 _GroupID;

            public Int64 GroupID {
                get { return _GroupID; }
                set { _GroupID = value; }
            }

            private DateTime _LastModified = DateTime.Now;

            public DateTime LastModified {
                get { return _LastModified; }
                set { _LastModified = value; }
            }

            private TarFileType _FileType;

            public TarFileType FileType {
                get { return _FileType; }
                set { _FileType = value; }
            }

            private String _LinkedFileName;

            public String LinkedFileName {
                get { return _LinkedFileName ?? ""; }
                set { _LinkedFileName = value; }
            }
        }

        /// <summary>
        /// The values are the ASCII type-flag characters stored in header byte 156.
        /// </summary>
        private enum TarFileType
        {
            NormalFile = '0',
            NormalFileObsolete = '\0',
            HardLink = '1',
            SymbolicLink = '2',
            CharacterSpecial = '3',
            BlockSpecial = '4',
            Directory = '5',
            Fifo = '6'
        }

        /// <summary>
        /// Contains a named value stored in an error report.
        /// </summary>
        public struct NamedValue
        {
            /// <summary>
            /// The name of the value.
            /// </summary>
            public String Name { get; set; }
            /// <summary>
            /// The value.
            /// </summary>
            public String Value { get; set; }
        }

        /// <summary>
        /// Contains a file attachment stored in an error report.
        /// </summary>
        public struct AttachedFile
        {
            /// <summary>
            /// The name of the file.
            /// </summary>
            public String FileName { get; set; }
            /// <summary>
            /// The raw data for the attached file.
            /// </summary>
            public Byte[] Data { get; set; }
        }

        /// <summary>
        /// Represents an exception attached to an error report.
        /// </summary>
        public struct AttachedException
        {
            /// <summary>
            /// Message for the attached exception.
            /// </summary>
            public String Message { get; set; }
            /// <summary>
            /// Exception type.
            /// </summary>
            public String ExceptionType { get; set; }
            /// <summary>
            /// Name or path of the module in which the exception was raised.
            /// </summary>
            public String Module { get; set; }
            /// <summary>
            /// List of stack frames.
            /// </summary>
            public IReadOnlyList<AttachedStackFrame> StackFrames { get; set; }
        }

        /// <summary>
        /// Represents a stack frame attached to an error report.
        /// </summary>
        public class AttachedStackFrame
        {
            public AttachedStackFrame(StackFrame frame) {
                // GetMethod can return null, for example for frames without method information. In
                // that case the name becomes a placeholder and the type and signature stay null.
                MethodName = frame.GetMethod().IfNotNull(method => method.Name) ?? "<unknown method>";
                MethodSignature = frame.GetMethod().IfNotNull(method => method.ToString());
                DeclaringType = frame.GetMethod().IfNotNull(f => f.DeclaringType).IfNotNull(d => d.FullName);
                // Application code is identified only by the "Skybound." namespace prefix of the
                // declaring type.
                IsApplicationCode = DeclaringType != null && DeclaringType.StartsWith("Skybound.");
                FileName = frame.GetFileName();
                LineNumber = frame.GetFileLineNumber();
                LineColumn = frame.GetFileColumnNumber();
                NativeOffset = frame.GetNativeOffset();
                ILOffset = frame.GetILOffset();
            }

            /// <summary>
            /// Name of the method.
            /// </summary>
            public String MethodName { get; private set; }
            /// <summary>
            /// Signature of the method, normally generated by calling <see cref="MethodBase.ToString"/>.
            /// </summary>
            public String MethodSignature { get; private set; }
            /// <summary>
            /// Declaring type of the method.
            /// </summary>
            public String DeclaringType { get; private set; }
            /// <summary>
            /// Whether the method was in application code (as opposed to part of the .NET framework).
            /// </summary>
            public bool IsApplicationCode { get; private set; }
            /// <summary>
            /// Source file name of the method.
            /// </summary>
            public String FileName { get; private set; }
            /// <summary>
            /// Line number within the source file.
            /// </summary>
            public Int32 LineNumber { get; private set; }
            /// <summary>
            /// Line column within the source file.
            /// </summary>
            public Int32 LineColumn { get; private set; }
            /// <summary>
            /// Machine instruction index within the executable module.
            /// </summary>
            public Int32 NativeOffset { get; private set; }
            /// <summary>
            /// Machine instruction index within the .NET framework runtime.
            /// </summary>
            public Int32 ILOffset { get; private set; }
        }

        /// <summary>
        /// Generates a unique file name within the attached files.
        /// </summary>
        /// <param name="proposedName"></param>
        /// <param name="requiredExtension"></param>
        /// <returns></returns>
        public String GenerateUniqueFileName(String proposedName, String requiredExtension) {
            var fileName = ReplaceInvalidFileNameChars(proposedName, '-');

            // The extension check ignores case, so "Log.TXT" with ".txt" is not extended again.
            if (requiredExtension != null && !fileName.EndsWith(requiredExtension, StringComparison.OrdinalIgnoreCase))
                fileName += requiredExtension;

            var uniqueFileName = fileName;
            var j = 0;
            while (AttachedFiles.Any(file => file.FileName == uniqueFileName))
                uniqueFileName = fileName.Insert(fileName.Length - 4, "(" + (++j) + ")");
            return uniqueFileName;
        }

        /// <summary>
        /// Strips characters that are not valid for file names the current file system.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="replaceWith"></param>
        /// <returns></returns>
        public static String ReplaceInvalidFileNameChars(String value, char replaceWith) {
            if (value == null)
                return null;

            var chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++) {
                // Beyond the platform's invalid characters, ':', '#', '%' and '?' are also
                // replaced.
                if (Array.IndexOf(Path.GetInvalidFileNameChars(), chars[i]) >= 0 || chars[i] == ':' || chars[i] == '#' || chars[i] == '%' || chars[i] == '?')
                    chars[i] = replaceWith;
            }
            return new String(chars);
        }
    }
}
