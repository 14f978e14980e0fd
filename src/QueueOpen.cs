/*
 * Queue-entry open result: Busy is left for later, Invalid is refused or removed.
 */
namespace Evlera.Helper
{
    internal enum QueueOpen { Ok, Busy, Invalid }
}
