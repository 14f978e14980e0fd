using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using N = Evlera.Helper.Paths.Native;

namespace Evlera.Helper
{
    /// <summary>
    /// Opens what the helper touches by handle, never through a link, and confirms
    /// that the handle names the path that was asked for before anything is done
    /// through it.
    /// </summary>
    internal static class PathGuard
    {
        /// <summary>
        /// Pins every folder from the volume root down to <paramref name="path"/>: each
        /// is opened by handle without following a link and without sharing delete,
        /// so none can be deleted, renamed or replaced while held. Every handle goes
        /// into <paramref name="pins"/>, which the caller disposes.
        /// </summary>
        public static bool HoldChain(string path, string expected, List<SafeFileHandle> pins, out string why)
        {
            why = "";
            string root = Path.GetPathRoot(path);
            if (string.IsNullOrEmpty(root)) { why = path + ": has no volume root"; return false; }
            string current = root;
            List<string> chain = new List<string> { root };
            foreach (string part in path.Substring(root.Length).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                current = Path.Combine(current, part);
                chain.Add(current);
            }

            SafeFileHandle h = null;
            foreach (string folder in chain)
            {
                h = N.CreateFileW(folder, N.FILE_READ_DATA | N.FILE_READ_ATTRIBUTES, N.FILE_SHARE_READ | N.FILE_SHARE_WRITE,
                    IntPtr.Zero, N.OPEN_EXISTING, N.FILE_FLAG_BACKUP_SEMANTICS | N.FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
                if (h.IsInvalid)
                {
                    why = folder + ": cannot be held (error " + Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture) + ")";
                    h.Dispose();
                    return false;
                }
                pins.Add(h);
                N.BY_HANDLE_FILE_INFORMATION info;
                if (!N.GetFileInformationByHandle(h.DangerousGetHandle(), out info)
                    || (info.FileAttributes & N.FILE_ATTRIBUTE_DIRECTORY) == 0
                    || (info.FileAttributes & N.FILE_ATTRIBUTE_REPARSE_POINT) != 0)
                {
                    why = folder + ": is a link, or not a folder";
                    return false;
                }
            }
            string final = Paths.FinalPathOfHandle(h.DangerousGetHandle());
            if (final == null || Paths.NormalizeForCompare(final) != Paths.NormalizeForCompare(expected))
            {
                why = path + ": is not where its name says (" + (final ?? "unknown") + ")";
                return false;
            }
            return true;
        }

        /// <summary>
        /// A shortcut the policy allows, opened by handle without following a link and
        /// confirmed to be that very file: not a link, not a folder, one name only.
        /// With <paramref name="requireFile"/> the file is held with no sharing at all
        /// and its attributes may be changed through the handle (the attribute method);
        /// without, others may still read it and it may be deleted through the handle
        /// (the move method). Null, with the reason, when refused.
        /// </summary>
        public static HeldFile OpenVerified(string path, IEnumerable<Policy.Location> roots, out string reason, bool requireFile)
        {
            string kind;
            if (!Policy.IsAllowed(path, roots, out kind, out reason)) return null;

            SafeFileHandle h = N.CreateFileW(path, N.GENERIC_READ | (requireFile ? N.FILE_WRITE_ATTRIBUTES : N.DELETE),
                requireFile ? 0u : N.FILE_SHARE_READ, IntPtr.Zero, N.OPEN_EXISTING, N.FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
            if (h.IsInvalid)
            {
                reason = "cannot be opened (error " + Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture) + ")";
                h.Dispose();
                return null;
            }
            HeldFile held = new HeldFile(h);
            N.BY_HANDLE_FILE_INFORMATION info;
            string final = null;
            if (!N.GetFileInformationByHandle(h.DangerousGetHandle(), out info)) reason = "cannot be examined";
            else if ((info.FileAttributes & N.FILE_ATTRIBUTE_REPARSE_POINT) != 0) reason = "is a link";
            else if ((info.FileAttributes & N.FILE_ATTRIBUTE_DIRECTORY) != 0) reason = "is a folder";
            else if (info.NumberOfLinks != 1) reason = "has more than one name";
            else if ((final = Paths.FinalPathOfHandle(h.DangerousGetHandle())) == null
                || Paths.NormalizeForCompare(final) != Paths.NormalizeForCompare(path)) reason = "is not where its name says";
            else if (Policy.IsAllowed(final, roots, out kind, out reason))
            {
                held.Stream = new FileStream(h, FileAccess.Read);
                held.Length = held.Stream.Length;
                held.FinalPath = final;
                held.Kind = kind;
                held.Attributes = info.FileAttributes;
                return held;
            }
            held.Dispose();
            return null;
        }

        /// <summary>
        /// The folder <paramref name="destPath"/> goes into, opened by handle without
        /// following a link and held so it cannot be renamed: at or under an allowed
        /// root, and confirmed to be where its name says. Null, with why, otherwise.
        /// </summary>
        public static HeldFolder OpenVerifiedParent(string destPath, IEnumerable<Policy.Location> roots, out string why)
        {
            why = "";
            string parent = Path.GetDirectoryName(destPath);
            string p = Paths.NormalizeForCompare(parent);
            bool allowed = false;
            foreach (Policy.Location root in roots)
            {
                string r = Paths.NormalizeForCompare(root.Path);
                if (r.Length > 0 && (p == r || p.StartsWith(r + "\\", StringComparison.Ordinal))) allowed = true;
            }
            if (!allowed) { why = "outside the allowed folders"; return null; }

            SafeFileHandle h = N.CreateFileW(parent, N.FILE_LIST_DIRECTORY | N.FILE_ADD_FILE | N.FILE_TRAVERSE | N.FILE_READ_ATTRIBUTES | N.SYNCHRONIZE,
                N.FILE_SHARE_READ | N.FILE_SHARE_WRITE, IntPtr.Zero, N.OPEN_EXISTING,
                N.FILE_FLAG_BACKUP_SEMANTICS | N.FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
            if (h.IsInvalid)
            {
                why = "cannot be opened (error " + Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture) + ")";
                h.Dispose();
                return null;
            }
            N.BY_HANDLE_FILE_INFORMATION info;
            string final = null;
            if (!N.GetFileInformationByHandle(h.DangerousGetHandle(), out info)
                || (info.FileAttributes & N.FILE_ATTRIBUTE_DIRECTORY) == 0
                || (info.FileAttributes & N.FILE_ATTRIBUTE_REPARSE_POINT) != 0) why = "is a link, or not a folder";
            else if ((final = Paths.FinalPathOfHandle(h.DangerousGetHandle())) == null
                || Paths.NormalizeForCompare(final) != p) why = "is not where its name says";
            else return new HeldFolder { Handle = h, FinalPath = final };
            h.Dispose();
            return null;
        }

        internal sealed class HeldFile : IDisposable
        {
            readonly SafeFileHandle _h;
            public FileStream Stream;
            public long Length;
            public string FinalPath = "";
            public string Kind = "";
            public uint Attributes;

            internal HeldFile(SafeFileHandle h) { _h = h; }

            /// <summary>
            /// Sets or clears the hidden attribute through the handle, then reads the
            /// attributes back: <paramref name="verified"/> when they could be read.
            /// </summary>
            public bool TrySetHidden(bool hidden, out uint after, out bool verified, out string error)
            {
                error = null;
                uint wanted = hidden ? Attributes | N.FILE_ATTRIBUTE_HIDDEN : Attributes & ~N.FILE_ATTRIBUTE_HIDDEN;
                // All times 0 leaves them as they are; so would attributes 0, hence NORMAL.
                N.FILE_BASIC_INFO basic = new N.FILE_BASIC_INFO { FileAttributes = wanted == 0 ? N.FILE_ATTRIBUTE_NORMAL : wanted };
                bool set = N.SetFileInformationByHandle(_h.DangerousGetHandle(), N.FileBasicInfo, ref basic, (uint)Marshal.SizeOf(typeof(N.FILE_BASIC_INFO)));
                if (!set) error = "error " + Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture);
                N.BY_HANDLE_FILE_INFORMATION info;
                verified = N.GetFileInformationByHandle(_h.DangerousGetHandle(), out info);
                after = verified ? info.FileAttributes : 0;
                return set;
            }

            /// <summary>Marks the file for deletion through this handle; the error text, or null.</summary>
            public string DeleteThroughHandle()
            {
                N.FILE_DISPOSITION_INFO info = new N.FILE_DISPOSITION_INFO { DeleteFile = 1 };
                if (N.SetFileInformationByHandle(_h.DangerousGetHandle(), N.FileDispositionInfo, ref info, (uint)Marshal.SizeOf(typeof(N.FILE_DISPOSITION_INFO))))
                    return null;
                return "error " + Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture);
            }

            public void Dispose()
            {
                if (Stream != null) Stream.Dispose();
                _h.Dispose();
            }
        }

        internal sealed class HeldFolder : IDisposable
        {
            public SafeFileHandle Handle;
            public string FinalPath = "";
            public void Dispose() { Handle.Dispose(); }
        }
    }

    /// <summary>
    /// Creates a file inside a held folder, relative to its handle, so that the
    /// folder cannot be swapped between its check and the create.
    /// </summary>
    internal static class RelativeCreate
    {
        const uint FILE_CREATE = 2;
        const uint FILE_SYNCHRONOUS_IO_NONALERT = 0x20;
        const uint FILE_NON_DIRECTORY_FILE = 0x40;
        const uint FILE_OPEN_REPARSE_POINT = 0x00200000;
        const uint OBJ_CASE_INSENSITIVE = 0x40;

        [StructLayout(LayoutKind.Sequential)]
        struct UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct IO_STATUS_BLOCK
        {
            public IntPtr Status;
            public IntPtr Information;
        }

        [DllImport("ntdll.dll")]
        static extern int NtCreateFile(out IntPtr handle, uint access, ref OBJECT_ATTRIBUTES attributes, out IO_STATUS_BLOCK status,
            IntPtr allocationSize, uint fileAttributes, uint share, uint disposition, uint options, IntPtr eaBuffer, uint eaLength);

        [DllImport("ntdll.dll")]
        static extern uint RtlNtStatusToDosError(int status);

        /// <summary>
        /// Creates <paramref name="name"/> in the folder (FILE_CREATE: nothing that
        /// exists is replaced, no link is followed) and copies <paramref name="src"/>
        /// into it. The error text, or null.
        /// </summary>
        public static string CreateAndWrite(SafeFileHandle folderHandle, string name, Stream src)
        {
            UNICODE_STRING us = new UNICODE_STRING
            {
                Length = (ushort)(name.Length * 2),
                MaximumLength = (ushort)(name.Length * 2 + 2),
                Buffer = Marshal.StringToHGlobalUni(name)
            };
            IntPtr objectName = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UNICODE_STRING)));
            try
            {
                Marshal.StructureToPtr(us, objectName, false);
                OBJECT_ATTRIBUTES oa = new OBJECT_ATTRIBUTES
                {
                    Length = Marshal.SizeOf(typeof(OBJECT_ATTRIBUTES)),
                    RootDirectory = folderHandle.DangerousGetHandle(),
                    ObjectName = objectName,
                    Attributes = OBJ_CASE_INSENSITIVE
                };
                IntPtr h;
                IO_STATUS_BLOCK io;
                int status = NtCreateFile(out h, Paths.Native.GENERIC_WRITE | Paths.Native.SYNCHRONIZE, ref oa, out io, IntPtr.Zero,
                    Paths.Native.FILE_ATTRIBUTE_NORMAL, 0, FILE_CREATE,
                    FILE_NON_DIRECTORY_FILE | FILE_SYNCHRONOUS_IO_NONALERT | FILE_OPEN_REPARSE_POINT, IntPtr.Zero, 0);
                if (status < 0)
                    return "cannot create " + name + ": status 0x" + status.ToString("X8", CultureInfo.InvariantCulture)
                        + " (error " + RtlNtStatusToDosError(status).ToString(CultureInfo.InvariantCulture) + ")";
                using (FileStream dst = new FileStream(new SafeFileHandle(h, true), FileAccess.Write))
                    src.CopyTo(dst);
                return null;
            }
            catch (Exception e) { return e.Message; }
            finally
            {
                Marshal.FreeHGlobal(objectName);
                Marshal.FreeHGlobal(us.Buffer);
            }
        }
    }
}
