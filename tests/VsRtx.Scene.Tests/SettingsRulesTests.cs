/*
 * The settings rules: what Normalise corrects and reports, what each preset pushes, what a change
 * costs, and what the resolver turns off on a machine that cannot do it.
 */
using VsRtx.Settings;
using Xunit;

namespace VsRtx.Scene.Tests;

/// <summary>
/// Normalise, ApplyPreset, Compare and Resolve are tested as pure functions of settings records.
/// </summary>
public sealed class SettingsRulesTests
{
    [Fact]
    public void NormaliseLeavesDefaultsAloneAndCorrectsTheRest()
    {
        // said collects one line for each correction Normalise reports.
        var said = new List<string>();
        // The defaults are the High preset: a zero enum member that High doesn't push would demote it.
        Assert.Equal(RtxSettings.Defaults, SettingsRules.Normalise(RtxSettings.Defaults, said));
        Assert.Empty(said);

        // Every field is broken a different way: too low, too high, NaN, an unknown enum value and
        // a null string.
        var broken = RtxSettings.Defaults with
        {
            Version = 0, MaxBounces = 99, FarTerrainDistance = 3000, CloudHeight = -90, PeakNits = 50,
            ExposureBiasStops = float.NaN, TorchKelvin = 0, FireKelvin = 500, Upscaler = (Upscaler)99,
            FrameGeneration = (FrameGeneration)9, UpdateCheckedAt = null!,
        };
        var fixedUp = SettingsRules.Normalise(broken, said);
        // Version 0 becomes 16, and each out-of-range number is clamped to its nearest bound: 3000
        // to 2560, -90 to -80, 50 to 80 and 500 to 1000. NaN becomes 0, while a TorchKelvin of 0
        // is kept.
        Assert.Equal((16, 8, 2560, -80, 80f, 0f, 0, 1000), (fixedUp.Version, fixedUp.MaxBounces, fixedUp.FarTerrainDistance,
            fixedUp.CloudHeight, fixedUp.PeakNits, fixedUp.ExposureBiasStops, fixedUp.TorchKelvin, fixedUp.FireKelvin));
        Assert.Equal((Upscaler.DlssRayReconstruction, FrameGeneration.Off, ""), (fixedUp.Upscaler, fixedUp.FrameGeneration, fixedUp.UpdateCheckedAt));
        Assert.Contains("MaxBounces: 99 is outside 1 to 8, now 8", said);
        Assert.Contains("Upscaler: 99 is not a known value, now DlssRayReconstruction", said);
        Assert.Contains("ExposureBiasStops: not a number, now 0", said);
        // MaxBounces 8 is not what High pushes, so the preset turns Custom; the snap itself says nothing.
        Assert.Equal(QualityPreset.Custom, fixedUp.Preset);
        Assert.Contains("Preset: High did not match the values beside it, now Custom", said);
        Assert.DoesNotContain(said, s => s.StartsWith("FarTerrainDistance", StringComparison.Ordinal));
        var again = new List<string>();
        // Normalise is idempotent: running it on its own output changes nothing and says nothing.
        Assert.Equal(fixedUp, SettingsRules.Normalise(fixedUp, again));
        Assert.Empty(again);
    }

    [Fact]
    public void EveryPresetSurvivesNormaliseAndCustomChangesNothing()
    {
        var start = RtxSettings.Defaults with { DlssMode = DlssMode.Dlaa, Preset = QualityPreset.Custom };
        foreach (var preset in new[] { QualityPreset.Low, QualityPreset.Medium, QualityPreset.High, QualityPreset.Ultra })
        {
            var pushed = SettingsRules.ApplyPreset(start, preset);
            // Each preset's values already pass Normalise unchanged, so applying a preset never
            // turns it into Custom.
            Assert.Equal(pushed, SettingsRules.Normalise(pushed));
            Assert.Equal((preset, DlssMode.Dlaa), (pushed.Preset, pushed.DlssMode));
        }
        var low = SettingsRules.ApplyPreset(start, QualityPreset.Low);
        Assert.Equal((1, FoliageRays.CameraAndShadows, false, BounceRate.Half), (low.MaxBounces, low.FoliageRays, low.Fog, low.BounceRate));
        Assert.Equal(start, SettingsRules.ApplyPreset(start, QualityPreset.Custom));
        // An unknown preset value gives Custom rather than throwing.
        Assert.Equal(QualityPreset.Custom, SettingsRules.ApplyPreset(RtxSettings.Defaults, (QualityPreset)42).Preset);
    }

    [Fact]
    public void CompareReturnsTheWidestChange()
    {
        // Compare returns the costliest kind of change. Turning the renderer off outranks
        // rebuilding the swapchain, and that outranks the MaxBounces change beside it.
        var a = RtxSettings.Defaults;
        Assert.Equal(ApplyKind.None, SettingsRules.Compare(a, a with { }));
        Assert.Equal(ApplyKind.ToggleRenderer, SettingsRules.Compare(a, a with { RayTracing = false, HdrOutput = HdrOutput.ForceSdr }));
        Assert.Equal(ApplyKind.RebuildSwapchain, SettingsRules.Compare(a, a with { HdrOutput = HdrOutput.ForceSdr, MaxBounces = 1 }));
        Assert.Equal(ApplyKind.RebuildUpscaler, SettingsRules.Compare(a, a with { DlssMode = DlssMode.Quality }));
        var off = a with { Upscaler = Upscaler.Off };
        // A DlssMode change costs nothing while the upscaler is off.
        Assert.Equal(ApplyKind.None, SettingsRules.Compare(off, off with { DlssMode = DlssMode.Quality }));
        Assert.Equal(ApplyKind.NextFrame, SettingsRules.Compare(a, a with { ShineWoodPercent = 26 }));
        // Preset and SetupResultShown do not affect rendering.
        Assert.Equal(ApplyKind.None, SettingsRules.Compare(a, a with { Preset = QualityPreset.Custom, SetupResultShown = "x" }));
    }

    [Fact]
    public void ResolveRetreatsAndSaysWhy()
    {
        var wanted = RtxSettings.Defaults with { ParticleLayer = true, FrameGeneration = FrameGeneration.Dlss4x };
        // Every capability not set here keeps its default.
        var card = new RendererCapabilities
        {
            DlssRayReconstruction = Availability.No("old driver"), FrameGenerationDlss = Availability.Yes,
            FrameGenerationDlssMaxMultiplier = 3, Hdr = Availability.No("no HDR display"), DisplayPeakNits = 600,
        };
        var resolved = SettingsResolver.Resolve(wanted, card);
        var e = resolved.Effective;
        // Without Ray Reconstruction the upscaler falls back to Super Resolution, and the particle
        // layer is turned off. 4x frame generation drops to the card's limit of 3x, and missing
        // HDR forces SDR.
        Assert.Equal((Upscaler.DlssSuperResolution, FrameGeneration.Dlss3x, false, HdrOutput.ForceSdr),
            (e.Upscaler, e.FrameGeneration, e.ParticleLayer, e.HdrOutput));
        // PeakNits takes the display's 600; paper and UI white come out at 200.
        Assert.Equal((600f, 200f, 200f), (e.PeakNits, e.PaperWhiteNits, e.UiWhiteNits));
        // The notes come in a fixed order, one or two for each retreat.
        Assert.Equal(new[]
        {
            "DLSS Ray Reconstruction is not available: old driver", "Using DLSS Super Resolution instead",
            "DLSS 3x is the most this card and display can pace evenly: more shows frames unevenly",
            "Particles are path traced: their own layer needs DLSS Ray Reconstruction", "HDR is off: no HDR display",
        }, resolved.Notes);

        // Without an upscaler frame generation has nothing to build on; a card that cannot trace turns tracing off.
        var bare = SettingsResolver.Resolve(RtxSettings.Defaults with { Upscaler = Upscaler.Off, FrameGeneration = FrameGeneration.Fsr3 },
            new RendererCapabilities { RayTracing = Availability.No("no RT cores") }).Effective;
        // With no display peak given, PeakNits comes out as 1000.
        Assert.Equal((false, FrameGeneration.Off, 1000f), (bare.RayTracing, bare.FrameGeneration, bare.PeakNits));
    }
}
