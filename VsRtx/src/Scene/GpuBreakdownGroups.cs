namespace VsRtx.Scene;

// the debug view's GPU bands: the groups the timed GPU regions are summed into
internal static class GpuBreakdownGroups
{
    // each group's name and its band's colour
    public static readonly (string Name, byte R, byte G, byte B)[] Groups =
    [
        ("Smooth particles", 230, 120, 200),
        ("Fog and clouds", 170, 170, 200),
        ("Radiance cache", 250, 200, 60),
        ("Light reuse", 255, 140, 60),
        ("Light sampling", 255, 90, 70),
        ("Bounces", 90, 160, 255),
        ("Camera rays", 60, 110, 220),
        ("Surfaces and sky", 120, 200, 120),
        ("Paths per pixel", 200, 200, 100),
        ("DLSS", 160, 120, 255),
        ("Frame generation", 200, 170, 255),
        ("Scene updates", 80, 200, 200),
        ("Rifts and murk", 200, 90, 130),
        ("Caustics", 90, 230, 210),
        ("Light in the water", 60, 200, 150),
        ("Display and GUI", 150, 150, 150),
        ("Trace, the rest", 110, 110, 110),
        ("Other", 90, 90, 90),
    ];

    // a region's group index in Groups; names not listed fall into Other
    public static int GroupOf(string name) => name switch
    {
        _ when name is "trace: particle layer" or "trace: particle rays"
            or "particle light" => 0,
        _ when name is "trace: fog and clouds" or "clouds" or "cloud view"
            or "cloud march" => 1,
        _ when name is "cache clear" or "trace: radiance cache lookups"
            or "cache" or "cache resolve" => 2,
        _ when name is "trace: light reuse reservoirs" or "rtxdi lights"
            or "regir (ours)" || name.StartsWith("Rtxdi", StringComparison.Ordinal) => 3,
        _ when name is "trace: light sampling" or "emitter colours" => 4,
        _ when name is "trace: bounce rays" => 5,
        _ when name is "trace: camera ray" => 6,
        _ when name is "trace: surfaces" or "sky" => 7,
        _ when name is "trace: extra paths" => 8,
        _ when name is "dlss" => 9,
        _ when name is "frame generation" => 10,
        _ when name.StartsWith("scene ", StringComparison.Ordinal) => 11,
        "world edge" => 11,
        "rifts" or "murk" => 12,
        "caustics" => 13,
        "trace: light in the water" => 14,
        "debug view" or "lines" or "meter" or "display" or "gui" or "reference" => 15,
        "trace" or "setup" or "trace: setup" or "trace: other" or "trace: writes" => 16,
        _ => 17,
    };
}
