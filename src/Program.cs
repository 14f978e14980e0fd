/*
 * Turns the command line into a single mode, opens the store, and dispatches that mode to the
 * Install, Gate, Restore, Worker, Seal, AclCheck and Schedule helpers, returning their exit code.
 * Control modes (restore-all included) must first pass a place-and-trust check on the store, and
 * if it fails, logging is switched to standard error and only four of them may continue.
 * Apply-pending and restore-due skip that check and instead run inside a shared gate, while
 * restore-all takes the gate exclusively with a bounded wait. Directory handles collected during
 * the trust check are kept open for the whole run and released in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Evlera.Helper
{
    /// <summary>
    /// Entry point, and only an entry point.
    ///
    /// It parses the command line, opens the store, and is the single place that
    /// enters the gate: shared for request and restore work, exclusive for
    /// restore-all. Control modes run without entering the gate.
    /// </summary>
    internal static class Program
    {
        /// <summary>The helper's version.</summary>
        public const string Version = "1.0.2";

        [STAThread]
        static int Main(string[] args)
        {
            string mode = null;
            string root = Store.DefaultRoot();
            // Default wait of 60 seconds, used by restore-all, close-gate and wait-helpers unless
            // --wait-ms overrides it.
            int waitMs = 60000;
            int owner = 0;
            string stageSource = null;
            bool control = false;

            // When several mode flags appear, the last one wins, so "--restore-due --restore-all"
            // runs restore-all. A value flag given as the last argument, such as a trailing
            // "--wait-ms", fails its length test and ends in Usage.
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if      (a == "--restore-due")        mode = "restore-due";
                else if (a == "--restore-all")        mode = "restore-all";
                else if (a == "--apply-pending")      mode = "apply-pending";
                else if (a == "--close-gate")         mode = "close-gate";
                else if (a == "--open-gate")          mode = "open-gate";
                else if (a == "--wait-ms" && i + 1 < args.Length)
                {
                    // NumberStyles.None allows digits only, so "-5" and "+5" are rejected, and so
                    // is anything above 600000. "--wait-ms 0" is accepted.
                    if (!int.TryParse(args[++i], NumberStyles.None, CultureInfo.InvariantCulture, out waitMs)
                        || waitMs > 600000) { Usage(); return ExitCodes.BadArgument; }
                }
                else if (a == "--owner-pid" && i + 1 < args.Length)
                {
                    if (!int.TryParse(args[++i], NumberStyles.None, CultureInfo.InvariantCulture, out owner)
                        || owner <= 0) { Usage(); return ExitCodes.BadArgument; }
                }
                else if (a == "--register-tasks")     mode = "register-tasks";
                else if (a == "--publish-markers")    mode = "publish-markers";
                else if (a == "--retire-apply")       mode = "retire-apply";
                else if (a == "--wait-helpers")       mode = "wait-helpers";
                else if (a == "--secure-store")       mode = "secure-store";
                else if (a == "--tasks-absent")       mode = "tasks-absent";
                else if (a == "--stage-helper" && i + 1 < args.Length) { mode = "stage-helper"; stageSource = args[++i]; }
                else if (a == "--store-trusted")      mode = "store-trusted";
                else if (a == "--remove-tasks")       mode = "remove-tasks";
                else if (a == "--system-paths")
                {
                    // Asks Windows rather than trusting an environment variable.
                    // Both are base64 UTF-8.
                    Console.WriteLine(Convert.ToBase64String(
                        System.Text.Encoding.UTF8.GetBytes(Environment.GetFolderPath(
                        Environment.SpecialFolder.CommonApplicationData))));
                    // The two values go out as two separate lines, the common application-data
                    // folder first and then the system directory.
                    Console.WriteLine(Convert.ToBase64String(
                        System.Text.Encoding.UTF8.GetBytes(Environment.SystemDirectory)));
                    // Returns during the scan, before the store is opened, so any arguments after
                    // this flag are ignored. --version returns the same way.
                    return ExitCodes.Ok;
                }
                else if (a == "--version")            { Console.WriteLine(Version); return ExitCodes.Ok; }
                else                                  { Usage(); return ExitCodes.BadArgument; }
            }

            if (mode == null) { Usage(); return ExitCodes.BadArgument; }
            // The two gate modes need a process to tie the gate to, so either one without
            // --owner-pid is refused before the store is touched.
            if ((mode == "close-gate" || mode == "open-gate") && owner == 0) { Console.Error.WriteLine("--" + mode + " needs --owner-pid"); return ExitCodes.BadArgument; }
            // Every mode in this list counts as control. Apply-pending and restore-due are left
            // out, so they skip the trust check and go through the shared gate.
            switch (mode) { case "close-gate": case "open-gate": case "store-trusted": case "wait-helpers": case "secure-store": case "stage-helper": case "tasks-absent": case "retire-apply": case "remove-tasks": case "register-tasks": case "publish-markers": case "restore-all": control = true; break; }

            Store store;
            // The store is told whether this is a non-control run. A constructor failure exits
            // with 2, the same code an EnsureLayout failure returns later.
            try { store = new Store(root, !control); }
            catch (Exception e) { Console.Error.WriteLine("cannot open store: " + e.Message); return 2; }

            Log log = new Log(root, Version, mode);
            // The store gets this same log, so its writes follow the console-only switch made
            // below.
            store.SealLog = log;
            // Handles collected here stay open until the finally block, so they outlive every
            // mode's work.
            List<Microsoft.Win32.SafeHandles.SafeFileHandle> directories = new List<Microsoft.Win32.SafeHandles.SafeFileHandle>();
            try
            {
                // A control mode first checks that the store is in a sound place and
                // trusted. If it is not, the log goes to the console only, and only
                // secure-store, tasks-absent, wait-helpers and remove-tasks may go on.
                if (control)
                {
                    // The && short-circuits, so StoreIsTrusted runs only when PlaceIsSound
                    // succeeds, and reason holds the text from whichever check failed.
                    string reason; bool storeTrusted = Install.PlaceIsSound(store, directories, out reason) && Gate.StoreIsTrusted(store, out reason);
                    // This switch happens before any write, so the store-not-trusted line below
                    // goes to standard error, not into the untrusted store.
                    if (!storeTrusted) log.ConsoleOnly();
                    // The layout is created only in a store that passed both checks. The four
                    // modes allowed to continue untrusted never call EnsureLayout.
                    if (storeTrusted) { try { store.EnsureLayout(); } catch (Exception e) { Console.Error.WriteLine("cannot open store: " + e.Message); return 2; } }
                    else if (mode != "secure-store" && mode != "tasks-absent" && mode != "wait-helpers" && mode != "remove-tasks")
                    {
                        // StoreNotTrusted (11) keeps it a refusal rather than a helper failure.
                        log.Write("store-not-trusted", new Dictionary<string, object> { { "reason", reason } });
                        return ExitCodes.StoreNotTrusted;
                    }
                }

                Gate gate = null;
                switch (mode)
                {
                    case "apply": case "apply-pending": case "restore-due": case "restore-request": case "cancel-request":
                        // The shared gate is held through the whole batch.
                        int gateErr;
                        // A null gate means entry failed, and gateErr is returned as the process
                        // exit code unchanged.
                        gate = Gate.EnterShared(store, log, out gateErr);
                        if (gate == null) { return gateErr; }
                        break;

                    case "restore-all":
                        // The uninstall's restore takes the gate exclusively. It waits
                        // at most waitMs, so an indefinite block becomes a result the
                        // caller reports rather than a hang.
                        int exErr;
                        gate = Gate.EnterExclusive(store, waitMs, out exErr);
                        if (gate == null)
                        {
                            log.Write("restore-all-gate-unavailable", new Dictionary<string, object> { { "error", exErr }, { "waitedMs", waitMs } });
                            // Only a sharing violation is reported as Busy; any other error in
                            // taking the exclusive gate maps to ScheduleFailed.
                            return exErr == Paths.Native.ERROR_SHARING_VIOLATION ? ExitCodes.Busy : ExitCodes.ScheduleFailed;
                        }
                        break;
                }

                // For control modes other than restore-all, gate is still null and using skips
                // disposal. Otherwise the gate is released only after the chosen mode returns, so
                // it covers the whole of that work.
                using (gate)
                {
                    switch (mode)
                    {
                        case "apply-pending":
                            // The restore pass runs first and its result is discarded. The exit
                            // code is the Worker's, bounded by the per-run request and time
                            // limits.
                            Restore.Run(store, 3, log, false, null, null); return Worker.Run(store, Version, log, Limits.MaxRequestsPerRun, Limits.MaxRunSeconds);

                        case "publish-markers":
                            return Install.PublishMarkers(store, log);

                        case "retire-apply":
                            return Install.RetireApply(store, log);

                        case "wait-helpers":
                            // Runs even when the store is not trusted, bounded by waitMs.
                            return Install.WaitForOtherHelpers(store, waitMs, log);


                        case "secure-store":
                            return Install.SecureStore(store, log);

                        case "stage-helper":
                            // stageSource is set only by --stage-helper, so it is never null here.
                            return Install.StageHelper(store, stageSource, log);


                        case "tasks-absent":
                            return Install.TasksAbsent(log);

                        case "store-trusted":
                            return Install.StoreTrusted(store, log);

                        case "close-gate":
                            return Gate.Close(store, owner, waitMs, log);

                        case "open-gate":
                            return Gate.Open(store, owner, log);

                        case "restore-due":
                            // Passes false where restore-all passes true, and is otherwise called
                            // the same way as restore-all.
                            int restoreResult = Restore.Run(store, 3, log, false, null, null);
                            // Also service queued requests, bounded (see Limits), so a
                            // timer run never restores and then wanders off for long.
                            Worker.Run(store, Version, log, Limits.MaxRequestsPerTimerRun, Limits.MaxTimerRunSeconds);
                            // The Worker's own result is dropped, so a timer run's exit code
                            // reflects only the restore pass.
                            return restoreResult;

                        case "restore-all":
                            return Restore.Run(store, 3, log, true, null, null);

                        case "register-tasks":
                            // A PROTECTED store is the one precondition, and it is checked
                            // FIRST, before anything is written.
                            List<string> aclFind = AclCheck.Verify(store);
                            // Any ACL finding stops registration before a key, task or marker is
                            // written, and the existing marker is left in place.
                            if (aclFind.Count > 0)
                            {
                                foreach (string f in aclFind) log.Write("store-acl-bad", new Dictionary<string, object> { { "finding", f } });
                                log.Write("register-tasks-acl-refused", new Dictionary<string, object> { { "findings", aclFind.Count }, { "note", "store is not protected; no key, no tasks, and no NEW marker. Nothing was deleted - a previous version's marker is left in place so an uninstall can still restore." } });
                                return ExitCodes.ScheduleFailed;
                            }

                            // Without a key a hide could not be restored.
                            bool keyOk = Seal.EnsureKey(store, log);

                            // The key folder must not be readable by ordinary users.
                            List<string> stateFind = keyOk ? AclCheck.VerifyPrivate(store.StateDir) : new List<string>();
                            // stateFind is empty when no key exists, so a missing key skips this
                            // check and is reported after task registration instead.
                            if (stateFind.Count > 0)
                            {
                                foreach (string f in stateFind) log.Write("state-acl-bad", new Dictionary<string, object> { { "finding", f } });
                                log.Write("register-tasks-state-refused", new Dictionary<string, object> { { "findings", stateFind.Count }, { "note", "the key folder is readable by ordinary users; no tasks registered" } });
                                // The state-ACL refusal withdraws the marker and returns without
                                // registering tasks.
                                Install.RetireApply(store, log);
                                return ExitCodes.ScheduleFailed;
                            }

                            // Tasks are registered even when the key failed, but a missing key
                            // still ends in ScheduleFailed below.
                            bool tasksOk = Schedule.EnsureGlobalTasks(store, Version, log);

                            // Withdraw the marker whenever this step did not leave a
                            // usable setup.
                            if (!keyOk || !tasksOk) Install.RetireApply(store, log);

                            // With tasks registered but no key, the result is still a failure, and
                            // the marker has already been withdrawn above.
                            if (!keyOk)
                            {
                                log.Write("register-tasks-no-key", new Dictionary<string, object> { { "tasksRegistered", tasksOk }, { "note", "reporting failure: without a key a hide could not be restored" } });
                                return ExitCodes.ScheduleFailed;
                            }
                            return tasksOk ? ExitCodes.Ok : ExitCodes.ScheduleFailed;

                        case "remove-tasks":
                            // Runs even on an untrusted store, as one of the four modes allowed
                            // past the trust check.
                            return Schedule.RemoveGlobalTasks(log) ? ExitCodes.Ok : ExitCodes.ScheduleFailed;


                        // Reached by modes such as apply-pending's neighbours that pass validation
                        // but have no case here.
                        default:
                            Usage();
                            return ExitCodes.BadArgument;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception that escapes a mode is logged with its message and type name, and
                // the process exits with 5.
                log.Write("unhandled", new Dictionary<string, object> { { "error", e.Message }, { "type", e.GetType().Name } });
                return 5;
            }
            finally
            {
                // Disposing here releases the handles only after every mode's work, and the gate,
                // have finished.
                foreach (var d in directories) d.Dispose();
                // Keeps the list reachable up to this point, so its handles cannot be finalised
                // while the run is still using them.
                GC.KeepAlive(directories);
            }
        }

        /// <summary>
        /// Writes to standard error only; callers return BadArgument themselves after calling it.
        /// </summary>
        static void Usage()
        {
            Console.Error.WriteLine("Evlera.Helper " + Version);
            Console.Error.WriteLine("  --restore-due       restore every job whose deadline has passed");
            Console.Error.WriteLine("  --apply-pending     carry out the requests waiting in queue\\ and answer each");
            Console.Error.WriteLine("  --close-gate --owner-pid N [--wait-ms N]  stop processing for as long as process N runs");
            Console.Error.WriteLine("  --open-gate --owner-pid N   allow processing again");
            Console.Error.WriteLine("  --register-tasks    (re)register the Boot, Poll and Apply tasks");
            Console.Error.WriteLine("  --publish-markers   publish current.txt, then apply.txt (tasks must verify)");
            Console.Error.WriteLine("  --retire-apply      withdraw apply.txt");
            Console.Error.WriteLine("  --wait-helpers [--wait-ms N]  wait until no other helper process runs");
            Console.Error.WriteLine("  --version");
        }
    }
}
