/*
 * Loads a material pack project. Load reads pack.json with a lenient parser and turns any parse
 * failure or non-object root into an InvalidDataException. It then checks modid before returning
 * the project. The typed properties read from the shared Json object on every access, so a missing
 * key falls back to its default each time: version "1.0.0", height scale 1, wrapping on, normal Y
 * not down. MaterialPackReport is a plain record of compile counts and message lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
namespace VsRtx.Capture;

/// <summary>
/// A material pack project on disk: the folder <c>vspt-pack new</c> laid
/// out, its <c>pack.json</c>, and the maps. What the command compiles.
/// </summary>
/// <remarks>
/// Loading accepts comments and trailing commas: a project opens in an editor
/// and gets a hand's sloppiness.
/// </remarks>
public sealed class MaterialPackProject
{
    /// <summary>
    /// Private, so Load is the only way to get an instance, and every instance has passed the modid
    /// check.
    /// </summary>
    MaterialPackProject(string folder, JsonObject json)
    {
        Folder = folder;
        Json = json;
    }

    /// <summary>Full path of the project folder.</summary>
    public string Folder { get; }

    /// <summary>The parsed <c>pack.json</c>, tool fields and species still in it.</summary>
    public JsonObject Json { get; }

    /// <summary>The asset domain, lowercase by the game's own rule.</summary>
    public string ModId => (string?)Json["modid"] ?? "";

    /// <summary>The pack's version; what modinfo.json carries too.</summary>
    public string Version => (string?)Json["version"] ?? "1.0.0";

    /// <summary>True when the normal maps are OpenGL style, Y downward.</summary>
    public bool NormalYDown =>
        string.Equals((string?)Json["normalY"], "down", StringComparison.OrdinalIgnoreCase);

    /// <summary>Height channel gain, default 1.</summary>
    public float HeightScale => Json["heightScale"]?.GetValue<float>() ?? 1f;

    /// <summary>True when displacement samples the map with REPEAT wrap (tiling).</summary>
    public bool HeightWraps =>
        !string.Equals((string?)Json["heightEdges"], "clamp", StringComparison.OrdinalIgnoreCase);

    /// <summary>The folder the pack's loose textures live in.</summary>
    public string TexturesFolder =>
        Path.Combine(Folder, "textures");

    /// <summary>The folder the pack's rule files live in.</summary>
    public string RulesFolder =>
        Path.Combine(Folder, "rules");

    /// <summary>Reads <paramref name="folder"/>'s <c>pack.json</c>.</summary>
    /// <exception cref="InvalidDataException">The file is missing, not JSON, or names an illegal modid.</exception>
    public static MaterialPackProject Load(string folder)
    {
        string path = Path.Combine(folder, "pack.json");
        // A missing file is reported with the same exception type as bad content, and the message
        // names the command that creates a project.
        if (!System.IO.File.Exists(path))
            throw new InvalidDataException(
                $"{folder} has no pack.json. Make a project with: vspt-pack new <folder>");

        JsonNode? node;
        try
        {
            string text = System.IO.File.ReadAllText(path);
            // Comments are skipped and trailing commas are accepted, so a hand-edited file with a
            // // note or a comma after its last field still parses.
            var options = new System.Text.Json.JsonDocumentOptions
            {
                CommentHandling = System.Text.Json.JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            };
            node = JsonNode.Parse(text, documentOptions: options);
        }
        catch (System.Text.Json.JsonException e)
        {
            // Parse errors are rethrown with the file name prefixed, and the original is kept as
            // the inner exception.
            throw new InvalidDataException($"pack.json: {e.Message}", e);
        }
        // An array or scalar root parses without error, so the root kind needs its own check.
        if (node is not JsonObject json)
            throw new InvalidDataException("pack.json must be an object, like modinfo.json.");

        // The full path is resolved here, so Folder, TexturesFolder and RulesFolder stay absolute
        // even when a relative folder was passed in.
        var project = new MaterialPackProject(Path.GetFullPath(folder), json);
        // A missing modid reads as empty and fails here.
        CheckModId(project.ModId);
        return project;
    }

    /// <summary>Refuses a modid the game does not take. Only a-z and 0-9 pass: "mypack2" is
    /// accepted, while "MyPack" and "my-pack" are rejected.</summary>
    /// <exception cref="InvalidDataException">The modid is empty or has other characters.</exception>
    public static void CheckModId(string modId)
    {
        if (modId.Length == 0 || !modId.All(c =>
                (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9')))
            throw new InvalidDataException(
                $"pack.json: \"modid\" is \"{modId}\"; the game takes lowercase letters and digits only, no spaces or hyphens.");
    }

    /// <summary>The pack.json keys the tool reads; the rest are species.</summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> ToolKeys =
        new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal)
        { "normalY", "heightScale", "heightEdges", "$schema" };
}

/// <summary>
/// The outcome of compiling a project: what went wherever and what needs the
/// maker's eye.
/// </summary>
public sealed record MaterialPackReport(
    int Textures,
    int NormalMaps,
    int SurfaceMaps,
    int BaseColours,
    int RuleFiles,
    IReadOnlyList<string> Problems,
    IReadOnlyList<string> Notes);
