using System;
using System.Collections.Generic;

namespace Evlera.Helper
{
    /// <summary>
    /// One unit the client would like the helper to carry out.
    /// </summary>
    internal sealed class RequestBody
    {
        public int SchemaVersion = 1;
        public string Method = "move";
        /// <summary>
        /// Left unset, these strings stay empty rather than null.
        /// </summary>
        public string ReqId = "";
        public string Action = "";
        public string JobId = "";
        public string RestoreAt = "";
        /// <summary>
        /// Starts as an empty list, so a body built without items enumerates to nothing.
        /// </summary>
        public List<string> Items = new List<string>();
    }
}
