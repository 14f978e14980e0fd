/*
 * Walks the helper's folders and files, reads each one's Windows access-control list and, for
 * folders, its owner, and turns every grant that lets a SID outside a short trusted set delete,
 * re-permission, write or create entries into one text finding. Inspect judges a single path,
 * InspectTree runs it over a folder and everything below it breadth first, and Verify applies both
 * to the folders of a Store. InspectParent and VerifyPrivate apply their own looser and stricter
 * rules. Each public method returns a new list, empty when nothing was found, and read failures
 * are reported as findings rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Evlera.Helper
{
    /// <summary>
    /// Verifies that the helper's folders and files can be changed only by SYSTEM, the
    /// Administrators group or TrustedInstaller. Every problem found is reported as one line.
    /// </summary>
    internal static class AclCheck
    {
        /// <summary>
        /// Compared by exact string against each rule's SID, so it must stay in the uppercase
        /// S-1-5-... form that SecurityIdentifier.Value produces.
        /// </summary>
        private const string TrustedInstaller = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";

        /// <summary>
        /// Any one of these bits in an allow rule for an untrusted SID is reported on files and
        /// folders alike, before the write check; a Modify grant, for example, includes Delete and
        /// lands here.
        /// </summary>
        private const FileSystemRights AlwaysBad = FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles
            | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

        /// <summary>
        /// On a folder these same two bits are the create-files and create-subfolders rights, which
        /// is why Inspect treats them as creation on a folder and as writing on a file.
        /// </summary>
        private const FileSystemRights WriteOrCreate = FileSystemRights.WriteData | FileSystemRights.AppendData;

        private static readonly string[] MayWrite = new string[] { "S-1-5-18", "S-1-5-32-544" };

        /// <summary>
        /// Ordinal exact match: a SID is trusted only if it equals one of the MayWrite strings or
        /// the TrustedInstaller constant.
        /// </summary>
        private static bool IsTrusted(string sid)
        {
            return Array.IndexOf(MayWrite, sid) >= 0 || sid == TrustedInstaller;
        }

        /// <summary>
        /// Appends findings for one path and stops at the first attribute or ACL read failure.
        /// allowCreate matters only for folders, only allow rules count, and the owner is checked
        /// for folders only.
        /// </summary>
        private static void Inspect(string path, bool allowCreate, List<string> findings)
        {
            bool isDir;
            FileSystemSecurity security;
            AuthorizationRuleCollection rules;
            try
            {
                FileAttributes attrs = File.GetAttributes(path);
                // A reparse point is reported and neither its own ACL nor its target's is
                // examined.
                if ((attrs & FileAttributes.ReparsePoint) != 0)
                {
                    findings.Add(path + ": is a link, not a real folder or file");
                    return;
                }
                isDir = (attrs & FileAttributes.Directory) != 0;
            }
            catch (Exception e)
            {
                findings.Add(path + ": attributes could not be read (" + e.Message + ")");
                return;
            }

            try
            {
                if (isDir) security = new DirectoryInfo(path).GetAccessControl();
                else security = new FileInfo(path).GetAccessControl();
                // Translating to SecurityIdentifier makes IdentityReference.Value the SID string
                // IsTrusted compares; inherited rules are included with explicit ones.
                rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier));
            }
            catch (Exception e)
            {
                findings.Add(path + ": ACL could not be read (" + e.Message + ")");
                return;
            }

            foreach (FileSystemAccessRule rule in rules)
            {
                if (rule.AccessControlType != AccessControlType.Allow) continue;
                string sid = rule.IdentityReference.Value;
                if (IsTrusted(sid)) continue;
                // Rules are judged one at a time; a grant such as ReadAndExecute matches neither
                // mask and yields nothing.
                if ((rule.FileSystemRights & AlwaysBad) != 0)
                {
                    findings.Add(path + ": " + sid + " may delete or re-permission (" + rule.FileSystemRights + ")");
                }
                else if ((rule.FileSystemRights & WriteOrCreate) != 0)
                {
                    // On a folder allowCreate lets an untrusted SID keep create rights as long as
                    // it has none of the AlwaysBad bits; on a file writing is always reported.
                    if (isDir)
                    {
                        if (!allowCreate)
                            findings.Add(path + ": " + sid + " may create entries (" + rule.FileSystemRights + ")");
                    }
                    else
                    {
                        findings.Add(path + ": " + sid + " may write this file (" + rule.FileSystemRights + ")");
                    }
                }
            }

            if (!isDir) return;

            try
            {
                IdentityReference owner = security.GetOwner(typeof(SecurityIdentifier));
                if (owner == null)
                {
                    findings.Add(path + ": has no readable owner");
                }
                else if (!IsTrusted(owner.Value))
                {
                    findings.Add(path + ": owned by " + owner.Value + " - an owner can re-grant itself write at any time");
                }
            }
            catch (Exception e)
            {
                findings.Add(path + ": owner could not be read (" + e.Message + ")");
            }
        }

        /// <summary>
        /// Checks the top folder with the caller's allowCreate, then every entry below it with
        /// allowCreate false, so create rights are tolerated only on the top folder itself. A
        /// missing folder yields one finding and nothing else.
        /// </summary>
        private static void InspectTree(string dir, bool allowCreate, List<string> findings)
        {
            if (!Directory.Exists(dir))
            {
                findings.Add(dir + ": required folder is missing or cannot be read");
                return;
            }
            Inspect(dir, allowCreate, findings);

            Queue<string> pending = new Queue<string>();
            pending.Enqueue(dir);
            int visited = 0;
            while (pending.Count > 0)
            {
                string current = pending.Dequeue();
                // visited counts folders taken from the queue, the top one included, not files;
                // past 20000 folders the walk ends with one finding and the rest go unchecked.
                if (++visited > 20000)
                {
                    findings.Add(dir + ": too many entries to verify; refusing rather than guessing");
                    return;
                }

                string[] entries;
                try
                {
                    // Only one level is listed per folder; deeper folders arrive through the
                    // queue, keeping the walk breadth first without recursion.
                    entries = Directory.GetFileSystemEntries(current, "*", SearchOption.TopDirectoryOnly);
                }
                catch (Exception e)
                {
                    findings.Add(current + ": contents could not be listed (" + e.Message + ")");
                    continue;
                }

                foreach (string entry in entries)
                {
                    // The count before Inspect lets the link note below be added only when Inspect
                    // reported nothing for this entry.
                    int before = findings.Count;
                    Inspect(entry, false, findings);
                    bool isLink = false;
                    bool isDir = false;
                    try
                    {
                        // Attributes are read again to decide whether to descend; if this read
                        // fails the entry is neither queued nor noted.
                        FileAttributes attrs = File.GetAttributes(entry);
                        isLink = (attrs & FileAttributes.ReparsePoint) != 0;
                        isDir = (attrs & FileAttributes.Directory) != 0;
                    }
                    catch
                    {
                        continue;
                    }
                    // Links are never queued, so the walk does not leave the tree through a
                    // junction or symbolic link.
                    if (isDir && !isLink) pending.Enqueue(entry);
                    if (before == findings.Count && isLink)
                        findings.Add(entry + ": is a link and was not followed");
                }
            }
        }

        public static List<string> InspectOne(string path)
        {
            return InspectOne(path, false);
        }

        public static List<string> InspectOne(string path, bool allowCreate)
        {
            List<string> findings = new List<string>();
            Inspect(path, allowCreate, findings);
            return findings;
        }

        /// <summary>
        /// Looser test for the folder that holds the store: only an untrusted owner or an untrusted
        /// grant of delete, delete-children, change-permissions or take-ownership is reported, so
        /// write or create rights alone pass. Any exception ends the check with one finding.
        /// </summary>
        public static List<string> InspectParent(string dir)
        {
            List<string> findings = new List<string>();
            try
            {
                FileAttributes attrs = File.GetAttributes(dir);
                if ((attrs & FileAttributes.ReparsePoint) != 0 || (attrs & FileAttributes.Directory) == 0)
                {
                    findings.Add(dir + ": is a link, or not a folder");
                    return findings;
                }

                DirectorySecurity security = new DirectoryInfo(dir).GetAccessControl();
                IdentityReference ownerRef = security.GetOwner(typeof(SecurityIdentifier));
                // A missing owner becomes the empty string, which IsTrusted rejects, so it is
                // reported with an empty owner name.
                string owner = ownerRef != null ? ownerRef.Value : "";
                if (!IsTrusted(owner))
                    findings.Add(dir + ": owned by " + owner);

                foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    // InheritOnly rules are skipped because they grant nothing on this folder
                    // itself.
                    if (rule.AccessControlType != AccessControlType.Allow || (rule.PropagationFlags & PropagationFlags.InheritOnly) != 0) continue;
                    string sid = rule.IdentityReference.Value;
                    if (!IsTrusted(sid) && (rule.FileSystemRights & (FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete
                        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership)) != 0)
                    {
                        findings.Add(dir + ": " + sid + " may remove or re-permission what is in it (" + rule.FileSystemRights + ")");
                    }
                }
            }
            catch (Exception e)
            {
                findings.Add(dir + ": could not be examined (" + e.Message + ")");
            }
            return findings;
        }

        /// <summary>
        /// Stricter walk: any allow rule for an untrusted SID is a finding whatever it grants, read
        /// access included. Files count toward the 20000 limit as well as folders, and hitting it
        /// stops the walk but still returns what was found.
        /// </summary>
        public static List<string> VerifyPrivate(string dir)
        {
            List<string> findings = new List<string>();
            Queue<string> pending = new Queue<string>();
            pending.Enqueue(dir);
            int visited = 0;
            while (pending.Count > 0)
            {
                string current = pending.Dequeue();
                if (++visited > 20000)
                {
                    findings.Add(dir + ": too many entries to verify");
                    break;
                }

                bool isDir;
                try
                {
                    FileAttributes attrs = File.GetAttributes(current);
                    if ((attrs & FileAttributes.ReparsePoint) != 0)
                    {
                        findings.Add(current + ": is a link");
                        continue;
                    }
                    isDir = (attrs & FileAttributes.Directory) != 0;

                    CommonObjectSecurity security;
                    if (isDir) security = new DirectoryInfo(current).GetAccessControl();
                    else security = new FileInfo(current).GetAccessControl();

                    foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                    {
                        if (rule.AccessControlType != AccessControlType.Allow) continue;
                        string sid = rule.IdentityReference.Value;
                        if (!IsTrusted(sid))
                            findings.Add(current + ": " + sid + " has access (" + rule.FileSystemRights + ")");
                    }
                }
                catch (Exception e)
                {
                    // A path whose attributes or ACL cannot be read is reported and, if a folder,
                    // its contents are not listed.
                    findings.Add(current + ": could not be examined (" + e.Message + ")");
                    continue;
                }

                if (isDir)
                {
                    try
                    {
                        // Children are queued unchecked; each is examined when it is dequeued.
                        foreach (string entry in Directory.GetFileSystemEntries(current, "*", SearchOption.TopDirectoryOnly))
                            pending.Enqueue(entry);
                    }
                    catch (Exception e)
                    {
                        findings.Add(current + ": contents could not be listed (" + e.Message + ")");
                    }
                }
            }
            return findings;
        }

        /// <summary>
        /// Root and QueueDir are checked alone, not their contents; RequestsDir and QueueDir are
        /// the only folders whose own create rights may go to untrusted SIDs, and entries below
        /// RequestsDir are still held to allowCreate false.
        /// </summary>
        public static List<string> Verify(Store store)
        {
            List<string> findings = new List<string>();
            Inspect(store.Root, false, findings);
            InspectTree(store.JobsDir, false, findings);
            InspectTree(store.BackupsDir, false, findings);
            InspectTree(store.RuntimeDir, false, findings);
            InspectTree(store.StateDir, false, findings);
            InspectTree(store.RequestsDir, true, findings);
            Inspect(store.QueueDir, true, findings);
            InspectTree(store.ResultsDir, false, findings);
            return findings;
        }
    }
}
