using System;

namespace Evlera.Helper
{
    /// <summary>
    /// Every number that used to be a hidden local at one call site, so a test can
    /// point at the value and a caller cannot disagree with another about it.
    /// </summary>
    internal static class Limits
    {
        /// <summary>
        /// The largest request.json body accepted, in UTF-8 bytes.
        /// A real request is a job id, a list of paths and a timestamp.
        /// </summary>
        public const int MaxRequestBytes = 64 * 1024;

        /// <summary>
        /// The largest number of paths one request may ask the helper to move. A
        /// caller-supplied count is how a hostile client would make one run last
        /// arbitrarily long on the user's account.
        /// </summary>
        public const int MaxItems = 128;

        /// <summary>The most one request may copy, across all its paths, before it is refused whole.</summary>
        public const long MaxRequestCopyBytes = 16L * 1024 * 1024;

        /// <summary>What one helper run may copy in total, however many requests it serves.</summary>
        public const long MaxRunCopyBytes = 64L * 1024 * 1024;

        /// <summary>How many requests one run may serve before it stops and leaves the rest for the next.</summary>
        public const int MaxRequestsPerRun = 64;

        /// <summary>How many requests a timer-started run may serve.</summary>
        public const int MaxRequestsPerTimerRun = 16;

        /// <summary>Wall-clock bound for one run.</summary>
        public const int MaxRunSeconds = 240;

        /// <summary>Wall-clock bound for a timer-started run.</summary>
        public const int MaxTimerRunSeconds = 60;

        /// <summary>How many names one pass over the queue directory will consider, however many it contains.</summary>
        public const int MaxQueueScan = 1024;

        /// <summary>How many finished results are kept before the oldest are deleted.</summary>
        public const int MaxKeptResults = 512;

        /// <summary>
        /// How many finished IDENTITIES the helper remembers - more than
        /// <see cref="MaxKeptResults"/>, so a retry finds its answer for longer
        /// than the result itself is kept. The cap is an abuse guard.
        /// </summary>
        public const int MaxKeptIntakes = 4096;
        /// <summary>
        /// Identities outlive results by count and by time: 30 days here against ResultLifetime's
        /// 7, and 4096 against 512.
        /// </summary>
        public static readonly TimeSpan IntakeLifetime = TimeSpan.FromDays(30);

        /// <summary>
        /// Ten minutes, far shorter than either lifetime below.
        /// </summary>
        public static readonly TimeSpan RetryWindow   = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Seven days, shorter than IntakeLifetime, so a remembered identity can outlast the result
        /// it answered.
        /// </summary>
        public static readonly TimeSpan ResultLifetime = TimeSpan.FromDays(7);
    }
}
