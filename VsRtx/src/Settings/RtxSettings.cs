/*
 * Holds every renderer option as one immutable record whose init-only properties can be set only
 * during construction, so a changed configuration must be a new instance, which a `with`
 * expression can copy from an existing one. Each property either has an explicit initializer or
 * falls back to its type's default: false, zero, or the enum member whose value is zero. The
 * shared Defaults instance is a parameterless construction, so it holds exactly those initial
 * values. The record does no range checking, and any value assigned at construction is kept as
 * given.
 */
namespace VsRtx.Settings;

/// <summary>
/// As a record, it compares by value across every property, so two instances built with the same
/// values are equal and a `with` copy that changes nothing equals its source; this lets a caller
/// detect a change by comparing the old and new instances.
/// </summary>
public sealed record RtxSettings
{
    /// <summary>
    /// As a const, this number is copied into any assembly that references it when that assembly is
    /// compiled, so such assemblies keep the old value until they are rebuilt.
    /// </summary>
    public const int CurrentVersion = 16;
    /// <summary>
    /// Defaults to CurrentVersion, so any instance built without an explicit Version reports the
    /// current format; only an initializer or `with` that sets it gives a different number.
    /// </summary>
    public int Version { get; init; } = CurrentVersion;
    public bool RayTracing { get; init; } = true;
    public QualityPreset Preset { get; init; } = QualityPreset.High;
    public int MaxBounces { get; init; } = 3;
    public Upscaler Upscaler { get; init; } = Upscaler.DlssRayReconstruction;
    public DlssMode DlssMode { get; init; } = DlssMode.Performance;
    /// <summary>
    /// With no initializer, this holds the enum member numbered zero, and the same is true of every
    /// other enum-typed property below that has no initializer.
    /// </summary>
    public FrameGeneration FrameGeneration { get; init; }
    public bool FrameGenerationInMenus { get; init; } = true;
    public int GameFrameRatePercent { get; init; } = 100;
    public EmitterLight EmitterLight { get; init; } = EmitterLight.Direct;
    public LightReuse LightReuse { get; init; } = LightReuse.Direct;
    public bool RadianceCache { get; init; } = true;
    public bool ParticleLayer { get; init; }
    public SmoothParticleShapes SmoothParticleShapes { get; init; }
    public FoliageRays FoliageRays { get; init; }
    public HdrOutput HdrOutput { get; init; }
    /// <summary>
    /// These three nit levels have no initializer, so a default-built instance holds 0f for each;
    /// the record itself never supplies another value.
    /// </summary>
    public float PeakNits { get; init; }
    public float PaperWhiteNits { get; init; }
    public float UiWhiteNits { get; init; }
    public bool MenuSeeThrough { get; init; }
    public int MenuBackgroundPercent { get; init; } = 50;
    public bool RawMouseInput { get; init; } = true;
    public bool CloudsSetToClassic { get; init; } = false;
    public float ExposureBiasStops { get; init; } = 0f;
    public int VanillaLookPercent { get; init; } = 30;
    public int HighlightWhiteningPercent { get; init; } = 10;
    public ToneMapping ToneMapping { get; init; }
    /// <summary>
    /// The black point and white point are independent floats, and nothing here requires the black
    /// point to stay below the white point.
    /// </summary>
    public float AgxBlackPointStops { get; init; } = -12.47393f;
    public float AgxWhitePointStops { get; init; } = 4.026069f;
    public int ReduceHarshnessPercent { get; init; } = 100;
    public float AutoExposureLowestStops { get; init; }
    public float AutoExposureHighestStops { get; init; }
    public int AutoExposureAdaptationPercent { get; init; } = 100;
    public int AutoExposureHighlightProtectionPercent { get; init; } = 100;
    public float AutoExposureBrighterSeconds { get; init; } = 0.5f;
    public float AutoExposureDarkerSeconds { get; init; } = 1.0f;
    public int VanillaSkyPercent { get; init; }
    public int NormalStrengthPercent { get; init; } = 50;
    public int GlassNormalStrengthPercent { get; init; } = 50;
    public int TranslucencyPercent { get; init; } = 100;
    public int ShineGroundPercent { get; init; } = 25;
    public int ShinePlantsPercent { get; init; } = 25;
    public int ShineWoodPercent { get; init; } = 25;
    public int ShineStonePercent { get; init; } = 25;
    public int ShineOtherPercent { get; init; } = 100;
    public int LampBrightnessPercent { get; init; } = 100;
    /// <summary>
    /// All five colour-temperature fields default to 0 because none of them has an initializer.
    /// </summary>
    public int TorchKelvin { get; init; }
    public int LanternKelvin { get; init; }
    public int OilLampKelvin { get; init; }
    public int CandleKelvin { get; init; }
    public int FireKelvin { get; init; }
    public bool Fog { get; init; } = true;
    public bool WaterCaustics { get; init; } = true;
    public CausticsLook CausticsLook { get; init; } = CausticsLook.Texelated;
    public int FogDensityPercent { get; init; } = 10;
    public int SceneVertexMillions { get; init; }
    public FarTerrainShape FarTerrainShape { get; init; } = FarTerrainShape.Off;
    public FarTerrainFaces FarTerrainFaces { get; init; }
    public int FarTerrainDistance { get; init; } = 2048;
    public int FarTerrainBudgetPercent { get; init; } = 40;
    public int CloudDistance { get; init; }
    public int CloudHeight { get; init; }
    public int CloudCurvePercent { get; init; } = 100;
    public bool CloudLowLayer { get; init; } = true;
    public bool CloudMiddleLayer { get; init; } = true;
    public bool CloudHighLayer { get; init; } = true;
    public bool RainCurtains { get; init; } = true;
    public CloudQuality CloudQuality { get; init; } = CloudQuality.Medium;
    public CloudStyle CloudStyle { get; init; }
    public int WorldCurvePercent { get; init; }
    public DebugView DebugView { get; init; }
    public int DenoiserCeilingStops { get; init; } = 6;
    public TestEffect TestEffect { get; init; }
    public bool ProfileOneInFour { get; init; } = false;
    public bool ReuseLibrary { get; init; } = true;
    public bool ReuseTemporal { get; init; } = true;
    public bool ReuseSpatial { get; init; } = true;
    public int ReuseHistoryFrames { get; init; }
    public int ReuseCandidates { get; init; } = 8;
    public bool ReuseBrdfCandidate { get; init; }
    public bool ReuseInitialVisibility { get; init; } = true;
    public bool ReuseBiasRays { get; init; } = true;
    public bool ReusePermutation { get; init; } = false;
    public int ReuseSpatialSamples { get; init; } = 1;
    public int ReuseSpatialRadius { get; init; } = 32;
    public int ReuseDisocclusionBoost { get; init; } = 8;
    public int LightCandidates { get; init; } = 4;
    public int HeldLampSharePercent { get; init; } = 50;
    public bool CacheResponsiveLamps { get; init; } = true;
    public int CacheExtraRays { get; init; } = 0;
    public int PathsPerPixel { get; init; } = 1;
    public BounceRate BounceRate { get; init; } = BounceRate.ThreeQuarters;
    public int RegirCellQuarters { get; init; } = 1;
    public int LightDistance { get; init; } = 64;
    public bool HistoryMask { get; init; } = true;
    public bool SolidGlass { get; init; } = false;
    public bool RoughGlass { get; init; } = true;
    public bool GlassBodyLight { get; init; } = true;
    public ShadowLook ShadowLook { get; init; }
    public int PerceptionWarpPercent { get; init; } = 100;
    public int PerceptionRustPercent { get; init; } = 100;
    public int PerceptionDrunkPercent { get; init; } = 100;
    public int PerceptionPsychedelicPercent { get; init; } = 100;
    public int PerceptionFrostPercent { get; init; } = 100;
    public int PerceptionDamagePercent { get; init; } = 100;
    public int UnderwaterMurkPercent { get; init; } = 50;
    public float UnderwaterExposureStops { get; init; } = -2f;
    public int PuddlesPercent { get; init; } = 100;
    public int WaterWavePercent { get; init; } = 100;
    public int SeaBluePercent { get; init; }
    public OceanWaves OceanWaves { get; init; } = OceanWaves.Shading;
    public bool WaterScattering { get; init; } = true;
    public int OceanMeshLevels { get; init; } = 5;
    public int OceanFoamPercent { get; init; } = 100;
    /// <summary>
    /// Percent fields are plain ints with no cap: this one starts at 200, so code that reads any of
    /// them cannot assume a 0 to 100 range.
    /// </summary>
    public int WaterStepsPercent { get; init; } = 200;
    public AvoidClip AvoidClip { get; init; }
    public bool HandsInFront { get; init; } = true;
    public bool SetupDeclined { get; init; } = false;
    /// <summary>
    /// The three text fields start as empty strings rather than null, though an initializer or
    /// `with` can still assign null.
    /// </summary>
    public string SetupResultShown { get; init; } = "";
    public bool UpdateChecks { get; init; } = true;
    public string UpdateCheckedAt { get; init; } = "";
    public bool OverlayWarning { get; init; } = true;
    public string IncompatibleModsKept { get; init; } = "";
    public bool OwnBodyImmersive { get; init; } = true;
    public bool OwnBodyPlain { get; init; } = false;
    public bool HeldItemParticles { get; init; } = true;
    public bool TerrainDetailByDistance { get; init; } = false;
    public bool WorldEdge { get; init; }
    /// <summary>
    /// Built once when the type is first initialized and returned by every later read; because no
    /// property can change after construction, callers share this one instance, and a `with`
    /// expression on it yields a separate copy that leaves Defaults untouched.
    /// </summary>
    public static RtxSettings Defaults { get; } = new RtxSettings();
}
