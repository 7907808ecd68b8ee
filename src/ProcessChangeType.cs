/*
 * Tells whether a reported process change is a start or an end.
 */
namespace ReLauncher
{
    internal enum ProcessChangeType
    {
        Started,
        Stopped
    }
}
