using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Evlera.Helper
{
    /// <summary>
    /// Secures the store folders, stages the helper and publishes the markers
    /// the tasks need, or refuses to proceed.
    /// </summary>
    internal static class Install
    {
        /// <summary>
        /// The first line of the apply-marker.
        /// </summary>
        public const string ApplyMagic = "evlera-apply-1";

        private const uint WRITE_OWNER = 0x00080000;
        private const uint OWNER = 1;
        private const uint FILE_READ_DATA = 0x00000001;
        private const uint READ_ATTRIBUTES = 0x00000080;
        private const uint READ_CONTROL = 0x00020000;
        private const uint WRITE_DAC = 0x00040000;
        private const uint SHARE_READ_WRITE = 0x3;
        private const uint BACKUP_SEMANTICS = 0x02000000;
        private const uint OPEN_REPARSE_POINT = 0x00200000;
        private const uint DACL = 0x4;
        private const uint PROTECTED_DACL = 0x80000000;
        private const uint UNPROTECTED_DACL = 0x20000000;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFileW(string path, uint access,
            uint share, IntPtr sa, uint disposition, uint flags, IntPtr template);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetKernelObjectSecurity(IntPtr handle,
            uint securityInfo, byte[] descriptor);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValueW(string system, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll,
            ref TOKEN_PRIVILEGES state, int length, IntPtr previous, IntPtr returnLength);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// Pack = 4 keeps Luid at offset 4 and the struct at 16 bytes, matching the native layout.
        /// Default packing would align the long to offset 8, and the privilege would be read from
        /// the wrong place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TOKEN_PRIVILEGES
        {
            public int Count;
            public long Luid;
            public int Attributes;
        }

        private static string CurrentPath(Store store)
        {
            return Path.Combine(store.RuntimeDir, "current.txt");
        }

        private static string ApplyPath(Store store)
        {
            return Path.Combine(store.RuntimeDir, "apply.txt");
        }

        /// <summary>
        /// The version folder this helper is running from, or null when it is not
        /// running from beneath the runtime folder. It is never named by the
        /// command line, so a user cannot point the markers anywhere else.
        /// </summary>
        private static string VersionDirOf(Store store)
        {
            try
            {
                string exe = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule
                    .FileName);
                string parent = Path.GetDirectoryName(exe);
                // The helper must sit exactly one level below the runtime folder. For example,
                // RuntimeDir\v1.2\Evlera.Helper.exe yields "v1.2", and anything deeper or
                // elsewhere yields null.
                if (Paths.NormalizeForCompare(parent)
                    != Paths.NormalizeForCompare(store.RuntimeDir)) return null;
                return Path.GetFileName(exe);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Replaces a file by writing the replacement beside it and moving it
        /// in, never by deleting first: a moment with no file would read as the
        /// apply-marker being absent.
        /// </summary>
        private static bool WriteAtomically(string path, string text, out string error)
        {
            error = "";
            // The temp name is unique per call, so two writers never share a temp file. It sits
            // beside the target so the move stays on one volume.
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Written without a BOM, so the first line of the apply-marker is exactly
                // ApplyMagic.
                File.WriteAllText(tmp, text,
                    new System.Text.UTF8Encoding(false));
                // File.Replace needs an existing destination, and File.Move needs an absent one,
                // so the probe picks between them.
                if (Fs.Probe(path) == Fs.Presence.Absent)
                {
                    File.Move(tmp, path);
                }
                else
                {
                    File.Replace(tmp, path, null);
                }
                // Read back, so that what was written is stated rather than
                // assumed.
                if (File.ReadAllText(path, System.Text.Encoding.UTF8) != text)
                {
                    error = "read back differently"; return false;
                }
                return true;
            }
            catch (Exception exc)
            {
                error = exc.Message;
                // Only the temp file is removed. Whatever was at the target before stays as it
                // was.
                try { if (Fs.Probe(tmp) != Fs.Presence.Absent) File.Delete(tmp); }
                catch (Exception) { }
                return false;
            }
        }

        /// <summary>
        /// Puts the markers tasks require in place, and only once every one of
        /// them has been verified: the pointer first, so that a filter that
        /// already sees the apply-marker finds something to start. <c>apply.txt</c>
        /// is the queue's only gateway: with it absent no request forwards at
        /// all.
        /// </summary>
        public static int PublishMarkers(Store store, Log log)
        {
            string version = VersionDirOf(store);
            if (version == null)
            {
                log.Write("publish-refused", new Dictionary<string, object>
                { { "reason", "not running from the runtime folder the markers would name" } });
                return ExitCodes.BadArgument;
            }
            bool verified = Schedule.AllVerified(log);
            bool key = Fs.Probe(Seal.KeyPath(store))
                == Fs.Presence.Present;
            if (!verified || !key)
            {
                // A marker left from an earlier run is withdrawn as well.
                log.Write("publish-refused", new Dictionary<string, object>
                { { "tasksVerified", verified }, { "keyPresent", key },
                  { "note", "nothing published; the queue marker is withdrawn" } });
                RetireApply(store, log);
                return ExitCodes.ScheduleFailed;
            }
            string error;
            // The pointer is written before the apply-marker. A failure at either step withdraws
            // the apply-marker, so it is never left naming a pointer that was not written.
            if (!WriteAtomically(CurrentPath(store), version, out error))
            {
                log.Write("publish-current-failed", new Dictionary<string, object>
                { { "error", error } }); RetireApply(store, log); return ExitCodes.ScheduleFailed;
            }
            // The lines are joined with "\n" whatever the platform. For example:
            // "evlera-apply-1\nversion=v1.2\nprotocol=…\nhelper=…\n".
            string text = ApplyMagic + "\nversion=" + version + "\nprotocol=" + QueueRequest.Protocol + "\nhelper=" + Program.Version + "\n";
            if (!WriteAtomically(ApplyPath(store), text, out error))
            {
                log.Write("publish-apply-failed", new Dictionary<string, object>
                { { "error", error } }); RetireApply(store, log); return ExitCodes.ScheduleFailed;
            }
            log.Write("markers-published", new Dictionary<string, object>
            { { "marker", version } });
            return ExitCodes.Ok;
        }

        /// <summary>
        /// Withdraws <c>apply.txt</c>, which is the queue's only gateway, and
        /// reports success only when it is absent afterwards. The pointer is
        /// left where it is; nothing can forward without the apply-marker.
        /// </summary>
        public static int RetireApply(Store store, Log log)
        {
            string apply = ApplyPath(store);
            try
            {
                if (Fs.Probe(apply) != Fs.Presence.Absent) File.Delete(apply);
            }
            catch (Exception exc)
            {
                log.Write("apply-marker-not-removed", new Dictionary<string, object>
                { { "error", exc.Message } });
            }
            // Success is judged by the probe afterwards, not by whether the delete threw. A probe
            // that cannot answer counts as still there.
            bool gone = Fs.Probe(apply) == Fs.Presence.Absent;
            log.Write(gone ? "apply-marker-withdrawn" : "apply-marker-still-there", null);
            return gone ? ExitCodes.Ok : ExitCodes.ScheduleFailed;
        }

        #region Privilege and security descriptors

        private static void Enable(string privilege)
        {
            IntPtr token;
            // If the token cannot be opened, the privilege is simply not enabled.
            if (!OpenProcessToken(GetCurrentProcess(), 0x0020u | 0x0008u, out token))
            {
                return;
            }
            try
            {
                long luid;
                if (!LookupPrivilegeValueW(null, privilege, out luid))
                {
                    return;
                }
                TOKEN_PRIVILEGES tp = new TOKEN_PRIVILEGES
                {
                    Count = 1,
                    Luid = luid,
                    Attributes = 0x00000002
                };
                // This enables the single entry in tp and leaves every other privilege as it is.
                AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
            }
            finally
            {
                CloseHandle(token);
            }
        }

        /// <summary>
        /// SDDL for the helper's own folders. Only administrators and the system
        /// may write; the folders are readable so that the unprivileged client
        /// can read results, acknowledgements and schedules.
        /// </summary>
        private static string Sddl(bool isDir, bool isRoot, bool usersMayAdd)
        {
            // Only a root carries non-inherited rules. Entries below are marked ID so their rules
            // read as inherited from the root. For example, Sddl(true, false, false) gives
            // "D:AI(A;OICIID;FA;;;BA)(A;OICIID;FA;;;SY)(A;OICIID;0x1200a9;;;BU)".
            string inherit = isDir ? (isRoot ? "OICI" : "OICIID") : "ID";
            string protect = isRoot ? "D:PAI" : "D:AI";   // drop inherited rules at the top
            if (usersMayAdd)
                protect += "(A;CI;0x10008e;;;BU)";        // BU may only create entries
            protect += "(A;" + inherit + ";FA;;;BA)(A;" + inherit + ";FA;;;SY)"
                     + "(A;" + inherit + ";0x1200a9;;;BU)";
            return protect;
        }

        private static bool SetDacl(IntPtr handle, string sddl, bool protect)
        {
            RawSecurityDescriptor rsd = new RawSecurityDescriptor(sddl);
            byte[] bin = new byte[rsd.BinaryLength];
            rsd.GetBinaryForm(bin, 0);
            // The protect flag either blocks inheritance from the parent or lets it back in. It
            // has to agree with the P in the SDDL passed in.
            return SetKernelObjectSecurity(handle, DACL
                | (protect ? PROTECTED_DACL : UNPROTECTED_DACL), bin);
        }

        /// <summary>
        /// Opens an entry by handle, without following a link at it, and permits
        /// its DACL and ownership to be written. Without
        /// <c>FILE_FLAG_OPEN_REPARSE_POINT</c>, a link planted over a store
        /// folder between a check and this write would decide where the policy
        /// is written.
        /// </summary>
        private static SafeFileHandle OpenPinned(string p, bool toOwn = false)
        {
            // No delete sharing is granted, so while the handle is held the entry cannot be
            // renamed or deleted beneath it. Backup semantics is what allows a folder to be opened
            // at all.
            return CreateFileW(p, FILE_READ_DATA | READ_CONTROL | READ_ATTRIBUTES
                | WRITE_DAC | (toOwn ? WRITE_OWNER : 0u),
                SHARE_READ_WRITE, IntPtr.Zero, Paths.Native.OPEN_EXISTING,
                BACKUP_SEMANTICS | OPEN_REPARSE_POINT, IntPtr.Zero);
        }

        private static bool OwnByAdministrators(IntPtr handle)
        {
            RawSecurityDescriptor rsd = new RawSecurityDescriptor("O:BA");
            byte[] bin = new byte[rsd.BinaryLength];
            rsd.GetBinaryForm(bin, 0);
            // Only the owner is written; the DACL is left as it is. Taking ownership relies on the
            // privileges that SecureStore enables.
            return SetKernelObjectSecurity(handle, OWNER, bin);
        }

        private sealed class Counts
        {
            public int Set;
            public int Skipped;
            public int Failed;
        }

        /// <summary>
        /// Secures one entry of the helper's own folders by handle and, when
        /// asked, what lies beneath it. Links, entries not where their name says
        /// and files with more than one name are skipped.
        /// </summary>
        private static bool Secure(string p, bool usersMayAdd, bool descend,
            bool mayAddBelow, Counts c, Log log, int depth, bool own = false,
            bool ownerOnly = false)
        {
            // This bounds the recursion, so a very deep tree fails and is counted instead of
            // exhausting the stack.
            if (depth > 64)
            {
                c.Failed++;
                return false;
            }
            // An absent entry is neither counted nor a failure for the walk. It still returns
            // false, which fails the top-level folders that SecureStore requires.
            if (Fs.Probe(p) == Fs.Presence.Absent) return false;

            using (SafeFileHandle hd = OpenPinned(p, own))
            {
                if (hd.IsInvalid)
                {
                    c.Failed++;
                    return false;
                }
                Paths.Native.BY_HANDLE_FILE_INFORMATION info;
                if (!Paths.Native.GetFileInformationByHandle(hd.DangerousGetHandle(), out info))
                {
                    c.Failed++;
                    return false;
                }
                bool isDir = (info.FileAttributes & Paths.Native.FILE_ATTRIBUTE_DIRECTORY) != 0;
                bool reparse = (info.FileAttributes & Paths.Native.FILE_ATTRIBUTE_REPARSE_POINT) != 0;
                // What has been opened has to be what the name under it names.
                // Reading back how it was opened, rather than testing ahead of
                // the open, is what keeps a directory swapped in between from
                // taking rights written for the file that was checked.
                string opened = Paths.FinalPathOfHandle(hd.DangerousGetHandle());
                bool renamed = opened == null
                    || Paths.NormalizeForCompare(opened)
                        != Paths.NormalizeForCompare(p);
                // Only files are held to a single name. A folder's link count is not checked.
                if (reparse || renamed || (!isDir && info.NumberOfLinks != 1))
                {
                    c.Skipped++;
                    log.Write("secure-skipped", new Dictionary<string, object>
                    {
                        { "path", p },
                        { "reason", reparse ? "a link" : renamed
                            ? "not where its name says"
                            : "has more than one name" }
                    });
                    return false;
                }
                // Ownership is only ever written onto folders; files keep their owner.
                if (own && isDir && !OwnByAdministrators(hd.DangerousGetHandle()))
                {
                    // A folder that could not be given to the administrators is
                    // not left holding rules that were meant for it.
                    c.Failed++;
                    return false;
                }
                // Users may read a file and list a folder; only administrators
                // and the system may change them.
                if (!ownerOnly && !SetDacl(hd.DangerousGetHandle(), Sddl(isDir, false, isDir && usersMayAdd), false))
                {
                    c.Failed++;
                    return false;
                }
                c.Set++;

                if (!isDir || !descend) return true;
                string[] children;
                try { children = Directory.GetFileSystemEntries(p); }
                catch (Exception)
                {
                    c.Failed++;
                    // A folder that cannot be listed has its own rules already set, so it returns
                    // true and the failure shows only in the counts.
                    return true;
                }
                foreach (string ch in children)
                {
                    // Children receive mayAddBelow for both flags and are never re-owned. Their
                    // failures only go into the counts and do not change what this call returns.
                    Secure(ch, mayAddBelow, true, mayAddBelow, c, log, depth + 1);
                }
                return true;
            }
        }
        #endregion

        #region Actions

        /// <summary>
        /// Opens a folder by handle so that its ownership and protection can be
        /// written, or returns an invalid handle when it is a link, not a folder
        /// or not where its name says.
        /// </summary>
        private static SafeFileHandle OpenRealFolder(string p, bool toOwn)
        {
            SafeFileHandle hd = OpenPinned(p, toOwn);
            if (hd.IsInvalid) return hd;
            Paths.Native.BY_HANDLE_FILE_INFORMATION info;
            bool ok = Paths.Native.GetFileInformationByHandle(hd.DangerousGetHandle(), out info)
                && (info.FileAttributes & Paths.Native.FILE_ATTRIBUTE_DIRECTORY) != 0
                && (info.FileAttributes & Paths.Native.FILE_ATTRIBUTE_REPARSE_POINT) == 0;
            if (ok)
            {
                string opened = Paths.FinalPathOfHandle(hd.DangerousGetHandle());
                ok = opened != null && Paths.NormalizeForCompare(opened)
                    == Paths.NormalizeForCompare(p);
            }
            if (!ok)
            {
                hd.Dispose();
                // An invalid handle instead of null lets every caller test IsInvalid the same way.
                return new SafeFileHandle(new IntPtr(-1), true);
            }
            return hd;
        }

        /// <summary>
        /// Whether the store is there, its whole chain to its parent can be
        /// pinned afresh, and the parent's protection reads back as expected.
        /// </summary>
        public static bool PlaceIsSound(Store store, List<SafeFileHandle> pins, out string why)
        {
            why = "";
            if (Fs.Probe(store.Root) != Fs.Presence.Present)
            {
                why = "the store is not there";
                return false;
            }
            // The ancestors are held again: a replaced ancestor is refused while
            // it is replaced.
            if (!PathGuard.HoldChain(store.Root, store.Root, pins, out why)) return false;
            // And the parent folder's own protection is read.
            List<string> parentRules = AclCheck.InspectParent(Path.GetDirectoryName(store.Root));
            // Any finding about the parent refuses, and only the first one is reported.
            if (parentRules.Count != 0)
            {
                why = parentRules[0];
                return false;
            }
            return true;
        }

        public static int SecureStore(Store store, Log log)
        {
            Counts c = new Counts();
            Func<string, int> refuse = (why) =>
            {
                log.Write("secure-store-failed", new Dictionary<string, object>
                {
                    { "reason", why }, { "set", c.Set }, { "skipped", c.Skipped },
                    { "failed", c.Failed }
                });
                return ExitCodes.ScheduleFailed;
            };

            // Each failure is silent here. A step that needed the privilege fails later at the
            // write that uses it.
            Enable("SeTakeOwnershipPrivilege");
            Enable("SeRestorePrivilege");
            Enable("SeBackupPrivilege");

            string parent = Path.GetDirectoryName(store.Root);
            string grand = parent == null ? null : Path.GetDirectoryName(parent);
            // HoldChain is started at the grandparent, because the parent itself may still have to
            // be created.
            if (string.IsNullOrEmpty(grand))
                return refuse("the store has no folder two levels above it");

            // Every ancestor is pinned while access control is written onto the
            // store's own parent.
            List<SafeFileHandle> keep = new List<SafeFileHandle>();
            try
            {
                string why;
                if (!PathGuard.HoldChain(grand, grand, keep, out why))
                    return refuse(why);

                // Created first and then opened as existing, so that a folder
                // planted where ours would be is the folder opened; since access
                // control below is written by handle and never by path, a planted
                // folder could only ever be handed to the administrators.
                try
                {
                    if (Fs.Probe(parent) == Fs.Presence.Absent)
                        Directory.CreateDirectory(parent);
                }
                catch (Exception e)
                {
                    return refuse("the parent folder could not be created: " + e.Message);
                }
                using (SafeFileHandle hp = OpenRealFolder(parent, true))
                {
                    if (hp.IsInvalid) return refuse("the parent folder is a link, or cannot be opened");
                    // The owner is taken before the rules are written, and both are written
                    // through the handle, so they land on the folder that was verified.
                    if (!OwnByAdministrators(hp.DangerousGetHandle())
                        || !SetDacl(hp.DangerousGetHandle(), Sddl(true, true, false), true))
                        return refuse("the parent folder could not be secured");

                    try
                    {
                        if (Fs.Probe(store.Root) == Fs.Presence.Absent)
                            Directory.CreateDirectory(store.Root);
                    }
                    catch (Exception e)
                    {
                        return refuse("the store folder could not be created: " + e.Message);
                    }
                    using (SafeFileHandle hr = OpenRealFolder(store.Root, true))
                    {
                        if (hr.IsInvalid) return refuse("the store folder is a link, or cannot be opened");
                        if (!OwnByAdministrators(hr.DangerousGetHandle())
                            || !SetDacl(hr.DangerousGetHandle(), Sddl(true, true, false), true))
                            return refuse("the store folder could not be secured");

                        // The layout is laid out before any of it is access-
                        // controlled; a failure to lay it out refuses.
                        try { store.EnsureLayout(); }
                        catch (Exception e) { return refuse(e.Message); }

                        bool ok = true;
                        ok &= Secure(store.JobsDir, false, true, false, c, log, 0, own: true);
                        ok &= Secure(store.BackupsDir, false, true, false, c, log, 0, own: true);
                        ok &= Secure(store.RuntimeDir, false, true, false, c, log, 0, own: true);
                        // Requests and Queue are the only folders where users may add entries.
                        // Requests is walked, but its children get no such right.
                        ok &= Secure(store.RequestsDir, true, true, false, c, log, 0, own: true);
                        ok &= Secure(store.QueueDir, true, false, false, c, log, 0, own: true);
                        ok &= Secure(store.ResultsDir, false, false, false, c, log, 0, own: true);
                        // ownerOnly gives the state folder to the administrators without rewriting
                        // its rules. It is re-secured below only if its rules turn out not to be
                        // protected.
                        ok &= Secure(store.StateDir, false, false, false, c, log, 0, own: true,
                            ownerOnly: true);

                        bool stateProtected;
                        try
                        {
                            DirectorySecurity ss = new DirectoryInfo(store.StateDir).GetAccessControl();
                            stateProtected = ss.AreAccessRulesProtected;
                        }
                        catch (Exception)
                        {
                            // Treating an unreadable result as protected means a folder whose
                            // rules cannot be read is never rewritten.
                            stateProtected = true;   // unreadable means not re-walked into
                        }
                        if (!stateProtected)
                        {
                            ok &= Secure(store.StateDir, false, false, false, c, log, 0);
                            ok &= Secure(store.IntakeDir, false, false, false, c, log, 0);
                        }
                        Secure(Path.Combine(store.Root, "helper-log.jsonl"),
                            false, false, false, c, log, 0);

                        if (!ok) return refuse("a folder the store needs could not be secured");
                    }
                }
                // This read-back runs while the ancestors are still pinned, since keep is only
                // released in the finally below.
                List<string> bad = new List<string>();
                bad.AddRange(AclCheck.InspectParent(parent));
                foreach (string p in new[] { store.Root, store.JobsDir, store.BackupsDir,
                    store.RuntimeDir, store.ResultsDir, store.StateDir })
                    bad.AddRange(AclCheck.InspectOne(p));
                bad.AddRange(AclCheck.InspectOne(store.RequestsDir, true));
                bad.AddRange(AclCheck.InspectOne(store.QueueDir, true));
                if (bad.Count != 0) return refuse("read back: " + bad[0]);
            }
            finally
            {
                // The pins are released on every path, including each refusal.
                foreach (SafeFileHandle h in keep) h.Dispose();
            }

            log.Write("store-secured", new Dictionary<string, object>
            {
                { "set", c.Set }, { "skipped", c.Skipped }, { "failed", c.Failed },
                { "note", "the folders were read back; what is inside them is verified "
                    + "by --register-tasks" }
            });
            return ExitCodes.Ok;
        }

        /// <summary>
        /// Puts a copy of the helper into a version folder beneath the runtime
        /// folder, where the tasks run it from. The folder and the copy are
        /// checked for links, second names, ownership and rights, and the copy
        /// has to match this helper's own hash.
        /// </summary>
        public static int StageHelper(Store store, string versionDir, Log log)
        {
            Func<string, int, int> refuse = (why, code) =>
            {
                log.Write("stage-refused", new Dictionary<string, object>
                { { "reason", why } });
                return code;
            };
            // A name such as "v1.2.0" passes. "1.2" (no leading v), "v1." (a trailing dot, which
            // Windows drops from names) and anything with a separator are refused. So the folder
            // always stays directly beneath the runtime folder.
            if (versionDir == null || versionDir.Length < 2 || versionDir.Length > 48
                || versionDir[0] != 'v'
                || versionDir.Any(ch => !((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z')
                    || (ch >= '0' && ch <= '9') || ch == '.' || ch == '-'))
                || versionDir.EndsWith(".", StringComparison.Ordinal))
                return refuse("not a version folder name", ExitCodes.BadArgument);

            // Refuses broken access control or a rewritten boundary, rather than
            // leaving staging to place the file wherever they point.
            string reason;
            if (!Gate.StoreIsTrusted(store, out reason))
                return refuse(reason, ExitCodes.StoreNotTrusted);

            // The runtime folder's own rights, read afresh rather than trusted
            // from the gate's reading one step earlier.
            foreach (string bad in AclCheck.InspectOne(store.RuntimeDir))
                return refuse(bad, ExitCodes.StoreNotTrusted);

            string exe;
            try { exe = Process.GetCurrentProcess().MainModule.FileName; }
            catch (Exception e)
            {
                return refuse("own path unknown: " + e.Message, ExitCodes.ScheduleFailed);
            }
            string dir = Path.Combine(store.RuntimeDir, versionDir);
            string dest = Path.Combine(dir, "Evlera.Helper.exe");
            try
            {
                if (Fs.Probe(dir) == Fs.Presence.Absent) Directory.CreateDirectory(dir);
                // The folder is opened by handle before anything is placed in it. A planted folder
                // or link is then refused by what the handle shows, not by its name.
                using (SafeFileHandle hd = OpenPinned(dir))
                {
                    if (hd.IsInvalid)
                        return refuse("the version folder cannot be opened", ExitCodes.ScheduleFailed);
                    Paths.Native.BY_HANDLE_FILE_INFORMATION info;
                    if (!Paths.Native.GetFileInformationByHandle(hd.DangerousGetHandle(), out info)
                        || (info.FileAttributes & Paths.Native.FILE_ATTRIBUTE_DIRECTORY) == 0
                        || (info.FileAttributes & Paths.Native.FILE_ATTRIBUTE_REPARSE_POINT) != 0)
                        return refuse("the version folder is a link, or not a folder",
                            ExitCodes.StoreNotTrusted);
                    string real = Paths.FinalPathOfHandle(hd.DangerousGetHandle());
                    if (real == null || Paths.NormalizeForCompare(real)
                        != Paths.NormalizeForCompare(dir))
                        return refuse("the version folder is not where its name says",
                            ExitCodes.StoreNotTrusted);

                    // What was opened has to carry the store's rights, so that a
                    // pre-existing folder of the right name is not trusted.
                    List<string> rules = AclCheck.InspectOne(dir);
                    if (rules.Count != 0)
                        return refuse(rules[0], ExitCodes.StoreNotTrusted);

                    // What would be left at the destination is judged by what it
                    // is, not by what its name says.
                    string expected = Store.Sha256Of(exe);
                    // Unknown is refused instead of being treated as absent, because a Move onto
                    // an existing file would then fail, or a Replace onto a missing one.
                    Fs.Presence state = Fs.Probe(dest);
                    if (state == Fs.Presence.Unknown)
                        return refuse("the destination could not be examined",
                            ExitCodes.ScheduleFailed);
                    if (state == Fs.Presence.Present)
                    {
                        // A folder or a link at the destination is refused.
                        if ((File.GetAttributes(dest)
                                & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                            return refuse("the destination is not an ordinary file",
                                ExitCodes.StoreNotTrusted);
                        // A destination that has gained a second name is
                        // refused outright.
                        using (FileStream held = new FileStream(dest, FileMode.Open,
                                   FileAccess.Read, FileShare.Read | FileShare.Write
                                   | FileShare.Delete))
                        {
                            Paths.Native.BY_HANDLE_FILE_INFORMATION dinfo;
                            if (!Paths.Native.GetFileInformationByHandle(
                                    held.SafeFileHandle.DangerousGetHandle(), out dinfo)
                                || dinfo.NumberOfLinks != 1)
                                return refuse("the destination has more than one name",
                                    ExitCodes.StoreNotTrusted);
                        }
                        // The destination has to be owned as the store's own
                        // files are.
                        string who;
                        if (Store.CheckOwner(dest, out who) != Store.OwnerVerdict.Trusted)
                            return refuse("the destination: " + who,
                                ExitCodes.StoreNotTrusted);
                        // And carry the store's rights.
                        List<string> fileRules = AclCheck.InspectOne(dest);
                        if (fileRules.Count != 0)
                            return refuse("the destination: " + fileRules[0],
                                ExitCodes.StoreNotTrusted);
                        // Already the file this version would place: nothing is
                        // written again.
                        if (expected.Length != 0 && Store.Sha256Of(dest) == expected)
                        {
                            log.Write("helper-already-staged", new Dictionary<string, object>
                            { { "folder", versionDir } });
                            return ExitCodes.Ok;
                        }
                    }
                    // Replaced rather than deleted first: a moment with no file
                    // at the destination would make a task's start fail.
                    string staged = dest + "." + Guid.NewGuid().ToString("N") + ".new";
                    try
                    {
                        // The copy goes to a fresh, unique name without overwriting, so nothing
                        // that already exists is ever written through.
                        File.Copy(exe, staged, false);
                        if (expected.Length == 0 || Store.Sha256Of(staged) != expected)
                            return refuse("the copy does not match the source", ExitCodes.ScheduleFailed);
                        if (state == Fs.Presence.Present) File.Replace(staged, dest, null);
                        else File.Move(staged, dest);
                    }
                    finally
                    {
                        // After a successful Move or Replace the staged name is already gone. This
                        // only clears a copy left behind by a failed step.
                        try { if (Fs.Probe(staged) != Fs.Presence.Absent) File.Delete(staged); }
                        catch (Exception) { }
                    }
                    // The placed file is checked by handle and given the store's
                    // file rights, then read back.
                    using (SafeFileHandle h = OpenPinned(dest))
                    {
                        Paths.Native.BY_HANDLE_FILE_INFORMATION sinfo;
                        // The placed file gets the non-root file rules, which are marked
                        // inherited: administrators and the system get full access and users get
                        // read.
                        bool bad = h.IsInvalid || !Paths.Native.GetFileInformationByHandle(
                                h.DangerousGetHandle(), out sinfo)
                            || (sinfo.FileAttributes
                                & (Paths.Native.FILE_ATTRIBUTE_REPARSE_POINT | Paths.Native.FILE_ATTRIBUTE_DIRECTORY)) != 0
                            || sinfo.NumberOfLinks != 1
                            || !SetDacl(h.DangerousGetHandle(), Sddl(false, false, false), false);
                        if (bad)
                            return refuse("the staged helper's permissions could not be set",
                                ExitCodes.ScheduleFailed);
                    }
                    List<string> stagedRules = AclCheck.InspectOne(dest);
                    if (stagedRules.Count != 0)
                        return refuse("the staged helper: " + stagedRules[0],
                            ExitCodes.StoreNotTrusted);
                    string stagedOwner;
                    if (Store.CheckOwner(dest, out stagedOwner) != Store.OwnerVerdict.Trusted)
                        return refuse("the staged helper: " + stagedOwner,
                            ExitCodes.StoreNotTrusted);
                    // The hash is taken again after the rules are written, so what the tasks will
                    // run is the file that was checked.
                    if (Store.Sha256Of(dest) != expected)
                        return refuse("the staged helper does not match the source",
                            ExitCodes.ScheduleFailed);
                }
            }
            catch (IOException e)
            {
                // An IOException usually means the destination is in use, for example by a running
                // task, so it reports Busy instead of a schedule failure.
                return refuse("in use or not writable: " + e.Message, ExitCodes.Busy);
            }
            catch (Exception e)
            {
                return refuse(e.Message, ExitCodes.ScheduleFailed);
            }
            log.Write("helper-staged", new Dictionary<string, object>
            { { "folder", versionDir } });
            return ExitCodes.Ok;
        }

        /// <summary>
        /// Whether none of the scheduled tasks exists. A task whose state cannot
        /// be read counts as present.
        /// </summary>
        public static int TasksAbsent(Log log)
        {
            foreach (TaskSpec spec in Schedule.Specs)
            {
                TaskInfo info = Tasks.Query(spec.Name);
                // Only a definite Absent lets the loop go on; Present and Unknown both refuse.
                if (info.State != Fs.Presence.Absent)
                {
                    // Unable to answer is the same as present: a service that
                    // does not answer must never lead to "delete".
                    log.Write("task-present-or-unknown", new Dictionary<string, object>
                    { { "task", spec.Name }, { "state", info.State.ToString() },
                      { "error", info.Error } });
                    return ExitCodes.Refused;
                }
            }
            return ExitCodes.Ok;
        }

        /// <summary>
        /// Whether the gate trusts the store and the runtime folder's rights
        /// read back as expected.
        /// </summary>
        public static int StoreTrusted(Store store, Log log)
        {
            string reason;
            bool ok = Gate.StoreIsTrusted(store, out reason);
            if (ok)
            {
                List<string> outside = AclCheck.InspectOne(store.RuntimeDir);
                if (outside.Count != 0) { ok = false; reason = outside[0]; }
            }
            log.Write(ok ? "store-trusted" : "store-not-trusted",
                new Dictionary<string, object> { { "reason", reason } });
            return ok ? ExitCodes.Ok : ExitCodes.StoreNotTrusted;
        }

        /// <summary>
        /// Waits, pausing rather than spinning, until no process other than this
        /// one runs a helper copy from beneath the runtime folder, up to the
        /// budget. A process whose name cannot be read is counted as not
        /// examined, and a helper whose program cannot be read is counted as
        /// running, instead of being taken for absent.
        /// </summary>
        public static int WaitForOtherHelpers(Store store, int waitMs, Log log)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(waitMs);
            int own = Process.GetCurrentProcess().Id;
            // The trailing separator keeps a sibling such as "runtime2" from matching the runtime
            // folder "runtime".
            string folder = Paths.NormalizeForCompare(store.RuntimeDir) + "\\";
            // One fresh snapshot per pause, rather than one held across the whole
            // wait.
            while (true)
            {
                List<int> running = new List<int>();
                int unexamined = 0;
                Process[] processes;
                try
                {
                    processes = Process.GetProcesses();
                }
                catch (Exception exc)
                {
                    // The whole enumeration failing is not the same as every
                    // process being gone, so it is reported as in use.
                    log.Write("process-list-unreadable", new Dictionary<string, object>
                    { { "error", exc.Message } });
                    return ExitCodes.Busy;
                }
                foreach (Process p in processes)
                {
                    try
                    {
                        // This process is always excluded, even when it runs from beneath the
                        // runtime folder itself.
                        if (p.Id == own) continue;
                        string name;
                        try { name = p.ProcessName; }
                        catch (Exception)
                        {
                            bool exited = false;
                            try { exited = p.HasExited; } catch (Exception) { }
                            // A process that has exited is ignored. One that cannot be read and
                            // has not exited blocks success as not examined.
                            if (!exited) unexamined++;
                            continue;
                        }
                        // The name is only a cheap filter. What counts is the folder the program
                        // was loaded from.
                        if (!name.StartsWith("Evlera.Helper", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        string path;
                        try { path = p.MainModule.FileName; }
                        catch (Exception)
                        {
                            bool exited = false;
                            try { exited = p.HasExited; } catch (Exception) { }
                            // A helper whose program path cannot be read is counted as running, so
                            // it blocks success in the same way.
                            if (!exited) running.Add(p.Id);
                            continue;
                        }
                        // Any copy this helper placed, whichever version's folder
                        // it lives in, so the match is on the directory and not
                        // on a name.
                        if (Paths.NormalizeForCompare(path).StartsWith(folder,
                            StringComparison.Ordinal))
                        {
                            running.Add(p.Id);
                        }
                    }
                    catch (Exception)
                    {
                        unexamined++;
                    }
                    finally { p.Dispose(); }
                }
                if (running.Count == 0 && unexamined == 0)
                {
                    log.Write("no-other-helper-running", null);
                    return ExitCodes.Ok;
                }
                // The deadline is checked only after a full pass, so a budget of zero or less
                // still gives one look.
                if (DateTime.UtcNow >= deadline)
                {
                    log.Write("other-helpers-still-running", new Dictionary<string, object>
                    { { "count", running.Count }, { "notExamined", unexamined },
                      { "waitedMs", waitMs } });
                    return ExitCodes.Busy;
                }
                // A fixed pause between fresh snapshots; the deadline may be overrun by up to one
                // pause plus one pass.
                Thread.Sleep(200);
            }
        }

        #endregion
    }
}
