/*
 * Gives each test a store of its own under a uniquely named temp folder, with the log and the
 * store's seal log writing into that folder, and a 32-byte key file unless withKey is false.
 * Dispose deletes the whole folder.
 */
using System;
using System.IO;
using Evlera.Helper;

namespace Evlera.Helper.Tests
{
    /// <summary>A store in a fresh temporary folder, with its log and, unless asked otherwise, a record key.</summary>
    internal sealed class TempStore : IDisposable
    {
        public readonly Store Store;
        public readonly Log Log;

        public TempStore(bool withKey = true)
        {
            string root = Path.Combine(Path.GetTempPath(), "evlera-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Store = new Store(root);
            Log = new Log(root, "test", "test");
            Store.SealLog = Log;
            if (withKey) File.WriteAllBytes(Seal.KeyPath(Store), new byte[32] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32 });
        }

        public string LogText()
        {
            string p = Path.Combine(Store.Root, "helper-log.jsonl");
            // Empty when no log line has been written yet, so Contains checks fail rather than
            // throw.
            return File.Exists(p) ? File.ReadAllText(p) : "";
        }

        public void Dispose()
        {
            // Errors are ignored so that a file still held open does not fail a test that passed.
            try { Directory.Delete(Store.Root, true); } catch { }
        }
    }
}
