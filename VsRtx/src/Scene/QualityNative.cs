/*
 * The native call for the quality settings, sent whenever LiveLink's snapshot of them changes.
 * The struct opens with its own size; every field after it is four bytes, an int or a float, in
 * the order LiveLink fills them. Percent settings arrive as fractions where the field is a float.
 */
using System.Runtime.InteropServices;

namespace VsRtx.Scene;

/// <summary>The native call for the quality settings.</summary>
internal static class QualityNative
{
    const string Library = "vspt_native";

    [DllImport(Library, EntryPoint = "vsrtx_live_set_quality", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int Set(nint live, Quality* quality);

    [StructLayout(LayoutKind.Sequential)]
    public struct Quality
    {
        public uint StructSize;
        public int EmitterBounces, FoliageLevel;
        public float NormalStrength, Translucency;
        public int LightReuse;
        public float LampBrightness;
        public int RadianceCache, ReuseLibrary, ReuseTemporal, ReuseSpatial, ReuseHistoryFrames, ReuseCandidates,
            ReuseBrdfCandidate, ReuseInitialVisibility, ReuseBiasRays, ReusePermutation, ReuseSpatialSamples,
            ReuseSpatialRadius, ReuseDisocclusionBoost, LightCandidates, HeldLampShare, CacheResponsiveLamps,
            CacheExtraRays, PathsPerPixel, RegirCellSize, ParticleLayer;
        public float GlassNormalStrength;
        public int SolidGlass;
        public float WaterWaveScale;
        public int OceanWaves;
        public float OceanWind;
        public int WaterScattering, OceanMeshLevels, OceanFoam, ShineGround, ShinePlants, ShineWood, ShineStone,
            ShineOther, WorldEdge, SeaBlue, RoughGlass, GlassBodyLight, ShadowLook, WaterSteps, WaterGlints,
            TorchKelvin, LanternKelvin, OilLampKelvin, CandleKelvin, FireKelvin, CloudReach, HorizonCurveFrom;
        public float HorizonCurveDrop;
        public int CloudPass, BounceRate, CloudLayers, LightDistance, CloudDistance;
        public float CloudCurve;
        public int CloudQuality, CloudStyle;
    }
}
