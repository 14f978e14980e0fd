/*
 * Registers, deletes and inspects tasks in the Task Scheduler's root folder through its late-bound
 * COM interface, and checks a registered task against an expected shape. Query gathers a task's
 * presence, enabled state, next-run status, XML definition and security descriptor into a
 * TaskInfo. Verify compares that TaskInfo with a TaskSpec and the expected program path and
 * returns readable problems, with an empty list when nothing differs. SddlFor builds the
 * descriptor passed to Register, and Verify accepts the entries it grants. Each scheduler call
 * creates and releases its own COM objects, so calls share no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Xml;

namespace Evlera.Helper
{
    /// <summary>
    /// State stays Unknown until Query decides; the other fields are filled only when the task was
    /// found and read.
    /// </summary>
    internal sealed class TaskInfo
    {
        public bool Enabled;
        public bool HasNextRun;
        public Fs.Presence State = Fs.Presence.Unknown;
        public string Error = "";
        public string Xml = "";
        public string Sddl = "";
    }

    /// <summary>
    /// Policy defaults to the value Verify assumes when the XML has no MultipleInstancesPolicy
    /// element, so an omitted element matches a default spec.
    /// </summary>
    internal sealed class TaskSpec
    {
        public bool InteractiveMayRun;
        public bool NeedsNextRun;
        public string Name = "";
        public string Arguments = "";
        public string Policy = "IgnoreNew";
    }

    internal static class Tasks
    {
        /// <summary>
        /// DACL with full access for Builtin Administrators and SYSTEM, plus generic read and
        /// execute for interactive users when InteractiveMayRun is set. It carries no owner part.
        /// </summary>
        public static string SddlFor(TaskSpec spec)
        {
            return "D:(A;;FA;;;BA)(A;;FA;;;SY)" + (spec.InteractiveMayRun ? "(A;;GRGX;;;IU)" : "");
        }

        /// <summary>
        /// Late binding wraps a COM error in TargetInvocationException, which is why callers unwrap
        /// it before reading the HRESULT.
        /// </summary>
        private static object Call(object o, string name, params object[] args)
        {
            return o.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, o, args, CultureInfo.InvariantCulture);
        }
        private static object Get(object o, string name)
        {
            return o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, null, CultureInfo.InvariantCulture);
        }

        private static int HResultOf(Exception ex)
        {
            if (ex is TargetInvocationException tie && tie.InnerException != null) ex = tie.InnerException;
            return ex.HResult;
        }

        /// <summary>
        /// Connects with no server or credentials given, opens the root folder and registers the
        /// XML under name to run as SYSTEM with the given descriptor. Any failure returns false,
        /// with error holding the message followed by the HRESULT as eight hex digits, e.g.
        /// "(0x80070002)". The finally block releases the task first, then the folder, then the
        /// service; objects never created are still null and are skipped.
        /// </summary>
        public static bool Register(string name, string xml, string sddl, out string error)
        {
            error = "";
            bool done;
            object svc = null, folder = null, task = null;
            try
            {
                var t = Type.GetTypeFromProgID("Schedule.Service");
                if (t == null) { error = "the scheduler interface is not available"; return false; }
                svc = Activator.CreateInstance(t);
                Call(svc, "Connect", Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                folder = Call(svc, "GetFolder", "\\");
                task = Call(folder, "RegisterTask", name, xml, 6, "SYSTEM", null, 5, sddl);
                done = true;
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException tie && tie.InnerException != null) ex = tie.InnerException;
                error = ex.Message + " (0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture) + ")";
                done = false;
            }
            finally
            {
                foreach (var o in new object[] { task, folder, svc })
                    if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
            }
            return done;
        }

        /// <summary>
        /// Uses the same connection steps as Register and returns any failure as false, with the
        /// message and HRESULT in error.
        /// </summary>
        public static bool Delete(string name, out string error)
        {
            error = "";
            bool done;
            object svc = null, folder = null;
            try
            {
                var t = Type.GetTypeFromProgID("Schedule.Service");
                if (t == null) { error = "the scheduler interface is not available"; return false; }
                svc = Activator.CreateInstance(t);
                Call(svc, "Connect", Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                folder = Call(svc, "GetFolder", "\\");
                Call(folder, "DeleteTask", name, 0);
                done = true;
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException tie && tie.InnerException != null) ex = tie.InnerException;
                error = ex.Message + " (0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture) + ")";
                done = false;
            }
            finally
            {
                foreach (var o in new object[] { folder, svc })
                    if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
            }
            return done;
        }

        private const int HR_FILE_NOT_FOUND = unchecked((int)0x80070002);
        private const int HR_PATH_NOT_FOUND = unchecked((int)0x80070003);
        private const int OWNER_AND_DACL = 5;

        /// <summary>
        /// Has three outcomes. GetTask failing with file or path not found gives Absent. A full
        /// read gives Present. Any other failure sets Error and leaves State Unknown, including a
        /// failure while reading a task that was found. COM objects are released in finally on
        /// every path, early returns included.
        /// </summary>
        public static TaskInfo Query(string name)
        {
            var info = new TaskInfo();
            object svc = null, folder = null, task = null;
            try
            {
                var t = Type.GetTypeFromProgID("Schedule.Service");
                if (t == null) { info.Error = "the scheduler interface is not available"; return info; }
                svc = Activator.CreateInstance(t);
                Call(svc, "Connect", Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                folder = Call(svc, "GetFolder", "\\");
                try
                {
                    task = Call(folder, "GetTask", name);
                }
                catch (Exception e)
                {
                    int code = HResultOf(e);
                    if (code == HR_FILE_NOT_FOUND || code == HR_PATH_NOT_FOUND)
                    {
                        info.State = Fs.Presence.Absent;
                        return info;
                    }
                    info.Error = "lookup failed (0x" + code.ToString("X8", CultureInfo.InvariantCulture) + ")";
                    return info;
                }
                info.Xml = Convert.ToString(Get(task, "Xml"), CultureInfo.InvariantCulture) ?? "";
                info.Enabled = Convert.ToBoolean(Get(task, "Enabled"), CultureInfo.InvariantCulture);
                info.Sddl = Convert.ToString(Call(task, "GetSecurityDescriptor", OWNER_AND_DACL), CultureInfo.InvariantCulture) ?? "";
                // A missing or unconvertible next run time counts as none, as does any date in
                // year 2000 or earlier.
                try
                {
                    DateTime next = Convert.ToDateTime(Get(task, "NextRunTime"), CultureInfo.InvariantCulture);
                    info.HasNextRun = next.Year > 2000;
                }
                catch { info.HasNextRun = false; }
                info.State = Fs.Presence.Present;
                return info;
            }
            catch (Exception e)
            {
                info.State = Fs.Presence.Unknown;
                info.Error = "could not be read (0x" + HResultOf(e).ToString("X8", CultureInfo.InvariantCulture) + ")";
                return info;
            }
            finally
            {
                foreach (var o in new object[] { task, folder, svc })
                    if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
            }
        }

        private const string TaskNs = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        private const int RunAndReadMask = unchecked((int)0xA01200A9);
        private const string Admins = "S-1-5-32-544";
        private const string LocalSystem = "S-1-5-18";
        private const string Interactive = "S-1-5-4";

        /// <summary>
        /// Collects every mismatch instead of stopping at the first, except when the task is not
        /// Present, where that one reason is returned at once. A definition that fails to parse
        /// adds one problem, and the permission checks still run.
        /// </summary>
        public static List<string> Verify(TaskInfo info, TaskSpec spec, string exe)
        {
            var problems = new List<string>();
            if (info.State != Fs.Presence.Present)
            {
                problems.Add(info.State == Fs.Presence.Absent ? "not registered" : "cannot be examined: " + info.Error);
                return problems;
            }
            if (!info.Enabled) problems.Add("disabled");
            if (spec.NeedsNextRun && !info.HasNextRun) problems.Add("has no next run");

            try
            {
                // With a null resolver, loading never fetches an external resource named in the
                // definition.
                var doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(info.Xml);
                var ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("t", TaskNs);
                XmlNode actions = doc.SelectSingleNode("/t:Task/t:Actions", ns);
                // Only element children count, so comments or whitespace do not change the total;
                // two actions of any kind, or one non-Exec action, are reported.
                var execs = new List<XmlNode>();
                if (actions != null)
                    foreach (XmlNode n in actions.ChildNodes)
                        if (n.NodeType == XmlNodeType.Element) execs.Add(n);
                if (execs.Count != 1 || execs[0].LocalName != "Exec")
                    problems.Add("does not have exactly one program to run");
                else
                {
                    // Whitespace and surrounding quotes are removed before the case-insensitive
                    // path comparison, so "C:\App\run.exe" in quotes matches C:\App\run.exe.
                    // Arguments are only trimmed and must match exactly, case included.
                    string cmd = (execs[0].SelectSingleNode("t:Command", ns)?.InnerText ?? "").Trim().Trim('"');
                    string args = (execs[0].SelectSingleNode("t:Arguments", ns)?.InnerText ?? "").Trim();
                    if (!string.Equals(cmd, exe, StringComparison.OrdinalIgnoreCase))
                        problems.Add("runs a different program: " + cmd);
                    if (!string.Equals(args, spec.Arguments, StringComparison.Ordinal))
                        problems.Add("runs with different arguments: " + args);
                    if (execs[0].SelectSingleNode("t:WorkingDirectory", ns) != null)
                        problems.Add("sets a working directory");
                }

                XmlNodeList principals = doc.SelectNodes("/t:Task/t:Principals/t:Principal", ns);
                if (principals == null || principals.Count != 1)
                    problems.Add("does not have exactly one account to run as");
                else
                {
                    // UserId may be the SID or either account name. A missing UserId becomes an
                    // empty string and is reported.
                    string user = (principals[0].SelectSingleNode("t:UserId", ns)?.InnerText ?? "").Trim();
                    if (user != LocalSystem && !user.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase) &&
                        !user.Equals(@"NT AUTHORITY\SYSTEM", StringComparison.OrdinalIgnoreCase))
                        problems.Add("does not run as SYSTEM: " + user);
                }

                // Missing settings fall back to IgnoreNew for the policy and to true for Enabled
                // and AllowStartOnDemand.
                string policy = (doc.SelectSingleNode("/t:Task/t:Settings/t:MultipleInstancesPolicy", ns)?.InnerText ?? "IgnoreNew").Trim();
                if (!string.Equals(policy, spec.Policy, StringComparison.Ordinal))
                    problems.Add("instances policy is " + policy + ", not " + spec.Policy);
                if (!(doc.SelectSingleNode("/t:Task/t:Settings/t:Enabled", ns)?.InnerText ?? "true").Trim().Equals("true", StringComparison.OrdinalIgnoreCase))
                    problems.Add("disabled in its settings");
                if (!(doc.SelectSingleNode("/t:Task/t:Settings/t:AllowStartOnDemand", ns)?.InnerText ?? "true").Trim().Equals("true", StringComparison.OrdinalIgnoreCase))
                    problems.Add("may not be started on request");
            }
            catch (Exception ex) { problems.Add("its definition cannot be parsed: " + ex.GetType().Name); }

            try
            {
                // The owner must be Administrators or SYSTEM, and a null DACL is reported. Every
                // entry must be an allow entry that applies to the task itself; other entries are
                // reported and skipped.
                var sd = new RawSecurityDescriptor(info.Sddl);
                string owner = sd.Owner?.Value ?? "";
                if (owner != Admins && owner != LocalSystem) problems.Add("owned by " + (owner.Length == 0 ? "nobody" : owner));
                if (sd.DiscretionaryAcl == null)
                    problems.Add("has no access list (everyone may change it)");
                else
                {
                    bool interactiveRuns = false;
                    foreach (var ace in sd.DiscretionaryAcl)
                    {
                        if (!(ace is CommonAce c)) { problems.Add("has an access entry of an unexpected kind"); continue; }
                        if (c.AceQualifier != AceQualifier.AccessAllowed) { problems.Add("has a deny or audit entry, which is not what was registered"); continue; }
                        if ((c.AceFlags & AceFlags.InheritOnly) != 0) { problems.Add("has an entry that does not apply to the task itself (inherit-only)"); continue; }
                        string sid = c.SecurityIdentifier.Value;
                        // Computed for every entry but used only for the interactive one. It holds
                        // when the mask has all bits of 0x1200A9, both bits of 0xA0000000, or bit
                        // 0x10000000.
                        bool runAndRead = (c.AccessMask & 0x1200A9) == 0x1200A9 || (c.AccessMask & unchecked((int)0xA0000000)) == unchecked((int)0xA0000000) || (c.AccessMask & 0x10000000) != 0;
                        if (sid == Admins || sid == LocalSystem) continue;
                        // The interactive entry passes only when InteractiveMayRun is set and its
                        // mask has no bit outside RunAndReadMask. For example, 0xA0000000 passes
                        // and counts as a run right, while 0xE0000000 sets 0x40000000 outside the
                        // mask and is reported below with its hex mask.
                        if (spec.InteractiveMayRun && sid == Interactive && (c.AccessMask & ~RunAndReadMask) == 0)
                        { if (runAndRead) interactiveRuns = true; continue; }
                        problems.Add("grants 0x" + c.AccessMask.ToString("X", CultureInfo.InvariantCulture) + " to " + sid);
                    }
                    // Several interactive entries are accepted as long as one carries the run
                    // right; an empty DACL fails here when interactive runs are expected.
                    if (spec.InteractiveMayRun && !interactiveRuns) problems.Add("logged-on users may not start it");
                }
            }
            catch (Exception ex) { problems.Add("its permissions cannot be parsed: " + ex.GetType().Name); }

            return problems;
        }
    }
}
