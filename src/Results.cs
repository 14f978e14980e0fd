/*
 * Publishes the answer to each request as a JSON file in the store's results folder, reads it back
 * for the app, prunes old answers and names outcome codes. Publish serializes a ResultRecord as
 * UTF-8 without a byte-order mark and passes the bytes to WriteWhole, which writes a temp file and
 * then moves or replaces it into place. Read goes through ReadBytes, which maps a missing file to
 * Absent and an unreadable one to Unknown, and then parses the bytes. ReadBytes, WriteWhole and
 * PruneDir take plain paths, so they do not depend on the results folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Evlera.Helper
{
    /// <summary>The answer to one request, as the app reads it back from results\&lt;reqId&gt;.json.</summary>
    internal sealed class ResultRecord
    {
        public string ReqId = "";
        public string RequesterSid = "";
        public string Digest = "";
        public string Action = "";
        public string JobId = "";
        /// <summary>
        /// An exit-code value; NameOf gives its name, or its decimal digits for a value it has no
        /// case for.
        /// </summary>
        public int Outcome;
        public string Detail = "";
    }

    /// <summary>The answers the helper publishes for the app.</summary>
    internal static class Results
    {
        /// <summary>
        /// The request id is used as the file name as given, so the answer to id X lives at
        /// results\X.json; Publish and Read both go through here to agree on that place.
        /// </summary>
        static string PathOf(Store store, string reqId) { return Path.Combine(store.ResultsDir, reqId + ".json"); }

        /// <summary>Written whole, so the app never reads half a result.</summary>
        public static bool Publish(Store store, ResultRecord result, Log log)
        {
            // WriteWhole returns null on success, or the exception message when the write fails.
            string error = WriteWhole(PathOf(store, result.ReqId), new UTF8Encoding(false).GetBytes(Json.Write(result)));
            if (error == null) return true;
            // A failed write is logged with the request id and message and reported as false; no
            // exception escapes.
            log.Write("result-not-published", new Dictionary<string, object> { { "reqId", result.ReqId }, { "error", error } });
            return false;
        }

        public static Lookup Read(Store store, string reqId, out ResultRecord result)
        {
            byte[] bytes;
            Lookup found = ReadBytes(PathOf(store, reqId), out bytes);
            result = found == Lookup.Found ? Json.Read<ResultRecord>(new UTF8Encoding(false).GetString(bytes)) : null;
            // A file that exists but does not yield a record (Json.Read gives null) is reported as
            // Unknown, like an unreadable file, so callers see Found only with a non-null result.
            return found == Lookup.Found && result == null ? Lookup.Unknown : found;
        }

        public static void Prune(Store store, Log log)
        {
            // The predicate says yes for every file, so any result can expire: results are dropped
            // once older than ResultLifetime or beyond the MaxKeptResults newest.
            PruneDir(store.ResultsDir, Limits.ResultLifetime, Limits.MaxKeptResults, f => true, log);
        }

        /// <summary>The outcome's name, for the log and the app.</summary>
        public static string NameOf(int outcome)
        {
            switch (outcome)
            {
                case ExitCodes.Ok: return "ok";
                case ExitCodes.BadArgument: return "bad-argument";
                case ExitCodes.NoRequest: return "no-request";
                case ExitCodes.Refused: return "refused";
                case ExitCodes.BadRequest: return "bad-request";
                case ExitCodes.ScheduleFailed: return "schedule-failed";
                case ExitCodes.Partial: return "partial";
                case ExitCodes.Declined: return "declined";
                case ExitCodes.Busy: return "busy";
                case ExitCodes.GateClosed: return "gate-closed";
                case ExitCodes.StoreNotTrusted: return "store-not-trusted";
                case 20: return "gave-up";
                case 21: return "id-conflict";
                case 22: return "entry-refused";
                // Codes without a case come back as invariant decimal digits, for example 42 gives
                // "42".
                default: return outcome.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Absent when there is no file, Unknown when it is there but cannot be read.</summary>
        internal static Lookup ReadBytes(string path, out byte[] bytes)
        {
            bytes = null;
            // Found only when the whole file was read. Any other failure, such as a denied or
            // locked file, falls to the last catch as Unknown, and bytes stays null.
            try
            {
                bytes = File.ReadAllBytes(path);
                return Lookup.Found;
            }
            catch (FileNotFoundException) { return Lookup.Absent; }
            catch (DirectoryNotFoundException) { return Lookup.Absent; }
            catch (Exception) { return Lookup.Unknown; }
        }

        /// <summary>Writes a temporary file beside the path, then moves or replaces it in whole; the error, or null.</summary>
        internal static string WriteWhole(string path, byte[] data)
        {
            // The temp name sits beside the target so the move stays in one folder. A fresh GUID
            // keeps concurrent writers from sharing a temp file, and the .tmp ending keeps
            // PruneDir's *.json filter from seeing it.
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(tmp, data);
                // Replace needs an existing target and Move fails if one exists, hence the check;
                // no backup copy is kept. If the target appears between the check and the move,
                // the move throws and the error is returned.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
                return null;
            }
            catch (Exception e)
            {
                // Removing the temp file is best effort, and its own failure is swallowed so the
                // caller gets the original error.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return e.Message;
            }
        }

        /// <summary>
        /// Drops the records that may expire and are older than the lifetime, then the
        /// oldest of those left beyond the count kept.
        /// </summary>
        internal static void PruneDir(string dir, TimeSpan lifetime, int keep, Func<string, bool> mayExpire, Log log)
        {
            int dropped = 0;
            try
            {
                DateTime cutoff = DateTime.UtcNow - lifetime;
                List<FileInfo> left = new List<FileInfo>();
                foreach (FileInfo f in new DirectoryInfo(dir).GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc))
                {
                    // A file stays only while fewer than keep files are kept and it is within the
                    // lifetime or exempt, so an exempt file is still deleted once keep newer files
                    // are kept. Example with keep 2, lifetime 3 minutes and files 1, 2 and 5
                    // minutes old: the first two are kept, and the third is deleted by the cap.
                    if (left.Count < keep && (f.LastWriteTimeUtc >= cutoff || !mayExpire(f.FullName))) { left.Add(f); continue; }
                    f.Delete();
                    dropped++;
                }
            }
            catch (Exception e)
            {
                // A failure stops the pass partway; files already deleted stay deleted and are
                // still counted in the pruned entry below.
                log.Write("prune-failed", new Dictionary<string, object> { { "folder", Path.GetFileName(dir) }, { "error", e.Message } });
            }
            if (dropped > 0) log.Write("pruned", new Dictionary<string, object> { { "folder", Path.GetFileName(dir) }, { "dropped", dropped } });
        }
    }
}
