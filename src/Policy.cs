using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Evlera.Helper
{
    /// <summary>
    /// What may be hidden.
    ///
    /// The boundary is per USER: only the desktop and the Start-menu folder of a
    /// per-user item belong to the requesting user, and redirected paths are read from
    /// that user's OWN hive (HKU\&lt;sid&gt;\...\User Shell Folders), never
    /// from a string the requester supplied. The machine-wide folders are taken
    /// from the environment.
    ///
    /// This list is a SAFEGUARD, not a defence: whoever can talk to this endpoint
    /// is running code as the user it wants to hurt.
    /// </summary>
    internal static class Policy
    {
        /// <summary>What is hidden is always a shortcut, so the scope cannot widen by accident.</summary>
        static readonly string[] ShortcutExtensions = { ".lnk", ".url" };

        /// <summary>
        /// One permitted root. Kind is the text IsAllowed hands back as evidence of which rule
        /// matched.
        /// </summary>
        internal struct Location
        {
            public string Path;
            public string Kind;     // desktop | userStartMenu | commonStartMenu | commonDesktop
        }

        /// <summary>
        /// The roots a request may hide under. Derived, not configured.
        /// </summary>
        public static List<Location> AllowedRoots(string requesterHome)
        {
            List<Location> roots = new List<Location>();
            // With no home there are no roots at all, not even machine-wide ones, so IsAllowed
            // refuses every path.
            if (string.IsNullOrEmpty(requesterHome)) return roots;
            // A trailing backslash would double the separator in Path.Combine and in the later
            // "home\" prefix tests. For example, "C:\Users\a\" becomes "C:\Users\a".
            string home = requesterHome.TrimEnd('\\');

            roots.Add(new Location { Path = Path.Combine(home, "Desktop"), Kind = "desktop" });
            roots.Add(new Location { Path = Path.Combine(home, "AppData\\Roaming\\Microsoft\\Windows\\Start Menu"), Kind = "userStartMenu" });

            // THIS user's redirected folders, read from their own hive. Only a
            // redirection that stays inside the profile and looks like an ordinary
            // redirection target is accepted.
            foreach (string p in RedirectedFolders(home, "Desktop"))
                if (IsPlausibleRedirect(p, home)) roots.Add(new Location { Path = p, Kind = "desktop" });
            // A Start Menu redirection must pass the same checks as a Desktop one.
            foreach (string p in RedirectedFolders(home, "Start Menu"))
                if (IsPlausibleRedirect(p, home)) roots.Add(new Location { Path = p, Kind = "userStartMenu" });

            // Machine-wide folders, from the environment - constants for a given
            // machine, so not requester input.
            string cmn = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);
            // An empty folder path is skipped. IsAllowed would skip an empty root anyway.
            if (!string.IsNullOrEmpty(cmn)) roots.Add(new Location { Path = cmn, Kind = "commonStartMenu" });
            string cdesk = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            if (!string.IsNullOrEmpty(cdesk)) roots.Add(new Location { Path = cdesk, Kind = "commonDesktop" });

            return roots;
        }

        /// <summary>
        /// Is candidate the profile itself or inside it?
        /// </summary>
        /// <param name="candidate">Where a known folder points, as read from the requester's own hive.</param>
        /// <param name="home">The requester's own profile.</param>
        static bool IsInsideProfile(string candidate, string home)
        {
            string c = Paths.NormalizeForCompare(candidate);
            string h = Paths.NormalizeForCompare(home);
            return c.Length > 0 && h.Length > 0 &&
                   (c == h || c.StartsWith(h + "\\", StringComparison.Ordinal));
        }

        /// <summary>
        /// Is this somewhere the folder can plausibly have been redirected to?
        ///
        /// "Inside the profile" alone is not enough: it would accept AppData
        /// and the bare profile root. Neither is accepted here.
        /// </summary>
        static bool IsPlausibleRedirect(string candidate, string home)
        {
            if (!IsInsideProfile(candidate, home)) return false;
            string c = Paths.NormalizeForCompare(candidate);
            string h = Paths.NormalizeForCompare(home);
            if (c == h) return false;                                   // the whole profile: not a redirection
            string rel = c.Substring(h.Length).TrimStart('\\');
            if (rel.Length == 0) return false;
            // The lowercase literals here and below match only if NormalizeForCompare yields
            // lowercase text. AppData itself and anything beneath it are both refused.
            if (rel.StartsWith("appdata\\", StringComparison.Ordinal) || rel == "appdata") return false;
            // A redirected folder is nested at least two levels under the profile;
            // a single level directly under it is refused.
            string[] seg = rel.Split('\\');
            // "onedrive" alone is one segment and is refused. "onedrive\desktop" is two and may
            // pass.
            if (seg.Length < 2) return false;
            // The first level under the profile must be a cloud-storage area.
            string area = seg[0];
            // The first segment must start with "onedrive" or contain one of the other names
            // anywhere in it.
            return area.StartsWith("onedrive", StringComparison.Ordinal)
                || area.Contains("dropbox") || area.Contains("google drive")
                || area.Contains("box") || area.Contains("nextcloud");
        }

        /// <summary>
        /// The Desktop or Start-menu folder THIS user is redirected to, read from
        /// that user's OWN hive: the live hive first, then the NTUSER.DAT file
        /// for a user who is not signed in.
        /// </summary>
        /// <param name="home">The profile directory, without a trailing backslash.</param>
        /// <param name="which">Desktop | Start Menu</param>
        static IEnumerable<string> RedirectedFolders(string home, string which)
        {
            // A profile with no SID in ProfileList gets no redirected roots, only the defaults.
            string sid = SidForHome(home);
            if (sid == null) yield break;

            // Any value other than "Desktop" reads the Start Menu entry.
            string shellName = which == "Desktop" ? "Desktop" : "Start Menu";
            string raw = ReadShellFolder(sid, home, shellName);
            if (string.IsNullOrEmpty(raw)) yield break;

            // Only %USERPROFILE% is expanded, and with the requester's home. The value was read
            // unexpanded, so the helper's own profile never leaks in.
            string v = raw.Replace("%USERPROFILE%", home);
            // Any other variable would need that user's environment. The redirect is dropped
            // rather than guessed.
            if (v.IndexOf('%') >= 0) yield break;     // still unexpanded: cannot place it safely
            yield return v;
        }

        static string ReadShellFolder(string sid, string home, string valueName)
        {
            // The live hive first: the user may be signed in right now.
            try
            {
                // HKU\<sid> exists only while that user's hive is loaded. Otherwise this is null
                // and the file below is tried.
                using (RegistryKey loaded = Registry.Users.OpenSubKey(
                    sid + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders"))
                {
                    if (loaded != null)
                    {
                        // DoNotExpandEnvironmentNames keeps %USERPROFILE% literal for
                        // RedirectedFolders to expand with the requester's home.
                        string v = loaded.GetValue(valueName, null,
                            RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                        // An empty or non-string value also falls through to the hive file.
                        if (!string.IsNullOrEmpty(v)) return v;
                    }
                }
            }
            catch { /* fall through to the hive file */ }

            // The user is not signed in, so their hive is ordinary file data: load it.
            string ntuser = Path.Combine(home, "NTUSER.DAT");
            // No hive file means no redirection is reported.
            if (!File.Exists(ntuser)) return null;

            // A random mount name keeps concurrent runs, or a mount left loaded by an earlier run,
            // from colliding.
            string mount = "EvleraTmp_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // On any nonzero exit, including RunReg's -1, nothing was mounted, so the method
            // returns before the finally that unloads.
            if (RunReg("load \"HKU\\" + mount + "\" \"" + ntuser + "\"") != 0) return null;
            try
            {
                using (RegistryKey k = Registry.Users.OpenSubKey(
                    mount + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders"))
                {
                    // Returning here still runs the finally, so the mounted hive is unloaded.
                    if (k == null) return null;
                    return k.GetValue(valueName, null,
                        RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                }
            }
            catch { return null; }
            finally
            {
                // Release the RegistryKey objects' handles before unloading, then give
                // the finalizers a chance to run so nothing is left holding the key open.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // The unload's exit code is ignored. If it fails, the hive stays mounted under its
                // random name.
                RunReg("unload \"HKU\\" + mount + "\"");
            }
        }

        static int RunReg(string args)
        {
            // Any failure to start or wait on reg.exe becomes -1, which callers treat like any
            // other nonzero exit.
            try
            {
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo("reg.exe", args);
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;
                using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi))
                {
                    // Only the exit code is used. The redirected output is read and discarded.
                    p.StandardOutput.ReadToEnd();
                    p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch { return -1; }
        }

        /// <summary>
        /// The SID owning a profile directory, looked up in ProfileList by comparing
        /// each ProfileImagePath with the directory after normalisation.
        /// </summary>
        static string SidForHome(string home)
        {
            try
            {
                using (RegistryKey pl = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
                {
                    if (pl == null) return null;
                    foreach (string sid in pl.GetSubKeyNames())
                    {
                        using (RegistryKey k = pl.OpenSubKey(sid))
                        {
                            string ip = k == null ? null : k.GetValue("ProfileImagePath") as string;
                            // Both sides are normalised, and the first matching subkey wins.
                            if (ip != null && Paths.NormalizeForCompare(ip) == Paths.NormalizeForCompare(home))
                                return sid;
                        }
                    }
                }
            }
            catch { }
            // An unmatched profile and any registry error both end here as null.
            return null;
        }

        /// <summary>
        /// Is a request allowed to hide this path? Returns the MATCHED ROOT'S KIND so
        /// the caller can write it in the result - evidence of which rule applied.
        /// </summary>
        public static bool IsAllowed(string canonicalPath, IEnumerable<Location> roots,
            out string locationKind, out string reason)
        {
            locationKind = "";
            reason = "";
            if (string.IsNullOrEmpty(canonicalPath)) { reason = "empty"; return false; }

            // The extension test ignores case, so ".LNK" passes, while "a.lnk.exe" yields ".exe"
            // and is refused.
            string ext = Path.GetExtension(canonicalPath);
            bool isShortcut = false;
            foreach (string s in ShortcutExtensions)
                if (string.Equals(ext, s, StringComparison.OrdinalIgnoreCase)) { isShortcut = true; break; }
            if (!isShortcut) { reason = "not a shortcut (" + ext + ")"; return false; }

            // A CHILD OF an allowed folder, never the folder itself.
            string candidate = Paths.NormalizeForCompare(canonicalPath);
            foreach (Location root in roots)
            {
                string r = Paths.NormalizeForCompare(root.Path);
                if (r.Length == 0) continue;
                // A root is never its own child, even if its name ends in a shortcut extension.
                if (candidate == r) continue;                                  // the folder itself
                if (!candidate.StartsWith(r + "\\", StringComparison.Ordinal)) continue;
                // The first matching root wins, so the order of AllowedRoots decides Kind if roots
                // overlap.
                locationKind = root.Kind;
                return true;
            }
            reason = "outside the allowed folders";
            return false;
        }
    }
}
