/*
 * Holds the outcome of undoing a stale unpack, where a failure alone still counts as a change.
 */
namespace VsRtx.Settings;

// What undoing a stale unpack did: the paths put back, and each path that could not be,
// with why.
public sealed record UnpackRepairResult(
    IReadOnlyList<string> Restored,
    IReadOnlyList<(string Path, string Why)> Failed)
{
    public bool Changed => Restored.Count > 0 || Failed.Count > 0;
}
