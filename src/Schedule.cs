/*
 * Registers, checks and removes three Windows scheduled tasks that run the current helper
 * executable as LocalSystem (UserId S-1-5-18 in the task XML). EnsureGlobalTasks first gives up if
 * the executable path is unknown, or if an ordinary user could write to the executable or its
 * folder. It then walks Specs, compares each live task with its spec, and registers the XML from
 * XmlFor with the SDDL from Tasks.SddlFor when they differ, then queries again to see what
 * actually exists. AllVerified runs only the comparison half, and RemoveGlobalTasks deletes each
 * task and re-queries to confirm it is gone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Evlera.Helper
{
    internal static class Schedule
    {
        public const string BootTask = "Evlera.Restore.Boot";
        public const string PollTask = "Evlera.Restore.Poll";
        public const string ApplyTask = "Evlera.Apply";

        /// <summary>
        /// Used both as the repetition interval and as the delay before the first poll: 15 gives
        /// "PT15M" and a start boundary 15 minutes after the XML is built.
        /// </summary>
        public const int PollMinutes = 15;

        // ----- repair -----

        // Returns true only when every task is verified afterwards.
        public static bool EnsureGlobalTasks(Store store, string helperVersion, Log log)
        {
            // A null path means no task can be checked or written, so the method fails before
            // touching the scheduler.
            string exe = CurrentExePath();
            if (exe == null)
            {
                log.Write("schedule-no-exe-path", null);
                return false;
            }

            // A task must never be allowed to point at a file an ordinary user can overwrite: it would run with SYSTEM.
            string writableBy;
            // This check runs before any Query or Register call, so a failing ACL check leaves
            // every task untouched. An ACL that cannot be read counts as not protected.
            if (!IsWriteProtected(exe, out writableBy))
            {
                log.Write("schedule-refused-writable-exe", new Dictionary<string, object>
                {
                    { "exe", exe },
                    { "writableBy", writableBy },
                    { "reason", "a SYSTEM task must not point at a user-writable file" }
                });
                return false;
            }

            // Keyed by task name. The lookups at the end rely on Specs holding exactly the three
            // names BootTask, PollTask and ApplyTask, which it does.
            Dictionary<string, bool> verified = new Dictionary<string, bool>();
            foreach (TaskSpec spec in Specs)
            {
                // Verify returns a list of human-readable deviations. An empty list means the live
                // task already matches the spec and this executable path, so it is not
                // re-registered.
                List<string> deviations = Tasks.Verify(Tasks.Query(spec.Name), spec, exe);
                if (deviations.Count == 0)
                {
                    log.Write("task-already-correct", new Dictionary<string, object> { { "task", spec.Name } });
                    verified[spec.Name] = true;
                    continue;
                }

                log.Write("task-needs-registering", new Dictionary<string, object>
                {
                    { "task", spec.Name },
                    { "because", string.Join("; ", deviations) }
                });

                string error;
                // A failed Register is only logged. The loop still re-queries, so the verified
                // flag always comes from the live task and not from Register's result.
                if (!Tasks.Register(spec.Name, XmlFor(spec, exe), Tasks.SddlFor(spec), out error))
                    log.Write("task-create-failed", new Dictionary<string, object> { { "task", spec.Name }, { "error", error } });

                // Verify what is actually there. A created task with the wrong trigger is worse than none.
                TaskSpec live = new TaskSpec {
                    Name = spec.Name,
                    Arguments = spec.Arguments,
                    Policy = spec.Policy,
                    InteractiveMayRun = spec.InteractiveMayRun,
                    NeedsNextRun = false
                };
                // The re-check compares against a copy with NeedsNextRun forced to false, so
                // whatever Verify ties to that flag is skipped on this pass. All other fields are
                // copied from the spec.
                TaskInfo now = Tasks.Query(spec.Name);
                deviations = Tasks.Verify(now, live, exe);
                verified[spec.Name] = deviations.Count == 0;
                if (deviations.Count != 0)
                    log.Write("task-not-verified", new Dictionary<string, object>
                    {
                        { "task", spec.Name },
                        { "because", string.Join("; ", deviations) },
                        { "sddl", now.Sddl }
                    });
            }

            // One summary entry per repair, showing each task's outcome next to the executable
            // path that was used.
            log.Write("schedule-state", new Dictionary<string, object>
            {
                { "bootVerified", verified[BootTask] },
                { "pollVerified", verified[PollTask] },
                { "applyVerified", verified[ApplyTask] },
                { "exe", exe }
            });
            // Every one of the three tasks must verify, so one bad task fails the whole repair.
            return verified[BootTask] && verified[PollTask] && verified[ApplyTask];
        }

        /// <summary>
        /// Read-only counterpart of EnsureGlobalTasks: it never registers anything. It keeps
        /// checking after the first failure so every deviating task is logged, and it uses the same
        /// NeedsNextRun=false copy as the re-check.
        /// </summary>
        public static bool AllVerified(Log log)
        {
            string exe = CurrentExePath();
            if (exe == null) return false;
            bool ok = true;
            foreach (TaskSpec spec in Specs)
            {
                TaskSpec check = new TaskSpec {
                    Name = spec.Name,
                    Arguments = spec.Arguments,
                    Policy = spec.Policy,
                    InteractiveMayRun = spec.InteractiveMayRun,
                    NeedsNextRun = false
                };
                List<string> deviations = Tasks.Verify(Tasks.Query(spec.Name), check, exe);
                if (deviations.Count != 0)
                {
                    ok = false;
                    log.Write("task-not-verified", new Dictionary<string, object>
                    {
                        { "task", spec.Name },
                        { "because", string.Join("; ", deviations) }
                    });
                }
            }
            return ok;
        }

        /// <summary>
        /// Tasks that are already absent count as success. For the rest, success is decided by a
        /// fresh query after Delete, not by Delete's return value.
        /// </summary>
        public static bool RemoveGlobalTasks(Log log)
        {
            bool ok = true;
            foreach (TaskSpec spec in Specs)
            {
                string name = spec.Name;
                TaskInfo info = Tasks.Query(name);
                if (info.State == Fs.Presence.Absent)
                {
                    log.Write("task-already-absent", new Dictionary<string, object> { { "task", name } });
                    continue;
                }
                string output;
                // exit is only 0 or 1, taken from Delete's boolean, and is logged for diagnosis
                // alone.
                int exit = Tasks.Delete(name, out output) ? 0 : 1;
                TaskInfo after = Tasks.Query(name);
                bool gone = after.State == Fs.Presence.Absent;
                log.Write(gone ? "task-removed" : "task-not-removed", new Dictionary<string, object>
                {
                    { "task", name },
                    { "exit", exit },
                    { "verifiedGone", gone },
                    { "stateBefore", info.State.ToString() },
                    { "stateAfter", after.State.ToString() },
                    { "error", after.Error },
                    { "output", Trim(output) }
                });
                // Any task still present after the delete makes the whole call return false, but
                // the remaining tasks are still processed.
                if (!gone) ok = false;
            }
            return ok;
        }

        // ----- helpers -----

        private static string CurrentExePath()
        {
            try
            {
                // A null MainModule yields null, and any exception also yields null. Callers treat
                // null as "cannot proceed".
                using (System.Diagnostics.Process p = System.Diagnostics.Process.GetCurrentProcess())
                    return p.MainModule?.FileName;
            }
            catch { return null; }
        }

        // True when no ordinary user can write to the helper binary or to the folder it sits in.
        private static bool IsWriteProtected(string exe, out string writableBy)
        {
            // Stays empty when the method returns true.
            writableBy = "";
            try
            {
                // The folder is checked as well as the file, because write or delete-child rights
                // on the folder would let the binary be removed or replaced.
                string[] paths = { exe, Path.GetDirectoryName(exe) };
                foreach (string p in paths)
                {
                    // GetDirectoryName returns null for a root path, and that entry is skipped.
                    if (string.IsNullOrEmpty(p)) continue;
                    var sec = p == exe
                        ? new FileInfo(p).GetAccessControl()
                        : (FileSystemSecurity)new DirectoryInfo(p).GetAccessControl();
                    // Explicit and inherited rules are both read. Asking for SecurityIdentifier
                    // makes the cast of IdentityReference below valid.
                    foreach (FileSystemAccessRule rule in sec.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                    {
                        // Only Allow rules are examined.
                        if (rule.AccessControlType != AccessControlType.Allow) continue;
                        var sid = (SecurityIdentifier)rule.IdentityReference;
                        if (!IsOrdinaryUser(sid)) continue;
                        // Any single one of these bits fails the check. For example, a rule
                        // granting Modify includes WriteData and Delete, so it fails.
                        FileSystemRights dangerous =
                            FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes |
                            FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes |
                            FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
                        if ((rule.FileSystemRights & dangerous) != 0)
                        {
                            // Only the first offending rule is reported, formatted as "<sid> on
                            // <path>".
                            writableBy = sid.Value + " on " + p;
                            return false;
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // If we cannot read the ACL we must not run tasks as SYSTEM.
                writableBy = "acl unreadable: " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Works by exclusion: every SID not listed here counts as ordinary, including group SIDs
        /// such as Users, Authenticated Users and Everyone.
        /// </summary>
        private static bool IsOrdinaryUser(SecurityIdentifier sid)
        {
            if (sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)) return false;
            if (sid.IsWellKnown(WellKnownSidType.LocalSystemSid)) return false;
            if (sid.Value == "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464") return false; // TrustedInstaller
            if (sid.IsWellKnown(WellKnownSidType.CreatorOwnerSid)) return false;
            return true;
        }

        /// <summary>
        /// Flattens line breaks to spaces so external command output fits one log field. Output is
        /// capped at 300 characters, and null or empty input gives "".
        /// </summary>
        private static string Trim(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length > 300 ? s.Substring(0, 300) : s;
        }

        /// <summary>
        /// All three methods iterate in this order. Boot and Poll both run --restore-due and ignore
        /// overlapping starts. Apply runs --apply-pending, queues overlapping starts and sets
        /// InteractiveMayRun. Only Poll sets NeedsNextRun.
        /// </summary>
        internal static readonly TaskSpec[] Specs = {
            new TaskSpec { Name = BootTask, Arguments = "--restore-due", Policy = "IgnoreNew" },
            new TaskSpec { Name = PollTask, Arguments = "--restore-due", Policy = "IgnoreNew", NeedsNextRun = true },
            new TaskSpec { Name = ApplyTask, Arguments = "--apply-pending", Policy = "Queue", InteractiveMayRun = true }
        };

        /// <summary>
        /// The trigger is chosen by task name. Boot gets a boot trigger and Poll a repeating time
        /// trigger. Apply gets an empty trigger list, so it never starts on a schedule of its own.
        /// </summary>
        internal static string XmlFor(TaskSpec spec, string exe)
        {
            string trigger;
            if (spec.Name == BootTask)
                trigger = "  <Triggers>\n    <BootTrigger><Enabled>true</Enabled></BootTrigger>\n  </Triggers>\n";
            else if (spec.Name == PollTask)
            {
                // The start boundary is local time without an offset. Built at 10:00, the first
                // poll falls at 10:15 and then repeats every PollMinutes.
                string start = DateTime.Now.AddMinutes(PollMinutes).ToString(
                    "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                trigger =
                    "  <Triggers>\n" +
                    "    <TimeTrigger>\n" +
                    "      <Repetition>\n" +
                    "        <Interval>PT" + PollMinutes.ToString() + "M</Interval>\n" +
                    "        <StopAtDurationEnd>false</StopAtDurationEnd>\n" +
                    "      </Repetition>\n" +
                    "      <StartBoundary>" + start + "</StartBoundary>\n" +
                    "      <Enabled>true</Enabled>\n" +
                    "    </TimeTrigger>\n" +
                    "  </Triggers>\n";
            }
            else
                trigger = "  <Triggers />\n";

            // Embeds the same SDDL that is passed to Register. The executable path goes through
            // Xml, while Arguments are the constant strings from Specs. Apply is the only task
            // without RestartOnFailure, and every task is limited to ten minutes per run.
            return
                "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\n" +
                "<Task version=\"1.4\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\n" +
                "  <RegistrationInfo>\n" +
                "    <Description>" +
                    (spec.Name == ApplyTask
                        ? "Evlera hides and restores the shortcuts you choose in the app."
                        : "Evlera restores hidden shortcuts when their timer expires.") +
                "</Description>\n" +
                "    <SecurityDescriptor>" + Tasks.SddlFor(spec) + "</SecurityDescriptor>\n" +
                "  </RegistrationInfo>\n" +
                trigger +
                "  <Principals>\n" +
                "    <Principal id=\"Author\">\n" +
                "      <UserId>S-1-5-18</UserId>\n" +
                "      <RunLevel>HighestAvailable</RunLevel>\n" +
                "    </Principal>\n" +
                "  </Principals>\n" +
                "  <Settings>\n" +
                "    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\n" +
                "    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\n" +
                "    <StartWhenAvailable>true</StartWhenAvailable>\n" +
                "    <MultipleInstancesPolicy>" + spec.Policy + "</MultipleInstancesPolicy>\n" +
                "    <ExecutionTimeLimit>PT10M</ExecutionTimeLimit>\n" +
                (spec.Name == ApplyTask
                    ? ""
                    : "    <RestartOnFailure><Interval>PT5M</Interval><Count>3</Count></RestartOnFailure>\n") +
                "  </Settings>\n" +
                "  <Actions Context=\"Author\">\n" +
                "    <Exec>\n" +
                "      <Command>" + Xml(exe) + "</Command>\n" +
                "      <Arguments>" + spec.Arguments + "</Arguments>\n" +
                "    </Exec>\n" +
                "  </Actions>\n" +
                "</Task>\n";
        }

        /// <summary>
        /// Ampersands are replaced first so the entities produced by the later replacements are not
        /// escaped twice. Null becomes an empty string.
        /// </summary>
        private static string Xml(string s) { return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"); }
    }
}
