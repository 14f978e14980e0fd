using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Evlera.Helper
{
    /// <summary>
    /// Restores hidden shortcuts from job records. Each record is acted on only after its owner and
    /// its seal are both checked, once before the job lock and again under it.
    /// </summary>
    static class Restore
    {
        /// <summary>Runs one restore pass. Safe to run repeatedly, and safe for the background task to run more than once at a time.</summary>
        public static int Run(Store store, int maxSchema, Log log, bool ignoreDeadline,
                              string onlyJobId = null, string expectedRequesterSid = null)
        {
            // Filter by safety before any work: what gets acted on must BE a job id, not
            // merely shaped like one.
            if (onlyJobId != null && !Ids.IsValidReqId(onlyJobId)) return ExitCodes.BadArgument;

            // One clock for the whole pass, so "now" cannot move under the comparison.
            DateTime nowUtc = DateTime.UtcNow;

            // With no id this is the background pass: every record. With an id it is a
            // targeted retry: records come from THAT file alone.
            var loaded = onlyJobId == null
                ? store.AllJobsLoaded().ToList()
                : store.AllJobsLoaded().Where(j =>
                    String.Equals(Path.GetFileNameWithoutExtension(j.Path), onlyJobId, StringComparison.OrdinalIgnoreCase)).ToList();
            // The exact file that was asked for is gone: it either finished or never was. Only
            // a PROVEN-missing file is told back as such.
            if (onlyJobId != null && loaded.Count == 0)
            {
                // No record loaded for the id. A file that does not exist means no such request. A
                // file that exists but could not be read is Partial.
                if (!File.Exists(Path.Combine(store.JobsDir, onlyJobId + ".json"))) return ExitCodes.NoRequest;
                return ExitCodes.Partial;   // the record is there but nothing could be read - not done
            }
            log.Write("scan", new Dictionary<string, object> { { "records", loaded.Count } });

            // The skipped count covers id or SID mismatches as well as schema refusals, yet the
            // log reports all of it as schemaRefused.
            int restored = 0, held = 0, skipped = 0;
            foreach (var lj in loaded)
            {
                var job = lj.Record;
                // The listing already matched on the file name; the record itself must agree.
                if (onlyJobId != null && !String.Equals(job.JobId, onlyJobId, StringComparison.OrdinalIgnoreCase))
                { skipped++; continue; }
                // A retry supplies a trusted SID whose record may belong to someone else.
                if (expectedRequesterSid != null && job.RequesterSid != expectedRequesterSid)
                { skipped++; continue; }
                if (job.SchemaVersion > maxSchema)
                {
                    log.Write("schema-refused", new Dictionary<string, object> { { "jobId", job.JobId }, { "saw", job.SchemaVersion }, { "max", maxSchema } });
                    skipped++; continue;
                }
                // ONLY records WE wrote may be acted on. Two checks, not one: the owner of
                // the file, and a seal over its content.
                string ownerReason;
                if (!Store.IsTrustedOwner(lj.Path, out ownerReason))
                {
                    log.Write("untrusted-record-held", new Dictionary<string, object>
                        { { "file", Path.GetFileName(lj.Path) }, { "jobId", job.JobId }, { "reason", ownerReason },
                          { "note", "not written by the helper; nothing restored, nothing deleted" } });
                    held++; continue;
                }
                // Owner is necessary but not sufficient. The CONTENT has to demonstrate it
                // came from us.
                byte[] macKey;
                string sealReason;
                if (!Seal.Verify(store, lj.Content, out macKey, out sealReason))
                {
                    log.Write("unauthenticated-record-held", new Dictionary<string, object>
                        { { "file", Path.GetFileName(lj.Path) }, { "jobId", job.JobId }, { "reason", sealReason },
                          { "note", "contents not authenticated; nothing restored, nothing deleted" } });
                    held++; continue;
                }
                // Cheap reads first, outside the lock. A completed job is not rewritten at
                // all.
                if (job.State == "restored") continue;
                // Unrecognised is not "retryable", and must not become one. The record is
                // held and never deleted.
                if (!JobStates.IsKnownJobState(job.State))
                {
                    log.Write("unknown-state-held", new Dictionary<string, object>
                        { { "jobId", job.JobId }, { "state", job.State } });
                    held++; continue;
                }

                // The work itself is done per job, under that job's own lock.
                int lockErr;
                using (var jobLock = store.TryLock(job.JobId, out lockErr))
                {
                    if (jobLock == null)
                    {
                        // A sharing violation: another helper holds this job.
                        if (lockErr == Paths.Native.ERROR_SHARING_VIOLATION)
                        {
                            log.Write("lock-denied", new Dictionary<string, object>
                                { { "jobId", job.JobId }, { "error", lockErr }, { "note", "another helper holds this job" } });
                            // Another helper's lock is not counted as held. That helper is
                            // expected to deal with the job.
                            continue;
                        }
                        log.Write("lock-unavailable", new Dictionary<string, object>
                            { { "jobId", job.JobId }, { "error", lockErr }, { "note", "could not open the job lock; this record was NOT examined" } });
                        held++; continue;
                    }

                    // Everything read before the lock is read and checked again under it.
                    var current = store.ReadJobLoadedAt(lj.Path);
                    if (current == null)
                    {
                        log.Write("record-unreadable-after-lock", new Dictionary<string, object>
                            { { "file", Path.GetFileName(lj.Path) } });
                        held++; continue;
                    }
                    // From here on, only the copy re-read under the lock is used. Everything
                    // checked before the lock is checked again on it.
                    job = current.Record;
                    if (onlyJobId != null && !String.Equals(job.JobId, onlyJobId, StringComparison.OrdinalIgnoreCase))
                    { skipped++; continue; }
                    if (expectedRequesterSid != null && job.RequesterSid != expectedRequesterSid)
                    { skipped++; continue; }
                    string lockedOwnerReason;
                    if (!Store.IsTrustedOwner(current.Path, out lockedOwnerReason))
                    {
                        log.Write("untrusted-record-held", new Dictionary<string, object>
                            { { "file", Path.GetFileName(current.Path) }, { "jobId", job.JobId }, { "reason", lockedOwnerReason },
                              { "when", "after-lock" } });
                        held++; continue;
                    }
                    string lockedSealReason;
                    if (!Seal.Verify(store, current.Content, out macKey, out lockedSealReason))
                    {
                        log.Write("unauthenticated-record-held", new Dictionary<string, object>
                            { { "file", Path.GetFileName(current.Path) }, { "jobId", job.JobId }, { "reason", lockedSealReason },
                              { "when", "after-lock" } });
                        held++; continue;
                    }
                    if (job.SchemaVersion > maxSchema)
                    {
                        log.Write("schema-refused", new Dictionary<string, object>
                            { { "jobId", job.JobId }, { "saw", job.SchemaVersion }, { "max", maxSchema }, { "when", "after-lock" } });
                        skipped++; continue;
                    }
                    if (job.State == "restored") continue;
                    if (!JobStates.IsKnownJobState(job.State))
                    {
                        log.Write("unknown-state-held", new Dictionary<string, object>
                            { { "jobId", job.JobId }, { "state", job.State }, { "when", "after-lock" } });
                        held++; continue;
                    }

                    // schema >= 2 has one deliberate case where no time applies: the user chose
                    // "only when I ask". Left exactly as it was until a targeted pass. Before v2
                    // an EMPTY field is simply bad.
                    if (job.SchemaVersion >= 2 && string.IsNullOrWhiteSpace(job.RestoreAt) && !ignoreDeadline)
                    {
                        // Schema 2 or later with no time means restore only when asked. A pass
                        // with ignoreDeadline set goes on and restores it.
                        log.Write("manual-restore-only", new Dictionary<string, object> { { "jobId", job.JobId } });
                        continue;
                    }
                    // A record older than schema 2 with no time is malformed, even when
                    // ignoreDeadline is set.
                    if (string.IsNullOrWhiteSpace(job.RestoreAt) && job.SchemaVersion < 2)
                    {
                        log.Write("bad-restoreAt", new Dictionary<string, object> { { "jobId", job.JobId } });
                        continue;
                    }
                    // MinValue makes a job with no time count as due once the manual check above
                    // has let it through.
                    DateTime deadline = DateTime.MinValue;
                    // AssumeUniversal reads a time with no zone as UTC, and AdjustToUniversal
                    // converts any offset. So "12:00+02:00" becomes 10:00 UTC.
                    if (!string.IsNullOrWhiteSpace(job.RestoreAt) && !DateTime.TryParse(
                            job.RestoreAt, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AdjustToUniversal |
                            System.Globalization.DateTimeStyles.AssumeUniversal, out deadline))
                    {
                        log.Write("bad-restoreAt", new Dictionary<string, object> { { "jobId", job.JobId } });
                        continue;
                    }
                    if (!string.IsNullOrWhiteSpace(job.RestoreAt) && nowUtc < deadline && !ignoreDeadline)
                    {
                        log.Write("not-due", new Dictionary<string, object>
                            { { "jobId", job.JobId }, { "secondsLeft", (int)(deadline - nowUtc).TotalSeconds } });
                        continue;
                    }
                    // Counts restored and failed items too, because the question is whether the
                    // hide touched anything, not whether something is still hidden.
                    bool anyHidden = job.Items.Any(i =>
                        i.ItemState == "hidden" ||
                        i.ItemState == "held"   ||
                        i.ItemState == "backedUp" ||
                        i.ItemState == "restored" ||
                        i.ItemState == "failed" ||
                        (i.IsAttribute && i.WasHidden != null));
                    // The full closed set, not only the two states the job was LAST seen in.
                    bool hideFinished = job.State != "pending" && job.State != "scheduled" && job.State != "hiding";
                    if (!anyHidden)
                    {
                        if (!hideFinished)
                        {
                            log.Write("nothing-hidden-skipping", new Dictionary<string, object>
                                { { "jobId", job.JobId }, { "state", job.State } });
                            continue;
                        }
                        // A finished hide that touched nothing is a job whose work is done. The
                        // record must close like every other job does, or it is re-read and
                        // re-written on every pass forever.
                        job.State = "restored";
                        store.SaveJob(job);
                        DropScheduleMarker(store, job.JobId);
                        log.Write("nothing-hidden-closed", new Dictionary<string, object> { { "jobId", job.JobId } });
                        continue;
                    }
                    // RestoreItems fills this with items that were never hidden, so they do not
                    // block completion.
                    var skip = new HashSet<JobItem>();
                    bool keep = RestoreItems(store, job, log, skip);

                    // A never-hidden item counts as finished only once the hide has finished,
                    // because while it is still running the item may yet be hidden.
                    bool finished = job.Items.All(i =>
                        i.ItemState == "restored" ||
                        (hideFinished && skip.Contains(i)));
                    // keep wins over finished: no item may go while one is still held
                    if (keep || !finished)
                    {
                        // Any held item makes the whole job held. Otherwise an incomplete job is
                        // failed, and failed items are tried again on later passes.
                        job.State = keep ? "held" : "failed";
                        store.SaveJob(job);
                        log.Write(keep ? "job-held" : "job-failed", new Dictionary<string, object>
                        {
                            { "jobId", job.JobId },
                            { "outstanding", job.Items.Count(i => i.ItemState != "restored") }
                        });
                        held++; continue;
                    }
                    job.State = "restored";
                    store.SaveJob(job);
                    // The job is done, so its schedule marker no longer stands for anything.
                    DropScheduleMarker(store, job.JobId);
                    log.Write("restore-done", new Dictionary<string, object> { { "jobId", job.JobId } });
                    restored++;
                }
            }

            // Every item that can still be RESTORED is counted as hidden:
            //   - an item still hidden, held or backed up
            //   - an item whose backup is still on disk
            //   - attribute: an item with a recorded prior state to roll back to
            int stillHidden = 0, untrusted = 0;
            // A fresh listing taken after the work, so jobs closed in this pass are counted as
            // they now stand.
            foreach (var x in store.AllJobsLoaded())
            {
                if (onlyJobId != null && !String.Equals(
                        Path.GetFileNameWithoutExtension(x.Path), onlyJobId, StringComparison.OrdinalIgnoreCase))
                    continue;
                var j = x.Record;
                // A record that is not provably the helper's is counted on its own, never
                // waved through as "restored".
                string ownerReason; byte[] macKey; string sealReason;
                if (!Store.IsTrustedOwner(x.Path, out ownerReason) ||
                    !Seal.Verify(store, x.Content, out macKey, out sealReason))
                { untrusted++; continue; }
                foreach (var i in j.Items)
                {
                    bool undone = i.ItemState == "hidden" || i.ItemState == "held" ||
                                  i.ItemState == "backedUp";
                    // A backup still on disk counts even for an item marked restored, for example
                    // when DropBackup could not delete it.
                    bool hadBackup = !String.IsNullOrEmpty(i.BackupPath) && File.Exists(i.BackupPath);
                    bool wasAttr = i.IsAttribute && i.WasHidden != null && i.ItemState != "restored";
                    if (undone || hadBackup || wasAttr) stillHidden++;
                }
            }

            // Only counted on a background pass. A targeted retry reports 0 here.
            int unreadableNow = onlyJobId == null ? store.UnreadableJobCount(log) : 0;

            log.Write("scan-complete", new Dictionary<string, object>
            {
                { "restored", restored }, { "held", held }, { "untrustedRecords", untrusted }, { "schemaRefused", skipped },
                { "stillHidden", stillHidden }, { "unreadableRecords", unreadableNow }
            });
            // A targeted retry that left an item hidden, or that could not account for one,
            // must NOT read as resolved.
            if (ignoreDeadline && (stillHidden > 0 || unreadableNow > 0 || skipped > 0 || untrusted > 0)) return ExitCodes.Partial;
            // When deadlines are honoured the result is Ok even if items were held. Those appear
            // only in the log.
            return ExitCodes.Ok;
        }

        /// <summary>
        /// The one way to make a job hide no LONGER. Order is the whole point: the job is
        /// persisted as untimed BEFORE its schedule marker is removed, so there is no moment
        /// in which the job still looks due after the user turned it off.
        /// </summary>
        public static int CancelDeadline(Store store, string jobId, string expectedRequesterSid, Log log)
        {
            if (!Ids.IsValidReqId(jobId)) return ExitCodes.BadArgument;

            int err;
            using (var jobLock = store.TryLock(jobId, out err))
            {
                if (jobLock == null)
                {
                    // A sharing violation is someone ELSE's handle - busy. Anything else stopped us reading.
                    log.Write("cancel-deadline-lock-unavailable", new Dictionary<string, object> { { "jobId", jobId }, { "error", err } });
                    // A sharing violation means another handle holds the job, which maps to Busy.
                    // Any other error maps to ScheduleFailed.
                    return err == Paths.Native.ERROR_SHARING_VIOLATION ? ExitCodes.Busy : ExitCodes.ScheduleFailed;
                }

                var loaded = store.ReadJobLoaded(jobId);
                if (loaded == null)
                {
                    // A file that is there but cannot be read must be told apart from a
                    // file that is GONE. "Missing" is reserved for a proven-absent file.
                    return File.Exists(Path.Combine(store.JobsDir, jobId + ".json")) ? ExitCodes.Partial : ExitCodes.NoRequest;
                }
                var job = loaded.Record;

                // Someone else's record, a damaged one, or an unknown state: refuse
                // rather than guess. Editing the marker on someone else's behalf would
                // let one profile disarm another's.
                if (!string.Equals(job.JobId, jobId, StringComparison.OrdinalIgnoreCase) ||
                    job.RequesterSid != expectedRequesterSid ||
                    job.SchemaVersion > 3 || !JobStates.IsKnownJobState(job.State))
                    return ExitCodes.Refused;

                // A record written by someone else - or one nobody can show was
                // written by us - must not be made harmless and then reported as
                // harmless. Owner ACL AND the content seal.
                string ownerReason;
                byte[] macKey;
                // Starts as null, so an owner failure logs the owner reason and a seal failure
                // logs the seal reason.
                string sealReason = null;
                if (!Store.IsTrustedOwner(loaded.Path, out ownerReason) ||
                    !Seal.Verify(store, loaded.Content, out macKey, out sealReason))
                {
                    log.Write("cancel-deadline-untrusted", new Dictionary<string, object>
                        { { "jobId", jobId }, { "reason", sealReason ?? ownerReason } });
                    return ExitCodes.Refused;
                }

                // Already finished, or already without a deadline ("only when you ask"):
                // there is nothing further to clear.
                if (job.State == "restored" || (job.SchemaVersion >= 2 && string.IsNullOrWhiteSpace(job.RestoreAt)))
                    return ExitCodes.Ok;

                // schema 2 is what marks the field as meaning what it says.
                job.SchemaVersion = Math.Max(job.SchemaVersion, 2);
                // The schema was raised first, so an empty field reads as "manual only" and not as
                // malformed. A schema 1 record becomes schema 2.
                job.RestoreAt = "";
                // If the save fails the marker is left in place and Partial is returned, so the
                // cancel is never reported done while the record still carries its time.
                if (!store.SaveJob(job, log)) return ExitCodes.Partial;

                // Failing to remove the marker is logged and survived: the record is
                // already untimed.
                try
                {
                    string schedule = store.SchedulePath(jobId);
                    if (File.Exists(schedule)) File.Delete(schedule);
                }
                catch (Exception ex)
                {
                    log.Write("cancel-deadline-marker-kept", new Dictionary<string, object> { { "jobId", jobId }, { "error", ex.Message } });
                }

                log.Write("deadline-cancelled", new Dictionary<string, object> { { "jobId", jobId } });
                return ExitCodes.Ok;
            }
        }

        /// <summary>
        /// An empty expected hash never matches. The comparison is ordinal, so the hash text must
        /// match case exactly.
        /// </summary>
        static bool HashMatches(string path, string expected)
        {
            if (string.IsNullOrEmpty(expected)) return false;
            string h = Store.Sha256Of(path);
            return !string.IsNullOrEmpty(h) && string.Equals(h, expected, StringComparison.Ordinal);
        }

        struct TargetCheck
        {
            public bool BackupOk;     // the backup is readable
            public bool ParentOk;     // the folder still is where it was - no link at it
            public bool Occupied;     // something already sits where it goes
            public string ParentFinal;
            public string Reason;
        }

        static TargetCheck ConfirmTarget(JobItem item)
        {
            // Occupied is filled in first, so it is valid even when an early return below reports
            // a missing backup or parent. File.Exists is false for a directory.
            var r = new TargetCheck { Occupied = File.Exists(item.OriginalPath), Reason = "" };

            if (String.IsNullOrEmpty(item.BackupPath)) { r.Reason = "no-backup-recorded"; return r; }
            if (Paths.ConfirmOnly(item.BackupPath) == null) { r.Reason = "backup-unreadable"; return r; }
            r.BackupOk = true;

            string parent;
            try { parent = Path.GetDirectoryName(item.OriginalPath); }
            catch { r.Reason = "no-parent"; return r; }
            if (String.IsNullOrEmpty(parent)) { r.Reason = "no-parent"; return r; }

            // Resolves the parent to its final path. If that differs from the recorded path, a
            // link or move has redirected it.
            string inDir = Paths.ConfirmDirectory(parent);
            if (inDir == null) { r.Reason = "parent-unreadable"; return r; }
            // The path that was written INTO is the path that must come back out of.
            // Restoring into a different directory puts the original somewhere the user
            // never hid it and leaves the backup abandoned at the old one.
            if (Paths.NormalizeForCompare(inDir) != Paths.NormalizeForCompare(parent))
            { r.Reason = "parent-redirected"; return r; }

            r.ParentOk = true;
            r.ParentFinal = inDir;
            return r;
        }

        static void DropScheduleMarker(Store store, string jobId)
        {
            // Removing the marker is done on a best-effort basis. Any failure is swallowed because
            // the job is already saved as restored.
            try { string p = store.SchedulePath(jobId); if (File.Exists(p)) File.Delete(p); }
            catch { }
        }

        // An attribute item is undone IN PLACE - there is no backup copy to put back.
        // Anything that will not prove where it is, or will not come back, is held.
        static bool RestoreInPlace(Store store, JobRecord job, JobItem it, IList<Policy.Location> roots, Log log)
        {
            if (it.WasHidden == null)
            {
                // No prior state was recorded, so this job made no change to undo.
                it.ItemState = "restored";
                store.SaveJob(job);
                log.Write("attribute-nothing-to-undo", new Dictionary<string, object> { { "jobId", job.JobId } });
                return true;
            }
            // If the file is gone there is no attribute left to clear, so the item is closed as
            // restored.
            var now = Fs.Probe(it.OriginalPath);
            if (now == Fs.Presence.Absent) {
                it.ItemState = "restored";
                store.SaveJob(job);
                log.Write("attribute-file-gone", new Dictionary<string, object>
                    { { "jobId", job.JobId }, { "path", it.OriginalPath } });
                return true;
            }

            // Not through a link, not through anything that moved, and not onto a directory.
            var held = now == Fs.Presence.Present
                ? PathGuard.OpenVerified(it.OriginalPath, roots, out _, requireFile: true) : null;
            using (held)
            {
                if (held == null) {
                    it.ItemState = "held"; store.SaveJob(job);
                    log.Write("held-attribute-unverified", new Dictionary<string, object>
                        { { "jobId", job.JobId }, { "reason", now == Fs.Presence.Present
                            ? "the path did not pass the checks" : "could not be looked up" } });
                    return false;
                }

                // The file was already hidden before the job, so clearing the bit would change the
                // user's own setting.
                if (it.WasHidden == true)
                {
                    it.ItemState = "restored"; store.SaveJob(job);
                    log.Write("item-restored", new Dictionary<string, object>
                        { { "jobId", job.JobId }, { "path", it.OriginalPath }, { "method", "attribute" }
                        , { "note", "it was hidden before this job; left as it was" } });
                    return true;
                }

                // Not a precondition: a file rewritten while hidden is still unhidden, and
                // the change is only logged.
                if (!string.IsNullOrEmpty(it.Sha256) && Store.Sha256OfHandle(held.Stream) != it.Sha256)
                    log.Write("attribute-content-changed", new Dictionary<string, object>
                        { { "jobId", job.JobId }, { "path", it.OriginalPath }
                        , { "note", "rewritten while hidden; the attribute is cleared all the same" } });

                // Clear the hidden bit only when it is there to clear, and hold the item
                // unless the attributes read back afterwards show it gone.
                if ((held.Attributes & Paths.Native.FILE_ATTRIBUTE_HIDDEN) != 0)
                {
                    // The attributes are read back after the write. after and verified come from
                    // that read, not from the call's return value.
                    bool wrote = held.TrySetHidden(false, out uint after, out bool verified, out string err);
                    if (!verified || ((after & Paths.Native.FILE_ATTRIBUTE_HIDDEN) != 0))
                    {
                        it.ItemState = "held"; store.SaveJob(job);
                        log.Write("held-attribute-not-cleared", new Dictionary<string, object>
                            { { "jobId", job.JobId }, { "callReported", wrote }, { "error", err } });
                        return false;
                    }
                }

                it.ItemState = "restored"; store.SaveJob(job);
                log.Write("item-restored", new Dictionary<string, object>
                    { { "jobId", job.JobId }, { "path", it.OriginalPath }, { "method", "attribute" } });
                return true;
            }
        }

        /// <summary>
        /// Writes the backup's bytes into the destination. The DESTINATION directory is
        /// opened once, checked, and held while the file is created in it, so nothing can
        /// swap the directory for a link between the check and the create. The backup
        /// itself is left in place for the caller to drop once the result is proven.
        /// </summary>
        static string MoveBackupInto(string backupPath, string destPath, string verifiedParent, IList<Policy.Location> roots)
        {
            string name;
            try { name = Path.GetFileName(destPath); } catch (Exception ex) { return "cannot read destination name: " + ex.Message; }
            if (string.IsNullOrEmpty(name)) return "destination has no file name";

            // The parent stays open until the write finishes, so the directory checked is the one
            // written into.
            using (var held = PathGuard.OpenVerifiedParent(destPath, roots, out string why))
            {
                if (held == null) return "destination folder not verified: " + why;
                // THIS must be the directory ConfirmTarget looked at. A different one is
                // reported as a failure, never quietly accepted - the backup is left where
                // it was.
                if (Paths.NormalizeForCompare(held.FinalPath) != Paths.NormalizeForCompare(verifiedParent))
                    return "destination folder was replaced after it was verified";

                try
                {
                    using (var src = new FileStream(backupPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // The file is created by name relative to the held directory handle, not
                        // through a path that could be re-resolved.
                        string err = RelativeCreate.CreateAndWrite(held.Handle, name, src);
                        if (err != null) return err;
                    }
                    return null;
                }
                catch (Exception ex) { return ex.Message; }
            }
        }

        static void DropBackup(string backupPath, JobRecord job, Log log)
        {
            try { if (File.Exists(backupPath)) File.Delete(backupPath); }
            catch (Exception ex)
            {
                // Harmless: the next pass sees the target present and the backup gone and
                // reconciles by hash. Logging it keeps the stray copy findable.
                log.Write("backup-delete-failed", new Dictionary<string, object>
                    { { "jobId", job.JobId }, { "error", ex.Message },
                      { "note", "harmless duplicate; the next pass reconciles by hash" } });
            }
        }

        // We hold the lock. Returns TRUE if anything in the job is still incomplete.
        static bool RestoreItems(Store store, JobRecord job, Log log, ISet<JobItem> neverHidden)
        {
            bool keep = false;

            // The destination's home is not taken from the record alone - it must be the
            // profile the requester's SID maps to on this machine.
            var home = Store.ProfileHomeOf(job.RequesterSid);
            if (string.IsNullOrEmpty(home))
            {
                // The SID does not resolve to a profile here; everything left is held.
                log.Write("held-no-profile-for-sid", new Dictionary<string, object>
                    { { "jobId", job.JobId }, { "sid", job.RequesterSid }, { "note", "no profile in HKLM ProfileList; nothing restored" } });
                foreach (var k in job.Items)
                    if (k.ItemState != "restored") k.ItemState = "held";  // never retry blind
                store.SaveJob(job);
                return true;
            }
            // The home the record names must be the profile its SID maps to here.
            if (Paths.NormalizeForCompare(home) != Paths.NormalizeForCompare(job.RequesterHome))
            {
                log.Write("held-home-mismatch", new Dictionary<string, object>
                    { { "jobId", job.JobId }, { "note", "record's home does not match the profile for its SID" } });
                foreach (var k in job.Items)
                    if (k.ItemState != "restored") k.ItemState = "held";
                store.SaveJob(job);
                return true;
            }

            // Writes go only into the roots this profile's policy allows.
            var roots = Policy.AllowedRoots(home);

            foreach (var it in job.Items)
            {
                if (it.ItemState == "restored") continue;

                // An unrecognised item state is never acted on; the job is kept.
                if (!JobStates.IsKnownItemState(it.ItemState))
                {
                    keep = true;
                    log.Write("unknown-item-state-held", new Dictionary<string, object>
                        { { "jobId", job.JobId }, { "state", it.ItemState } });
                    continue;
                }

                // Attribute items never use a backup. RestoreInPlace saves its own state, and a
                // false result keeps the job.
                if (it.IsAttribute) { if (!RestoreInPlace(store, job, it, roots, log)) keep = true; continue; }

                // The state from before this pass is kept because the item is marked pending next.
                // Every branch below writes a new state or puts this one back.
                string stateAtEntry = it.ItemState;
                it.ItemState = "pending";

                string matchedRoot, policyReason;
                if (!Policy.IsAllowed(it.OriginalPath, roots, out matchedRoot, out policyReason))
                {
                    keep = true;
                    it.ItemState = "held";
                    store.SaveJob(job);
                    log.Write("held-outside-policy", new Dictionary<string, object>
                        { { "jobId", job.JobId }, { "reason", policyReason } });
                    continue;
                }

                var target = ConfirmTarget(it);
                // A readable backup with an unverified parent is held, not failed, so it can be
                // retried once the folder checks out.
                if (target.BackupOk && !target.ParentOk) {
                    keep = true; it.ItemState = "held"; store.SaveJob(job);
                    log.Write("held-parent-unverified", new Dictionary<string, object>{{"jobId",job.JobId},{"reason",target.Reason}}); continue;
                }
                if (target.Occupied && !target.BackupOk)
                {
                    // Occupied is not proof we already restored - something else can be
                    // sitting at this path too. Only compare against the same file the
                    // record says was there before.
                    // An item that never existed is resolved by there being nothing to do.
                    if (!(it.ItemState == "hidden" || it.ItemState == "held" || it.ItemState == "backedUp" ||
                          stateAtEntry == "hidden" || stateAtEntry == "held" || stateAtEntry == "backedUp"))
                    { it.ItemState = stateAtEntry; neverHidden.Add(it);
                      log.Write("nothing-to-restore", new Dictionary<string, object>
                        { { "jobId", job.JobId }, { "itemState", stateAtEntry }, { "reason", "never hidden - no backup was ever made" } }); continue; }
                    if (HashMatches(it.OriginalPath, it.Sha256))
                    {
                        it.ItemState = "restored";
                        store.SaveJob(job);
                        log.Write("reconciled", new Dictionary<string, object>
                            { { "jobId", job.JobId }, { "path", it.OriginalPath } });
                        continue;
                    }
                    keep = true;
                    it.ItemState = "held";
                    store.SaveJob(job);
                    log.Write("held-hash-mismatch", new Dictionary<string, object>
                        { { "jobId", job.JobId }, { "path", it.OriginalPath } });
                    continue;
                }
                // Reached only when the target is empty. With no backup nothing can be put back,
                // so the item is failed without keeping the job.
                if (!target.BackupOk)
                {
                    // Neither the original nor a backup - nothing can be copied back.
                    it.ItemState = "failed";
                    store.SaveJob(job);
                    log.Write("no-backup", new Dictionary<string, object>
                        { { "jobId", job.JobId }, { "reason", target.Reason } });
                    continue;
                }

                // Backup AND original are there.
                if (target.Occupied)
                {
                    // The copy may have landed but the backup not be gone yet (the
                    // process died mid-restore). Deleting the backup and trusting Occupied
                    // would destroy the only copy if the occupying content isn't ours.
                    // Reconcile by content instead.
                    if (HashMatches(it.OriginalPath, it.Sha256))
                    {
                        // The content at the destination matches the recorded hash, so the restore
                        // had already happened. The leftover backup is removed.
                        it.ItemState = "restored";
                        store.SaveJob(job);
                        DropBackup(it.BackupPath, job, log);
                        log.Write("reconciled-both-existed", new Dictionary<string, object>
                            { { "jobId", job.JobId }, { "path", it.OriginalPath }, { "note", "restore had completed; only the record was missing" } });
                    }
                    else
                    {
                        keep = true;
                        it.ItemState = "held";
                        store.SaveJob(job);
                        log.Write("held-both-exist", new Dictionary<string, object>
                            { { "jobId", job.JobId }, { "path", it.OriginalPath }, { "note", "something else is at the destination; its origin cannot be proven, so it is left alone" } });
                    }
                    continue;
                }

                // Backup exists, original does not. Only safe if the job recorded what
                // the file contained before it moved.
                if (string.IsNullOrEmpty(it.Sha256))
                {
                    // No content proof at all - writing would be a guess.
                    keep = true;
                    it.ItemState = "held";
                    store.SaveJob(job);
                    log.Write("held-no-hash-recorded", new Dictionary<string, object>
                        { { "jobId", job.JobId }, { "note", "record has no hash; nothing written" } });
                    continue;
                }
                // The backup is checked before anything is written, so a damaged backup never
                // reaches the destination.
                if (!HashMatches(it.BackupPath, it.Sha256))
                {
                    keep = true;
                    it.ItemState = "held";
                    store.SaveJob(job);
                    log.Write("held-backup-hash-mismatch", new Dictionary<string, object>
                        { { "jobId", job.JobId }, { "note", "backup does not match the record; destination untouched" } });
                    continue;
                }

                // The backup is only dropped once the written copy is proven by hash.
                string err = MoveBackupInto(it.BackupPath, it.OriginalPath, target.ParentFinal, roots);
                if (err != null)
                {
                    // The write failed and the backup stays where it was. A failed item is retried
                    // on a later pass, since only restored items are skipped.
                    it.ItemState = "failed";
                    store.SaveJob(job);
                    log.Write("move-failed", new Dictionary<string, object> { { "jobId", job.JobId }, { "error", err } });
                    continue;
                }
                // Only a destination proven by hash lets the backup be deleted.
                if (HashMatches(it.OriginalPath, it.Sha256))
                {
                    it.ItemState = "restored";
                    store.SaveJob(job);
                    DropBackup(it.BackupPath, job, log);
                    log.Write("item-restored", new Dictionary<string, object> { { "jobId", job.JobId }, { "path", it.OriginalPath } });
                }
                else
                {
                    // Whatever landed at the destination is not what was hidden. Held -
                    // and the backup is deliberately KEPT, since it may be the only intact
                    // copy of the file.
                    keep = true;
                    it.ItemState = "held";
                    store.SaveJob(job);
                    log.Write("restore-hash-bad", new Dictionary<string, object>
                        { { "jobId", job.JobId }, { "backupKept", File.Exists(it.BackupPath) },
                          { "note", "damaged copy at the destination; backup preserved for a retry" } });
                }
            }
            // True means at least one item was held or left in an unknown state.
            return keep;
        }
    }
}
