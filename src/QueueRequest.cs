using System;
using System.Collections.Generic;
using System.IO;

namespace Evlera.Helper
{
    /// <summary>
    /// A request as SEEN while it is in queue\, with its file held open so it can
    /// be consumed once it has been answered.
    /// </summary>
    internal sealed class QueueRequest : IDisposable
    {
        /// <summary>The protocol this build writes.</summary>
        public const int Protocol       = 2;
        /// <summary>The oldest protocol this build will accept.</summary>
        public const int OldestProtocol = 1;
        /// <summary>
        /// Stays "move" unless the reader sets it.
        /// </summary>
        public string Method = "move";

        public DateTime CreatedUtc;
        public string ReqId = "";
        public string Action = "";          // "hide" | "restore" | "cancel"
        public string JobId = "";           // restore and cancel only
        public string RestoreAt = "";       // hide only
        public List<string> Items = new List<string>();
        public string OwnerSid = "";        // the profile this request came from
        public string Digest = "";

        /// <summary>
        /// Deletion goes through this handle, so Consume removes the very file that was read, even
        /// if its name has since been reused.
        /// </summary>
        private FileStream _stream;         // held open while in use
        /// <summary>
        /// The request takes ownership of the stream and closes it in Dispose.
        /// </summary>
        internal QueueRequest(FileStream stream) { _stream = stream; }

        /// <summary>
        /// A hide's identity is DERIVED from the request id, never taken from the
        /// requester; a restore or cancel names the job it targets.
        /// </summary>
        public string TargetJobId
        {
            // For a hide, any JobId the requester wrote is ignored.
            get { return Action == "hide" ? Ids.DeriveJobId(ReqId) : JobId; }
        }

        /// <summary>The request as a request body.</summary>
        public RequestBody ToRequestBody()
        {
            // The body always carries Action "hide", an empty JobId and the current Protocol,
            // whatever the request itself held.
            RequestBody body = new RequestBody
            {
                SchemaVersion = Protocol,
                Method        = Method,
                ReqId       = ReqId,
                Action      = "hide",
                JobId       = "",
                RestoreAt   = RestoreAt ?? ""
            };
            body.Items.AddRange(Items);
            return body;
        }

        /// <summary>
        /// Removes the REQUEST file through its open handle, then releases the handle.
        ///
        /// Returns the error text, or null.
        /// </summary>
        public string Consume()
        {
            try
            {
                Paths.Native.FILE_DISPOSITION_INFO info = new Paths.Native.FILE_DISPOSITION_INFO();
                // A nonzero DeleteFile only marks the file. Windows removes it once the last
                // handle to it closes.
                info.DeleteFile = 1;
                // The handle is passed straight through while the stream still owns it.
                if (!Paths.Native.SetFileInformationByHandle(
                        _stream.SafeFileHandle.DangerousGetHandle(),
                        Paths.Native.FileDispositionInfo,
                        ref info,
                        (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(Paths.Native.FILE_DISPOSITION_INFO))))
                    return "error " + System.Runtime.InteropServices.Marshal.GetLastWin32Error().ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Release the handle immediately, so the deletion really happens.
                Dispose();
                // Null means success. Every failure returns text and leaves the stream open.
                return null;
            }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>
        /// Repeated calls do nothing, so Dispose after a successful Consume is harmless.
        /// </summary>
        public void Dispose() { if (_stream != null) _stream.Dispose(); _stream = null; }
    }
}
