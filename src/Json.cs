using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Web.Script.Serialization;

namespace Evlera.Helper
{
    /// <summary>
    /// The helper's JSON: log lines, job records, and the queue's requests, results
    /// and intake records. .NET Framework's own serializer, so the helper stays one file.
    /// Objects are written with their public fields named in camelCase, and read back
    /// whatever the case of the names.
    /// </summary>
    internal static class Json
    {
        static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }; }

        /// <summary>One JSON object on one line.</summary>
        public static string Line(IDictionary<string, object> fields) { return Serializer().Serialize(fields); }

        public static string FromRecord(JobRecord record) { return Write(record); }

        /// <summary>The record, or null for text that is not one.</summary>
        public static JobRecord ToRecord(string text) { return Read<JobRecord>(text); }

        public static string Write(object o) { return Serializer().Serialize(Fields(o)); }

        static object Fields(object o)
        {
            if (o == null || o is string || o.GetType().IsPrimitive) return o;
            if (o is IList list)
            {
                List<object> l = new List<object>();
                foreach (object x in list) l.Add(Fields(x));
                return l;
            }
            Dictionary<string, object> d = new Dictionary<string, object>();
            foreach (FieldInfo f in o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                d[char.ToLowerInvariant(f.Name[0]) + f.Name.Substring(1)] = Fields(f.GetValue(o));
            return d;
        }

        /// <summary>The object the text holds, or null when it is not a JSON object of that shape.</summary>
        public static T Read<T>(string text) where T : class
        {
            try { return Serializer().Deserialize<T>(text); }
            catch { return null; }
        }
    }
}
