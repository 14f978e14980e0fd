using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using N = Evlera.Helper.Paths.Native;

namespace Evlera.Helper
{
    /// <summary>
    /// The app's requests, as it drops them into queue\&lt;reqId&gt;.json: an ordinary
    /// file with one name, owned by the user who asks, holding a <see cref="RequestBody"/>.
    /// </summary>
    internal static class Queue
    {
        /// <summary>
        /// Opens an entry so that nobody can write it meanwhile and the same handle can
        /// delete it later. Busy: still being written. Invalid: <paramref name="junkInfo"/>
        /// is set, its file held, when the entry can still be answered to its requester.
        /// </summary>
        public static QueueOpen TryOpen(Store store, string name, out QueueRequest item, out QueueRequest junkInfo, out string reason)
        {
            item = null;
            junkInfo = null;
            reason = "";
            // 41 characters means a 36-character request id plus ".json". The id is validated from
            // the name alone, before anything is opened.
            if (name.Length != 41 || !name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) || !Ids.IsValidReqId(name.Substring(0, 36)))
            {
                reason = "not a request name";
                return QueueOpen.Invalid;
            }

            // Sharing is read only, so the file cannot be written, renamed or deleted while held.
            // DELETE access lets this same handle remove it later. FILE_FLAG_OPEN_REPARSE_POINT
            // opens a link itself, not its target.
            SafeFileHandle h = N.CreateFileW(Path.Combine(store.QueueDir, name), N.GENERIC_READ | N.DELETE | N.READ_CONTROL,
                N.FILE_SHARE_READ, IntPtr.Zero, N.OPEN_EXISTING, N.FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
            if (h.IsInvalid)
            {
                int error = Marshal.GetLastWin32Error();
                h.Dispose();
                reason = "cannot be opened (error " + error.ToString(CultureInfo.InvariantCulture) + ")";
                // A sharing violation means the writer still has the file open, so it is Busy and
                // can be tried later. Any other error is Invalid.
                return error == N.ERROR_SHARING_VIOLATION ? QueueOpen.Busy : QueueOpen.Invalid;
            }
            FileStream fs = new FileStream(h, FileAccess.Read);
            // The id is lowercased so it compares the same whatever case the file name used.
            QueueRequest q = new QueueRequest(fs) { ReqId = name.Substring(0, 36).ToLowerInvariant(), OwnerSid = Store.OwnerSidOfHandle(fs) };
            // The owner is checked before any content is read. A file with no usable owner has
            // nobody to answer, so junkInfo stays null.
            if (!Store.IsUsableRequesterSid(q.OwnerSid))
            {
                q.Dispose();
                reason = "not written by a user of this machine (owner " + (q.OwnerSid.Length == 0 ? "unknown" : q.OwnerSid) + ")";
                return QueueOpen.Invalid;
            }
            try { reason = Fill(q, fs, h); }
            catch (Exception e) { reason = "cannot be read: " + e.Message; }
            // A null reason means the request was accepted. Any other value carries the refusal.
            if (reason == null)
            {
                item = q;
                return QueueOpen.Ok;
            }
            // A refused entry with a usable owner is handed back with its handle still open, so
            // the answer and the deletion act on this same file.
            junkInfo = q;
            return QueueOpen.Invalid;
        }

        /// <summary>Reads the request into <paramref name="q"/>; why it is refused, or null.</summary>
        static string Fill(QueueRequest q, FileStream fs, SafeFileHandle h)
        {
            N.BY_HANDLE_FILE_INFORMATION info;
            if (!N.GetFileInformationByHandle(h.DangerousGetHandle(), out info)) return "cannot be examined";
            q.CreatedUtc = DateTime.FromFileTimeUtc(((long)info.CreationTimeHigh << 32) | info.CreationTimeLow);
            // More than one link would let the same bytes appear under another name. Directories
            // and reparse points are refused outright.
            if ((info.FileAttributes & (N.FILE_ATTRIBUTE_DIRECTORY | N.FILE_ATTRIBUTE_REPARSE_POINT)) != 0 || info.NumberOfLinks != 1)
                return "not an ordinary file with one name";
            // The size check comes before reading, so an oversized file is never loaded into
            // memory.
            if (fs.Length > Limits.MaxRequestBytes) return "larger than " + Limits.MaxRequestBytes.ToString(CultureInfo.InvariantCulture) + " bytes";

            byte[] bytes;
            using (MemoryStream ms = new MemoryStream())
            {
                fs.CopyTo(ms);
                bytes = ms.ToArray();
            }
            q.Digest = Store.Sha256OfHandle(fs);
            // The strict decoder throws on invalid UTF-8, and TryOpen turns that into "cannot be
            // read". A leading BOM is stripped before parsing.
            RequestBody b = Json.Read<RequestBody>(new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'));
            if (b == null) return "not a request";
            q.Action = b.Action ?? "";
            // Only protocol versions from OldestProtocol to Protocol, inclusive, are accepted.
            if (b.SchemaVersion < QueueRequest.OldestProtocol || b.SchemaVersion > QueueRequest.Protocol)
                return "protocol " + b.SchemaVersion.ToString(CultureInfo.InvariantCulture) + " is not supported";
            if (!string.Equals(b.ReqId, q.ReqId, StringComparison.OrdinalIgnoreCase)) return "the request's id is not the one in its name";
            if (q.Action == "hide")
            {
                if (b.Method != "move" && b.Method != "attribute") return "unknown method";
                if (b.Items == null || b.Items.Count == 0 || b.Items.Count > Limits.MaxItems)
                    return "a hide names 1 to " + Limits.MaxItems.ToString(CultureInfo.InvariantCulture) + " shortcuts";
                DateTime at;
                // restoreAt may be empty. If it is given it must parse with RoundtripKind as UTC,
                // for example with a trailing Z. A local time or an offset is refused.
                if (!string.IsNullOrEmpty(b.RestoreAt) && !(DateTime.TryParse(b.RestoreAt, CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out at) && at.Kind == DateTimeKind.Utc))
                    return "restoreAt is not a UTC time";
                q.Method = b.Method;
                q.RestoreAt = b.RestoreAt ?? "";
                q.Items.AddRange(b.Items);
                return null;
            }
            if (q.Action != "restore" && q.Action != "cancel") return "unknown action";
            if (!Ids.IsValidReqId(b.JobId)) return "no valid job id";
            q.JobId = b.JobId.ToLowerInvariant();
            return null;
        }

        /// <summary>Removes an entry that is no request: the entry itself, never what a link at it points to.</summary>
        public static bool RemoveJunk(Store store, string name, out string error)
        {
            error = null;
            string path = Path.Combine(store.QueueDir, name);
            try
            {
                // A directory is deleted only when empty, because the false argument makes the
                // delete non-recursive. A file or link is deleted as an entry.
                if ((File.GetAttributes(path) & FileAttributes.Directory) != 0) Directory.Delete(path, false);
                else File.Delete(path);
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }
    }
}
