/*
 * Names what a settings change costs to put into effect, from nothing to switching the renderer.
 * SettingsRules.Compare picks one; the engine side acts on it.
 */
namespace VsRtx.Settings;

/// <summary>How a change of settings is applied, from the cheapest to the widest.</summary>
public enum ApplyKind
{
    /// <summary>Nothing that rendering reads has changed.</summary>
    None = 0,
    /// <summary>The same as <see cref="None"/>, under the name the settings system tests.</summary>
    Nothing = None,
    /// <summary>The next frame picks the change up.</summary>
    NextFrame = 1,
    /// <summary>The upscaler has to be made again.</summary>
    RebuildUpscaler = 2,
    /// <summary>The swapchain has to be made again, as for a change of HDR output.</summary>
    RebuildSwapchain = 3,
    /// <summary>Path tracing is switched on or off.</summary>
    ToggleRenderer = 4,
}
