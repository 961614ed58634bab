/*
 * Storage connection whose upload writes the bytes, decoded as UTF-8, to the platform clipboard
 * text instead of a file. The write is scheduled on the current XEventLoop, and the returned task
 * completes with true once that callback has run.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Skybound.Responsive.Storage;

namespace Skybound.XApp.Storage
{
    public class XClipboardStorageConnection : StorageConnection
    {
        public XClipboardStorageConnection(StorageService service, Uri storageUri) : base(service, storageUri)
        {
        }

        protected override Task<bool> UploadFileOverride(String path, Byte[] data, Boolean overwrite, CancellationToken cancellationToken)
        {
            TaskCompletionSource<Boolean> completion = new TaskCompletionSource<bool>();
            XEventLoop.Current.ScheduleCallback(() =>
                {
                    XPlatform.Current.ClipboardText = Encoding.UTF8.GetString(data);
                    completion.SetResult(true);
                });

            return completion.Task;
        }
    }
}
