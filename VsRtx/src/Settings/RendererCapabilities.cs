/*
 * Carries the renderer's answers for one Start into SettingsResolver.Resolve, which reads each
 * availability and its reason to switch choices off and write notes. Every feature defaults to
 * available except DLSS frame generation, which stays unavailable until the renderer sets it. The
 * restart flags, the multiplier limit, the vertex budget and the peak brightness default to false
 * or zero, which Resolve reads as no restart, no limit, no fixed budget and an unknown display.
 */
using System.Text.Json;
using OpenTK.Mathematics;

namespace VsRtx.Settings;

/// What the renderer can do this Start for each choice, with the reason to show where it cannot. The renderer owns
/// these answers: this record only carries them.
public sealed record RendererCapabilities
{
    /// Off when the card or driver cannot trace rays.
    public Availability RayTracing { get; init; } = Availability.Yes;

    /// DLSS Ray Reconstruction.
    public Availability DlssRayReconstruction { get; init; } = Availability.Yes;

    /// DLSS Super Resolution on its own.
    public Availability DlssSuperResolution { get; init; } = Availability.Yes;

    /// HDR output to the display. Where it is not available, automatic output falls back to SDR.
    public Availability Hdr { get; init; } = Availability.Yes;

    /// Frame generation with AMD's FSR 3.
    public Availability FrameGenerationFsr3 { get; init; } = Availability.Yes;

    /// FSR 3 frame generation was off when this Start began, so turning it on takes effect with the next Start.
    public bool FrameGenerationNeedsRestart { get; init; }

    /// DLSS frame generation. Not available until the renderer says otherwise.
    public Availability FrameGenerationDlss { get; init; } = Availability.No(Tr.Get("the renderer has not said"));

    /// DLSS frame generation was off when this Start began, so turning it on takes effect with the next Start.
    public bool FrameGenerationDlssNeedsRestart { get; init; }

    /// The most frames DLSS frame generation can pace evenly for each one traced, counting the one traced. Below two
    /// when it sets no limit.
    public int FrameGenerationDlssMaxMultiplier { get; init; }

    /// The geometry budget this Start was built with, in millions of vertices. Zero when it is not fixed.
    public int SceneVertexMillions { get; init; }

    /// <summary>
    /// The display's peak brightness in nits. Resolve uses it to fill an unset peak only when it is
    /// above zero, and otherwise takes FallbackPeakNits.
    /// </summary>
    public float DisplayPeakNits { get; init; }

    /// <summary>
    /// Only the two DLSS upscalers have stored answers. Any other value, Off included, counts as
    /// available, which makes sure the resolver's retreat always ends at no upscaler.
    /// </summary>
    public Availability For(Upscaler upscaler) =>
        upscaler switch
        {
            Upscaler.DlssRayReconstruction => DlssRayReconstruction,
            Upscaler.DlssSuperResolution => DlssSuperResolution,
            _ => Availability.Yes,
        };
}
