using System;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Evlera.Helper
{
    // Records that drive restores, hides and cleanup carry an HMAC tag so a file written by an ordinary user cannot make
    // Administrator software load it.
    //
    // The key is generated on this machine, on first run, as a random 32-byte value, stored in the state folder, and
    // locked to SYSTEM and the Administrators group.
    internal static class Seal
    {
        private const string KeyFileName = "records.key";
        private const int KeyBytes = 32;

        // One well-known first line, ASCII only and followed by a hex digest, so it cannot be confused with a record
        // that begins with a "{" line.
        private const string Magic = "evlera-seal-1 ";

        /// <summary>
        /// The key folder is the state folder itself, so locking it down applies SYSTEM and
        /// Administrators rules to the whole state folder.
        /// </summary>
        public static string KeyDir(Store store) { return store.StateDir; }
        public static string KeyPath(Store store) { return Path.Combine(KeyDir(store), KeyFileName); }
        public static string MacPathFor(string recordPath) { return recordPath + ".mac"; }

        // true when a key exists AND is locked down. Generates one on first run.
        public static bool EnsureKey(Store store, Log log)
        {
            try
            {
                string dir = KeyDir(store);
                Directory.CreateDirectory(dir);
                Store.RefuseIfLink(dir);

                string path = KeyPath(store);
                if (File.Exists(path))
                {
                    string detail;
                    Store.OwnerVerdict verdict = Store.CheckOwner(path, out detail);
                    bool present = false;
                    // A key file shorter than 32 bytes counts as not present, so a trusted but
                    // truncated file is deleted and regenerated.
                    try { present = new FileInfo(path).Length >= KeyBytes; }
                    catch (Exception e) { verdict = Store.OwnerVerdict.Unknown; detail = "cannot read the key file: " + e.Message; }

                    // This also catches the case where the length could not be read, since that
                    // path sets the verdict to Unknown.
                    if (verdict == Store.OwnerVerdict.Unknown)
                    {
                        // An unreadable owner is not evidence of tampering, and replacing the key would invalidate
                        // every sealed record, so the key is kept and nothing further is done.
                        log.Write("record-key-owner-unknown", new System.Collections.Generic.Dictionary<string, object> {
                            { "reason", detail },
                            { "note", "key NOT replaced: an unreadable owner is not evidence of tampering, and replacing it would invalidate every seal" }
                        });
                        return false;
                    }
                    if (verdict == Store.OwnerVerdict.Trusted && present)
                    {
                        // The folder is relocked on every run, even when the existing key is kept.
                        bool locked = LockToSystemAndAdmins(dir, log);
                        log.Write("record-key-present", new System.Collections.Generic.Dictionary<string, object> {
                            { "relocked", locked },
                            { "note", "existing key kept; regenerating would invalidate every sealed record" }
                        });
                        return locked;
                    }
                    log.Write("record-key-untrusted-replaced", new System.Collections.Generic.Dictionary<string, object> {
                        { "reason", verdict == Store.OwnerVerdict.Trusted ? "key file is too short" : detail },
                        { "note", "a key the helper did not write cannot authenticate anything; records sealed with it will be held, not deleted" }
                    });
                    // After a successful delete, control falls through to generate a fresh key
                    // below.
                    try { File.Delete(path); }
                    catch (Exception e)
                    {
                        log.Write("record-key-replace-failed", new System.Collections.Generic.Dictionary<string, object> {
                            { "error", e.Message },
                            { "note", "no key written; records stay unsealed and will be held" }
                        });
                        return false;
                    }
                }

                // The folder is locked before the key is written so the new file inherits only the
                // SYSTEM and Administrators rules.
                if (!LockToSystemAndAdmins(dir, log)) return false;

                byte[] key = new byte[KeyBytes];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(key);

                // Create exclusively so a second copy of the helper writes nothing rather than overwriting.
                using (FileStream fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    fs.Write(key, 0, key.Length);

                // Only the in-memory copy is zeroed. The key stays on disk.
                Array.Clear(key, 0, key.Length);
                log.Write("record-key-created", new System.Collections.Generic.Dictionary<string, object> {
                    { "note", "records written from now on are sealed" }
                });
                return true;
            }
            catch (Exception e)
            {
                log.Write("record-key-failed", new System.Collections.Generic.Dictionary<string, object> {
                    { "error", e.Message }
                });
                return false;
            }
        }

        // SYSTEM + BUILTIN\Administrators only.
        private static bool LockToSystemAndAdmins(string dir, Log log)
        {
            try
            {
                DirectorySecurity sec = new DirectorySecurity();
                sec.SetAccessRuleProtection(true, false); // protected: drop everything the parent granted

                SecurityIdentifier system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                SecurityIdentifier admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                foreach (SecurityIdentifier who in new SecurityIdentifier[] { system, admins })
                {
                    // With ContainerInherit and ObjectInherit, files and subfolders created here,
                    // the key file among them, receive these rules.
                    sec.AddAccessRule(new FileSystemAccessRule(
                        who,
                        FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));
                }

                // This replaces the folder's DACL outright with the two rules above.
                Directory.SetAccessControl(dir, sec);

                // The directory's owner matters too, not just its DACL: it must be SYSTEM or Administrators.
                string owner = null;
                // If the owner cannot be read, it stays null. That fails both comparisons, so an
                // ownership change is attempted anyway.
                try { owner = new DirectoryInfo(dir).GetAccessControl().GetOwner(typeof(SecurityIdentifier))?.Value; }
                catch { }
                if (owner != system.Value && owner != admins.Value)
                {
                    try
                    {
                        DirectorySecurity again = new DirectoryInfo(dir).GetAccessControl();
                        again.SetOwner(admins);
                        Directory.SetAccessControl(dir, again);
                    }
                    catch (Exception e)
                    {
                        // The DACL above is what decides who can write here, so a non-administrator owner is only a residual.
                        log.Write("record-key-owner-not-set", new System.Collections.Generic.Dictionary<string, object> {
                            { "owner", owner ?? "unknown" },
                            { "error", e.Message },
                            { "note", "folder is still locked to SYSTEM and Administrators" }
                        });
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                log.Write("record-key-acl-failed", new System.Collections.Generic.Dictionary<string, object> {
                    { "error", e.Message },
                    { "note", "the key folder is not locked down; no key is written" }
                });
                return false;
            }
        }

        // The key bytes, or null when there is no usable key. The returned array is the caller's to zero.
        private static byte[] ReadKey(Store store)
        {
            string path = KeyPath(store);
            if (!File.Exists(path)) return null;
            byte[] key = File.ReadAllBytes(path);
            // A short key file is treated like a missing one, so Envelope writes nothing and
            // Verify fails.
            if (key.Length < KeyBytes) return null;
            return key;
        }

        private static string Compute(byte[] key, byte[] content)
        {
            using (HMACSHA256 mac = new HMACSHA256(key))
            {
                byte[] tag = mac.ComputeHash(content);
                StringBuilder sb = new StringBuilder(tag.Length * 2);
                foreach (byte b in tag) sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        // The text actually written: the seal line, then the record. Null when there is no key to seal with.
        public static string Envelope(Store store, byte[] payload, Log log)
        {
            byte[] key = null;
            try
            {
                key = ReadKey(store);
                if (key == null)
                {
                    if (log != null) log.Write("seal-refused-no-key", new System.Collections.Generic.Dictionary<string, object> {
                        { "note", "no record key; nothing is written rather than writing unsealed" }
                    });
                    return null;
                }
                // Verify rehashes the bytes that follow the newline, so the payload must come back
                // unchanged from this UTF-8 decode and from however the caller encodes the text.
                return Magic + Compute(key, payload) + "\n" + new UTF8Encoding(false).GetString(payload);
            }
            catch (Exception e)
            {
                if (log != null) log.Write("seal-failed", new System.Collections.Generic.Dictionary<string, object> {
                    { "error", e.Message },
                    { "note", "nothing written" }
                });
                return null;
            }
            finally { if (key != null) Array.Clear(key, 0, key.Length); }
        }

        // Splits sealed file bytes into the claimed MAC text and the record bytes. Returns false for a file that carries no
        // seal at all (older records, or something else entirely) — those are reported as unverifiable, not as forged.
        public static bool TrySplit(byte[] fileBytes, out string mac, out byte[] payload)
        {
            mac = null; payload = null;
            // Null input is treated as carrying no seal.
            if (fileBytes == null) return false;

            // A record some tool saved with a byte-order mark must not defeat the magic line.
            int start = 0;
            // A UTF-8 byte-order mark is the three bytes EF BB BF, so a file that begins with one
            // is checked for the magic line from offset 3.
            if (fileBytes.Length >= 3 && fileBytes[0] == 0xEF && fileBytes[1] == 0xBB && fileBytes[2] == 0xBF) start = 3;

            byte[] magic = Encoding.ASCII.GetBytes(Magic);
            // magic + 64 hex digits + the line ending
            if (fileBytes.Length < start + magic.Length + 64 + 1) return false;

            for (int i = 0; i < magic.Length; i++) if (fileBytes[start + i] != magic[i]) return false;

            int pos = start + magic.Length;
            // The line ending after the hex is a CRLF or a bare LF.
            int end = -1;
            // The search takes the first LF anywhere in the file. A seal line of the wrong length
            // is rejected by the length check that follows.
            for (int i = pos; i < fileBytes.Length; i++) { if (fileBytes[i] == 0x0A) { end = i; break; } }
            if (end < 0) return false;

            int hexLen = end - pos;
            // Dropping a trailing CR lets a seal line ending in CRLF yield the same 64 digits as
            // one ending in a bare LF.
            if (hexLen > 0 && fileBytes[end - 1] == 0x0D) hexLen--;
            // An HMAC-SHA256 tag is 32 bytes, which Compute writes as 64 uppercase hex digits.
            if (hexLen != 64) return false;

            StringBuilder sb = new StringBuilder(hexLen);
            // Each byte becomes one char, so a non-hex byte here gives a MAC that fails the later
            // compare instead of throwing.
            for (int i = 0; i < hexLen; i++) sb.Append((char)fileBytes[pos + i]);
            mac = sb.ToString();

            // The payload is every byte after the first LF, the same bytes the tag was computed
            // over.
            payload = new byte[fileBytes.Length - (end + 1)];
            Array.Copy(fileBytes, end + 1, payload, 0, payload.Length);
            return true;
        }

        // true only when the file carries a seal that matches it under this machine's key.
        public static bool Verify(Store store, byte[] fileBytes, out byte[] payload, out string why)
        {
            why = ""; payload = null;
            byte[] key = null;
            try
            {
                string claimed;
                byte[] content;
                if (!TrySplit(fileBytes, out claimed, out content))
                {
                    why = "record carries no seal (written before sealing, or altered)";
                    return false;
                }

                key = ReadKey(store);
                if (key == null) { why = "no record key is present, so no record can be authenticated"; return false; }

                string expected = Compute(key, content);
                // Both strings are normally 64 characters. The length check keeps the loop below
                // within bounds of both strings.
                if (claimed.Length != expected.Length) { why = "seal does not match the record's contents"; return false; }

                // Constant-time compare, so the check is no timing oracle.
                int diff = 0;
                // The loop always runs the full length and ORs every XOR into diff, so diff is
                // zero only when every character matches.
                for (int i = 0; i < claimed.Length; i++) diff |= claimed[i] ^ expected[i];
                if (diff != 0) { why = "seal does not match the record's contents"; return false; }

                payload = content;
                return true;
            }
            catch (Exception e)
            {
                why = "cannot verify the record's seal: " + e.Message;
                return false;
            }
            finally { if (key != null) Array.Clear(key, 0, key.Length); }
        }

        // Removes a record's detached seal, if it has one. Best-effort: a failure here is simply left behind rather than reported.
        public static void Drop(string recordPath)
        {
            try
            {
                string mac = MacPathFor(recordPath);
                if (File.Exists(mac)) File.Delete(mac);
            }
            catch { }
        }
    }
}
