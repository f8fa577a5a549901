/*
 * The choices RtxSettings holds, one enum each. The settings file stores them as numbers and the
 * native core reads several of them as ints, so every member has a fixed value; a property with no
 * initializer starts at the member numbered zero. Members appear in the order the settings page
 * lists them. Where two names stand for one choice, both are kept and share the value.
 */
namespace VsRtx.Settings;

/// <summary>A named set of ray-tracing costs; Custom is whatever was set by hand.</summary>
public enum QualityPreset { Low = 0, Medium = 1, High = 2, Ultra = 3, Custom = 4 }

/// <summary>The denoiser and upscaler; Off is always available and ends every retreat.</summary>
public enum Upscaler
{
    Off = 0,
    /// <summary>The same as <see cref="Off"/>, under the name Compare tests.</summary>
    None = Off,
    DlssSuperResolution = 1,
    DlssRayReconstruction = 2,
}

/// <summary>DLSS quality, from DLAA down to Ultra Performance.</summary>
public enum DlssMode { Dlaa = 0, Quality = 1, Balanced = 2, Performance = 3, UltraPerformance = 4 }

/// <summary>Frame generation. Each DLSS value's number is its multiplier, which the resolver compares with the card's limit.</summary>
public enum FrameGeneration
{
    Off = 0,
    Fsr3 = 1,
    Dlss2x = 2,
    /// <summary>The same as <see cref="Dlss2x"/>: the lowest DLSS value, which the resolver tests from.</summary>
    DlssX2 = Dlss2x,
    Dlss3x = 3,
    Dlss4x = 4,
    Dlss5x = 5,
    Dlss6x = 6,
}

/// <summary>How carefully lamps are looked for; the number is the bounces that do so.</summary>
public enum EmitterLight { Off = 0, Direct = 1, DirectAndBounce = 2 }

/// <summary>How much lamp light RTXDI reuses between frames and pixels.</summary>
public enum LightReuse
{
    Off = 0,
    Direct = 1,
    DirectAndIndirect = 2,
    Full = 3,
    /// <summary>The same as <see cref="Full"/>, where RTXDI carries bounced light and leaves the radiance cache no part.</summary>
    RtxdiOnly = Full,
}

/// <summary>Which particle shapes the particle layer smooths; the page's Off is -1, outside the enum.</summary>
public enum SmoothParticleShapes { FlatOnly = 0, FlatAndCubes = 1 }

/// <summary>Which rays see foliage. AllRays is zero, the default that High pushes.</summary>
public enum FoliageRays { AllRays = 0, FirstBounce = 1, CameraAndShadows = 2 }

/// <summary>Display output: HDR where the display has it, or SDR always.</summary>
public enum HdrOutput { Auto = 0, ForceSdr = 1 }

/// <summary>The tone curve.</summary>
public enum ToneMapping { Standard = 0, Gt7 = 1, Filmic = 2, Agx = 3 }

/// <summary>How water caustics look; the page's Off is -1, outside the enum.</summary>
public enum CausticsLook { Smooth = 0, Texelated = 1 }

/// <summary>The far terrain's shape, or none.</summary>
public enum FarTerrainShape
{
    Off = 0,
    Voxels = 1,
    /// <summary>The same as <see cref="Voxels"/>, the name the page shows and far terrain tests.</summary>
    Blocks = Voxels,
    Smooth = 2,
}

/// <summary>How the far terrain's faces are coloured.</summary>
public enum FarTerrainFaces { Vanilla = 0, Lit = 1, Plain = 2 }

/// <summary>How finely clouds are traced.</summary>
public enum CloudQuality { Low = 0, Medium = 1, High = 2, Ultra = 3 }

/// <summary>The clouds' look.</summary>
public enum CloudStyle { Smooth = 0, Crisp = 1 }

/// <summary>A renderer input shown in place of the picture; None is the picture.</summary>
public enum DebugView
{
    None = 0, LuminanceFalseColour = 1, NoisyInput = 2, DiffuseAlbedo = 3, SpecularAlbedo = 4,
    Normals = 5, Roughness = 6, MotionVectors = 7, Depth = 8,
}

/// <summary>A perception effect to try by hand; None is none.</summary>
public enum TestEffect
{
    None = 0, NightVision = 1, TemporalGlitch = 2, BentSpace = 3, Rust = 4, Drunk = 5,
    Frost = 6, Psychedelic = 7, Damage = 8, LowHealth = 9,
}

/// <summary>How many pixels trace bounced light each frame.</summary>
public enum BounceRate { EveryPixel = 0, ThreeQuarters = 1, Half = 2 }

/// <summary>How shadows look.</summary>
public enum ShadowLook { Smooth = 0, Texelated = 1 }

/// <summary>How ocean waves are drawn.</summary>
public enum OceanWaves { Off = 0, Shading = 1, Geometry = 2 }

/// <summary>What is kept from clipping into the camera; LightsOnly is first, the default.</summary>
public enum AvoidClip { LightsOnly = 0, All = 1, None = 2 }
