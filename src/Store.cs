/*
 * Keeps a folder tree of job records, requests, backups and other state under one root, and reads
 * and writes job records there. Constructing a Store lays out the tree and rejects any level that
 * is a link. Records are sealed through Seal on save and swapped in from a temporary file, and are
 * read back whether sealed or not. Lock files opened without sharing give exclusive access while
 * their handle is held, and static helpers read file owners, screen requester SIDs and hash files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Evlera.Helper
{
    internal sealed class Store
    {
        public Log SealLog;
        public string Root { get; }
        public string JobsDir { get { return Path.Combine(Root, "jobs"); } }
        public string RequestsDir { get { return Path.Combine(Root, "requests"); } }
        public string BackupsDir { get { return Path.Combine(Root, "backups"); } }
        public string RuntimeDir { get { return Path.Combine(Root, "runtime"); } }
        public string StateDir { get { return Path.Combine(Root, "state"); } }
        public string QueueDir { get { return Path.Combine(Root, "queue"); } }
        public string ResultsDir { get { return Path.Combine(Root, "results"); } }
        public string IntakeDir { get { return Path.Combine(StateDir, "intake"); } }

        /// <summary>
        /// The two-argument form with create false only records the root; nothing on disk is made
        /// or checked.
        /// </summary>
        public Store(string root) : this(root, true) { }

        public Store(string root, bool create)
        {
            Root = root;
            if (create) EnsureLayout();
        }

        /// <summary>
        /// Root comes first so it is checked before anything is placed beneath it. Only these
        /// levels are checked, not folders above Root, and the first failure throws, leaving
        /// earlier levels in place.
        /// </summary>
        public void EnsureLayout()
        {
            EnsureDir(Root);
            EnsureDir(JobsDir);
            EnsureDir(RequestsDir);
            EnsureDir(BackupsDir);
            EnsureDir(RuntimeDir);
            EnsureDir(StateDir);
            EnsureDir(QueueDir);
            EnsureDir(ResultsDir);
            EnsureDir(IntakeDir);
        }

        /// <summary>
        /// The check follows creation because CreateDirectory also succeeds when the path already
        /// exists, including when it exists as a link to a folder.
        /// </summary>
        private static void EnsureDir(string d)
        {
            Directory.CreateDirectory(d);
            RefuseIfLink(d);
        }

        /// <summary>
        /// Any reparse point is refused, which covers symbolic links and junctions. A failure to
        /// read the attributes also becomes an IOException rather than being taken as a plain
        /// folder.
        /// </summary>
        public static void RefuseIfLink(string d)
        {
            FileAttributes a;
            try { a = File.GetAttributes(d); }
            catch (Exception e)
            {
                throw new IOException("cannot check whether " + d + " is a real folder (" + e.Message + "). Refusing to use a path that cannot be verified.");
            }
            if ((a & FileAttributes.ReparsePoint) != 0)
                throw new IOException(d + " is a link, not a folder. Refusing to use it: a link here would put the records and backups somewhere this program does not control.");
        }

        public static string DefaultRoot()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dorbefen", "Evlera");
        }

        /// <summary>
        /// The id is used verbatim as the file name, e.g. "a1" gives a1.json and a1.schedule side
        /// by side in JobsDir.
        /// </summary>
        private string JobPath(string jobId) { return Path.Combine(JobsDir, jobId + ".json"); }
        public string SchedulePath(string jobId) { return Path.Combine(JobsDir, jobId + ".schedule"); }

        public JobRecord ReadJob(string jobId)
        {
            LoadedJob l = ReadJobLoaded(jobId);
            return l == null ? null : l.Record;
        }

        public LoadedJob ReadJobLoaded(string jobId)
        {
            return ReadJobLoadedAt(JobPath(jobId));
        }

        /// <summary>
        /// Returns null for a missing path and for any failure: a read error, JSON the parser
        /// rejects, or a null record. For a sealed file only the inner payload is parsed, while
        /// Content keeps the full bytes as read and Sealed says which case applied.
        /// </summary>
        public LoadedJob ReadJobLoadedAt(string p)
        {
            if (string.IsNullOrEmpty(p) || !File.Exists(p)) return null;
            try
            {
                byte[] bytes = File.ReadAllBytes(p);
                string mac; byte[] inner;
                bool isSealed = Seal.TrySplit(bytes, out mac, out inner);
                byte[] payload = isSealed ? inner : bytes;
                // The BOM goes first because GetString keeps a leading EF BB BF as a U+FEFF
                // character ahead of the JSON text.
                JobRecord rec = Json.ToRecord(new UTF8Encoding(false).GetString(StripBom(payload)));
                if (rec == null) return null;
                return new LoadedJob { Path = p, Content = bytes, Record = rec, Sealed = isSealed };
            }
            catch { return null; }
        }

        public IEnumerable<JobRecord> AllJobs()
        {
            foreach (LoadedJob l in AllJobsLoaded()) yield return l.Record;
        }

        internal sealed class LoadedJob
        {
            public string Path;
            public byte[] Content;
            public JobRecord Record;
            public bool Sealed;
        }

        /// <summary>
        /// Lazy: the listing is taken when enumeration starts, and each file is read as the caller
        /// advances. Unreadable files are skipped silently. The *.json pattern leaves out the
        /// .json.tmp files from SaveJob and the .schedule files.
        /// </summary>
        public IEnumerable<LoadedJob> AllJobsLoaded()
        {
            if (!Directory.Exists(JobsDir)) yield break;
            foreach (string f in Directory.GetFiles(JobsDir, "*.json"))
            {
                LoadedJob l = ReadJobLoadedAt(f);
                if (l != null) yield return l;
            }
        }

        /// <summary>
        /// E.g. EF BB BF 7B 7D becomes a new array holding 7B 7D; without a BOM the same array is
        /// returned.
        /// </summary>
        private static byte[] StripBom(byte[] b)
        {
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
            {
                byte[] s = new byte[b.Length - 3];
                Array.Copy(b, 3, s, 0, s.Length);
                return s;
            }
            return b;
        }

        /// <summary>
        /// Uses the same pattern and reader as AllJobsLoaded, so it counts the files that
        /// enumeration would skip at that moment; a file deleted after the listing counts too.
        /// </summary>
        public int UnreadableJobCount(Log log)
        {
            if (!Directory.Exists(JobsDir)) return 0;
            int n = 0;
            foreach (string f in Directory.GetFiles(JobsDir, "*.json"))
            {
                if (ReadJobLoadedAt(f) == null)
                {
                    n++;
                    if (log != null) log.Write("unreadable-record", new Dictionary<string, object> { { "file", Path.GetFileName(f) }, { "note", "cannot tell whether its shortcuts are still hidden" } });
                }
            }
            return n;
        }

        /// <summary>
        /// The result is dropped here; the two-argument overload reports whether the record was
        /// published.
        /// </summary>
        public void SaveJob(JobRecord job)
        {
            SaveJob(job, SealLog);
        }

        /// <summary>
        /// UpdatedAt is stamped before serializing, so the caller's object changes even when the
        /// save fails. A null envelope from Seal means nothing is written and false is returned.
        /// Otherwise the bytes go to a .tmp file beside the record, and File.Replace swaps it in,
        /// or File.Move places it when no record exists yet. On failure the temporary file is
        /// removed and the previous record stays as it was.
        /// </summary>
        public bool SaveJob(JobRecord job, Log log)
        {
            job.UpdatedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            string p = JobPath(job.JobId);
            string tmp = p + ".tmp";
            byte[] inner = new UTF8Encoding(false).GetBytes(Json.FromRecord(job));
            string content = Seal.Envelope(this, inner, log);
            if (content == null) return false;
            byte[] data = new UTF8Encoding(false).GetBytes(content);
            try
            {
                File.WriteAllBytes(tmp, data);
                if (File.Exists(p))
                    File.Replace(tmp, p, null);
                else
                    File.Move(tmp, p);
                return true;
            }
            catch (Exception e)
            {
                if (log != null) log.Write("save-failed", new Dictionary<string, object> { { "jobId", job.JobId }, { "error", e.Message }, { "note", "record not published; the previous record is intact" } });
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFileW(string path, uint access, uint share, IntPtr sa, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);

        private const uint GENERIC_READ_WRITE = 0xC0000000;
        private const uint OPEN_ALWAYS = 4;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

        /// <summary>
        /// Closing the handle releases the lock, and the .lock file stays on disk. Dispose can run
        /// twice because the handle is zeroed after closing, and the invalid value -1 is never
        /// closed.
        /// </summary>
        internal sealed class LockHandle : IDisposable
        {
            private IntPtr _h;
            public LockHandle(IntPtr h) { _h = h; }
            public void Dispose()
            {
                if (_h != IntPtr.Zero && _h != new IntPtr(-1))
                {
                    CloseHandle(_h);
                    _h = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Share mode 0 means that while the returned handle is open, any other open of the same
        /// .lock file fails with a sharing violation. On failure it returns null with the Win32
        /// error code; on success the code is 0.
        /// </summary>
        public LockHandle TryLock(string jobId, out int win32Error)
        {
            var h = CreateFileW(Path.Combine(JobsDir, jobId + ".lock"), GENERIC_READ_WRITE, 0 /* exclusive — the actual lock */, IntPtr.Zero, OPEN_ALWAYS, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
            if (h == new IntPtr(-1)) { win32Error = Marshal.GetLastWin32Error(); return null; }
            win32Error = 0;
            return new LockHandle(h);
        }

        /// <summary>
        /// The lock name is fixed, so a job whose id is "job-creation" would contend for this same
        /// lock.
        /// </summary>
        public LockHandle TryLockJobCreation(out int win32Error)
        {
            return TryLock("job-creation", out win32Error);
        }

        public string RequestPath(string reqId) { return Path.Combine(RequestsDir, reqId + ".json"); }

        /// <summary>
        /// An empty string stands alike for a missing file, an unreadable owner and no owner.
        /// </summary>
        public static string OwnerSidOf(string path)
        {
            try { return new FileInfo(path).GetAccessControl().GetOwner(typeof(SecurityIdentifier))?.Value ?? ""; }
            catch { return ""; }
        }

        public static string OwnerSidOfHandle(FileStream fs)
        {
            try { return fs.GetAccessControl().GetOwner(typeof(SecurityIdentifier))?.Value ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Rejects builtin group SIDs (S-1-5-32-...), LocalSystem, LocalService, NetworkService,
        /// text the SecurityIdentifier parser refuses, non-account SIDs, and accounts with no
        /// ProfileList entry. E.g. S-1-5-32-544 fails at the prefix test, while a user SID with a
        /// registered profile passes.
        /// </summary>
        public static bool IsUsableRequesterSid(string sid)
        {
            if (string.IsNullOrEmpty(sid)) return false;
            if (sid.StartsWith("S-1-5-32-", StringComparison.Ordinal)) return false;
            if (sid == "S-1-5-18" || sid == "S-1-5-19" || sid == "S-1-5-20") return false;
            try
            {
                var id = new SecurityIdentifier(sid);
                if (!id.IsAccountSid()) return false;
            }
            catch { return false; }
            if (string.IsNullOrEmpty(ProfileHomeOf(sid))) return false;
            return true;
        }

        public enum OwnerVerdict { Trusted, Untrusted, Unknown }

        /// <summary>
        /// Only SYSTEM and Administrators owners pass. A foreign owner that was read gives
        /// Untrusted, and a failure to read any owner gives Unknown; why stays empty when the owner
        /// passes.
        /// </summary>
        public static OwnerVerdict CheckOwner(string path, out string why)
        {
            why = "";
            try
            {
                IdentityReference owner = File.GetAccessControl(path).GetOwner(typeof(SecurityIdentifier));
                if (owner == null) { why = "no owner could be read from the file"; return OwnerVerdict.Unknown; }
                string s = owner.Value;
                if (s == "S-1-5-18" || s == "S-1-5-32-544") return OwnerVerdict.Trusted;
                why = "owned by " + s + ", not by SYSTEM or Administrators";
                return OwnerVerdict.Untrusted;
            }
            catch (Exception e) { why = "cannot read the owner: " + e.Message; return OwnerVerdict.Unknown; }
        }

        /// <summary>
        /// Applies the same test as CheckOwner, but a missing or unreadable owner simply counts as
        /// failing.
        /// </summary>
        public static bool IsTrustedOwner(string path, out string why)
        {
            why = "";
            try
            {
                IdentityReference owner = File.GetAccessControl(path).GetOwner(typeof(SecurityIdentifier));
                if (owner == null) { why = "no owner on the record"; return false; }
                string s = owner.Value;
                if (s == "S-1-5-18" || s == "S-1-5-32-544") return true;
                why = "record owned by " + s + ", not by SYSTEM or Administrators";
                return false;
            }
            catch (Exception e) { why = "cannot read the record's owner: " + e.Message; return false; }
        }

        public string JobFilePath(string jobId) { return JobPath(jobId); }

        /// <summary>
        /// Empty when the key or value is missing, the value is not a string, or the read throws.
        /// </summary>
        public static string ProfileHomeOf(string sid)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid))
                {
                    return key?.GetValue("ProfileImagePath") as string ?? "";
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Hashes from the start whatever the current position and rewinds afterwards, so the
        /// caller reads the same content it hashed. The stream must be seekable. The output is 64
        /// upper-case hex characters.
        /// </summary>
        public static string Sha256OfHandle(FileStream fs)
        {
            using (var sha = SHA256.Create())
            {
                fs.Seek(0, SeekOrigin.Begin);
                byte[] h = sha.ComputeHash(fs);
                fs.Seek(0, SeekOrigin.Begin);
                var sb = new StringBuilder(h.Length * 2);
                foreach (byte x in h) sb.Append(x.ToString("X2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Only a missing file gives an empty string; other open or read errors propagate. The hex
        /// form matches Sha256OfHandle, so the two results can be compared directly.
        /// </summary>
        public static string Sha256Of(string path)
        {
            if (!File.Exists(path)) return "";
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                byte[] h = sha.ComputeHash(fs);
                var sb = new StringBuilder(h.Length * 2);
                foreach (byte x in h) sb.Append(x.ToString("X2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }
    }
}
