namespace Evlera.Helper
{
    /// <summary>Outcome of reading a result or intake record.</summary>
    internal enum Lookup { Absent, Found, Untrusted, Unknown }
}
