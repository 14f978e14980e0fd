using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Evlera.Helper
{
    /// <summary>Request ids, the job ids derived from them, and backup file names.</summary>
    internal static class Ids
    {
        /// <summary>A GUID in its 36-character 8-4-4-4-12 form, hex digits in either case.</summary>
        public static bool IsValidReqId(string s)
        {
            if (s == null || s.Length != 36) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (i == 8 || i == 13 || i == 18 || i == 23) { if (c != '-') return false; }
                else if (!Uri.IsHexDigit(c)) return false;
            }
            return true;
        }

        /// <summary>
        /// A hide's job id: derived from the request id, the same for any case of it,
        /// in the request id's own form and never equal to it.
        /// </summary>
        public static string DeriveJobId(string reqId)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Lowercasing first gives every case of one request id the same hash, and the
                // prefix keeps the hash from being a plain hash of the id.
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("evlera-job-1|" + (reqId ?? "").ToLowerInvariant()));
                byte[] g = new byte[16];
                Array.Copy(h, g, 16);
                // The first 16 hash bytes form the Guid, so the "D" result is 36 characters that
                // IsValidReqId accepts.
                return new Guid(g).ToString("D");
            }
        }

        /// <summary>The backup's name inside backups\&lt;jobId&gt;\: the index, then the shortcut's own name.</summary>
        public static string BackupFileName(int index, string originalPath)
        {
            string p = originalPath ?? "";
            // With no separator LastIndexOfAny returns -1, so the whole name is kept; index 7 with
            // "C:\x\a.lnk" gives "007-a.lnk".
            return index.ToString("D3", CultureInfo.InvariantCulture) + "-" + p.Substring(p.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        }
    }
}
