/*
 * The shape of the settings system's Changed event: the values before, the values after, and what
 * the change costs to apply.
 */
namespace VsRtx.Settings;

/// <summary>Handles a settings change that matters to the engine.</summary>
public delegate void RtxSettingsChangedHandler(RtxSettings before, RtxSettings after, ApplyKind kind);
