using System.Runtime.InteropServices;

namespace Evlera.Helper
{
    /// <summary>
    /// One cheap, LOCAL look at a path. Read only.
    ///
    /// GetFileAttributesW answers presence, which is what this is for.
    /// </summary>
    internal static class Fs
    {
        /// <summary>
        /// GetFileAttributesW returns this all-ones value only on failure, so any other result
        /// means the path exists, whatever its attributes.
        /// </summary>
        const uint INVALID_FILE_ATTRIBUTES = 0xFFFFFFFF;
        const int ERROR_FILE_NOT_FOUND = 2;
        const int ERROR_PATH_NOT_FOUND = 3;

        /// <summary>
        /// SetLastError = true is what lets Marshal.GetLastWin32Error below report this call's own
        /// error rather than one left by a later call.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint GetFileAttributesW(string path);

        /// <summary>
        /// Presence is a THREE-way answer, and `Absent` is not the same as
        /// "cannot look". A path can be momentarily unreadable because another
        /// process holds it, or because the store is temporarily offline; those
        /// are not "the item is missing".
        /// </summary>
        public enum Presence
        {
            /// <summary>GetFileAttributes succeeded - the path exists.</summary>
            Present,
            /// <summary>The OS answered FILE_NOT_FOUND or PATH_NOT_FOUND for this path.</summary>
            Absent,
            /// <summary>Access denied, sharing violation, store offline: inconclusive.</summary>
            Unknown
        }

        /// <summary>
        /// Probes a path and classifies failure. GetLastError maps to:
        ///   Present  - success.
        ///   Absent   - ERROR_FILE_NOT_FOUND (2), ERROR_PATH_NOT_FOUND (3).
        ///   Unknown  - anything else (access denied, sharing violation, device
        ///              not ready, offline, ...).
        /// </summary>
        public static Presence Probe(string path)
        {
            if (GetFileAttributesW(path) != INVALID_FILE_ATTRIBUTES) return Presence.Present;
            int err = Marshal.GetLastWin32Error();
            if (err == ERROR_FILE_NOT_FOUND || err == ERROR_PATH_NOT_FOUND)
                return Presence.Absent;
            // A caller must not treat Unknown as missing. Only the two not-found codes ever
            // produce Absent.
            return Presence.Unknown;
        }
    }
}
