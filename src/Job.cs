using System.Collections.Generic;

namespace Evlera.Helper
{
    /// <summary>
    /// A job as recorded in jobs\&lt;jobId&gt;.json, sealed: what was hidden, for whom,
    /// and when it comes back.
    /// </summary>
    internal sealed class JobRecord
    {
        public int SchemaVersion = 1;
        public string JobId = "";
        public string ReqId = "";
        public string HelperVersion = "";
        public string RequesterSid = "";
        public string RequesterHome = "";
        public string ApproverSid = "";
        public string State = "";
        public string RestoreAt = "";
        public string CreatedAt = "";
        public string UpdatedAt = "";
        public List<JobItem> Items = new List<JobItem>();
    }

    /// <summary>One shortcut of a job.</summary>
    internal sealed class JobItem
    {
        public string ApprovedPath = "";
        public string OriginalPath = "";
        public string Sha256 = "";
        public string ItemState = "";
        public string LocationType = "";
        public string Method = "";          // "attribute" | "" (moved into backups\)
        public string BackupPath = "";
        public bool? WasHidden;             // null: no earlier state recorded

        public bool IsAttribute { get { return Method == "attribute"; } }
    }

    /// <summary>
    /// The closed sets of states the helper writes. Anything else is unknown and
    /// is held, never acted on.
    /// </summary>
    internal static class JobStates
    {
        static readonly HashSet<string> Jobs = new HashSet<string>
            { "pending", "scheduled", "hiding", "hidden", "held", "failed", "restored" };
        static readonly HashSet<string> Items = new HashSet<string>
            { "pending", "hidden", "backedUp", "held", "blocked", "failed", "restored" };

        public static bool IsKnownJobState(string s) { return s != null && Jobs.Contains(s); }
        public static bool IsKnownItemState(string s) { return s != null && Items.Contains(s); }
    }
}
