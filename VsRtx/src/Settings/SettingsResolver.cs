/*
 * Turns a player's settings into ones the device can run by repeatedly copying an immutable record
 * with `with`, adding a note each time a choice cannot be met. Order matters: ray tracing comes
 * first, then the upscaler retreat, and only then frame generation and the particle layer, which
 * both test the upscaler that survived. Brightness defaults come last, so the white levels derive
 * from the final peak. An unmet choice never throws; only null arguments do.
 */
using System;
using System.Collections.Generic;

namespace VsRtx.Settings;

/// A settings document that can take effect, with what had to be changed and the reasons, named to the player, for the
/// start log, the startup page and anyone reading why a feature is missing.
public sealed record ResolvedSettings(RtxSettings Effective, IReadOnlyList<string> Notes);

/// Checks choices against what the renderer said the device can do, and returns one that can take effect.
public static class SettingsResolver
{
    /// What to use in HDR when the display did not say how bright it can go.
    public const float FallbackPeakNits = 1000f;

    /// <summary>
    /// Zero stands for an automatic budget, so 0 reads "automatic" and 8 reads "8 million
    /// vertices".
    /// </summary>
    private static string BudgetText(int millions) => millions == 0 ? Tr.Get("automatic") : Tr.Format("{0} million vertices", millions);

    public static ResolvedSettings Resolve(RtxSettings settings, RendererCapabilities capabilities)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(capabilities);
        var notes = new List<string>();
        // Every later check reads and rewrites this normalised copy, never the settings passed in.
        var effective = SettingsRules.Normalise(settings);

        // Only a choice to trace rays is switched off; a device that cannot trace leaves an
        // already-off choice without a note.
        if (effective.RayTracing && !capabilities.RayTracing.Available)
        {
            notes.Add(Tr.Format("Ray tracing is off: {0}", capabilities.RayTracing.Reason));
            effective = effective with { RayTracing = false };
        }

        var wanted = effective.Upscaler;
        // Tries the wanted upscaler and then each weaker one until one is available, and the loop
        // always settles because Off comes last and is always available. For example, wanting Ray
        // Reconstruction where only Super Resolution works notes that Ray Reconstruction is not
        // available, then adds "Using DLSS Super Resolution instead".
        foreach (var upscaler in RetreatFrom(wanted))
        {
            var availability = capabilities.For(upscaler);
            if (availability.Available)
            {
                // No note is added when the first choice works, so a fully supported setting
                // resolves with an empty list.
                if (upscaler != wanted) notes.Add(Tr.Format("Using {0} instead", Describe(upscaler)));
                effective = effective with { Upscaler = upscaler };
                break;
            }

            notes.Add(Tr.Format("{0} is not available: {1}", Describe(upscaler), availability.Reason));
        }

        // Frame generation needs the renderer to offer it this Start, and an upscaler to build on.
        if (effective.FrameGeneration == FrameGeneration.Fsr3)
        {
            // The three checks run in order and the first that fails turns frame generation off,
            // so the player sees one reason, not all of them.
            if (!capabilities.FrameGenerationFsr3.Available)
            {
                notes.Add(Tr.Format("Frame generation is off: {0}", capabilities.FrameGenerationFsr3.Reason));
                effective = effective with { FrameGeneration = FrameGeneration.Off };
            }
            else if (capabilities.FrameGenerationNeedsRestart)
            {
                notes.Add(Tr.Get("Frame generation starts with the next start of the game: it was off when this one started"));
                effective = effective with { FrameGeneration = FrameGeneration.Off };
            }
            else if (effective.Upscaler == Upscaler.Off)
            {
                notes.Add(Tr.Get("Frame generation is off: it needs DLSS Ray Reconstruction or DLSS Super Resolution"));
                effective = effective with { FrameGeneration = FrameGeneration.Off };
            }
        }
        else if (effective.FrameGeneration >= FrameGeneration.DlssX2)
        {
            // Every frame generation value ordered at or above DlssX2 takes this path, checked
            // like FSR 3 and then against the pacing limit.
            if (!capabilities.FrameGenerationDlss.Available)
            {
                notes.Add(Tr.Format("Frame generation is off: {0}", capabilities.FrameGenerationDlss.Reason));
                effective = effective with { FrameGeneration = FrameGeneration.Off };
            }
            else if (capabilities.FrameGenerationDlssNeedsRestart)
            {
                notes.Add(Tr.Get("DLSS Frame Generation starts with the next start of the game: it was off when this one started"));
                effective = effective with { FrameGeneration = FrameGeneration.Off };
            }
            else if (effective.Upscaler == Upscaler.Off)
            {
                notes.Add(Tr.Get("Frame generation is off: it needs DLSS Ray Reconstruction or DLSS Super Resolution"));
                effective = effective with { FrameGeneration = FrameGeneration.Off };
            }
            else if (capabilities.FrameGenerationDlssMaxMultiplier >= 2 &&
                     (int)effective.FrameGeneration > capabilities.FrameGenerationDlssMaxMultiplier)
            {
                // A card that cannot pace more frames evenly is held to the most it can.
                var evenest = (FrameGeneration)capabilities.FrameGenerationDlssMaxMultiplier;
                // The cast reads each DLSS value's number as its multiplier: with a limit of 3, a
                // choice numbered 4 is lowered to the value numbered 3. A limit below 2 leaves the
                // choice alone.
                notes.Add(Tr.Format(
                    "DLSS {0}x is the most this card and display can pace evenly: more shows frames unevenly",
                    capabilities.FrameGenerationDlssMaxMultiplier));
                effective = effective with { FrameGeneration = evenest };
            }
        }

        // The particle layer is a DLSS Ray Reconstruction input: without DLSS RR there is no composite to merge it into.
        if (effective.ParticleLayer && effective.Upscaler != Upscaler.DlssRayReconstruction)
        {
            // Runs after the upscaler retreat, so a layer chosen with Ray Reconstruction is still
            // dropped when the device only allowed Super Resolution.
            notes.Add(Tr.Get("Particles are path traced: their own layer needs DLSS Ray Reconstruction"));
            effective = effective with { ParticleLayer = false };
        }

        // The geometry budget is fixed for this Start: a different choice takes effect with the next world.
        if (capabilities.SceneVertexMillions > 0 && effective.SceneVertexMillions != capabilities.SceneVertexMillions)
        {
            // Only a fixed budget above zero overrides the choice. A Start built with 8 and a
            // choice of 0 keeps 8 now and notes that automatic follows with the next world.
            notes.Add(Tr.Format("The geometry budget is {0} until the next world is loaded, then {1}",
                                BudgetText(capabilities.SceneVertexMillions), BudgetText(effective.SceneVertexMillions)));
            effective = effective with { SceneVertexMillions = capabilities.SceneVertexMillions };
        }

        // Only automatic output falls back, to ForceSdr; any other HDR choice passes through
        // unchanged.
        if (effective.HdrOutput == HdrOutput.Auto && !capabilities.Hdr.Available)
        {
            notes.Add(Tr.Format("HDR is off: {0}", capabilities.Hdr.Reason));
            effective = effective with { HdrOutput = HdrOutput.ForceSdr };
        }

        // A brightness the user left unset is filled before the renderer reads it.
        if (effective.PeakNits == 0f)
            effective = effective with { PeakNits = capabilities.DisplayPeakNits > 0f ? capabilities.DisplayPeakNits : FallbackPeakNits };
        // Zero means unset. Both white levels come from the peak already settled above, so these
        // steps must stay after the peak is filled.
        if (effective.PaperWhiteNits == 0f)
            effective = effective with { PaperWhiteNits = SettingsRules.WhiteFromPeak(effective.PeakNits) };
        if (effective.UiWhiteNits == 0f)
            effective = effective with { UiWhiteNits = SettingsRules.WhiteFromPeak(effective.PeakNits) };

        // The notes keep the order in which the checks ran.
        return new ResolvedSettings(effective, notes);
    }

    /// The order to retreat in: DLSS Ray Reconstruction, then DLSS Super Resolution, then no upscaler.
    private static IEnumerable<Upscaler> RetreatFrom(Upscaler wanted)
    {
        // Wanting Ray Reconstruction yields it, Super Resolution and Off; wanting Super Resolution
        // yields it and Off; wanting Off yields only Off.
        if (wanted == Upscaler.DlssRayReconstruction) yield return Upscaler.DlssRayReconstruction;
        if (wanted != Upscaler.Off) yield return Upscaler.DlssSuperResolution;
        yield return Upscaler.Off;
    }

    /// <summary>
    /// Names used inside the notes; anything but the two DLSS upscalers is described as no
    /// upscaler.
    /// </summary>
    private static string Describe(Upscaler upscaler) => upscaler switch
    {
        Upscaler.DlssRayReconstruction => Tr.Get("DLSS Ray Reconstruction"),
        Upscaler.DlssSuperResolution => Tr.Get("DLSS Super Resolution"),
        _ => Tr.Get("no upscaler"),
    };
}
