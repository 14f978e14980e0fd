/*
 * Named exit codes and request outcomes, distinct from the literal outcomes 20 to 22; the worker
 * retries a Busy outcome until the request's retry window passes.
 */
namespace Evlera.Helper
{
    internal static class ExitCodes
    {
        public const int Ok = 0;
        public const int BadArgument = 2;
        public const int NoRequest = 3;
        public const int Refused = 4;
        public const int BadRequest = 5;
        public const int ScheduleFailed = 6;
        public const int Partial = 7;
        public const int Declined = 8;
        public const int Busy = 9;
        public const int GateClosed = 10;
        public const int StoreNotTrusted = 11;
    }
}
