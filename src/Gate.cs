/*
 * Coordinates runs with install and uninstall through files in the store's state folder. A run
 * calls EnterShared, which opens gate.lock for shared reading and then reads the closed marker
 * under a short exclusive marker lock. Close writes a marker naming its owner by process id and
 * start time and then waits in EnterExclusive until no shared holder remains; Open removes the
 * marker. A marker whose process has ended, or whose id now belongs to a newer process, counts as
 * stale, and both Close and Open check the store's permissions before touching anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Evlera.Helper
{
    /// <summary>
    /// The gate an install or uninstall closes so that no run starts while it works.
    ///
    /// Runs hold the gate's lock file shared; closing leaves a marker naming the closing
    /// process and then waits to take the lock exclusively, which only succeeds once no run
    /// is in progress. A marker whose process has ended is removed by the next run.
    /// </summary>
    internal sealed class Gate : IDisposable
    {
        /// <summary>
        /// Win32 values passed straight to CreateFileW, OpenProcess and the process queries,
        /// matching the kernel32 constants of the same names.
        /// </summary>
        private const uint GENERIC_READ = 0x80000000u;
        private const uint GENERIC_WRITE = 0x40000000u;
        private const uint FILE_SHARE_READ = 1u;
        private const uint OPEN_ALWAYS = 4u;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x80u;
        /// <summary>
        /// The only error read as another handle holding the file; every other error is treated as
        /// a failure rather than a reason to wait.
        /// </summary>
        private const int ERROR_SHARING_VIOLATION = 32;
        /// <summary>
        /// When OpenProcess fails with this error LifeOf reports Dead; any other failure, such as
        /// denied access, gives Unknown.
        /// </summary>
        private const int ERROR_INVALID_PARAMETER = 87;
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000u;
        /// <summary>
        /// GetExitCodeProcess reports this code while a process is still running.
        /// </summary>
        private const uint STILL_ACTIVE = 259u;
        /// <summary>
        /// First field of every marker; IsClosed treats text without it as closed instead of
        /// ignoring it.
        /// </summary>
        private const string Magic = "evlera-gate-1";
        /// <summary>
        /// Attribute and permission reads only, so inspecting a gate file involves no data access.
        /// </summary>
        private const FileSystemRights FileSystemRightsReadOnly = FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions;

        /// <summary>
        /// The gate.lock handle; the gate is held for as long as it stays open, shared or exclusive
        /// depending on which Enter method made it.
        /// </summary>
        private SafeFileHandle _h;

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr sa, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", EntryPoint = "GetProcessTimes", SetLastError = true)]
        private static extern bool GetProcessTimes(IntPtr h, out long creation, out long exit, out long kernel, out long user);

        [DllImport("kernel32.dll", EntryPoint = "GetExitCodeProcess", SetLastError = true)]
        private static extern bool GetExitCodeProcess(IntPtr h, out uint code);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);

        [DllImport("kernel32.dll", EntryPoint = "GetFileAttributesW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFileAttributesW(string path);

        private Gate(SafeFileHandle h)
        {
            _h = h;
        }

        /// <summary>
        /// Safe to call twice; closing the handle is what releases the gate, so a run must keep its
        /// Gate until its work ends.
        /// </summary>
        public void Dispose()
        {
            if (_h != null) _h.Dispose();
            _h = null;
        }

        /// <summary>
        /// All four gate files live in StateDir, which StoreIsTrusted inspects along with each of
        /// them.
        /// </summary>
        private static string LockPath(Store store) { return Path.Combine(store.StateDir, "gate.lock"); }
        private static string MarkerPath(Store store) { return Path.Combine(store.StateDir, "gate.closed"); }
        private static string MarkerLockPath(Store store) { return Path.Combine(store.StateDir, "gate.marker.lock"); }
        private static string CloseLockPath(Store store) { return Path.Combine(store.StateDir, "gate.close.lock"); }

        /// <summary>
        /// Stops at the first problem and returns its text in why: first the parent of Root, then
        /// Root and StateDir with create rights refused, then each gate file and the helper log if
        /// present. A present file must be an ordinary single-link file whose owner
        /// Store.CheckOwner accepts; a file whose presence cannot be determined fails.
        /// </summary>
        public static bool StoreIsTrusted(Store store, out string why)
        {
            why = "";
            List<string> parentFindings = AclCheck.InspectParent(Path.GetDirectoryName(store.Root));
            if (parentFindings.Count != 0)
            {
                why = parentFindings[0];
                return false;
            }

            foreach (string dir in new string[] { store.Root, store.StateDir })
            {
                List<string> findings = AclCheck.InspectOne(dir);
                if (findings.Count != 0)
                {
                    why = findings[0];
                    return false;
                }
            }

            foreach (string file in new string[] { LockPath(store), MarkerPath(store), MarkerLockPath(store), CloseLockPath(store), Path.Combine(store.Root, "helper-log.jsonl") })
            {
                Fs.Presence presence = Fs.Probe(file);
                if (presence == Fs.Presence.Absent) continue;
                if (presence == Fs.Presence.Unknown)
                {
                    why = file + ": could not be examined";
                    return false;
                }

                uint attrs = GetFileAttributesW(file);
                // uint.MaxValue is the failure value of GetFileAttributesW and is rejected along
                // with folders and reparse points.
                if (attrs == uint.MaxValue || (attrs & Paths.Native.FILE_ATTRIBUTE_DIRECTORY) != 0u || (attrs & Paths.Native.FILE_ATTRIBUTE_REPARSE_POINT) != 0u)
                {
                    why = file + ": is not an ordinary file";
                    return false;
                }

                try
                {
                    // Shares read, write and delete and asks for no data access, so it does not
                    // contend with the lock handles that runs and closes hold.
                    using (FileStream stream = new FileStream(file, FileMode.Open, FileSystemRightsReadOnly, FileShare.Read | FileShare.Write | FileShare.Delete, 1, FileOptions.None))
                    {
                        Paths.Native.BY_HANDLE_FILE_INFORMATION info;
                        // A link count other than one, or a failed query, fails the check.
                        if (!Paths.Native.GetFileInformationByHandle(stream.SafeFileHandle.DangerousGetHandle(), out info) || info.NumberOfLinks != 1u)
                        {
                            why = file + ": has more than one name";
                            return false;
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (Exception e)
                {
                    why = file + ": " + e.Message;
                    return false;
                }

                string ownerWhy;
                if (Store.CheckOwner(file, out ownerWhy) != Store.OwnerVerdict.Trusted)
                {
                    why = file + ": " + ownerWhy;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Matching creation times guards against a reused id: if pid 4242 was recorded with start
        /// 1000 but the process now holding 4242 started at 2000, the answer is Dead. Only a
        /// matching start and a still-active exit code give Alive; failed queries give Unknown,
        /// which every caller treats like Alive.
        /// </summary>
        private static Life LifeOf(int pid, long startedAt)
        {
            IntPtr process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (process == IntPtr.Zero)
                return Marshal.GetLastWin32Error() == ERROR_INVALID_PARAMETER ? Life.Dead : Life.Unknown;
            try
            {
                long created, exited, kernel, user;
                if (!GetProcessTimes(process, out created, out exited, out kernel, out user)) return Life.Unknown;
                if (created != startedAt) return Life.Dead;
                uint code;
                if (!GetExitCodeProcess(process, out code)) return Life.Unknown;
                return code == STILL_ACTIVE ? Life.Alive : Life.Dead;
            }
            finally
            {
                // The raw handle is closed on every path, the early returns included.
                CloseHandle(process);
            }
        }

        /// <summary>
        /// Reads the creation time that Close and Open use to identify an owner. Returns true only
        /// when the process can be opened and queried and is still running; startedAt may already
        /// hold a value when it returns false.
        /// </summary>
        private static bool StartTimeOf(int pid, out long startedAt)
        {
            startedAt = 0L;
            IntPtr process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (process == IntPtr.Zero) return false;
            try
            {
                long exited, kernel, user;
                uint code;
                return GetProcessTimes(process, out startedAt, out exited, out kernel, out user)
                    && GetExitCodeProcess(process, out code) && code == STILL_ACTIVE;
            }
            finally
            {
                CloseHandle(process);
            }
        }

        // ---- marker read / write ------------------------------------------------------

        private static string Format(Marker m)
        {
            // Example: pid 4242 started at 1000 gives evlera-gate-1|4242|1000| followed by a
            // 32-character hex token. The invariant culture keeps the digits locale-independent so
            // Parse reads them back.
            return Magic + "|" + m.Pid.ToString(CultureInfo.InvariantCulture) + "|" + m.StartedAt.ToString(CultureInfo.InvariantCulture) + "|" + m.Token;
        }

        private static Marker Parse(string raw)
        {
            // Surrounding whitespace is trimmed and exactly four fields are required, so a token
            // containing a bar would make the marker unreadable.
            string[] parts = (raw ?? "").Trim().Split('|');
            if (parts.Length != 4 || parts[0] != Magic) return null;
            int pid;
            // NumberStyles.None admits digits only, so signs, inner spaces and group separators
            // are rejected.
            if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out pid)) return null;
            long startedAt;
            if (!long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out startedAt)) return null;
            return new Marker { Pid = pid, StartedAt = startedAt, Token = parts[3] };
        }

        /// <summary>
        /// Absent and Unknown come straight from Fs.Probe, and a present file that cannot be read
        /// is Unknown. Every caller holds the marker lock around this read.
        /// </summary>
        private static Fs.Presence ReadMarker(Store store, out string raw)
        {
            raw = null;
            Fs.Presence presence = Fs.Probe(MarkerPath(store));
            if (presence != Fs.Presence.Present) return presence;
            try
            {
                raw = File.ReadAllText(MarkerPath(store), Encoding.UTF8);
                return Fs.Presence.Present;
            }
            catch
            {
                return Fs.Presence.Unknown;
            }
        }

        /// <summary>
        /// Opening gate.marker.lock with no sharing makes the handle a mutual-exclusion lock around
        /// reading, writing and deleting gate.closed. Sharing violations are retried every 25 ms
        /// for 200 attempts, about five seconds; any other error, or running out of attempts,
        /// returns null.
        /// </summary>
        private static SafeFileHandle TakeMarkerLock(Store store)
        {
            for (int attempt = 0; attempt < 200; attempt++)
            {
                SafeFileHandle h = CreateFileW(MarkerLockPath(store), GENERIC_READ | GENERIC_WRITE, 0u, IntPtr.Zero, OPEN_ALWAYS, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
                if (!h.IsInvalid) return h;
                if (Marshal.GetLastWin32Error() != ERROR_SHARING_VIOLATION) return null;
                Thread.Sleep(25);
            }
            return null;
        }

        /// <summary>
        /// The lock is taken before the marker is read. Because a close writes its marker before
        /// waiting for exclusive access, a run either sees the marker and backs off or already
        /// holds the shared handle that keeps the close waiting. A sharing violation here means an
        /// exclusive holder and yields GateClosed; other open failures yield ScheduleFailed.
        /// </summary>
        public static Gate EnterShared(Store store, Log log, out int exitCode)
        {
            exitCode = ExitCodes.Ok;
            // GENERIC_READ with FILE_SHARE_READ lets any number of runs hold the file together
            // while refusing any opener that wants write access, such as EnterExclusive.
            SafeFileHandle h = CreateFileW(LockPath(store), GENERIC_READ, FILE_SHARE_READ, IntPtr.Zero, OPEN_ALWAYS, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
            if (h.IsInvalid)
            {
                int error = Marshal.GetLastWin32Error();
                exitCode = error == ERROR_SHARING_VIOLATION ? ExitCodes.GateClosed : ExitCodes.ScheduleFailed;
                log.Write(error == ERROR_SHARING_VIOLATION ? "gate-held" : "gate-unavailable", new Dictionary<string, object> { { "error", error } });
                return null;
            }
            string why;
            if (IsClosed(store, log, out why))
            {
                // The shared handle is released at once so a waiting close is not held up by a run
                // that will do nothing.
                h.Dispose();
                exitCode = ExitCodes.GateClosed;
                log.Write("gate-closed", new Dictionary<string, object> { { "reason", why }, { "note", "processing is stopped; nothing was done" } });
                return null;
            }
            return new Gate(h);
        }

        /// <summary>
        /// Retries sharing violations every 100 ms until waitMs has passed; zero or less means a
        /// single attempt. Any other error returns at once, and win32Error carries the last error,
        /// or 0 on success.
        /// </summary>
        public static Gate EnterExclusive(Store store, int waitMs, out int win32Error)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(waitMs);
            while (true)
            {
                SafeFileHandle h = CreateFileW(LockPath(store), GENERIC_READ | GENERIC_WRITE, 0u, IntPtr.Zero, OPEN_ALWAYS, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
                if (!h.IsInvalid)
                {
                    win32Error = 0;
                    return new Gate(h);
                }
                win32Error = Marshal.GetLastWin32Error();
                if (win32Error != ERROR_SHARING_VIOLATION || DateTime.UtcNow >= deadline) return null;
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Anything not proven harmless counts as closed: no marker lock, an unreadable or
        /// unparsable marker, or one whose process is alive or cannot be examined. Only a marker
        /// whose process is Dead is removed here, and the gate counts as open only once a probe
        /// confirms the file is gone.
        /// </summary>
        private static bool IsClosed(Store store, Log log, out string why)
        {
            why = "";
            using (SafeFileHandle markerLock = TakeMarkerLock(store))
            {
                if (markerLock == null)
                {
                    why = "the marker lock could not be taken";
                    return true;
                }
                string raw;
                Fs.Presence presence = ReadMarker(store, out raw);
                if (presence == Fs.Presence.Absent) return false;
                if (presence == Fs.Presence.Unknown)
                {
                    why = "the marker could not be examined";
                    return true;
                }
                Marker marker = Parse(raw);
                if (marker == null)
                {
                    why = "the marker is not one this helper wrote";
                    return true;
                }
                Life life = LifeOf(marker.Pid, marker.StartedAt);
                if (life != Life.Dead)
                {
                    why = life == Life.Alive ? "closed by a running install or uninstall" : "the closing process could not be examined";
                    return true;
                }
                try
                {
                    File.Delete(MarkerPath(store));
                }
                catch
                {
                    why = "a marker left by a finished process could not be removed";
                    return true;
                }
                // Absence is confirmed with a fresh probe rather than assumed from Delete
                // returning.
                if (Fs.Probe(MarkerPath(store)) != Fs.Presence.Absent)
                {
                    why = "a marker left by a finished process could not be removed";
                    return true;
                }
                log.Write("gate-marker-abandoned", new Dictionary<string, object> { { "pid", marker.Pid }, { "note", "the process that closed the gate is gone; marker removed" } });
                return false;
            }
        }

        /// <summary>
        /// Returns BadArgument unless ownerPid names a running process whose start time can be
        /// read, and checks the store before changing anything. gate.close.lock, held unshared for
        /// all of CloseLocked, keeps two closes from running together; waiting for it uses its own
        /// waitMs, so one Close can wait about twice waitMs in all.
        /// </summary>
        public static int Close(Store store, int ownerPid, int waitMs, Log log)
        {
            long ownerStart;
            if (!StartTimeOf(ownerPid, out ownerStart))
            {
                log.Write("gate-close-bad-owner", new Dictionary<string, object> { { "pid", ownerPid } });
                return ExitCodes.BadArgument;
            }
            string why;
            if (!StoreIsTrusted(store, out why))
            {
                log.Write("gate-store-not-trusted", new Dictionary<string, object> { { "reason", why } });
                return ExitCodes.StoreNotTrusted;
            }

            DateTime deadline = DateTime.UtcNow.AddMilliseconds(waitMs);
            SafeFileHandle closeLock;
            while (true)
            {
                closeLock = CreateFileW(CloseLockPath(store), GENERIC_READ | GENERIC_WRITE, 0u, IntPtr.Zero, OPEN_ALWAYS, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
                if (!closeLock.IsInvalid) break;
                int error = Marshal.GetLastWin32Error();
                if (error != ERROR_SHARING_VIOLATION || DateTime.UtcNow >= deadline)
                {
                    log.Write("gate-close-in-progress", new Dictionary<string, object> { { "error", error }, { "note", "another close is running; nothing was changed" } });
                    // Busy means another close held the lock past the deadline; any other open
                    // failure is ScheduleFailed.
                    return error != ERROR_SHARING_VIOLATION ? ExitCodes.ScheduleFailed : ExitCodes.Busy;
                }
                Thread.Sleep(50);
            }
            using (closeLock)
            {
                return CloseLocked(store, ownerPid, ownerStart, waitMs, log);
            }
        }

        /// <summary>
        /// Writes or reuses the marker under the marker lock, releases that lock, then waits for
        /// exclusive gate.lock. A marker already naming this owner by pid and start time is kept
        /// unchanged, so repeating a close is harmless; one naming another process that is not Dead
        /// makes the call return Busy.
        /// </summary>
        private static int CloseLocked(Store store, int ownerPid, long ownerStart, int waitMs, Log log)
        {
            string written;
            bool wroteMarker = false;
            using (SafeFileHandle markerLock = TakeMarkerLock(store))
            {
                if (markerLock == null) return ExitCodes.ScheduleFailed;
                string raw;
                Fs.Presence presence = ReadMarker(store, out raw);
                if (presence == Fs.Presence.Unknown)
                {
                    log.Write("gate-close-failed", new Dictionary<string, object> { { "reason", "the existing marker could not be examined" } });
                    return ExitCodes.ScheduleFailed;
                }
                Marker existing = presence == Fs.Presence.Present ? Parse(raw) : null;
                if (existing != null && existing.Pid == ownerPid && existing.StartedAt == ownerStart)
                {
                    written = raw;
                }
                else
                {
                    // An absent marker, an unparsable one or one whose process is Dead is
                    // overwritten below.
                    if (existing != null && LifeOf(existing.Pid, existing.StartedAt) != Life.Dead)
                    {
                        log.Write("gate-close-refused", new Dictionary<string, object> { { "heldByPid", existing.Pid }, { "note", "another install or uninstall holds the gate; its marker was left alone" } });
                        return ExitCodes.Busy;
                    }
                    Marker mine = new Marker { Pid = ownerPid, StartedAt = ownerStart };
                    // The fresh token makes this marker's text differ from any earlier one, so the
                    // ordinal comparisons later can tell whether it was replaced.
                    mine.Token = Guid.NewGuid().ToString("N");
                    written = Format(mine);
                    try
                    {
                        File.WriteAllText(MarkerPath(store), written, new UTF8Encoding(false));
                    }
                    catch (Exception e)
                    {
                        log.Write("gate-close-failed", new Dictionary<string, object> { { "error", e.Message } });
                        return ExitCodes.ScheduleFailed;
                    }
                    wroteMarker = true;
                }
            }

            int error;
            // The marker lock is not held during this wait, so runs can still read the marker and
            // back off while earlier shared holders finish.
            using (Gate exclusive = EnterExclusive(store, waitMs, out error))
            {
                if (exclusive == null)
                {
                    // Only a marker this call wrote is removed on timeout, and only if its text is
                    // unchanged; a marker reused from an earlier close by the same owner stays.
                    if (wroteMarker) RemoveIfStill(store, written);
                    log.Write("gate-close-timeout", new Dictionary<string, object> { { "error", error }, { "waitedMs", waitMs }, { "markerRemoved", wroteMarker }, { "note", "work was still running" } });
                    return error == ERROR_SHARING_VIOLATION ? ExitCodes.Busy : ExitCodes.ScheduleFailed;
                }
                using (SafeFileHandle markerLock = TakeMarkerLock(store))
                {
                    string current = null;
                    // After the wait the marker must still be exactly the text written or reused;
                    // if it was replaced or removed meanwhile, closed is not reported.
                    if (markerLock == null || ReadMarker(store, out current) != Fs.Presence.Present || !string.Equals(current, written, StringComparison.Ordinal))
                    {
                        log.Write("gate-close-lost", new Dictionary<string, object> { { "note", "the marker is no longer the one this call wrote; not reporting closed" } });
                        return ExitCodes.ScheduleFailed;
                    }
                }
            }
            // The exclusive handle has been released by now; from here only the marker keeps new
            // runs out, until Open removes it or IsClosed finds its owner Dead.
            log.Write("gate-closed-idle", new Dictionary<string, object> { { "ownerPid", ownerPid }, { "note", "no run is in progress and none will start while the owner runs" } });
            return ExitCodes.Ok;
        }

        /// <summary>
        /// Deletes gate.closed only while it still holds exactly expected, so a marker written
        /// since by another close is left alone; a failed delete is not reported.
        /// </summary>
        private static void RemoveIfStill(Store store, string expected)
        {
            using (SafeFileHandle markerLock = TakeMarkerLock(store))
            {
                if (markerLock == null) return;
                string raw;
                if (ReadMarker(store, out raw) == Fs.Presence.Present && string.Equals(raw, expected, StringComparison.Ordinal))
                {
                    try { File.Delete(MarkerPath(store)); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Removes the marker when it names this owner with a matching start time, cannot be
        /// parsed, or names a process that is Dead; a different process that is alive or cannot be
        /// examined gets Refused. The result is decided by probing afterwards, so a delete that
        /// throws is logged and then reported as ScheduleFailed if the file remains.
        /// </summary>
        public static int Open(Store store, int ownerPid, Log log)
        {
            string why;
            if (!StoreIsTrusted(store, out why))
            {
                log.Write("gate-store-not-trusted", new Dictionary<string, object> { { "reason", why } });
                return ExitCodes.StoreNotTrusted;
            }
            using (SafeFileHandle markerLock = TakeMarkerLock(store))
            {
                if (markerLock == null) return ExitCodes.ScheduleFailed;
                string raw;
                Fs.Presence presence = ReadMarker(store, out raw);
                if (presence == Fs.Presence.Absent)
                {
                    log.Write("gate-opened", null);
                    return ExitCodes.Ok;
                }
                if (presence == Fs.Presence.Unknown)
                {
                    log.Write("gate-open-failed", new Dictionary<string, object> { { "reason", "the marker could not be examined" } });
                    return ExitCodes.ScheduleFailed;
                }
                Marker marker = Parse(raw);
                long ownerStart;
                // Ownership needs ownerPid to be running now with the recorded start time;
                // otherwise the marker's own process goes through LifeOf like any other.
                bool isOwner = marker != null && marker.Pid == ownerPid && StartTimeOf(ownerPid, out ownerStart) && ownerStart == marker.StartedAt;
                if (marker != null && !isOwner && LifeOf(marker.Pid, marker.StartedAt) != Life.Dead)
                {
                    log.Write("gate-open-refused", new Dictionary<string, object> { { "heldByPid", marker.Pid }, { "note", "closed by a different running process; left closed" } });
                    return ExitCodes.Refused;
                }
                try
                {
                    File.Delete(MarkerPath(store));
                }
                catch (Exception e)
                {
                    log.Write("gate-open-failed", new Dictionary<string, object> { { "error", e.Message } });
                }
                bool opened = Fs.Probe(MarkerPath(store)) == Fs.Presence.Absent;
                log.Write(opened ? "gate-opened" : "gate-still-closed", null);
                return opened ? ExitCodes.Ok : ExitCodes.ScheduleFailed;
            }
        }

        /// <summary>
        /// Pid and StartedAt together identify the closing process; Token only makes each written
        /// marker's text unique.
        /// </summary>
        private sealed class Marker
        {
            public int Pid;
            public long StartedAt;
            public string Token = "";
        }

        /// <summary>
        /// Unknown is kept apart from Dead so that a process which cannot be examined is never
        /// treated as gone.
        /// </summary>
        private enum Life { Alive, Dead, Unknown }
    }
}
