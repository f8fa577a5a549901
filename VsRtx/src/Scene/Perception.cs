/*
 * Builds the perception fields of the native frame from the game's shader uniforms. Any value can
 * be replaced by a forced value parsed once from VS_RTX_PERCEPTION, and most are then scaled by a
 * per-effect percentage from the settings. A chosen TestEffect is applied last and overwrites the
 * scaled values, so test effects ignore both the percentages and the forced values. CloudFade is a
 * separate static helper that turns fog density into a cloud fade factor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Vintagestory.API.Client;
using VsRtx.Settings;

namespace VsRtx.Scene;

/// <summary>
/// Carries the game's perception effects into the traced frame, each scaled by the player's share for it,
/// with optional forced values from the environment and test effects from the settings.
/// </summary>
internal sealed class Perception
{
    /// <summary>
    /// The PerceptionEffectId value for which PerceptionEffectIntensity is read as intoxication.
    /// </summary>
    private const int DrunkEffectId = 2;
    private const double ClockWrapSeconds = 10000d;
    private const float EverydayFogDensity = 0.01f;

    private readonly ICoreClientAPI api;
    /// <summary>
    /// Parsed once when the object is built, so later changes to the variable are not seen.
    /// </summary>
    private readonly Dictionary<string, float> forced = Parse(Environment.GetEnvironmentVariable("VS_RTX_PERCEPTION"));

    public Perception(ICoreClientAPI api)
    {
        this.api = api;
    }

    public void Fill(ref LiveNative.Frame frame, RtxSettings settings)
    {
        DefaultShaderUniforms uniforms = api.Render.ShaderUniforms;
        bool drunk = uniforms.PerceptionEffectId == DrunkEffectId;
        // Waviness and world warp share PerceptionWarpPercent. Sepia below uses the damage
        // percentage, and DamageSide can be forced but is never scaled.
        frame.GlitchWaviness = Forced("waviness", uniforms.GlitchWaviness) * Share(settings.PerceptionWarpPercent);
        frame.WorldWarp = Forced("warp", uniforms.GlobalWorldWarp) * Share(settings.PerceptionWarpPercent);
        frame.GlitchStrength = Forced("glitch", uniforms.GlitchStrength) * Share(settings.PerceptionRustPercent);
        // Intensity counts only while the drunk effect is active, but a forced "intoxication"
        // value applies even when it is not.
        frame.Intoxication = Forced("intoxication", drunk ? uniforms.PerceptionEffectIntensity : 0f) * Share(settings.PerceptionDrunkPercent);
        frame.Psychedelic = Forced("psychedelic", uniforms.PsychedelicStrength) * Share(settings.PerceptionPsychedelicPercent);
        frame.Frost = Forced("frost", uniforms.FrostVignetting) * Share(settings.PerceptionFrostPercent);
        frame.DamageVignetting = Forced("damage", uniforms.DamageVignetting) * Share(settings.PerceptionDamagePercent);
        frame.DamageSide = Forced("side", uniforms.DamageVignettingSide);
        frame.ExtraSepia = Forced("sepia", uniforms.ExtraSepia) * Share(settings.PerceptionDamagePercent);
        // Elapsed in-world seconds, wrapped at 10000 to keep the float small. For example,
        // 12,345,000 ms gives 12345 s, which wraps to 2345.
        frame.PerceptionTime = (float)(api.InWorldEllapsedMilliseconds / 1000d % ClockWrapSeconds);

        switch (settings.TestEffect)
        {
            case TestEffect.NightVision:
                frame.NightVision = 1f;
                return;
            case TestEffect.TemporalGlitch:
                frame.GlitchWaviness = 1f;
                frame.GlitchStrength = 1f;
                // The temporal glitch test also thickens and tints the fog, but only when weather
                // is on.
                StormFog(ref frame, settings);
                return;
            case TestEffect.BentSpace:
                frame.GlitchWaviness = 1f;
                return;
            case TestEffect.Rust:
                frame.GlitchStrength = 1f;
                return;
            case TestEffect.Drunk:
                frame.Intoxication = 1f;
                return;
            case TestEffect.Frost:
                frame.Frost = 1f;
                return;
            case TestEffect.Psychedelic:
                frame.Psychedelic = 1f;
                return;
            case TestEffect.Damage:
                frame.DamageVignetting = 1.2f;
                frame.DamageSide = 0f;
                return;
            case TestEffect.LowHealth:
                frame.ExtraSepia = 1f;
                return;
            default:
                return;
        }
    }

    private static void StormFog(ref LiveNative.Frame frame, RtxSettings settings)
    {
        if (frame.WeatherEnabled == 0)
        {
            return;
        }

        // Fog density is raised to at least 0.05 scaled by FogDensityPercent and is never lowered.
        // At 50% the floor is 0.025.
        frame.FogDensity = Math.Max(frame.FogDensity, 0.05f * settings.FogDensityPercent / 100f);
        frame.FogColourR = 0.1746f;
        frame.FogColourG = 0.0742f;
        frame.FogColourB = 0.0307f;
        frame.FogMurk = 0.53f;
    }

    /// <summary>
    /// The fade is 0 up to the everyday density of 0.01 and rises towards 1 above it. The temporal
    /// glitch and rust test effects set a density floor of 0.05, which gives 1 - e^-10, almost 1. A
    /// density of 0.014 gives 1 - e^-1, about 0.63. share is only ever 0 or 1, so squaring it
    /// changes nothing.
    /// </summary>
    public static float CloudFade(RtxSettings settings, float fogDensity)
    {
        bool storm = settings.TestEffect is TestEffect.TemporalGlitch or TestEffect.Rust;
        float share = storm ? 1f : 0f;
        float density = Math.Max(fogDensity, 0.05f * share * share);
        return 1f - MathF.Exp(-250f * Math.Max(0f, density - EverydayFogDensity));
    }

    private float Forced(string name, float value)
    {
        return forced.TryGetValue(name, out float forcedValue) ? forcedValue : value;
    }

    /// <summary>
    /// Clamps before dividing, so 150 gives 1, -5 gives 0 and 40 gives 0.4.
    /// </summary>
    private static float Share(int percent)
    {
        return Math.Clamp(percent, 0, 100) / 100f;
    }

    /// <summary>
    /// Reads comma-separated name=value pairs such as "warp=0.5, glitch = 1". Names are
    /// case-insensitive and numbers are read in invariant culture. Entries without '=' or with a
    /// number that does not parse are skipped, and a repeated name keeps its last value.
    /// </summary>
    private static Dictionary<string, float> Parse(string? text)
    {
        Dictionary<string, float> values = new(StringComparer.OrdinalIgnoreCase);
        foreach (string entry in (text ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] pair = entry.Split('=', 2, StringSplitOptions.TrimEntries);
            if (pair.Length == 2 && float.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                values[pair[0]] = value;
            }
        }

        return values;
    }
}
