/*
 * Adapts an NSPasteboard to the IXDataStore interface. Plain text, HTML and file name lists are
 * read and written as standard pasteboard types. A custom format named "Serializable" is stored on
 * the pasteboard as BinaryFormatter data. Every other custom format lives only in a dictionary
 * inside this instance, so it never reaches the pasteboard itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

using AppKit;

using CoreGraphics;
using CoreText;

using Foundation;

using ObjCRuntime;

using Skybound.MacLibrary;

namespace Skybound.XApp.Mac
{
    internal class MacPasteboardDataStore : IXDataStore
    {
        public readonly NSPasteboard Pasteboard;
        /// <summary>
        /// Created on the first SetCustomFormat call for a format other than "Serializable". It
        /// holds objects by reference, and only this instance can see them.
        /// </summary>
        private Dictionary<string, object> CustomFormats;

        public MacPasteboardDataStore(NSPasteboard pasteboard)
        {
            Pasteboard = pasteboard;
        }

        public string Text
        {
            get { return Pasteboard.GetStringForType(NSPasteboard.NSStringType.ToString()); }
            // A null value is written as an empty string.
            set { Pasteboard.SetStringForType(value ?? "", NSPasteboard.NSStringType.ToString()); }
        }

        public string Html
        {
            get { return Pasteboard.GetStringForType(NSPasteboard.NSHtmlType); }
            set { Pasteboard.SetStringForType(value ?? "", NSPasteboard.NSHtmlType); }
        }

        public string[] UriList
        {
            get 
            {
                // The file names property list is read as a CFArray of CFStrings and each element
                // is converted to a .NET string.
                var arrayOfStringObjects = Pasteboard.GetPropertyListForType(NSPasteboard.NSFilenamesType);
                if (arrayOfStringObjects != null && arrayOfStringObjects.Handle != IntPtr.Zero)
                {
                    var arrayOfStringValues = (CFArrayRef)arrayOfStringObjects.Handle;
                    int count = arrayOfStringValues.Count;
                    var result = new string[count];
                    for (int i = 0; i < count; ++i)
                    {
                        var stringValueRef = (CFStringRef)arrayOfStringValues.GetValueAtIndex(i);
                        result[i] = stringValueRef.ToString();
                    }
                    return result;
                }
                // With no file names on the pasteboard, the result is an empty array rather than
                // null.
                return new string[]{};
            }
            set { Pasteboard.SetPropertyListForType(NSArray.FromStrings(value), NSPasteboard.NSFilenamesType); }
        }

        public unsafe object GetCustomFormat(string format)
        {
            if (format == "Serializable")
            {
                var dataObj = Pasteboard.GetDataForType(format);
                // Missing or empty pasteboard data gives null instead of being passed to the
                // formatter.
                if (dataObj == null || dataObj.Length == 0)
                    return null;

                var formatter = new BinaryFormatter();
                // The stream reads the NSData bytes in place rather than copying them.
                var stream = new System.IO.UnmanagedMemoryStream((byte*)dataObj.Bytes, (long)dataObj.Length);
                return formatter.Deserialize(stream);
            }

            object result;
            // A format that was never set, or any format before the dictionary exists, returns
            // null.
            if (CustomFormats == null || !CustomFormats.TryGetValue(format, out result)) return null;
            return result;
        }

        public void SetCustomFormat(string format, object serializableData)
        {
            if (format == "Serializable")
            {
                var formatter = new BinaryFormatter();
                var stream = new System.IO.MemoryStream();
                // The object is serialized into memory, and the bytes are put on the pasteboard
                // under the type name "Serializable".
                formatter.Serialize(stream, serializableData);
                Pasteboard.SetDataForType(NSData.FromArray(stream.ToArray()), format);
                return;
            }

            if (CustomFormats == null) CustomFormats = new Dictionary<string, object>();
            // Setting the same format again replaces the stored object.
            CustomFormats[format] = serializableData;
        }
    }
}
