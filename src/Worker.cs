using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Evlera.Helper
{
    /// <summary>The background runner.</summary>
    internal static class Worker
    {
        /// <returns>The runner's exit code.</returns>
        public static int Run(Store store, string helperVersion, Log log, int maxRequests, int maxSeconds)
        {
            // Take the N earliest entries by case-insensitive ordinal ordering, those past the cursor first.

            string cursor = ReadCursor(store);
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;
            SortedSet<string> after = new SortedSet<string>(comparer);
            SortedSet<string> upto = new SortedSet<string>(comparer);
            long inQueue = 0;
            try
            {
                foreach (string path in Directory.EnumerateFileSystemEntries(store.QueueDir))
                {
                    string name = Path.GetFileName(path);
                    inQueue++;

                    // Entries strictly after the cursor go to one set and the rest, including the
                    // cursor's own entry, to the other. With an empty cursor everything lands in
                    // upto.
                    SortedSet<string> target =
                        (cursor.Length > 0 && comparer.Compare(name, cursor) > 0) ? after : upto;
                    target.Add(name);
                    // Each set keeps only the MaxQueueScan smallest names, so memory stays bounded
                    // however large the queue is.
                    if (target.Count > Limits.MaxQueueScan) target.Remove(target.Max);
                }
            }
            catch (Exception ex)
            {
                // Say why before returning — silent Worker exits would otherwise make stuck queue items look healthy.
                log.Write("queue-unreadable", new Dictionary<string, object> { { "error", ex.Message } });
                return ExitCodes.ScheduleFailed;
            }

            // Entries past the cursor are taken first, then the run wraps round to the earliest
            // names until MaxQueueScan is reached.
            List<string> chosen = new List<string>(after);
            foreach (string name in upto)
            {
                if (chosen.Count >= Limits.MaxQueueScan) break;
                chosen.Add(name);
            }

            // inQueue counts every entry, including those dropped from both sets. A larger count
            // means this run cannot have seen the whole queue.
            bool moreInQueue = inQueue > chosen.Count;
            string last = "";

            DateTime deadline = DateTime.UtcNow.AddSeconds(maxSeconds);

            // Which chosen entries ask a hide, and which job each one asks it of, pre-parsed from the names alone.
            Dictionary<string, string> waitingHideJobs = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string name in chosen)
            {
                // Only names of exactly 41 characters whose first 36 pass the request-id check are
                // recorded. Each is keyed by the job id derived from the lowercased id.
                if (name.Length != 41) continue;
                string rid = name.Substring(0, 36);
                if (Ids.IsValidReqId(rid))
                    waitingHideJobs[Ids.DeriveJobId(rid.ToLowerInvariant())] = rid.ToLowerInvariant();
            }

            int overRunLimit = 0;
            int inUse = 0, junk = 0, refused = 0, refusalHeld = 0, answered = 0, left = 0;
            List<QueueRequest> requests = new List<QueueRequest>();

            try
            {
                // Pass one: look at every entry, answer what can be answered now.
                long copyBudget = Limits.MaxRunCopyBytes;

                foreach (string name in chosen)
                {
                    // Once maxRequests entries are open or the deadline has passed, the rest are
                    // not opened. last stays on the final entry looked at, so the next run resumes
                    // after it.
                    if (requests.Count >= maxRequests || DateTime.UtcNow >= deadline)
                    {
                        // Left unread; counted so the position is kept.
                        overRunLimit++;
                        continue;
                    }

                    // This is set before opening, so busy and junk entries also move the position
                    // past themselves.
                    last = name;
                    QueueRequest item;
                    QueueRequest junkInfo;
                    string reason;
                    QueueOpen opened = Queue.TryOpen(store, name, out item, out junkInfo, out reason);

                    if (opened == QueueOpen.Ok)
                    {
                        requests.Add(item);
                        continue;
                    }
                    if (opened == QueueOpen.Busy)
                    {
                        inUse++;
                        log.Write("queue-entry-left", new Dictionary<string, object> { { "name", name }, { "reason", reason } });
                        continue;
                    }

                    // An entry readable enough to identify gets a published refusal. Anything less
                    // is removed or kept as plain junk.
                    if (junkInfo != null)
                    {
                        using (junkInfo)
                        {
                            if (Refuse(store, junkInfo, reason, log))
                            {
                                // A refused hide no longer holds back controls for its job.
                                waitingHideJobs.Remove(Ids.DeriveJobId(junkInfo.ReqId));
                                refused++;
                            }
                            else { refusalHeld++; }
                            continue;
                        }
                    }

                    string removeError;
                    bool removed = Queue.RemoveJunk(store, name, out removeError);
                    junk++;
                    log.Write(removed ? "queue-junk-removed" : "queue-junk-kept", new Dictionary<string, object>
                    {
                        { "name", name },
                        { "reason", reason },
                        { "error", removeError },
                    });
                }

                // Hides first, then in the order the requester asked; ties broken by request id.
                requests.Sort(delegate(QueueRequest a, QueueRequest b)
                {
                    // Hides sort ahead of everything else. Equal timestamps fall back to an
                    // ordinal comparison of request ids, so the order is the same on every run.
                    int ga = a.Action == "hide" ? 0 : 1;
                    int gb = b.Action == "hide" ? 0 : 1;
                    if (ga != gb) return ga.CompareTo(gb);
                    int byTime = a.CreatedUtc.CompareTo(b.CreatedUtc);
                    return byTime != 0 ? byTime : string.CompareOrdinal(a.ReqId, b.ReqId);
                });

                // Pass two: try the requests, in a few rounds, within the same run.
                List<QueueRequest> toVisit = new List<QueueRequest>(requests);
                // At most four rounds with a 300 ms pause between them. A request answered Later
                // can become workable within the same run.
                for (int pass = 0; pass < 4 && toVisit.Count > 0; pass++)
                {
                    if (pass > 0)
                    {
                        Thread.Sleep(300);
                    }

                    List<QueueRequest> stillChosen = new List<QueueRequest>();
                    foreach (QueueRequest q in toVisit)
                    {
                        // Past the deadline, remaining requests are kept untried and counted as
                        // left.
                        if (DateTime.UtcNow >= deadline)
                        {
                            stillChosen.Add(q);
                            continue;
                        }

                        Step step;
                        try { step = Handle(store, q, helperVersion, waitingHideJobs, moreInQueue, ref copyBudget, log); }
                        catch (Exception ex)
                        {
                            // One request's trouble must not end the others.
                            log.Write("queue-request-threw", new Dictionary<string, object>
                            {
                                { "reqId", q.ReqId },
                                { "error", ex.Message },
                                { "type", ex.GetType().Name },
                            });
                            // A thrown request is treated as Later, so its entry stays for another
                            // round or run.
                            step = Step.Later;
                        }

                        if (step == Step.Done)
                        {
                            answered++;
                            waitingHideJobs.Remove(Ids.DeriveJobId(q.ReqId));
                        }
                        else
                        {
                            stillChosen.Add(q);
                        }
                    }
                    toVisit = stillChosen;
                    if (DateTime.UtcNow >= deadline) break;
                }
                left = toVisit.Count;
            }
            finally
            {
                // Everything the handlers and any early exit were holding, released unconditionally.
                foreach (QueueRequest r in requests) r.Dispose();
            }

            // Move the position past what was looked at. A run that looked at nothing keeps it where it was.
            if (last.Length > 0 || chosen.Count == 0)
                WriteCursor(store, (overRunLimit > 0 || moreInQueue) ? last : "", log);
            else
                log.Write("queue-run-looked-at-nothing", new Dictionary<string, object>
                {
                    { "chosen", chosen.Count },
                    { "note", "position kept for the next run" },
                });

            Results.Prune(store, log);
            Intake.Prune(store, log);
            log.Write("queue-run", new Dictionary<string, object>
            {
                { "entries", chosen.Count },
                { "answered", answered },
                { "refused", refused },
                { "left", left },
                { "refusalsHeld", refusalHeld },
                { "inUse", inUse },
                { "junk", junk },
                { "overRunLimit", overRunLimit },
                { "moreInQueue", moreInQueue },
                { "inQueue", inQueue },
            });
            return ExitCodes.Ok;
        }

        enum Step { Done, Later }

        /// <summary>
        /// Pass two, for one request. <c>Done</c> — its entry is consumed. <c>Later</c> — it stays, for a later
        /// run or a later round in this one.
        ///
        /// The intake record comes first and the result second, and the record says where the handling
        /// actually stands. So a request that has an answered result is consumed whatever the record says.
        /// </summary>
        private static Step Handle(Store store, QueueRequest q, string helperVersion,
            Dictionary<string, string> waitingHideJobs, bool moreInQueue, ref long copyBudget, Log log)
        {
            ResultRecord earlier;
            // An existing result wins over everything else. The entry is consumed even when the
            // requester or digest differ; only the log event tells the two cases apart.
            Lookup lookedUp = Results.Read(store, q.ReqId, out earlier);
            if (lookedUp == Lookup.Unknown)
            {
                log.Write("request-held-result-unreadable", new Dictionary<string, object> { { "reqId", q.ReqId } });
                return Step.Later;
            }
            if (lookedUp == Lookup.Found)
            {
                // Both the requester and the digest must match for the answer to count as this
                // request's own.
                bool sameAsks = earlier.RequesterSid == q.OwnerSid && earlier.Digest == q.Digest;
                log.Write(sameAsks ? "request-already-answered" : "request-id-already-answered",
                    new Dictionary<string, object> { { "reqId", q.ReqId } });
                Consume(q, log);
                return Step.Done;
            }

            IntakeRecord record;
            Lookup recorded = Intake.Read(store, q.ReqId, out record);
            if (recorded == Lookup.Unknown)
            {
                log.Write("request-held-intake-unreadable", new Dictionary<string, object> { { "reqId", q.ReqId } });
                return Step.Later;
            }
            if (recorded == Lookup.Untrusted)
            {
                return Answer(store, q, 21,
                    "an earlier record for this id cannot be trusted; nothing was done", log);
            }
            if (record != null)
            {
                // A reused id with different content is answered 21 without touching the stored
                // record.
                if (record.RequesterSid != q.OwnerSid || record.Digest != q.Digest || record.Action != q.Action)
                {
                    return Answer(store, q, 21,
                        "this id was already used by a different request; nothing was done", log);
                }
            }
            else
            {
                record = new IntakeRecord
                {
                    ReqId = q.ReqId,
                    RequesterSid = q.OwnerSid,
                    Digest = q.Digest,
                    Action = q.Action,
                    JobId = q.TargetJobId,
                    Phase = "accepted",
                    AcceptedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                };
                // The record is written before anything is executed. If that write fails, nothing
                // has run and the entry waits.
                if (!Intake.Write(store, record, log)) return Step.Later;
            }

            int outcome;
            string detail;

            // A done record means the action already ran and only the publish is outstanding. The
            // stored verdict is published rather than run again.
            if (record.Phase == "done")
            {
                // The earlier verdict is kept as well as relayed, so it is published rather than re-run.
                outcome = record.Outcome;
                detail = record.Detail;
            }
            else
            {
                if (q.Action == "hide")
                {
                    long copied;
                    outcome = Hide.Execute(store, q.TargetJobId, q.ReqId, q.ToRequestBody(), q.OwnerSid, helperVersion, log, true, copyBudget, out copied, out detail);
                    // The copy budget is shared by every hide in this run.
                    copyBudget -= copied;
                }
                else
                {
                    string earlyReason;
                    // A control may be held back with Busy instead of being run against a job that
                    // is not there yet.
                    if (EarlyFor(store, q.JobId, waitingHideJobs, moreInQueue, out earlyReason))
                    {
                        outcome = ExitCodes.Busy;
                        detail = earlyReason;
                    }
                    else
                    {
                        outcome = Control.Execute(store, q.Action, q.JobId, q.OwnerSid, q.ReqId, log, out detail);
                    }
                }

                if (outcome == ExitCodes.Busy)
                {
                    // An unparseable AcceptedAt counts as outside the window, so such a request
                    // gives up at once instead of retrying.
                    if (WithinRetryWindow(record.AcceptedAt))
                    {
                        log.Write("request-left-for-retry", new Dictionary<string, object>
                        {
                            { "reqId", q.ReqId },
                            { "reason", detail },
                        });
                        return Step.Later;
                    }
                    // Past the window without ever becoming workable.
                    const string GaveUp = "gave up after retrying: ";
                    // A request that stays Busy past the window is finished with outcome 20, and
                    // the last Busy reason is kept after the prefix.
                    outcome = 20;
                    detail = GaveUp + detail;
                }

                if (q.Action == "hide")
                {
                    // If settling fails, the record keeps its earlier phase and the next visit
                    // handles the hide again.
                    if (!Hide.Settle(store, q.TargetJobId, log)) return Step.Later;
                }

                // Done is recorded before publishing, so a failed publish is retried with the same
                // verdict.
                record.Phase = "done";
                record.Outcome = outcome;
                record.Detail = detail ?? "";
                if (!Intake.Write(store, record, log)) return Step.Later;
            }

            return Publish(store, q, outcome, detail, log);
        }

        private static Step Answer(Store store, QueueRequest q, int outcome, string detail, Log log)
        {
            return Publish(store, q, outcome, detail, log);
        }

        /// <summary>
        /// Publish an outcome for a request and remove its request file: the result exists before the entry
        /// goes. A failed publish leaves the entry in place, unless the same answer is already there.
        /// </summary>
        private static Step Publish(Store store, QueueRequest q, int outcome, string detail, Log log)
        {
            ResultRecord result = new ResultRecord
            {
                ReqId = q.ReqId,
                RequesterSid = q.OwnerSid,
                Digest = q.Digest,
                Action = q.Action,
                JobId = q.Action == "hide" || Ids.IsValidReqId(q.JobId) ? q.TargetJobId : "",
                Outcome = outcome,
                Detail = detail ?? "",
            };

            if (!Results.Publish(store, result, log))
            {
                // A failed publish still counts when a result from the same requester and digest
                // is already stored. The outcome is not compared.
                if (!IsAnswerFor(store, q)) return Step.Later;
            }

            log.Write("request-answered", new Dictionary<string, object>
            {
                { "reqId", q.ReqId },
                { "action", q.Action },
                { "outcome", Results.NameOf(outcome) },
                { "detail", detail ?? "" },
            });
            // The answer exists, so the entry can go.
            Consume(q, log);
            return Step.Done;
        }

        /// <summary>The cursor position this helper keeps for the whole machine.</summary>
        private static string CursorPath(Store store) { return Path.Combine(store.StateDir, "queue.cursor"); }

        private static string ReadCursor(Store store)
        {
            try
            {
                string path = CursorPath(store);
                // Absent or unknown both mean starting from the beginning.
                if (Fs.Probe(path) != Fs.Presence.Present) return "";
                string v = File.ReadAllText(path).Trim();
                // Must be a bare entry name, not a path.
                if (v.Length == 0 || v.Length > 260 || v.IndexOfAny(new char[] { '\\', '/', ':' }) >= 0) return "";
                return v;
            }
            catch
            {
                // A missing or unreadable position means starting from the beginning.
                return "";
            }
        }

        private static void WriteCursor(Store store, string name, Log log)
        {
            try
            {
                string path = CursorPath(store);
                if (name.Length == 0)
                {
                    // Unknown presence still tries the delete. A failure is caught and only
                    // logged.
                    if (Fs.Probe(path) != Fs.Presence.Absent) File.Delete(path);
                }
                else
                {
                    File.WriteAllText(path, name);
                }
            }
            catch (Exception ex)
            {
                // The queue was consumed and the requests answered; only the position is lost, so the next run re-reads the same window.
                log.Write("queue-cursor-not-saved", new Dictionary<string, object> { { "error", ex.Message } });
            }
        }

        /// <summary>
        /// Whether this control should not be started yet: its job record is not there, and it cannot be looked
        /// up, a hide for it is still waiting, or the queue was not read to the end.
        /// </summary>
        private static bool EarlyFor(Store store, string jobId,
            Dictionary<string, string> waitingHideJobs, bool moreInQueue, out string detail)
        {
            detail = "";
            Fs.Presence presence = Fs.Probe(store.JobFilePath(jobId));
            // The checks run in order: a present record allows the control, and an unknown one
            // defers it. An absent record defers it only while a hide for that job is pending or
            // the queue was not fully read.
            if (presence == Fs.Presence.Present) return false;
            if (presence == Fs.Presence.Unknown)
            {
                detail = "the job record could not be looked up";
                return true;
            }
            if (waitingHideJobs.ContainsKey(jobId))
            {
                detail = "the hide this refers to is still waiting";
                return true;
            }
            if (moreInQueue)
            {
                detail = "the queue was not read to the end";
                return true;
            }
            // With the whole queue read and no hide pending, the control runs and reports the
            // missing job itself.
            return false;
        }

        private static bool IsAnswerFor(Store store, QueueRequest q)
        {
            ResultRecord rec;
            Lookup found = Results.Read(store, q.ReqId, out rec);
            return found == Lookup.Found && rec.RequesterSid == q.OwnerSid && rec.Digest == q.Digest;
        }

        /// <summary>
        /// Answer a request that cannot be trusted and remove it.
        /// </summary>
        /// <returns>False when nothing was done (a result could not be published) — the entry is kept to retry.</returns>
        private static bool Refuse(Store store, QueueRequest q, string reason, Log log)
        {
            ResultRecord earlier;
            Lookup found = Results.Read(store, q.ReqId, out earlier);
            if (found == Lookup.Unknown)
            {
                log.Write("request-held-result-unreadable", new Dictionary<string, object> { { "reqId", q.ReqId } });
                return false;
            }
            // A Found result needs no new publish; the entry is simply consumed.
            if (found == Lookup.Absent)
            {
                if (!Results.Publish(store, new ResultRecord
                {
                    ReqId = q.ReqId,
                    RequesterSid = q.OwnerSid,
                    Digest = q.Digest,
                    Action = q.Action,
                    Outcome = 22,
                    Detail = reason,
                }, log) && !IsAnswerFor(store, q))
                {
                    log.Write("request-held-refusal-unpublished", new Dictionary<string, object>
                    {
                        { "reqId", q.ReqId },
                        { "reason", reason },
                    });
                    return false;
                }
            }
            log.Write("request-refused", new Dictionary<string, object>
            {
                { "reqId", q.ReqId },
                { "reason", reason },
            });
            Consume(q, log);
            return true;
        }

        /// <summary>
        /// Remove a request's entry and report a removal that failed; the entry stays.
        /// </summary>
        private static void Consume(QueueRequest q, Log log)
        {
            // A null return means the entry was removed.
            string problem = q.Consume();
            if (problem != null)
            {
                log.Write("request-kept", new Dictionary<string, object>
                {
                    { "reqId", q.ReqId },
                    { "error", problem },
                });
            }
        }

        /// <summary>
        /// Whether a request was accepted recently enough to be retried rather than given up on.
        /// </summary>
        private static bool WithinRetryWindow(string acceptedAt)
        {
            DateTime accepted;
            if (!DateTime.TryParse(acceptedAt, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out accepted))
                return false;
            TimeSpan age = DateTime.UtcNow - accepted;
            // A timestamp in the future gives a negative age, which counts as outside the window.
            return age >= TimeSpan.Zero && age <= Limits.RetryWindow;
        }
    }
}
