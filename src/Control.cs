using System.Collections.Generic;
using System.IO;

namespace Evlera.Helper
{
    /// <summary>
    /// Carrying out a control request for one job.
    ///
    /// A request names a job by id and is honoured only for an authentic job of the same
    /// requester; nothing here accepts a path.
    /// </summary>
    internal static class Control
    {
        internal static int Execute(Store store, string action, string jobId, string requesterSid, string reqId, Log log, out string detail)
        {
            detail = "";
            Store.LoadedJob found = store.ReadJobLoaded(jobId);
            if (found == null)
            {
                string f = Path.Combine(store.JobsDir, jobId + ".json");
                Fs.Presence rp = Fs.Probe(f);
                if (rp == Fs.Presence.Present) { detail = "the job record cannot be read"; return ExitCodes.Partial; }
                if (rp == Fs.Presence.Unknown) { detail = "the job record could not be looked up"; return ExitCodes.Busy; }
                detail = "no such job"; return ExitCodes.NoRequest;
            }

            string owner, unseal;
            byte[] clean;
            // All four checks must pass before anything is done. A record that exists but cannot
            // be loaded is answered above as Partial or Busy, never as "no such job", so an
            // unreadable record is not mistaken for an absent one.
            if (!Store.IsTrustedOwner(found.Path, out owner) || !Seal.Verify(store, found.Content, out clean, out unseal)
                || found.Record.JobId != jobId || found.Record.RequesterSid != requesterSid) {
                log.Write("control-job-refused", new Dictionary<string, object> { { "reqId", reqId }, { "jobId", jobId }, { "reason", "job identity or authenticity does not match the request" } });
                detail = "the job is not this requester's, or is not authentic";
                return ExitCodes.Refused;
            }

            // Any action other than "restore" cancels the deadline.
            int outcome = action == "restore" ? Restore.Run(store, 3, log, true, jobId, requesterSid)
                                              : Restore.CancelDeadline(store, jobId, requesterSid, log);
            if (action == "restore" && outcome == ExitCodes.Partial)
            {
                int why;
                // A Partial restore can mean that another helper holds the job lock. Probing the
                // lock separates that case so it is reported as Busy. A lock taken here is
                // released at once.
                using (Store.LockHandle held = store.TryLock(jobId, out why))
                    if (held == null && why == Paths.Native.ERROR_SHARING_VIOLATION) { detail = "another helper is working on this job"; return ExitCodes.Busy; }
                detail = "not every shortcut could be put back";
            }
            else if (outcome == ExitCodes.Busy) detail = "another helper is working on this job";
            return outcome;
        }
    }
}
