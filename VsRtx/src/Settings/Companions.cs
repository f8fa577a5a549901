/*
 * Holds the fixed table of companion mods, each with its minimum version and approximate download
 * size. It picks the runtime variant for the running operating system once, when the class is
 * first used.
 */
namespace VsRtx.Settings;

// A companion mod VSPT needs, with the version it must have at least.
public sealed record Companion(
    string Id,
    string Name,
    string ShortName,
    string MinVersion,
    long ApproximateBytes);

// A mod found installed, by id and version.
public sealed record FoundMod(string Id, string Version);

// The companions and the sizes. One table, so the dialog and the setup work cannot disagree
// about what gets fetched.
public static class Companions
{
    public static Companion Materials { get; } = new(
        "vsptmaterials", "VSPT: Materials", "materials", "0.2.7", 61_865_984);

    public static Companion WindowsRuntime { get; } = new(
        "vsptruntime", "VSPT: Runtime", "runtime", "0.1.0", 60_817_408);

    /// <summary>
    /// Shares its short name with the Windows variant, so any text built from ShortName reads the
    /// same on both.
    /// </summary>
    public static Companion LinuxRuntime { get; } = new(
        "vsptruntimelinux", "VSPT: Runtime (Linux)", "runtime", "0.1.0", 54_525_952);

    // What both the client and setup require on the given platform.
    public static IReadOnlyList<Companion> For(bool windows) =>
        [Materials, windows ? WindowsRuntime : LinuxRuntime];

    /// <summary>
    /// Runtime reads index 1, so For must keep the runtime companion second.
    /// </summary>
    public static IReadOnlyList<Companion> Required { get; } = For(OperatingSystem.IsWindows());

    // The runtime companion for this machine.
    public static Companion Runtime => Required[1];
}
