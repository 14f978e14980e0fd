using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Evlera.Helper
{
    /// <summary>The helper's own memory of a request, in state\intake\&lt;reqId&gt;.json, sealed like a job record.</summary>
    internal sealed class IntakeRecord
    {
        public string ReqId = "";
        public string RequesterSid = "";
        public string Digest = "";
        public string Action = "";
        public string JobId = "";
        public string Phase = "";           // "accepted", then "done"
        public string AcceptedAt = "";
        public int Outcome;
        public string Detail = "";
    }

    internal static class Intake
    {
        static string PathOf(Store store, string reqId) { return Path.Combine(store.IntakeDir, reqId + ".json"); }

        /// <summary>Sealed and replaced whole; false, with nothing written, without a key.</summary>
        public static bool Write(Store store, IntakeRecord record, Log log)
        {
            string content = Seal.Envelope(store, new UTF8Encoding(false).GetBytes(Json.Write(record)), log);
            if (content == null) return false;
            string error = Results.WriteWhole(PathOf(store, record.ReqId), new UTF8Encoding(false).GetBytes(content));
            if (error == null) return true;
            log.Write("intake-not-written", new Dictionary<string, object> { { "reqId", record.ReqId }, { "error", error } });
            return false;
        }

        /// <summary>Untrusted when the file is not the helper's own or its seal fails.</summary>
        public static Lookup Read(Store store, string reqId, out IntakeRecord record)
        {
            record = null;
            string path = PathOf(store, reqId);
            byte[] bytes, payload;
            Lookup found = Results.ReadBytes(path, out bytes);
            if (found != Lookup.Found) return found;
            string why;
            if (!Store.IsTrustedOwner(path, out why) || !Seal.Verify(store, bytes, out payload, out why)) return Lookup.Untrusted;
            record = Json.Read<IntakeRecord>(new UTF8Encoding(false).GetString(payload));
            return record == null ? Lookup.Unknown : Lookup.Found;
        }

        /// <summary>Done records past their lifetime, then the oldest beyond the count kept.</summary>
        public static void Prune(Store store, Log log)
        {
            Results.PruneDir(store.IntakeDir, Limits.IntakeLifetime, Limits.MaxKeptIntakes, IsDone, log);
        }

        static bool IsDone(string path)
        {
            string mac;
            byte[] payload;
            if (!Seal.TrySplit(File.ReadAllBytes(path), out mac, out payload)) return false;
            IntakeRecord r = Json.Read<IntakeRecord>(new UTF8Encoding(false).GetString(payload));
            return r != null && r.Phase == "done";
        }
    }
}
