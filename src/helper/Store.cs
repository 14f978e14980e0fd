using System.Security.AccessControl;
using System.Security.Principal;

namespace Evlera.Helper
{
    /// <summary>Whether something is there, when asked.</summary>
    internal enum Presence { Present, Absent, Unknown }

    internal enum QueueOpen { Ok, Busy, Invalid }
}
