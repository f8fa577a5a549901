/*
 * Holds the allowed range of every numeric graphics option and turns a whole settings record into
 * a sensible one. Normalise clamps numbers, snaps stepped values and replaces unknown enum values,
 * reporting each change as a sentence; then it demotes a named preset to Custom if the values
 * beside it no longer match what ApplyPreset would push. ApplyPreset and the With helpers build
 * new records with the with-expression and never alter the one given, and WithMaxBounces and
 * WithDlssMode send their result back through Normalise. Compare ranks the difference between two
 * records, checking the costliest kinds of change first. A few pure helpers turn the cloud and
 * world curve percentages into distances in blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VsRtx.Settings;

/// <summary>
/// Everything about settings that is not bytes on a disk. The rules say what counts as a sensible
/// value, what a preset pushes, and which change needs what.
/// </summary>
/// <remarks>
/// Normalise is pure: it decides what a value of 99 becomes (8) without doing anything about the
/// 99. Applying it is the caller's job.
/// </remarks>
public static class SettingsRules
{
    /// <summary>
    /// Each Min/Max pair below is the inclusive range Normalise hands to ClampInt or ClampFloat for
    /// the option of the same name. A value outside the range is moved to the nearer end and
    /// reported.
    /// </summary>
    public const int MinBounces = 1;
    public const int MaxBounces = 8;
    /// <summary>
    /// Peak nits are only clamped when non-zero, so 0 keeps meaning "pick for me". A peak of 50
    /// becomes 80, and so does a negative peak, because only an exact 0 is let through.
    /// </summary>
    public const float MinPeakNits = 80f;
    public const float MaxPeakNits = 10000f;
    public const float MinWhiteNits = 80f;
    public const float MaxWhiteNits = 1000f;
    /// <summary>
    /// This is the ceiling WhiteFromPeak puts on its derived white. It sits well below
    /// MaxWhiteNits, which bounds a paper or UI white the user sets directly.
    /// </summary>
    public const float MaxWhiteFromPeakNits = 300f;

    /// <summary>
    /// A fog density below 10, including 0, becomes 10 and is reported.
    /// </summary>
    public const int MinFogDensityPercent = 10;

    /// <summary>
    /// OceanMeshLevels has no special zero, unlike the nits and scene vertices, so 0 becomes 3 and
    /// is reported.
    /// </summary>
    public const int MinOceanMeshLevels = 3;

    public const int MaxOceanMeshLevels = 6;
    public const int MaxFogDensityPercent = 400;
    public const int MinNormalStrengthPercent = 0;
    public const int MaxNormalStrengthPercent = 200;
    public const int MinGlassNormalStrengthPercent = 0;
    public const int MaxGlassNormalStrengthPercent = 200;
    public const int MinTranslucencyPercent = 0;
    public const int MaxTranslucencyPercent = 200;
    public const int MinShinePercent = 0;
    public const int MaxShinePercent = 100;
    public const int MinOceanFoamPercent = 0;
    public const int MaxOceanFoamPercent = 200;
    /// <summary>
    /// Water steps may go as high as 400 percent. The other material percentages around it stop at
    /// 100, 150 or 200.
    /// </summary>
    public const int MinWaterStepsPercent = 0;
    public const int MaxWaterStepsPercent = 400;
    public const int MinVanillaLookPercent = 0;
    public const int MaxVanillaLookPercent = 150;
    public const int MinVanillaSkyPercent = 0;
    public const int MaxVanillaSkyPercent = 100;
    public const int MinHighlightWhiteningPercent = 0;
    public const int MaxHighlightWhiteningPercent = 100;
    /// <summary>
    /// When an auto-exposure stop bound is not finite, it falls back to 0. Zero lies inside both
    /// the lowest (-4 to 4) and the highest (-6 to 3) range.
    /// </summary>
    public const float MinAutoExposureLowestStops = -4f;
    public const float MaxAutoExposureLowestStops = 4f;
    public const float MinAutoExposureHighestStops = -6f;
    public const float MaxAutoExposureHighestStops = 3f;
    /// <summary>
    /// Both AgX points fall back to RtxSettings.Defaults when they are not finite, rather than to
    /// 0. A 0 would lie outside both ranges, since the black point is always negative and the white
    /// point at least 1.
    /// </summary>
    public const float MinAgxBlackPointStops = -20f;
    public const float MaxAgxBlackPointStops = -4f;
    public const float MinAgxWhitePointStops = 1f;
    public const float MaxAgxWhitePointStops = 10f;
    public const int MinReduceHarshnessPercent = 0;
    public const int MaxReduceHarshnessPercent = 200;
    public const int MinAutoExposurePercent = 0;
    public const int MaxAutoExposurePercent = 100;
    /// <summary>
    /// A non-finite adaptation time falls back to the value in RtxSettings.Defaults. The 0 used for
    /// the stop bounds would sit below the 0.1 second minimum.
    /// </summary>
    public const float MinAutoExposureBrighterSeconds = 0.1f;
    public const float MaxAutoExposureBrighterSeconds = 5f;
    public const float MinAutoExposureDarkerSeconds = 0.1f;
    public const float MaxAutoExposureDarkerSeconds = 10f;
    /// <summary>
    /// Lamp brightness has a floor of 50 percent, so 0 becomes 50 and is reported.
    /// </summary>
    public const int MinLampBrightnessPercent = 50;
    public const int MaxLampBrightnessPercent = 800;
    /// <summary>
    /// ClampKelvin passes this value through untouched, which makes it the one kelvin allowed
    /// outside the 1000 to 6500 range.
    /// </summary>
    public const int OwnLightColour = 0;
    public const int MinLightKelvin = 1000;
    public const int MaxLightKelvin = 6500;
    public const int LightKelvinStep = 100;
    public const int MinPerceptionPercent = 0;
    public const int MaxPerceptionPercent = 100;

    /// <summary>The bounds of the on-card geometry pool, in millions of vertices; 0 is the one that fits the card.</summary>
    public const int AutomaticSceneVertexMillions = 0;
    /// <summary>
    /// Only a non-zero value is clamped. A value of 4 becomes 8 and 100 becomes 64, while 0
    /// (AutomaticSceneVertexMillions) is kept.
    /// </summary>
    public const int MinSceneVertexMillions = 8;
    public const int MaxSceneVertexMillions = 64;
    /// <summary>The far-terrain rings' reach, in blocks, in steps of 512.</summary>
    public const int FarTerrainDistanceStep = 512;
    /// <summary>
    /// FarTerrainDistance is clamped into this range and then truncated to a multiple of the step.
    /// For example, 3000 gives 3000 / 512 = 5, times 512 = 2560. Both ends are multiples of 512, so
    /// the snap never leaves the range.
    /// </summary>
    public const int MinFarTerrainDistance = 512;
    public const int MaxFarTerrainDistance = 8192;
    public const int DefaultFarTerrainDistance = 2048;
    public const int FarTerrainBudgetStep = 5;
    public const int MinFarTerrainBudgetPercent = 0;
    public const int MaxFarTerrainBudgetPercent = 75;
    public const int DefaultFarTerrainBudgetPercent = 40;
    /// <summary>Where the clouds' own layer ends, in steps of 1024 blocks; 0 sets no limit.</summary>
    public const int CloudDistanceStep = 1024;
    /// <summary>
    /// A CloudDistance of 0 is in range and means no limit; CloudsMeetSeaAt treats anything of 0 or
    /// less that way. A value of 5000 snaps down to 4096.
    /// </summary>
    public const int MinCloudDistance = 0;
    public const int MaxCloudDistance = 8192;
    public const int DefaultCloudDistance = 0;
    /// <summary>Where the clouds sit, in blocks, in steps of 16.</summary>
    public const int CloudHeightStep = 16;
    /// <summary>
    /// CloudHeight may be negative, and integer division truncates toward zero. So -90 snaps up to
    /// -80 while 90 snaps down to 80. Both ends, -96 and 384, are multiples of 16, so snapping
    /// stays in range.
    /// </summary>
    public const int MinCloudHeight = -96;
    public const int MaxCloudHeight = 384;
    public const int DefaultCloudHeight = 0;
    /// <summary>The least height of the clouds' base above sea level, in blocks.</summary>
    public const int CloudBaseAboveSeaAtLeast = 32;
    /// <summary>The curve percentages go in steps of 10.</summary>
    public const int CurvePercentStep = 10;
    /// <summary>
    /// Both curve percentages share this range and snap to whole tens, so 55 becomes 50. At the
    /// top, 400 percent, CloudMeetsSeaAt halves its reference distance and WorldCurveDropBlocks
    /// gives 512.
    /// </summary>
    public const int MinCurvePercent = 0;
    public const int MaxCurvePercent = 400;
    /// <summary>
    /// At the cloud default of 100, CloudMeetsSeaAt returns its 4096 reference exactly. At the
    /// world default of 0, WorldCurveDropBlocks returns 0, so the world is not sunk at all.
    /// </summary>
    public const int DefaultCloudCurvePercent = 100;
    public const int DefaultWorldCurvePercent = 0;

    /// <summary>Where the clouds' curve meets the sea at 100%, in blocks.</summary>
    public const int CurveReferenceBlocks = 4096;

    /// <summary>What the world drops where "The world's curves" is 100%, whatever the view distance is.</summary>
    public const int WorldCurveDropAt100 = 128;

    /// <summary>The same for the cloud pass, measured along the cloud layer's reach of 8192 blocks.</summary>
    public const int CloudPassReferenceBlocks = 8192;

    /// <summary>How far the sliders take the colour processing's exposure each way, in stops.</summary>
    public const float MinExposureBiasStops = -3f;
    /// <summary>
    /// The same -3 to 3 range, with a fallback of 0, also bounds UnderwaterExposureStops in
    /// Normalise.
    /// </summary>
    public const float MaxExposureBiasStops = 3f;
    public const int MinUnderwaterMurkPercent = 0;
    public const int MaxUnderwaterMurkPercent = 200;
    public const int MinPuddlesPercent = 0;
    public const int MaxPuddlesPercent = 100;
    public const int MinWaterWavePercent = 0;
    public const int MaxWaterWavePercent = 200;
    /// <summary>
    /// The game frame-rate percentage cannot reach 0: a 0 becomes 10 and is reported.
    /// </summary>
    public const int MinGameFrameRatePercent = 10;
    public const int MaxGameFrameRatePercent = 200;
    public const int MinSeaBluePercent = 0;
    public const int MaxSeaBluePercent = 100;

    /// <summary>The menu background's strength, in percent.</summary>
    public const int MinMenuBackgroundPercent = 0;
    public const int MaxMenuBackgroundPercent = 90;
    /// <summary>
    /// The history length may be 0. The candidate and sample counts below start at 1, so for them a
    /// 0 is corrected to 1.
    /// </summary>
    public const int MinReuseHistoryFrames = 0;
    public const int MaxReuseHistoryFrames = 20;
    public const int MinLightCandidates = 1;
    public const int MaxLightCandidates = 32;
    public const int MinReuseCandidates = 1;
    public const int MaxReuseCandidates = 32;
    /// <summary>
    /// Whole stops only; DenoiserCeilingStops is an int and goes through ClampInt, not ClampFloat.
    /// </summary>
    public const int MinDenoiserCeilingStops = 0;
    public const int MaxDenoiserCeilingStops = 15;
    public const int MinReuseSpatialSamples = 1;
    public const int MaxReuseSpatialSamples = 8;
    public const int MinReuseSpatialRadius = 4;
    public const int MaxReuseSpatialRadius = 64;
    public const int MinReuseDisocclusionBoost = 0;
    public const int MaxReuseDisocclusionBoost = 16;
    /// <summary>
    /// The held-lamp share stops at 90 percent, so it can never claim every sample.
    /// </summary>
    public const int MinHeldLampSharePercent = 0;
    public const int MaxHeldLampSharePercent = 90;
    public const int MinCacheExtraRays = 0;
    /// <summary>
    /// Every preset in ApplyPreset writes 0 here. Any value from 0 to 7 is therefore sound under a
    /// preset only if it is 0.
    /// </summary>
    public const int MaxCacheExtraRays = 7;
    public const int MinPathsPerPixel = 1;
    public const int MaxPathsPerPixel = 8;
    public const int MinRegirCellQuarters = 1;
    public const int MaxRegirCellQuarters = 64;
    /// <summary>
    /// LightDistance is clamped to 16 to 512 as a plain whole number.
    /// </summary>
    public const int MinLightDistance = 16;
    public const int MaxLightDistance = 512;
    public const int LightDistanceStep = 16;

    /// <summary>The white a peak has to leave room for: a third of it, rounded away from zero, held between 80 and 300 nits.</summary>
    public static float WhiteFromPeak(float peakNits)
    {
        // For example, 1000 nits gives 333.33, rounded to 333 and capped to 300, and 600 gives
        // exactly 200. Any peak from 900 up yields 300. A peak of 0, the automatic value, gives 0,
        // which is lifted to 80.
        return Math.Clamp(
            MathF.Round(peakNits / 3f, MidpointRounding.AwayFromZero),
            MinWhiteNits,
            MaxWhiteFromPeakNits);
    }

    /// <summary>
    /// Where the clouds' curve meets the sea, in blocks: 4096 at 100%, scaled by the inverse square root of the percentage; 0 turns it off.
    /// </summary>
    public static int CloudMeetsSeaAt(int percent)
    {
        // The distance scales with one over the square root of percent/100, so quadrupling the
        // percentage halves it. At 400 percent the result is 4096 / 2 = 2048, and at 25 percent it
        // is 8192. Zero and negative percentages return 0 without reaching the square root, which
        // expresses "off" and avoids dividing by zero or taking the root of a negative.
        return percent > 0
            ? (int)Math.Round(CurveReferenceBlocks / Math.Sqrt(percent / 100.0),
                MidpointRounding.AwayFromZero)
            : 0;
    }

    /// <summary>
    /// The same fit over the distance the cloud layer actually reaches, 8192 blocks at 100%.
    /// </summary>
    public static int CloudPassMeetsSeaAt(int percent)
    {
        // This is the same formula against 8192. At 100 percent it gives 8192 and at 400 percent
        // 4096. At 10 percent, 8192 / 0.3162 is about 25905.4, which rounds to 25905.
        return percent > 0
            ? (int)Math.Round(CloudPassReferenceBlocks / Math.Sqrt(percent / 100.0),
                MidpointRounding.AwayFromZero)
            : 0;
    }

    /// <summary>
    /// The same fit, held to 1.25 times where the clouds are made to stop when a cloud distance is set.
    /// </summary>
    public static int CloudsMeetSeaAt(int percent, int cloudDistance)
    {
        // For example, 100 percent with a CloudDistance of 1024 gives min(8192, 1280) = 1280. With
        // a CloudDistance of 0 the limit is skipped and 8192 comes back. A percentage of 0 makes
        // CloudPassMeetsSeaAt return 0, and Min keeps that 0 whatever the distance.
        return cloudDistance <= 0
            ? CloudPassMeetsSeaAt(percent)
            : Math.Min(
                CloudPassMeetsSeaAt(percent),
                (int)Math.Round(1.25 * cloudDistance, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// How far the world's own geometry is sunk at its horizon, in blocks: 128 at 100%, in proportion to the percentage, never below zero.
    /// </summary>
    public static float WorldCurveDropBlocks(int percent)
    {
        // The drop is linear, unlike the cloud distances: 50 percent gives 64 blocks and 400
        // percent gives 512. A negative percentage gives 0 instead of a negative drop that would
        // raise the world.
        return Math.Max(percent, 0) / 100f * WorldCurveDropAt100;
    }

    /// <summary>
    /// Brings a bag of settings back to values that make sense: every number inside its range, every enum a value it really has, and the preset agreeing with what is beside it. Returns a new RtxSettings, and adds to <paramref name="corrections"/> one sentence for each change, so that opening up a broken settings.json can be reported as a list rather than silently corrected ("MaxBounces: 99 is outside 1 to 8, now 8"). Normalising a settings that is already sensible adds nothing to the list.
    /// </summary>
    public static RtxSettings Normalise(
        RtxSettings settings,
        ICollection<string>? corrections = null)
    {
        // A null settings throws before anything else. A null corrections collection is allowed
        // and simply makes every change silent.
        ArgumentNullException.ThrowIfNull(settings);

        // The with-expression copies every field and then overwrites the ones listed; a field not
        // named, such as Fog or RadianceCache, is carried over unchanged. Initialisers run in the
        // order written, so correction sentences come out in this order. Stepped values are
        // clamped first and snapped after, and only the clamp reports, so a FarTerrainDistance of
        // 3000 is stored as 2560 without a sentence. A non-finite nits value falls back to 0,
        // which is the automatic value.
        var normalised = settings with
        {
            // Always the version this class understands: a very old file has none (0) and a file
            // from this mod's future must not claim to be current.
            Version = RtxSettings.CurrentVersion,
            // The three cached strings are never null.
            SetupResultShown = settings.SetupResultShown ?? string.Empty,
            UpdateCheckedAt = settings.UpdateCheckedAt ?? string.Empty,
            IncompatibleModsKept = settings.IncompatibleModsKept ?? string.Empty,
            MaxBounces = ClampInt(settings.MaxBounces, MinBounces, MaxBounces, nameof(RtxSettings.MaxBounces), corrections),
            Upscaler = KnownOr(settings.Upscaler, RtxSettings.Defaults.Upscaler, nameof(RtxSettings.Upscaler), corrections),
            DlssMode = KnownOr(settings.DlssMode, RtxSettings.Defaults.DlssMode, nameof(RtxSettings.DlssMode), corrections),
            FrameGeneration = KnownOr(settings.FrameGeneration, RtxSettings.Defaults.FrameGeneration, nameof(RtxSettings.FrameGeneration), corrections),
            EmitterLight = KnownOr(settings.EmitterLight, RtxSettings.Defaults.EmitterLight, nameof(RtxSettings.EmitterLight), corrections),
            LightReuse = KnownOr(settings.LightReuse, RtxSettings.Defaults.LightReuse, nameof(RtxSettings.LightReuse), corrections),
            FoliageRays = KnownOr(settings.FoliageRays, RtxSettings.Defaults.FoliageRays, nameof(RtxSettings.FoliageRays), corrections),
            FarTerrainShape = KnownOr(settings.FarTerrainShape, RtxSettings.Defaults.FarTerrainShape, nameof(RtxSettings.FarTerrainShape), corrections),
            FarTerrainFaces = KnownOr(settings.FarTerrainFaces, RtxSettings.Defaults.FarTerrainFaces, nameof(RtxSettings.FarTerrainFaces), corrections),
            // A whole number of 512s.
            FarTerrainDistance = ClampInt(settings.FarTerrainDistance, MinFarTerrainDistance, MaxFarTerrainDistance, nameof(RtxSettings.FarTerrainDistance), corrections) / FarTerrainDistanceStep * FarTerrainDistanceStep,
            FarTerrainBudgetPercent = ClampInt(settings.FarTerrainBudgetPercent, MinFarTerrainBudgetPercent, MaxFarTerrainBudgetPercent, nameof(RtxSettings.FarTerrainBudgetPercent), corrections),
            CloudDistance = ClampInt(settings.CloudDistance, MinCloudDistance, MaxCloudDistance, nameof(RtxSettings.CloudDistance), corrections) / CloudDistanceStep * CloudDistanceStep,
            // Whole steps of 16 blocks.
            CloudHeight = ClampInt(settings.CloudHeight, MinCloudHeight, MaxCloudHeight, nameof(RtxSettings.CloudHeight), corrections) / CloudHeightStep * CloudHeightStep,
            // Whole tens.
            CloudCurvePercent = ClampInt(settings.CloudCurvePercent, MinCurvePercent, MaxCurvePercent, nameof(RtxSettings.CloudCurvePercent), corrections) / CurvePercentStep * CurvePercentStep,
            WorldCurvePercent = ClampInt(settings.WorldCurvePercent, MinCurvePercent, MaxCurvePercent, nameof(RtxSettings.WorldCurvePercent), corrections) / CurvePercentStep * CurvePercentStep,
            OceanWaves = KnownOr(settings.OceanWaves, RtxSettings.Defaults.OceanWaves, nameof(RtxSettings.OceanWaves), corrections),
            OceanMeshLevels = ClampInt(settings.OceanMeshLevels, MinOceanMeshLevels, MaxOceanMeshLevels, nameof(RtxSettings.OceanMeshLevels), corrections),
            SmoothParticleShapes = KnownOr(settings.SmoothParticleShapes, RtxSettings.Defaults.SmoothParticleShapes, nameof(RtxSettings.SmoothParticleShapes), corrections),
            CausticsLook = KnownOr(settings.CausticsLook, RtxSettings.Defaults.CausticsLook, nameof(RtxSettings.CausticsLook), corrections),
            ShadowLook = KnownOr(settings.ShadowLook, RtxSettings.Defaults.ShadowLook, nameof(RtxSettings.ShadowLook), corrections),
            AvoidClip = KnownOr(settings.AvoidClip, RtxSettings.Defaults.AvoidClip, nameof(RtxSettings.AvoidClip), corrections),
            HdrOutput = KnownOr(settings.HdrOutput, RtxSettings.Defaults.HdrOutput, nameof(RtxSettings.HdrOutput), corrections),
            ToneMapping = KnownOr(settings.ToneMapping, RtxSettings.Defaults.ToneMapping, nameof(RtxSettings.ToneMapping), corrections),
            AgxBlackPointStops = ClampFloat(settings.AgxBlackPointStops, MinAgxBlackPointStops, MaxAgxBlackPointStops, RtxSettings.Defaults.AgxBlackPointStops, nameof(RtxSettings.AgxBlackPointStops), corrections),
            AgxWhitePointStops = ClampFloat(settings.AgxWhitePointStops, MinAgxWhitePointStops, MaxAgxWhitePointStops, RtxSettings.Defaults.AgxWhitePointStops, nameof(RtxSettings.AgxWhitePointStops), corrections),
            ReduceHarshnessPercent = ClampInt(settings.ReduceHarshnessPercent, MinReduceHarshnessPercent, MaxReduceHarshnessPercent, nameof(RtxSettings.ReduceHarshnessPercent), corrections),
            DebugView = KnownOr(settings.DebugView, DebugView.None, nameof(RtxSettings.DebugView), corrections),
            TestEffect = KnownOr(settings.TestEffect, TestEffect.None, nameof(RtxSettings.TestEffect), corrections),
            Preset = KnownOr(settings.Preset, QualityPreset.Custom, nameof(RtxSettings.Preset), corrections),
            // 0 is not a broken value, it is "pick for me" in each case
            PeakNits = settings.PeakNits == 0f ? 0f : ClampFloat(settings.PeakNits, MinPeakNits, MaxPeakNits, 0f, nameof(RtxSettings.PeakNits), corrections),
            PaperWhiteNits = settings.PaperWhiteNits == 0f ? 0f : ClampFloat(settings.PaperWhiteNits, MinWhiteNits, MaxWhiteNits, 0f, nameof(RtxSettings.PaperWhiteNits), corrections),
            UiWhiteNits = settings.UiWhiteNits == 0f ? 0f : ClampFloat(settings.UiWhiteNits, MinWhiteNits, MaxWhiteNits, 0f, nameof(RtxSettings.UiWhiteNits), corrections),
            ExposureBiasStops = ClampFloat(settings.ExposureBiasStops, MinExposureBiasStops, MaxExposureBiasStops, 0f, nameof(RtxSettings.ExposureBiasStops), corrections),
            UnderwaterExposureStops = ClampFloat(settings.UnderwaterExposureStops, MinExposureBiasStops, MaxExposureBiasStops, 0f, nameof(RtxSettings.UnderwaterExposureStops), corrections),
            AutoExposureLowestStops = ClampFloat(settings.AutoExposureLowestStops, MinAutoExposureLowestStops, MaxAutoExposureLowestStops, 0f, nameof(RtxSettings.AutoExposureLowestStops), corrections),
            AutoExposureHighestStops = ClampFloat(settings.AutoExposureHighestStops, MinAutoExposureHighestStops, MaxAutoExposureHighestStops, 0f, nameof(RtxSettings.AutoExposureHighestStops), corrections),
            AutoExposureAdaptationPercent = ClampInt(settings.AutoExposureAdaptationPercent, MinAutoExposurePercent, MaxAutoExposurePercent, nameof(RtxSettings.AutoExposureAdaptationPercent), corrections),
            AutoExposureHighlightProtectionPercent = ClampInt(settings.AutoExposureHighlightProtectionPercent, MinAutoExposurePercent, MaxAutoExposurePercent, nameof(RtxSettings.AutoExposureHighlightProtectionPercent), corrections),
            AutoExposureBrighterSeconds = ClampFloat(settings.AutoExposureBrighterSeconds, MinAutoExposureBrighterSeconds, MaxAutoExposureBrighterSeconds, RtxSettings.Defaults.AutoExposureBrighterSeconds, nameof(RtxSettings.AutoExposureBrighterSeconds), corrections),
            AutoExposureDarkerSeconds = ClampFloat(settings.AutoExposureDarkerSeconds, MinAutoExposureDarkerSeconds, MaxAutoExposureDarkerSeconds, RtxSettings.Defaults.AutoExposureDarkerSeconds, nameof(RtxSettings.AutoExposureDarkerSeconds), corrections),
            UnderwaterMurkPercent = ClampInt(settings.UnderwaterMurkPercent, MinUnderwaterMurkPercent, MaxUnderwaterMurkPercent, nameof(RtxSettings.UnderwaterMurkPercent), corrections),
            PuddlesPercent = ClampInt(settings.PuddlesPercent, MinPuddlesPercent, MaxPuddlesPercent, nameof(RtxSettings.PuddlesPercent), corrections),
            WaterWavePercent = ClampInt(settings.WaterWavePercent, MinWaterWavePercent, MaxWaterWavePercent, nameof(RtxSettings.WaterWavePercent), corrections),
            GameFrameRatePercent = ClampInt(settings.GameFrameRatePercent, MinGameFrameRatePercent, MaxGameFrameRatePercent, nameof(RtxSettings.GameFrameRatePercent), corrections),
            SeaBluePercent = ClampInt(settings.SeaBluePercent, MinSeaBluePercent, MaxSeaBluePercent, nameof(RtxSettings.SeaBluePercent), corrections),
            MenuBackgroundPercent = ClampInt(settings.MenuBackgroundPercent, MinMenuBackgroundPercent, MaxMenuBackgroundPercent, nameof(RtxSettings.MenuBackgroundPercent), corrections),
            VanillaLookPercent = ClampInt(settings.VanillaLookPercent, MinVanillaLookPercent, MaxVanillaLookPercent, nameof(RtxSettings.VanillaLookPercent), corrections),
            VanillaSkyPercent = ClampInt(settings.VanillaSkyPercent, MinVanillaSkyPercent, MaxVanillaSkyPercent, nameof(RtxSettings.VanillaSkyPercent), corrections),
            HighlightWhiteningPercent = ClampInt(settings.HighlightWhiteningPercent, MinHighlightWhiteningPercent, MaxHighlightWhiteningPercent, nameof(RtxSettings.HighlightWhiteningPercent), corrections),
            FogDensityPercent = ClampInt(settings.FogDensityPercent, MinFogDensityPercent, MaxFogDensityPercent, nameof(RtxSettings.FogDensityPercent), corrections),
            NormalStrengthPercent = ClampInt(settings.NormalStrengthPercent, MinNormalStrengthPercent, MaxNormalStrengthPercent, nameof(RtxSettings.NormalStrengthPercent), corrections),
            GlassNormalStrengthPercent = ClampInt(settings.GlassNormalStrengthPercent, MinGlassNormalStrengthPercent, MaxGlassNormalStrengthPercent, nameof(RtxSettings.GlassNormalStrengthPercent), corrections),
            TranslucencyPercent = ClampInt(settings.TranslucencyPercent, MinTranslucencyPercent, MaxTranslucencyPercent, nameof(RtxSettings.TranslucencyPercent), corrections),
            ShineGroundPercent = ClampInt(settings.ShineGroundPercent, MinShinePercent, MaxShinePercent, nameof(RtxSettings.ShineGroundPercent), corrections),
            ShinePlantsPercent = ClampInt(settings.ShinePlantsPercent, MinShinePercent, MaxShinePercent, nameof(RtxSettings.ShinePlantsPercent), corrections),
            ShineWoodPercent = ClampInt(settings.ShineWoodPercent, MinShinePercent, MaxShinePercent, nameof(RtxSettings.ShineWoodPercent), corrections),
            ShineStonePercent = ClampInt(settings.ShineStonePercent, MinShinePercent, MaxShinePercent, nameof(RtxSettings.ShineStonePercent), corrections),
            ShineOtherPercent = ClampInt(settings.ShineOtherPercent, MinShinePercent, MaxShinePercent, nameof(RtxSettings.ShineOtherPercent), corrections),
            OceanFoamPercent = ClampInt(settings.OceanFoamPercent, MinOceanFoamPercent, MaxOceanFoamPercent, nameof(RtxSettings.OceanFoamPercent), corrections),
            WaterStepsPercent = ClampInt(settings.WaterStepsPercent, MinWaterStepsPercent, MaxWaterStepsPercent, nameof(RtxSettings.WaterStepsPercent), corrections),
            LampBrightnessPercent = ClampInt(settings.LampBrightnessPercent, MinLampBrightnessPercent, MaxLampBrightnessPercent, nameof(RtxSettings.LampBrightnessPercent), corrections),
            TorchKelvin = ClampKelvin(settings.TorchKelvin, nameof(RtxSettings.TorchKelvin), corrections),
            LanternKelvin = ClampKelvin(settings.LanternKelvin, nameof(RtxSettings.LanternKelvin), corrections),
            OilLampKelvin = ClampKelvin(settings.OilLampKelvin, nameof(RtxSettings.OilLampKelvin), corrections),
            CandleKelvin = ClampKelvin(settings.CandleKelvin, nameof(RtxSettings.CandleKelvin), corrections),
            FireKelvin = ClampKelvin(settings.FireKelvin, nameof(RtxSettings.FireKelvin), corrections),
            PerceptionWarpPercent = ClampInt(settings.PerceptionWarpPercent, MinPerceptionPercent, MaxPerceptionPercent, nameof(RtxSettings.PerceptionWarpPercent), corrections),
            PerceptionRustPercent = ClampInt(settings.PerceptionRustPercent, MinPerceptionPercent, MaxPerceptionPercent, nameof(RtxSettings.PerceptionRustPercent), corrections),
            PerceptionDrunkPercent = ClampInt(settings.PerceptionDrunkPercent, MinPerceptionPercent, MaxPerceptionPercent, nameof(RtxSettings.PerceptionDrunkPercent), corrections),
            PerceptionPsychedelicPercent = ClampInt(settings.PerceptionPsychedelicPercent, MinPerceptionPercent, MaxPerceptionPercent, nameof(RtxSettings.PerceptionPsychedelicPercent), corrections),
            PerceptionFrostPercent = ClampInt(settings.PerceptionFrostPercent, MinPerceptionPercent, MaxPerceptionPercent, nameof(RtxSettings.PerceptionFrostPercent), corrections),
            PerceptionDamagePercent = ClampInt(settings.PerceptionDamagePercent, MinPerceptionPercent, MaxPerceptionPercent, nameof(RtxSettings.PerceptionDamagePercent), corrections),
            // 0 picks what fits the card and is not a broken value.
            SceneVertexMillions = settings.SceneVertexMillions == AutomaticSceneVertexMillions
                ? AutomaticSceneVertexMillions
                : ClampInt(settings.SceneVertexMillions, MinSceneVertexMillions, MaxSceneVertexMillions, nameof(RtxSettings.SceneVertexMillions), corrections),
            ReuseHistoryFrames = ClampInt(settings.ReuseHistoryFrames, MinReuseHistoryFrames, MaxReuseHistoryFrames, nameof(RtxSettings.ReuseHistoryFrames), corrections),
            LightCandidates = ClampInt(settings.LightCandidates, MinLightCandidates, MaxLightCandidates, nameof(RtxSettings.LightCandidates), corrections),
            ReuseCandidates = ClampInt(settings.ReuseCandidates, MinReuseCandidates, MaxReuseCandidates, nameof(RtxSettings.ReuseCandidates), corrections),
            ReuseSpatialSamples = ClampInt(settings.ReuseSpatialSamples, MinReuseSpatialSamples, MaxReuseSpatialSamples, nameof(RtxSettings.ReuseSpatialSamples), corrections),
            DenoiserCeilingStops = ClampInt(settings.DenoiserCeilingStops, MinDenoiserCeilingStops, MaxDenoiserCeilingStops, nameof(RtxSettings.DenoiserCeilingStops), corrections),
            ReuseSpatialRadius = ClampInt(settings.ReuseSpatialRadius, MinReuseSpatialRadius, MaxReuseSpatialRadius, nameof(RtxSettings.ReuseSpatialRadius), corrections),
            ReuseDisocclusionBoost = ClampInt(settings.ReuseDisocclusionBoost, MinReuseDisocclusionBoost, MaxReuseDisocclusionBoost, nameof(RtxSettings.ReuseDisocclusionBoost), corrections),
            HeldLampSharePercent = ClampInt(settings.HeldLampSharePercent, MinHeldLampSharePercent, MaxHeldLampSharePercent, nameof(RtxSettings.HeldLampSharePercent), corrections),
            CacheExtraRays = ClampInt(settings.CacheExtraRays, MinCacheExtraRays, MaxCacheExtraRays, nameof(RtxSettings.CacheExtraRays), corrections),
            PathsPerPixel = ClampInt(settings.PathsPerPixel, MinPathsPerPixel, MaxPathsPerPixel, nameof(RtxSettings.PathsPerPixel), corrections),
            BounceRate = KnownOr(settings.BounceRate, RtxSettings.Defaults.BounceRate, nameof(RtxSettings.BounceRate), corrections),
            CloudQuality = KnownOr(settings.CloudQuality, RtxSettings.Defaults.CloudQuality, nameof(RtxSettings.CloudQuality), corrections),
            CloudStyle = KnownOr(settings.CloudStyle, RtxSettings.Defaults.CloudStyle, nameof(RtxSettings.CloudStyle), corrections),
            RegirCellQuarters = ClampInt(settings.RegirCellQuarters, MinRegirCellQuarters, MaxRegirCellQuarters, nameof(RtxSettings.RegirCellQuarters), corrections),
            LightDistance = ClampInt(settings.LightDistance, MinLightDistance, MaxLightDistance, nameof(RtxSettings.LightDistance), corrections),
        };

        // A preset that no longer matches the values beside it becomes Custom, and says so
        if (normalised.Preset != QualityPreset.Custom && ApplyPreset(normalised, normalised.Preset) != normalised)
        {
            // This check runs after every clamp, so the preset is judged against the corrected
            // values. ApplyPreset leaves Preset itself the same, so the record's value equality
            // can only fail on a field the preset pushes. For example, Preset High with MaxBounces
            // 5 differs from High's 3 and is demoted. The sentence is added before the switch, so
            // it names the preset that was read.
            corrections?.Add(string.Create(CultureInfo.InvariantCulture,
                $"Preset: {normalised.Preset} did not match the values beside it, now Custom"));
            // Only Preset changes here. The values that disagreed with the preset are kept as they
            // were read.
            normalised = normalised with { Preset = QualityPreset.Custom };
        }

        // A second Normalise on this result returns an equal record and adds no sentences. Every
        // value is already in range, snapped and known, and the preset either matches or is
        // Custom.
        return normalised;
    }

    /// <summary>
    /// Pushes every shared option in the set to what that preset means, and sets the preset to
    /// match. Custom leaves everything alone: it is what you get by hand, it has no mapping. The
    /// options a preset is not about stay as read.
    /// </summary>
    /// <returns>A new set; the one given is left as it was.</returns>
    public static RtxSettings ApplyPreset(RtxSettings settings, QualityPreset preset)
    {
        // The preset argument itself is not checked, so an undefined value falls into the discard
        // arm below.
        ArgumentNullException.ThrowIfNull(settings);

        // Every value pushed here must lie inside the range Normalise enforces. Otherwise
        // Normalise would clamp it, find the record unequal to ApplyPreset's output and demote the
        // preset to Custom every time. The arms touch different fields: only High and Ultra set
        // CausticsLook, and only Ultra sets SmoothParticleShapes. So moving from Ultra down to Low
        // leaves SmoothParticleShapes at FlatOnly. Custom and unknown values only set Preset to
        // Custom.
        return preset switch
        {
            QualityPreset.Low => settings with
            {
                Preset = preset,
                MaxBounces = 1,
                FoliageRays = FoliageRays.CameraAndShadows,
                RadianceCache = false,
                CacheExtraRays = 0,
                ReuseCandidates = 4,
                ReuseBrdfCandidate = false,
                Fog = false,
                ParticleLayer = false,
                WaterCaustics = false,
                GlassBodyLight = false,
                BounceRate = BounceRate.Half,
                CloudQuality = CloudQuality.Low,
            },
            QualityPreset.Medium => settings with
            {
                Preset = preset,
                MaxBounces = 2,
                FoliageRays = FoliageRays.FirstBounce,
                RadianceCache = false,
                CacheExtraRays = 0,
                ReuseCandidates = 6,
                ReuseBrdfCandidate = false,
                Fog = false,
                ParticleLayer = false,
                WaterCaustics = false,
                GlassBodyLight = true,
                BounceRate = BounceRate.Half,
                CloudQuality = CloudQuality.Low,
            },
            QualityPreset.High => settings with
            {
                Preset = preset,
                MaxBounces = 3,
                FoliageRays = FoliageRays.AllRays,
                RadianceCache = true,
                CacheExtraRays = 0,
                ReuseCandidates = 8,
                ReuseBrdfCandidate = false,
                Fog = true,
                ParticleLayer = false,
                WaterCaustics = true,
                CausticsLook = CausticsLook.Texelated,
                GlassBodyLight = true,
                BounceRate = BounceRate.ThreeQuarters,
                CloudQuality = CloudQuality.Medium,
            },
            QualityPreset.Ultra => settings with
            {
                Preset = preset,
                MaxBounces = 4,
                FoliageRays = FoliageRays.AllRays,
                RadianceCache = true,
                CacheExtraRays = 0,
                ReuseCandidates = 8,
                ReuseBrdfCandidate = true,
                Fog = true,
                ParticleLayer = true,
                SmoothParticleShapes = SmoothParticleShapes.FlatOnly,
                WaterCaustics = true,
                CausticsLook = CausticsLook.Texelated,
                GlassBodyLight = true,
                BounceRate = BounceRate.EveryPixel,
                CloudQuality = CloudQuality.High,
            },
            _ => settings with { Preset = QualityPreset.Custom },
        };
    }

    /// <summary>Sets the bounces, turns the preset to Custom, and normalises the result.</summary>
    public static RtxSettings WithMaxBounces(RtxSettings settings, int bounces)
    {
        // The check is here too because the with-expression below would fail on null before
        // Normalise could check.
        ArgumentNullException.ThrowIfNull(settings);
        // Preset becomes Custom before Normalise runs, so the mismatch check is skipped even when
        // the new count equals what the old preset pushes. No corrections collection is passed, so
        // WithMaxBounces(s, 99) returns MaxBounces 8 with nothing reported.
        return Normalise(settings with { MaxBounces = bounces, Preset = QualityPreset.Custom });
    }

    /// <summary>Sets the DLSS quality, turns the preset to Custom, and normalises the result.</summary>
    public static RtxSettings WithDlssMode(RtxSettings settings, DlssMode mode)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // This follows the same pattern. An undefined DlssMode is quietly replaced by
        // RtxSettings.Defaults.DlssMode, and the preset is still left at Custom.
        return Normalise(settings with { DlssMode = mode, Preset = QualityPreset.Custom });
    }

    /// <summary>
    /// How much applying the change from one set to the other costs. An unchanged set is None
    /// rather than NextFrame, so touching a setting and putting it back costs nothing.
    /// </summary>
    public static ApplyKind Compare(RtxSettings before, RtxSettings after)
    {
        // Both records must be non-null; neither is normalised here.
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        // Checks run from the widest kind of change to the narrowest and return at the first
        // difference. So a pair that changes RayTracing and HdrOutput together reports
        // ToggleRenderer alone.
        if (before.RayTracing != after.RayTracing)
        {
            return ApplyKind.ToggleRenderer;
        }

        // HDR output is compared only once the renderer choice is known to match.
        if (before.HdrOutput != after.HdrOutput)
        {
            return ApplyKind.RebuildSwapchain;
        }

        // The DLSS quality only matters while an upscaler is on
        if (before.Upscaler != after.Upscaler
            || (after.Upscaler != Upscaler.None && before.DlssMode != after.DlssMode))
        {
            // If only DlssMode changes while the new Upscaler is None, the check falls through,
            // and the result is None when nothing else differs. A change to Upscaler itself always
            // lands here, whatever DlssMode does.
            return ApplyKind.RebuildUpscaler;
        }

        // Only fields named in this chain can make the result NextFrame. A difference confined to
        // any other field, such as Preset, Version, UpdateCheckedAt or SetupResultShown, returns
        // None, so a new field that changes rendering must be added here. Floats are compared with
        // ==, which is exact for records that have been through Normalise, because it replaces
        // every NaN and infinity in them.
        if (before.MaxBounces == after.MaxBounces
            && before.FrameGeneration == after.FrameGeneration
            && before.EmitterLight == after.EmitterLight
            && before.LightReuse == after.LightReuse
            && before.FoliageRays == after.FoliageRays
            && before.FarTerrainShape == after.FarTerrainShape
            && before.FarTerrainFaces == after.FarTerrainFaces
            && before.FarTerrainDistance == after.FarTerrainDistance
            && before.FarTerrainBudgetPercent == after.FarTerrainBudgetPercent
            && before.CloudDistance == after.CloudDistance
            && before.CloudHeight == after.CloudHeight
            && before.CloudCurvePercent == after.CloudCurvePercent
            && before.CloudLowLayer == after.CloudLowLayer
            && before.CloudMiddleLayer == after.CloudMiddleLayer
            && before.CloudHighLayer == after.CloudHighLayer
            && before.RainCurtains == after.RainCurtains
            && before.WorldCurvePercent == after.WorldCurvePercent
            && before.TerrainDetailByDistance == after.TerrainDetailByDistance
            && before.WorldEdge == after.WorldEdge
            && before.PeakNits == after.PeakNits
            && before.PaperWhiteNits == after.PaperWhiteNits
            && before.UiWhiteNits == after.UiWhiteNits
            && before.ExposureBiasStops == after.ExposureBiasStops
            && before.VanillaLookPercent == after.VanillaLookPercent
            && before.HighlightWhiteningPercent == after.HighlightWhiteningPercent
            && before.DenoiserCeilingStops == after.DenoiserCeilingStops
            && before.ToneMapping == after.ToneMapping
            && before.AgxBlackPointStops == after.AgxBlackPointStops
            && before.AgxWhitePointStops == after.AgxWhitePointStops
            && before.ReduceHarshnessPercent == after.ReduceHarshnessPercent
            && before.AutoExposureLowestStops == after.AutoExposureLowestStops
            && before.AutoExposureHighestStops == after.AutoExposureHighestStops
            && before.AutoExposureAdaptationPercent == after.AutoExposureAdaptationPercent
            && before.AutoExposureHighlightProtectionPercent == after.AutoExposureHighlightProtectionPercent
            && before.AutoExposureBrighterSeconds == after.AutoExposureBrighterSeconds
            && before.AutoExposureDarkerSeconds == after.AutoExposureDarkerSeconds
            && before.Fog == after.Fog
            && before.FogDensityPercent == after.FogDensityPercent
            && before.NormalStrengthPercent == after.NormalStrengthPercent
            && before.GlassNormalStrengthPercent == after.GlassNormalStrengthPercent
            && before.SolidGlass == after.SolidGlass
            && before.RoughGlass == after.RoughGlass
            && before.GlassBodyLight == after.GlassBodyLight
            && before.ShadowLook == after.ShadowLook
            && before.WaterWavePercent == after.WaterWavePercent
            && before.OceanWaves == after.OceanWaves
            && before.WaterScattering == after.WaterScattering
            && before.OceanMeshLevels == after.OceanMeshLevels
            && before.OceanFoamPercent == after.OceanFoamPercent
            && before.WaterStepsPercent == after.WaterStepsPercent
            && before.SeaBluePercent == after.SeaBluePercent
            && before.TranslucencyPercent == after.TranslucencyPercent
            && before.ShineGroundPercent == after.ShineGroundPercent
            && before.ShinePlantsPercent == after.ShinePlantsPercent
            && before.ShineWoodPercent == after.ShineWoodPercent
            && before.ShineStonePercent == after.ShineStonePercent
            && before.ShineOtherPercent == after.ShineOtherPercent
            && before.LampBrightnessPercent == after.LampBrightnessPercent
            && before.TorchKelvin == after.TorchKelvin
            && before.LanternKelvin == after.LanternKelvin
            && before.OilLampKelvin == after.OilLampKelvin
            && before.CandleKelvin == after.CandleKelvin
            && before.FireKelvin == after.FireKelvin
            && before.RadianceCache == after.RadianceCache
            && before.ParticleLayer == after.ParticleLayer
            && before.WaterCaustics == after.WaterCaustics
            && before.CausticsLook == after.CausticsLook
            && before.SmoothParticleShapes == after.SmoothParticleShapes
            && before.DebugView == after.DebugView
            // Not SetupResultShown: what the result card last spoke doesn't change how the scene renders
            && before.ReuseLibrary == after.ReuseLibrary
            && before.ReuseTemporal == after.ReuseTemporal
            && before.ReuseSpatial == after.ReuseSpatial
            && before.ReuseHistoryFrames == after.ReuseHistoryFrames
            && before.ReuseCandidates == after.ReuseCandidates
            && before.ReuseBrdfCandidate == after.ReuseBrdfCandidate
            && before.ReuseInitialVisibility == after.ReuseInitialVisibility
            && before.ReuseBiasRays == after.ReuseBiasRays
            && before.ReusePermutation == after.ReusePermutation
            && before.ReuseSpatialSamples == after.ReuseSpatialSamples
            && before.ReuseSpatialRadius == after.ReuseSpatialRadius
            && before.ReuseDisocclusionBoost == after.ReuseDisocclusionBoost
            && before.LightCandidates == after.LightCandidates
            && before.HeldLampSharePercent == after.HeldLampSharePercent
            && before.CacheResponsiveLamps == after.CacheResponsiveLamps
            && before.CacheExtraRays == after.CacheExtraRays
            && before.PathsPerPixel == after.PathsPerPixel
            && before.BounceRate == after.BounceRate
            && before.CloudQuality == after.CloudQuality
            && before.CloudStyle == after.CloudStyle
            && before.RegirCellQuarters == after.RegirCellQuarters
            && before.LightDistance == after.LightDistance)
        {
            // This is also the result for two records that differ only in DlssMode while no
            // upscaler is on.
            return ApplyKind.None;
        }

        // Any listed difference, however small, such as one shine percent or one kelvin, costs a
        // frame rather than a rebuild.
        return ApplyKind.NextFrame;
    }

    /// <summary>
    /// For example, 0 stays 0, while 500 becomes 1000 and 9000 becomes 6500, each reported under
    /// the given name. Values inside the range are kept as they are, so 2750 stays 2750.
    /// </summary>
    private static int ClampKelvin(int value, string name, ICollection<string>? corrections)
    {
        // The one whole number that means "no change": the light keeps its own colour
        return value == OwnLightColour
            ? OwnLightColour
            : ClampInt(value, MinLightKelvin, MaxLightKelvin, name, corrections);
    }

    /// <summary>
    /// A sentence is added only when the value actually moved, so in-range input adds nothing. The
    /// text is built with the invariant culture, so numbers read the same under every system
    /// locale. The min must not exceed max, or Math.Clamp throws an ArgumentException.
    /// </summary>
    private static int ClampInt(int value, int min, int max, string name, ICollection<string>? corrections)
    {
        var clamped = Math.Clamp(value, min, max);
        if (clamped != value)
        {
            // For example, a LightDistance of 0 produces "LightDistance: 0 is outside 16 to 512,
            // now 16".
            corrections?.Add(string.Create(CultureInfo.InvariantCulture,
                $"{name}: {value} is outside {min} to {max}, now {clamped}"));
        }

        return clamped;
    }

    /// <summary>
    /// Non-finite input is handled first because Math.Clamp hands a NaN back unchanged instead of
    /// moving it into range. whenNotANumber is returned as given, without clamping. Callers pass a
    /// default or 0, and for the nits 0 is the automatic value even though it lies below the 80
    /// minimum.
    /// </summary>
    private static float ClampFloat(float value, float min, float max, float whenNotANumber, string name, ICollection<string>? corrections)
    {
        // Positive and negative infinity are caught here too and reported with the same "not a
        // number" wording.
        if (!float.IsFinite(value))
        {
            corrections?.Add(string.Create(CultureInfo.InvariantCulture, $"{name}: not a number, now {whenNotANumber}"));
            return whenNotANumber;
        }

        // From here on the value is finite, so the clamp and the inequality test behave normally.
        // For example, an ExposureBiasStops of 4.5 becomes 3 and is reported as "4.5 is outside -3
        // to 3, now 3".
        var clamped = Math.Clamp(value, min, max);
        if (clamped != value)
        {
            corrections?.Add(string.Create(CultureInfo.InvariantCulture,
                $"{name}: {value} is outside {min} to {max}, now {clamped}"));
        }

        return clamped;
    }

    /// <summary>
    /// Enum.IsDefined accepts only values that have a member of their own. So a number read from a
    /// file that matches no member, or a combination with no name, is replaced by the fallback. The
    /// sentence shows the rejected value as a plain number through Convert.ToInt32, and the
    /// fallback by its member name.
    /// </summary>
    private static T KnownOr<T>(T value, T fallback, string name, ICollection<string>? corrections) where T : struct, Enum
    {
        if (Enum.IsDefined(value))
        {
            return value;
        }

        corrections?.Add(string.Create(CultureInfo.InvariantCulture,
            $"{name}: {Convert.ToInt32(value, CultureInfo.InvariantCulture)} is not a known value, now {fallback}"));
        return fallback;
    }
}
