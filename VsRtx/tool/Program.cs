/*
 * vspt-pack, the material-pack tool that MaterialPackProject names: lays out a new project, builds
 * it into a pack mod, splits a packed texture back into channel images, compiles packs into one
 * file, bakes a scene capture's maps, and summarises a capture. Each command runs one library call
 * and prints the report it returns; a bad input ends with its message and exit code 1.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using VsRtx.Capture;

namespace VsRtx.PackTool;

public static class Program
{
    const string Usage = """
        vspt-pack new <folder> [modid]
        vspt-pack build <project> <output> [--game <assets>]
        vspt-pack split <assets> <domain:path> <project>
        vspt-pack compile <output> [--game <assets>] <pack>...
        vspt-pack bake <capture> <sidecar> [--game <assets>] <pack>...
        vspt-pack capture <capture>
        """;

    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    public static int Main(string[] args)
    {
        // --game (or --game-assets, the name the map check asks for) may stand anywhere; the rest is positional.
        var at = Array.FindIndex(args, a => a is "--game" or "--game-assets");
        string? game = at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        var rest = at >= 0 ? args.Where((_, i) => i != at && i != at + 1).ToArray() : args;
        try
        {
            switch (rest)
            {
                case ["new", var folder, .. var id]:
                    New(folder, id.Length > 0 ? id[0] : null);
                    break;
                case ["build", var project, var output]:
                    Print(MaterialPackBuilder.Build(MaterialPackProject.Load(project), output,
                        game is null ? null! : new FolderMaterialTextures([], game)));
                    break;
                case ["split", var assets, var name, var project] when name.IndexOf(':') > 0:
                    foreach (var file in MaterialPackBuilder.Split(assets, name[..name.IndexOf(':')], name[(name.IndexOf(':') + 1)..], project))
                        Console.WriteLine(file);
                    break;
                case ["compile", var output, .. var packs]:
                    Print(CompiledMaterialPack.Compile(packs, game, output));
                    break;
                case ["bake", var file, var sidecar, .. var packs]:
                    var (baked, report) = MaterialBaker.Bake(Read(file), packs, game);
                    using (var stream = File.Create(sidecar)) MaterialSidecarFormat.Write(baked, stream);
                    Print(report);
                    break;
                case ["capture", var file]:
                    var capture = Read(file);
                    Console.WriteLine($"{capture.GameVersion}, {capture.CreatedUtc:u}, {capture.Regions.Count} regions, {capture.AtlasPages.Count} atlas pages");
                    foreach (var (pass, (meshes, vertices, triangles)) in CaptureFormat.Summarise(capture).OrderBy(p => p.Key))
                        Console.WriteLine($"pass {pass}: {meshes} meshes, {vertices} vertices, {triangles} triangles");
                    break;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
            return 0;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    /// <summary>Lays out a project as MaterialPackProject.Load reads it: pack.json, textures/ and rules/.</summary>
    static void New(string folder, string? modId)
    {
        // The game takes lowercase letters and digits only; by default the folder's name, so cut down.
        modId ??= new string(Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)))
            .ToLowerInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
        if (File.Exists(Path.Combine(folder, "pack.json"))) throw new IOException($"{folder} already holds a pack.json.");
        // Checked before anything is written, so a refused modid leaves the folder as it was.
        MaterialPackProject.CheckModId(modId);
        Directory.CreateDirectory(Path.Combine(folder, "textures", "game"));
        Directory.CreateDirectory(Path.Combine(folder, "rules", "game"));
        var pack = new JsonObject { ["modid"] = modId, ["name"] = Path.GetFileName(Path.GetFullPath(folder)), ["version"] = "1.0.0" };
        File.WriteAllText(Path.Combine(folder, "pack.json"), pack.ToJsonString(Indented) + "\n");
        var project = MaterialPackProject.Load(folder);
        Console.WriteLine($"{project.Folder}: pack.json (modid {project.ModId}), textures/game/, rules/game/");
    }

    static SceneCapture Read(string file)
    {
        using var stream = File.OpenRead(file);
        return CaptureFormat.Read(stream);
    }

    static void Print<T>(T report) => Console.WriteLine(JsonSerializer.Serialize(report, Indented));
}
