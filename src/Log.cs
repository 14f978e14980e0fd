using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Evlera.Helper
{
    /// <summary>
    /// The helper's log: append-only JSON lines in helper-log.jsonl, each carrying
    /// the time, process id, helper version, mode and event name, plus the
    /// caller's own fields.
    ///
    /// A lost write is tolerable; the log is evidence, not control flow.
    ///
    /// After <see cref="ConsoleOnly"/> the lines go to standard error instead of
    /// the store.
    /// </summary>
    internal sealed class Log
    {
        readonly string _path;
        readonly string _version;
        readonly string _mode;
        bool _toConsoleOnly;

        public void ConsoleOnly() { _toConsoleOnly = true; }

        public Log(string root, string version, string mode)
        {
            _path = Path.Combine(root, "helper-log.jsonl");
            _version = version;
            _mode = mode;
        }

        public void Write(string ev, IDictionary<string, object> data)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["at"] = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
            d["pid"] = System.Diagnostics.Process.GetCurrentProcess().Id;
            d["version"] = _version;
            d["mode"] = _mode;
            d["event"] = ev;
            if (data != null) foreach (KeyValuePair<string, object> kv in data) d[kv.Key] = kv.Value;
            string line = Json.Line(d);

            // Handled here, once, rather than guarded at every call site: whether
            // this write may hit the store is a property of the run.
            if (_toConsoleOnly)
            {
                try { Console.Error.WriteLine(line); } catch { }
                return;
            }

            // up to 40 attempts, 25 ms apart, so a transient failure delays the line
            // rather than dropping it; if all 40 fail the line is lost, tolerably
            for (int attempt = 0; attempt < 40; attempt++)
            {
                try
                {
                    using (FileStream stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read))
                    using (StreamWriter w = new StreamWriter(stream, new UTF8Encoding(false)))
                        w.WriteLine(line);
                    return;
                }
                catch
                {
                    // The log is evidence, not control flow; a failed attempt must not end the run.
                    System.Threading.Thread.Sleep(25);
                }
            }
        }
    }
}
