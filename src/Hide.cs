using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace Evlera.Helper
{
    /// <summary>
    /// Pending-first hide: the record is on disk BEFORE any hiding happens.
    /// Every step is re-entrant, so a stopped run is resumed by the next run.
    /// </summary>
    internal static class Hide
    {
        /// <summary>
        /// ExitCode distinguishes "retrying can never succeed, fail NOW" from
        /// "temporary condition" (safe to retry on the next run):
        ///   0 = nothing to do (already hidden or restored), or everything hidden
        ///   4 = refused-for-good (e.g. an existing record that is not the helper's)
        ///   5 = permanent problem (nothing valid to hide)
        ///   6 = temporary problem (scheduler/locks)
        ///   7 = partial hide
        ///   9 = busy, unreadable record or this run's copy limit; call again
        /// </summary>
        internal static int Execute(Store store, string jobId, string reqId,
            RequestBody req, string ownerSid, string helperVersion, Log log,
            bool strict, long copyBudget, out long copied, out string detail)
        {
            // copied counts bytes backed up in this call, as source lengths.
            copied = 0;
            detail = "";
            int lockErr;
            // The job lock is held for the whole call, so every record write below happens with no
            // other helper on this job.
            using (var lk = store.TryLock(jobId, out lockErr))
            {
                if (lk == null)
                {
                    if (lockErr == Paths.Native.ERROR_SHARING_VIOLATION)
                    {
                        log.Write("lock-denied", new Dictionary<string, object>
                        { { "jobId", jobId }, { "error", lockErr },
                          { "note", "another helper holds this job" } });
                        detail = "another helper is working on this job";
                        return ExitCodes.Busy;   // temporary - the other helper finishes first
                    }
                    // 5 is ERROR_ACCESS_DENIED.
                    string why = lockErr == 5
                        ? "cannot reach the protected store - run this elevated"
                        : "could not open the job lock, win32 error " + lockErr;
                    Console.Error.WriteLine("Evlera helper: " + why);
                    log.Write("lock-unavailable", new Dictionary<string, object>
                    { { "jobId", jobId }, { "error", lockErr }, { "note", why } });
                    detail = why;
                    return ExitCodes.ScheduleFailed;   // temporary
                }
                log.Write("lock-taken", new Dictionary<string, object> { { "jobId", jobId } });

                Store.LoadedJob loaded = store.ReadJobLoaded(jobId);
                JobRecord job = loaded == null ? null : loaded.Record;
                // An absent record falls through to creating a new job; only a present one that
                // cannot be read stops here.
                if (job == null && Fs.Probe(store.JobFilePath(jobId)) != Fs.Presence.Absent)
                {
                    // Present but not readable (locked, changing, half-written):
                    // NEVER treat as "no record" - that would overwrite a record
                    // that may be perfectly valid. Nothing is replaced; we simply
                    // try again later.
                    log.Write("job-record-unreadable", new Dictionary<string, object>
                    { { "jobId", jobId }, { "note", "not replaced; tried again later" } });
                    detail = "the job record could not be read";
                    return ExitCodes.Busy;   // temporary
                }

                if (job != null)
                {
                    // Existing records may not only be readable: they must
                    // PRESENT as the helper's own. A record with our id whose
                    // path checks out as foreign FAILS CLOSED - it is never
                    // adopted or resumed.
                    string trustWhy;
                    if (!Store.IsTrustedOwner(loaded.Path, out trustWhy))
                    {
                        log.Write("reentry-refused-untrusted", new Dictionary<string, object>
                        {
                            { "file", Path.GetFileName(loaded.Path) },
                            { "jobId", jobId }, { "reason", trustWhy },
                            { "note", "existing record not written by the helper; nothing changed" }
                        });
                        detail = "existing record is not the helper's";
                        return ExitCodes.Refused;
                    }
                    // …and its CONTENTS must be provably ours.
                    {
                        string authWhy;
                        byte[] contents;
                        if (!Seal.Verify(store, loaded.Content, out contents, out authWhy))
                        {
                            log.Write("reentry-refused-unauthenticated",
                                new Dictionary<string, object>
                            {
                                { "file", Path.GetFileName(loaded.Path) },
                                { "jobId", jobId }, { "reason", authWhy },
                                { "note", "existing record's contents not authenticated; nothing changed" }
                            });
                            detail = "existing record is not authenticated";
                            return ExitCodes.Refused;
                        }
                    }
                    // Re-entry must come from the SAME approved request.
                    string mismatch;
                    if (!SameApproval(job, req, ownerSid, out mismatch))
                    {
                        log.Write("reentry-refused", new Dictionary<string, object>
                        { { "jobId", jobId }, { "reason", mismatch } });
                        detail = "a different request already used this id (" + mismatch + ")";
                        return ExitCodes.Refused;
                    }

                    // A finished job answers Ok without touching the schedule or any file.
                    if (job.State == "hidden" || job.State == "restored")
                    {
                        log.Write("already-done", new Dictionary<string, object>
                        { { "jobId", jobId }, { "state", job.State } });
                        detail = job.State == "hidden" ? "already-hidden" : "already-restored";
                        return ExitCodes.Ok;
                    }
                    // Resuming must respect the same rule as starting: the job
                    // cannot be reserved on top of another job's hidden shortcut.
                    using (var jobCreation = store.TryLockJobCreation(out int jobCreationErr))
                    {
                        if (jobCreation == null)
                        {
                            detail = "another hide is being recorded";
                            return jobCreationErr == Paths.Native.ERROR_SHARING_VIOLATION ? ExitCodes.Busy : ExitCodes.ScheduleFailed;
                        }
                        string heldBy = HeldElsewhere(store, jobId, job, log,
                            out string heldPath, out bool holdUnknown);
                        if (holdUnknown)
                        {
                            detail = "a job record could not be read";
                            return ExitCodes.Busy;   // temporary: try again later
                        }
                        if (heldBy != null)
                        {
                            log.Write("resume-refused-already-held",
                                new Dictionary<string, object>
                            {
                                { "jobId", jobId }, { "heldBy", heldBy },
                                { "path", heldPath }
                            });
                            detail = "already hidden by another job: "
                                + Path.GetFileName(heldPath);
                            return ExitCodes.BadRequest;
                        }
                        // In-progress states resume as they are. Any other state, such as
                        // "failed", is reset to "pending" and sealed first. Item states are kept,
                        // so hidden items are skipped and blocked or failed ones are tried again.
                        if (!InProgress(job.State))
                        {
                            string wasState = job.State;
                            job.State = "pending";   // start-over: recorded BEFORE resuming
                            if (!store.SaveJob(job, store.SealLog))
                            {
                                detail = "the job record could not be written";
                                return ExitCodes.Refused;
                            }
                            log.Write("resume-reserved", new Dictionary<string, object>
                            { { "jobId", jobId }, { "was", wasState } });
                        }
                    }
                    log.Write("resuming", new Dictionary<string, object>
                    { { "jobId", jobId }, { "state", job.State } });
                }
                else
                {
                    long totalBytes;
                    string firstRefusal;
                    job = NewRecord(jobId, reqId, req, ownerSid, helperVersion,
                        log, out totalBytes, out firstRefusal);
                    // Without strict, refused items are dropped and the rest go ahead.
                    if (strict && firstRefusal.Length > 0)
                    {
                        // Atomic: with at least one item refused the request
                        // is refused WHOLE. No record is created, so there is
                        // nothing for a restore to trip over.
                        log.Write("hide-refused-item", new Dictionary<string, object>
                        { { "jobId", jobId }, { "reason", firstRefusal } });
                        detail = firstRefusal;
                        return ExitCodes.BadRequest;       // nothing changed: permanent
                    }
                    // Reached when every item was refused, no allowed folders exist, or the
                    // request named none.
                    if (job.Items.Count == 0)
                    {
                        log.Write("nothing-to-hide", new Dictionary<string, object>
                        { { "jobId", jobId } });
                        detail = firstRefusal.Length > 0 ? firstRefusal : "nothing to hide";
                        return ExitCodes.BadRequest;
                    }
                    // A job that can never fit one run must not create a record
                    // and back up a little before giving up forever.
                    if (totalBytes > Limits.MaxRequestCopyBytes)
                    {
                        log.Write("hide-refused-too-large", new Dictionary<string, object>
                        { { "jobId", jobId }, { "bytes", totalBytes } });
                        detail = "the shortcuts are too large in total";
                        return ExitCodes.BadRequest;       // permanent: nothing changed
                    }
                    // A job needing more copying than this run allows is DEFERRED
                    // before anything is created: the next run starts it fresh.
                    if (totalBytes > copyBudget)
                    {
                        detail = "this run's copy limit is reached";
                        return ExitCodes.Busy;       // temporary
                    }

                    // Creating a job is the serialized act. Existing jobs do
                    // not wait on this lock.
                    using (var jobCreation = store.TryLockJobCreation(out int jobCreationErr))
                    {
                        if (jobCreation == null)
                        {
                            detail = "another hide is being recorded";
                            return jobCreationErr == Paths.Native.ERROR_SHARING_VIOLATION
                                ? ExitCodes.Busy : ExitCodes.ScheduleFailed;
                        }
                        // No shortcut is held by a second job record.
                        string heldBy = HeldElsewhere(store, jobId, job, log,
                            out string heldPath, out bool holdUnknown);
                        if (holdUnknown)
                        {
                            detail = "a job record could not be read";
                            return ExitCodes.Busy;   // temporary: try again later
                        }
                        if (heldBy != null)
                        {
                            log.Write("hide-refused-already-held",
                                new Dictionary<string, object>
                            {
                                { "jobId", jobId }, { "heldBy", heldBy },
                                { "path", heldPath }
                            });
                            detail = "already hidden by another job: "
                                + Path.GetFileName(heldPath);
                            return ExitCodes.BadRequest;
                        }
                        // Only this sealed save creates the job. If it fails, nothing has been
                        // written for this job.
                        if (!store.SaveJob(job, store.SealLog))
                        {
                            detail = "the job record could not be written";
                            return ExitCodes.Refused;   // cannot durably record it: refuse
                        }
                    }
                    log.Write("job-created", new Dictionary<string, object>
                    { { "jobId", jobId }, { "items", job.Items.Count } });
                }

                // Schedule BEFORE hiding: if scheduling is impossible there
                // is nothing on disk that needs undoing.
                if (!Schedule.EnsureGlobalTasks(store, helperVersion, log))
                {
                    log.Write("schedule-failed-nothing-hidden",
                        new Dictionary<string, object> { { "jobId", jobId } });
                    detail = "the restore tasks could not be registered; nothing was hidden";
                    return ExitCodes.ScheduleFailed;       // temporary: nothing was hidden, try later
                }
                // The schedule file holds the restore time as text and is written before the
                // record says "scheduled".
                File.WriteAllText(store.SchedulePath(jobId),
                    job.RestoreAt, new UTF8Encoding(false));
                // Schedule exists NOW: the job record reflects it before
                // anything hides.
                job.State = "scheduled";
                store.SaveJob(job);
                job.State = "hiding";
                store.SaveJob(job);

                // Backup folders are CREATED, never adopted: if THIS job's
                // backup directory is a link, stop rather than use it.
                string backupDir = Path.Combine(store.BackupsDir, jobId);
                // CreateDirectory also succeeds when the folder already exists, so the link check
                // after it is what rejects an existing link.
                Directory.CreateDirectory(backupDir);
                try
                {
                    Store.RefuseIfLink(backupDir);
                }
                catch (Exception e)
                {
                    log.Write("hide-refused-backup-dir", new Dictionary<string, object>
                    {
                        { "jobId", jobId }, { "reason", e.Message },
                        { "note", "nothing was moved; the shortcuts are untouched" }
                    });
                    detail = "the backup folder is not usable";
                    return ExitCodes.Refused;
                }

                List<Policy.Location> roots = Policy.AllowedRoots(job.RequesterHome);
                bool wentOver = false;

                // Once the copy limit is hit the loop ends. Items not yet reached keep their state
                // for the next run.
                for (int i = 0; i < job.Items.Count && !wentOver; i++)
                {
                    JobItem it = job.Items[i];
                    if (it.ItemState == "hidden") continue;

                    if (it.IsAttribute)
                    {
                        // "refused-in-memory" is never saved, because the call returns at once.
                        // The record on disk keeps the item as it was.
                        HideInPlace(store, job, it, roots, log, jobId);
                        if (it.ItemState == "refused-in-memory")
                        {
                            detail = "the job record could not be sealed";
                            return ExitCodes.Refused;
                        }
                        continue;
                    }

                    // A previous run may have finished the delete but
                    // stopped before recording it. If the backup exists and
                    // matches the approved fingerprint and the original is
                    // genuinely gone, that is a completed hide.
                    if (it.ItemState == "backedUp"
                        && it.BackupPath.Length > 0 && it.Sha256.Length > 0
                        && !File.Exists(it.OriginalPath)
                        && Store.Sha256Of(it.BackupPath) == it.Sha256)
                    {
                        it.ItemState = "hidden";
                        store.SaveJob(job);
                        log.Write("item-hidden", new Dictionary<string, object>
                        { { "jobId", jobId }, { "path", it.OriginalPath },
                          { "note", "completed an interrupted hide" } });
                        continue;
                    }

                    using (var held = PathGuard.OpenVerified(
                        it.OriginalPath, roots, out string blockReason, false))
                    {
                        if (held == null)
                        {
                            it.ItemState = "blocked";
                            store.SaveJob(job);
                            log.Write("item-blocked", new Dictionary<string, object>
                            { { "jobId", jobId }, { "reason", blockReason } });
                            continue;
                        }
                        // The remaining budget is copyBudget - copied. Example: a budget of 10 MB
                        // with 7 MB copied leaves 3 MB, so a 4 MB shortcut ends the loop untouched
                        // and the call returns Busy.
                        if (held.Length > copyBudget - copied)
                        {
                            wentOver = true;        // this run's copy limit, reached
                            continue;
                        }
                        string backup = Path.Combine(backupDir,
                            Ids.BackupFileName(i, it.OriginalPath));

                        // COPY from the HELD source. Exclusive-create is the IO
                        // itself: there is no exists-check followed by a create,
                        // so nothing can slip in at that moment and be replaced.
                        try
                        {
                            using (var dst = new FileStream(backup, FileMode.CreateNew,
                                FileAccess.Write, FileShare.None))
                            {
                                held.Stream.Seek(0, SeekOrigin.Begin);
                                held.Stream.CopyTo(dst);
                            }
                            // Counted as the source length from the held handle.
                            copied += held.Length;
                        }
                        catch (IOException ex) when (File.Exists(backup))
                        {
                            // An EXISTING backup is never adjusted; a retry
                            // proceeds ONLY if it already matches the
                            // approved fingerprint.
                            if (Store.Sha256Of(backup) == it.Sha256)
                            {
                                log.Write("backup-reused", new Dictionary<string, object>
                                { { "jobId", jobId }, { "backup", backup } });
                            }
                            else
                            {
                                it.ItemState = "failed";
                                store.SaveJob(job);
                                log.Write("backup-collision", new Dictionary<string, object>
                                { { "jobId", jobId }, { "backup", backup },
                                  { "error", ex.Message } });
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            it.ItemState = "failed";
                            store.SaveJob(job);
                            log.Write("backup-failed", new Dictionary<string, object>
                            { { "jobId", jobId }, { "error", ex.Message } });
                            continue;
                        }

                        // VERIFY the copy the moment it's made, before the
                        // original is touched.
                        if (Store.Sha256Of(backup) != it.Sha256)
                        {
                            it.ItemState = "failed";
                            store.SaveJob(job);
                            log.Write("backup-hash-mismatch", new Dictionary<string, object>
                            { { "jobId", jobId } });
                            continue;
                        }

                        // BackedUp only once the COPY IS VERIFIED. If the
                        // record (with BackedUp) cannot be written, the
                        // original must NOT be removed. Stop here instead.
                        it.BackupPath = backup;
                        it.ItemState = "backedUp";
                        if (!store.SaveJob(job, store.SealLog))
                        {
                            log.Write("hide-stopped-unsealed-record",
                                new Dictionary<string, object>
                            {
                                { "jobId", jobId },
                                { "note", "record could not be sealed; original NOT removed so it stays restorable" }
                            });
                            detail = "the job record could not be sealed";
                            return ExitCodes.Refused;
                        }

                        // This point is reached only after the backup is verified and sealed as
                        // backedUp.
                        string delErr = held.DeleteThroughHandle();
                        if (delErr != null)
                        {
                            log.Write("delete-failed", new Dictionary<string, object>
                            { { "jobId", jobId }, { "error", delErr } });
                            // A backedUp item is finished on a later run by the interrupted-hide
                            // check, once the original is gone.
                            continue;       // stays backedUp
                        }
                    }
                    // The visible answer cannot diverge from the filesystem:
                    // a backup exists even though the shortcut does.
                    if (File.Exists(it.OriginalPath))
                    {
                        log.Write("delete-reported-ok-but-file-remains",
                            new Dictionary<string, object> { { "jobId", jobId } });
                        continue;
                    }

                    it.ItemState = "hidden";
                    store.SaveJob(job);
                    log.Write("item-hidden", new Dictionary<string, object>
                    { { "jobId", jobId }, { "path", it.OriginalPath } });
                }

                if (wentOver)
                {
                    detail = "this run's copy limit is reached";
                    return ExitCodes.Busy;       // temporary
                }

                // Any item left blocked, failed or backedUp makes the job "failed". A later call
                // resets it to pending and retries every item that is not hidden.
                bool allHidden = job.Items.All(i => i.ItemState == "hidden");
                job.State = allHidden ? "hidden" : "failed";
                store.SaveJob(job);

                // Example: 3 items with 2 hidden gives "hidden 2 of 3".
                int h = job.Items.Count(i => i.ItemState == "hidden");
                detail = "hidden " + h.ToString(CultureInfo.InvariantCulture)
                    + " of " + job.Items.Count.ToString(CultureInfo.InvariantCulture);

                if (allHidden)
                {
                    log.Write("apply-done", new Dictionary<string, object>
                    { { "jobId", jobId } });
                    return ExitCodes.Ok;
                }
                log.Write("apply-partial", new Dictionary<string, object>
                { { "jobId", jobId },
                  { "hidden", job.Items.Count(i => i.ItemState == "hidden") },
                  { "total", job.Items.Count } });
                // Partial ≠ failure: never stops the next run from restoring
                // what DID hide.
                return ExitCodes.Partial;
            }
        }

        /// <summary>
        /// A trusted job left in progress (stopped mid-hide) is settled to
        /// "failed" so it is not shown as in progress forever.
        /// Returns true when the job ends settled or there is nothing to
        /// settle (no record, an untrusted record, or a job no longer in
        /// progress). False when the lock was unavailable, the record is
        /// present but unreadable, or the settled record could not be saved.
        /// </summary>
        public static bool Settle(Store store, string jobId, Log log)
        {
            // The lock is tried once, with no wait. A job held by another helper returns false.
            using (var lk = store.TryLock(jobId, out _))
            {
                if (lk == null) return false;
                Store.LoadedJob loaded = store.ReadJobLoaded(jobId);
                if (loaded == null)
                {
                    // An absent record is settled; a present-but-unreadable
                    // one is NOT.
                    Fs.Presence p = Fs.Probe(store.JobFilePath(jobId));
                    if (p == Fs.Presence.Absent) return true;
                    log.Write("settle-record-unreadable",
                        new Dictionary<string, object>
                        { { "jobId", jobId }, { "presence", p.ToString() } });
                    return false;
                }
                // A forged or foreign-looking record is never rewritten: it
                // was never the helper's word in the first place.
                string trustWhy;
                // An untrusted or unsealed record returns true and is left exactly as found.
                if (!Store.IsTrustedOwner(loaded.Path, out trustWhy)
                    || !Seal.Verify(store, loaded.Content, out _, out trustWhy))
                    return true;
                JobRecord job = loaded.Record;
                if (!InProgress(job.State)) return true;

                string was = job.State;
                job.State = "failed";
                // Only a sealed save counts as settled.
                if (!store.SaveJob(job, store.SealLog)) return false;

                log.Write("job-settled", new Dictionary<string, object>
                {
                    { "jobId", jobId }, { "was", was },
                    { "hidden", job.Items.Count(i => i.ItemState == "hidden") }
                });
                return true;
            }
        }

        /// <summary>
        /// The id of a TRUSTED record of ANOTHER job that will still return
        /// at least one of this job's shortcuts - null if none. Checked under
        /// the job-creation lock: without it two jobs could hide the SAME
        /// shortcut, one backup silently replacing the other's.
        /// </summary>
        private static string HeldElsewhere(Store store, string jobId,
            JobRecord job, Log log, out string heldPath, out bool unknown)
        {
            heldPath = "";
            unknown = false;
            // Paths are compared in normalized form, ordinally.
            var mine = new HashSet<string>(StringComparer.Ordinal);
            foreach (JobItem it in job.Items)
                mine.Add(Paths.NormalizeForCompare(it.OriginalPath));

            string[] files;
            try
            {
                Fs.Presence jp = Fs.Probe(store.JobsDir);
                if (jp == Fs.Presence.Absent) return null;
                if (jp != Fs.Presence.Present)
                    throw new IOException("the jobs folder could not be looked at");
                files = Directory.GetFiles(store.JobsDir, "*.json");
            }
            catch (Exception e)
            {
                // The absence of evidence is NEVER evidence of absence.
                unknown = true;
                log.Write("hold-check-unknown", new Dictionary<string, object>
                { { "reason", e.Message } });
                return null;
            }

            foreach (string file in files)
            {
                // Matched by file name, ignoring case, so this job's own record is skipped.
                if (string.Equals(Path.GetFileNameWithoutExtension(file), jobId,
                        StringComparison.OrdinalIgnoreCase))
                    continue;   // a record of THIS job cannot hold itself
                Store.LoadedJob loaded = store.ReadJobLoadedAt(file);
                if (loaded == null)
                {
                    // A job record that could not be read is NOT evidence
                    // that its shortcuts are free. Present-but-unreadable =
                    // unknown = stop; absent (deleted between list and open)
                    // is genuinely nothing to check.
                    if (Fs.Probe(file) != Fs.Presence.Absent)
                    {
                        unknown = true;
                        log.Write("hold-check-unknown",
                            new Dictionary<string, object>
                        { { "file", Path.GetFileName(file) },
                          { "note", "a job record could not be read; its shortcuts are not known" } });
                        return null;
                    }
                    continue;
                }
                // A forged record must not be able to claim another job's
                // shortcuts and block it - only a record that validates as
                // the helper's own.
                string why;
                if (!Store.IsTrustedOwner(loaded.Path, out why)) continue;
                if (!Seal.Verify(store, loaded.Content, out _, out why)) continue;
                JobRecord other = loaded.Record;
                // restored = done for good.
                if (other.State == "restored") continue;
                foreach (JobItem it in other.Items)
                {
                    // Only shortcuts that WILL BE restored count; restored
                    // ones never do. An in-progress ATTRIBUTE hide still
                    // counts: its WasHidden was written before the change, so
                    // a second hide could record the helper's own change as
                    // the user's original.
                    bool willBeRestored =
                        it.ItemState != "restored"
                        && ((it.IsAttribute && it.WasHidden.HasValue)
                            || InProgress(other.State)
                            || (it.ItemState != "blocked"
                                && (it.ItemState == "hidden"
                                    || it.ItemState == "backedUp"
                                    || it.ItemState == "held")));
                    if (willBeRestored
                        && mine.Contains(
                            Paths.NormalizeForCompare(it.OriginalPath)))
                    {
                        heldPath = it.OriginalPath;
                        return other.JobId;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Two approved requests are the same only if they name the same
        /// owner, the same plan schema, the same method and restore time,
        /// and recorded items that the request names, as compared
        /// normalized absolute paths.
        /// </summary>
        private static bool SameApproval(JobRecord job, RequestBody req,
            string ownerSid, out string why)
        {
            if (job.RequesterSid != ownerSid)
            { why = "owner-mismatch"; return false; }
            // Example: a schema-2 request with method "attribute" expects job schema 3. A schema-1
            // request expects 1 whatever the method.
            int expectedSchema = JobSchemaFor(req);
            if (job.SchemaVersion != expectedSchema)
            { why = "schema-mismatch"; return false; }
            // Only surrounding whitespace is ignored. The same moment written in another form is a
            // mismatch.
            if (Normalize(job.RestoreAt) != Normalize(req.RestoreAt))
            { why = "restoreAt-mismatch"; return false; }

            // Any method other than "attribute" counts as "move". A record with no items passes
            // this check.
            string method = req.Method == "attribute" ? "attribute" : "move";
            foreach (JobItem it in job.Items)
            {
                string itemMethod = it.IsAttribute ? "attribute" : "move";
                if (itemMethod != method)
                { why = "method-mismatch"; return false; }
            }

            // Request A,B,C against record A,C matches, since B was refused. Record A,D fails.
            // Record A,A against request A fails, because each request entry is used only once.
            // ApprovedPath is compared here, not the resolved OriginalPath.
            List<string> a = req.Items
                .Select(Paths.NormalizeForCompare)
                .OrderBy(s => s, StringComparer.Ordinal)
                .ToList();
            List<string> b = job.Items
                .Select(i => Paths.NormalizeForCompare(i.ApprovedPath))
                .OrderBy(s => s, StringComparer.Ordinal)
                .ToList();
            // NewRecord leaves a refused item out, so each recorded item
            // must be one the request names, not every one it names.
            foreach (string item in b)
                if (!a.Remove(item))
                { why = "items-mismatch"; return false; }

            why = "";
            return true;
        }

        private static string Normalize(string s)
        {
            return (s ?? "").Trim();
        }

        /// <summary>
        /// The plan schema version a job created from this request gets:
        /// 1 for schema-1 requests, otherwise 2 for move jobs and 3 for
        /// hide-in-place (attribute) jobs.
        /// </summary>
        private static int JobSchemaFor(RequestBody req)
        {
            if (req.SchemaVersion <= 1) return 1;
            if (req.Method != "attribute") return 2;
            return 3;
        }

        /// <summary>
        /// Builds the job record from the request's item list, opening and
        /// verifying each one against the REQUESTER'S OWN user folder
        /// (never the helper's user). A refused or missing item is simply
        /// left out; how many get in is the item count.
        /// </summary>
        private static JobRecord NewRecord(string jobId, string reqId, RequestBody req,
            string ownerSid, string helperVersion, Log log,
            out long totalBytes, out string firstRefusal)
        {
            totalBytes = 0;
            firstRefusal = "";
            var job = new JobRecord
            {
                SchemaVersion = JobSchemaFor(req),
                JobId = jobId,
                ReqId = reqId,
                HelperVersion = helperVersion,
                RequesterSid = ownerSid,
                RequesterHome = Store.ProfileHomeOf(ownerSid),
                ApproverSid = CurrentSid(),
                State = "pending",
                RestoreAt = req.RestoreAt,
                CreatedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            };

            List<Policy.Location> roots = Policy.AllowedRoots(job.RequesterHome);
            // With no roots the job comes back with no items and the refusal reason set, so the
            // caller creates no record.
            if (roots.Count == 0)
            {
                log.Write("no-allowed-roots", new Dictionary<string, object>
                { { "requesterHome", job.RequesterHome } });
                firstRefusal = "no allowed folders for this account";
                return job;
            }

            for (int i = 0; i < req.Items.Count; i++)
            {
                string approved = req.Items[i];
                using (var held = PathGuard.OpenVerified(approved, roots,
                    out string refusalReason, false))
                {
                    if (held == null)
                    {
                        log.Write("item-refused", new Dictionary<string, object>
                        { { "index", i }, { "reason", refusalReason } });
                        if (firstRefusal.Length == 0)
                            firstRefusal = "item " + (i + 1).ToString(CultureInfo.InvariantCulture)
                                + ": " + refusalReason;
                        continue;
                    }

                    bool attribute = req.Method == "attribute";
                    // Only move jobs add to totalBytes, which is checked against the copy limits.
                    if (!attribute) totalBytes += held.Length;   // attribute copies nothing

                    job.Items.Add(new JobItem
                    {
                        ApprovedPath = approved,
                        OriginalPath = held.FinalPath,   // the real path
                        Sha256 = Store.Sha256OfHandle(held.Stream),
                        ItemState = "pending",
                        LocationType = held.Kind,
                        Method = attribute ? "attribute" : "",
                    });
                }
            }

            return job;
        }

        /// <summary>
        /// Hide-in-place: capture the original hidden flag on first pass
        /// (before this helper changed anything), then set hidden, through a
        /// NO-SHARE handle that is used for the verification too.
        /// </summary>
        private static void HideInPlace(Store store, JobRecord job, JobItem it,
            IList<Policy.Location> roots, Log log, string jobId)
        {
            using (var held = PathGuard.OpenVerified(it.OriginalPath, roots,
                out string reopenReason, true))
            {
                if (held == null)
                {
                    // WasHidden already recorded = the file stopped being
                    // reachable mid-sequence. That is not "blocked" - it is
                    // a failure: name it and stop here.
                    bool recorded = it.WasHidden.HasValue;
                    it.ItemState = recorded ? "failed" : "blocked";
                    store.SaveJob(job);
                    log.Write(recorded ? "item-reopen-failed" : "item-blocked",
                        new Dictionary<string, object>
                    { { "jobId", jobId }, { "reason", reopenReason },
                      { "method", "attribute" } });
                    return;
                }

                // WasHidden is captured only once. A rerun keeps the first value, the state before
                // this helper changed anything.
                if (!it.WasHidden.HasValue)
                {
                    it.WasHidden = (held.Attributes & Paths.Native.FILE_ATTRIBUTE_HIDDEN) != 0;
                    if (!store.SaveJob(job, store.SealLog))
                    {
                        // The original hidden flag could not be written: do
                        // NOT change the file. Without WasHidden restore has
                        // no record of what the file looked like before us.
                        it.WasHidden = null;
                        it.ItemState = "refused-in-memory";
                        log.Write("hide-stopped-unsealed-record",
                            new Dictionary<string, object>
                        { { "jobId", jobId }, { "method", "attribute" },
                          { "note", "the earlier state could not be sealed; the attribute was NOT changed" } });
                        return;
                    }
                }

                // Read from the attributes captured at open. A file that is already hidden is
                // recorded as hidden with no change.
                bool hidden = (held.Attributes & Paths.Native.FILE_ATTRIBUTE_HIDDEN) != 0;
                if (!hidden)
                {
                    bool setReported = held.TrySetHidden(true,
                        out uint newAttrs, out bool attrsRead, out string attrCallerError);
                    // Success is judged by the attributes read back, not by what the call
                    // reported.
                    if (!attrsRead || (newAttrs & Paths.Native.FILE_ATTRIBUTE_HIDDEN) == 0)
                    {
                        it.ItemState = "failed";
                        store.SaveJob(job);
                        log.Write("attribute-not-set", new Dictionary<string, object>
                        {
                            { "jobId", jobId }, { "callReported", setReported },
                            { "error", attrCallerError }
                        });
                        return;
                    }
                }

                it.ItemState = "hidden";
                store.SaveJob(job);
                log.Write("item-hidden", new Dictionary<string, object>
                { { "jobId", jobId }, { "path", it.OriginalPath },
                  { "method", "attribute" }, { "wasHiddenBefore", it.WasHidden.GetValueOrDefault() } });
            }
        }

        private static string CurrentSid()
        {
            try
            {
                using (var id = WindowsIdentity.GetCurrent())
                    return id.User?.Value ?? "";
            }
            catch { return ""; }
        }

        private static bool InProgress(string s)
        {
            // Only these three states count as in progress; "hidden", "restored" and "failed" do
            // not.
            return s == "pending" || s == "scheduled" || s == "hiding";
        }
    }
}
