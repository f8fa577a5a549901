/*
 * The engine the game runs, as the patcher's hooks tell it: untouched, patched by this version, or
 * patched by an older one.
 */
namespace VsRtx.Settings;

/// <summary>Which engine is running, read from the hooks in VintagestoryLib.dll.</summary>
public enum EngineKind
{
    /// <summary>No hooks: the game's own engine.</summary>
    Vanilla,
    /// <summary>Hooks of the version this build expects.</summary>
    Patched,
    /// <summary>Hooks of another version: the engine must be patched again.</summary>
    PatchedOutdated,
}
