/*
 * Turns whether hooks are present, and the engine version they report, into an engine kind.
 */
namespace VsRtx.Settings;

// Which engine the hooks the patcher adds to VintagestoryLib.dll imply. Pure, so the
// current-engine check can be tested.
public static class HookState
{
    public static EngineKind Classify(bool hooksPresent, int? engineVersion, int expected)
    {
        if (!hooksPresent)
        {
            return EngineKind.Vanilla;
        }
        // A missing version counts as 0, so it matches only when expected is 0.
        return engineVersion.GetValueOrDefault() == expected ? EngineKind.Patched : EngineKind.PatchedOutdated;
    }
}
