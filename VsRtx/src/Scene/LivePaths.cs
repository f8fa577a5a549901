/*
 * Finds the folders the live view starts from: the native renderer library and the material pack.
 * An installed add-on takes them from its two companion mods, the runtime (the library, at the top
 * of its folder) and the materials (the pack: a compiled pack file at the top of its folder, known
 * by its magic, or else the folder itself). A development build carries
 * its own library beside the add-on, and a pack in its pack folder when it has one; that is also how
 * the menu gate and the update check tell a development build. ApplyEnvironment passes the switches
 * the runtime ships in vspt.env (NAME=value lines) to the native core, unless set by hand.
 */
using Vintagestory.API.Client;
using VsRtx.Settings;

namespace VsRtx.Scene;

/// <summary>Where the live view's native library and material pack are.</summary>
internal sealed class LivePaths
{
    /// <summary>The native library's file name on this system, which LiveNative's resolver loads.</summary>
    public static string NativeDll { get; } = OperatingSystem.IsWindows() ? "vspt_native.dll" : "libvspt_native.so";

    /// <summary>The runtime's switches for the native core.</summary>
    public const string EnvironmentFile = "vspt.env";

    private LivePaths(string nativeDirectory, string pack)
    {
        NativeDirectory = nativeDirectory;
        Pack = pack;
    }

    /// <summary>The folder holding <see cref="NativeDll"/>.</summary>
    public string NativeDirectory { get; }

    /// <summary>The material pack: its compiled file where the pack folder holds one, else the folder.</summary>
    public string Pack { get; }

    /// <summary>Whether the add-on in <paramref name="folder"/> is a development build: one that carries its native library.</summary>
    public static bool IsDevelopment(string? folder) =>
        !string.IsNullOrEmpty(folder) && File.Exists(Path.Combine(folder, NativeDll));

    /// <summary>The paths, or null with the reason when the live view cannot start from them.</summary>
    public static LivePaths? Load(string? ownFolder, ICoreClientAPI api, out string? whyNot)
    {
        ArgumentNullException.ThrowIfNull(api);
        bool development = IsDevelopment(ownFolder);
        string? native = development ? ownFolder : ModInventory.FolderOf(api, Companions.Runtime.Id);
        string? ownPack = development ? Path.Combine(ownFolder!, "pack") : null;
        string? pack = ownPack is not null && Directory.Exists(ownPack) ? ownPack : ModInventory.FolderOf(api, Companions.Materials.Id);
        whyNot = native is null ? Tr.Format("{0} is not installed or not enabled", Companions.Runtime.Name)
            : !File.Exists(Path.Combine(native, NativeDll)) ? Tr.Format("{0} has no {1}", native, NativeDll)
            : pack is null ? Tr.Format("{0} is not installed or not enabled", Companions.Materials.Name)
            : null;
        return whyNot is null ? new LivePaths(native!, Compiled(pack!) ?? pack!) : null;
    }

    /// <summary>A compiled pack at the top of the pack folder, known by its magic, or null.</summary>
    private static string? Compiled(string folder) => Directory.EnumerateFiles(folder).FirstOrDefault(file =>
    {
        try
        {
            using FileStream stream = File.OpenRead(file);
            Span<byte> magic = stackalloc byte[8];
            return stream.Read(magic) == 8 && magic.SequenceEqual("VSRTXPK1"u8);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    });

    /// <summary>Sets each switch of the runtime's vspt.env for the native core, leaving any variable already set alone.</summary>
    public void ApplyEnvironment()
    {
        string file = Path.Combine(NativeDirectory, EnvironmentFile);
        if (!File.Exists(file)) return;
        foreach (string line in File.ReadAllLines(file))
        {
            string text = line.Trim();
            int equals = text.IndexOf('=');
            if (text.StartsWith('#') || equals <= 0) continue;
            string name = text[..equals].Trim();
            if (Environment.GetEnvironmentVariable(name) is null) NativeEnvironment.Set(name, text[(equals + 1)..].Trim());
        }
    }
}
