/*
 * Stand-in for the game engine's mod loading (Vintagestory.Common), the game stand-in's part: a mod
 * is a folder or a zip with a modinfo.json; its dlls are loaded once per process, and each side's
 * mod loader makes its own instances of the mod systems in them and runs their lifecycle.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace Vintagestory.Common;

public enum ModError { Loading }

/// <summary>A mod found in a folder or zip, with its parsed info.</summary>
public partial class ModContainer : Mod
{
    /// <summary>The folder the mod's files are in; a zip has one once it is unpacked.</summary>
    public string FolderPath;
    public ModError? Error;
    internal List<Type> SystemTypes = new();

    static readonly JsonDocumentOptions Lenient = new() { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

    /// <summary>The mod at a folder or zip, or null when it has no modinfo.json.</summary>
    public static ModContainer Read(string path)
    {
        bool zip = path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
        byte[] json;
        if (zip)
        {
            using ZipArchive archive = ZipFile.OpenRead(path);
            if (archive.GetEntry("modinfo.json") is not { } entry) return null;
            using var stream = entry.Open();
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            json = buffer.ToArray();
        }
        else if (File.Exists(Path.Combine(path, "modinfo.json"))) json = File.ReadAllBytes(Path.Combine(path, "modinfo.json"));
        else return null;
        var info = new ModInfo();
        using (JsonDocument document = JsonDocument.Parse(json, Lenient))
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                string value = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : null;
                switch (property.Name.ToLowerInvariant())
                {
                    case "modid": info.ModID = value; break;
                    case "name": info.Name = value; break;
                    case "version": info.Version = value; break;
                }
            }
        if (string.IsNullOrEmpty(info.ModID)) return null;
        return new ModContainer
        {
            Info = info, SourcePath = path, FileName = Path.GetFileName(path),
            SourceType = zip ? EnumModSourceType.ZIP : EnumModSourceType.Folder, FolderPath = zip ? null : path
        };
    }

    /// <summary>Extracts a zipped mod into its own folder under the given one.</summary>
    public void Unpack(string unpackPath)
    {
        string folder = Path.Combine(unpackPath, Path.GetFileNameWithoutExtension(FileName));
        ZipFile.ExtractToDirectory(SourcePath, folder, true);
        FolderPath = folder;
    }

    /// <summary>Loads the mod's dlls and finds its mod systems; a zip is unpacked first.</summary>
    internal void LoadAssemblies(string unpackPath, ILogger logger)
    {
        try
        {
            if (FolderPath == null) Unpack(unpackPath);
            // The game's own assemblies, which a mod's build output may carry too, stay the game's.
            foreach (string dll in Directory.GetFiles(FolderPath, "*.dll").Where(d => !File.Exists(Path.Combine(GamePaths.Binaries, Path.GetFileName(d)))))
            {
                Assembly assembly;
                try { assembly = Assembly.LoadFrom(dll); }
                catch (BadImageFormatException) { continue; }
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = [.. e.Types.Where(t => t != null)]; }
                SystemTypes.AddRange(types.Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null));
            }
        }
        catch (Exception e)
        {
            Error = ModError.Loading;
            logger.Error("Mod {0} failed to load: {1}", FileName, e.Message);
        }
    }

    /// <summary>Every mod in the folders, enabled unless the disabled list names its id or id@version.</summary>
    public static List<ModContainer> Scan(IEnumerable<string> folders, IList<string> disabled, string unpackPath, ILogger logger)
    {
        var mods = new List<ModContainer>();
        foreach (string folder in folders.Where(Directory.Exists))
            foreach (string entry in Directory.EnumerateFileSystemEntries(folder).Order())
            {
                ModContainer mod = Read(entry);
                if (mod == null) continue;
                mod.Enabled = !disabled.Contains(mod.Info.ModID) && !disabled.Contains(mod.Info.ModID + "@" + mod.Info.Version);
                if (mod.Enabled) mod.LoadAssemblies(unpackPath, logger);
                logger.Notification("Mod {0} {1} ({2}){3}", mod.Info.ModID, mod.Info.Version, mod.FileName, mod.Enabled ? "" : ", disabled");
                mods.Add(mod);
            }
        return mods;
    }
}

/// <summary>One side's mod loader: its own instances of the enabled mods' systems, run in execute order.</summary>
public class ModLoader : Facade
{
    internal List<ModContainer> mods;
    internal List<ModSystem> systems = new();
    EnumAppSide side;

    public static ModLoader For(EnumAppSide side, List<ModContainer> mods)
    {
        var loader = Create<IModLoader, ModLoader>();
        loader.side = side;
        loader.mods = mods;
        return loader;
    }

    public IEnumerable<Mod> Mods => mods.Where(m => m.Enabled && m.Error == null);
    public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem
        => systems.OfType<T>().FirstOrDefault(s => withInheritance || s.GetType() == typeof(T));
    public ModSystem GetModSystem(string fullName) => systems.FirstOrDefault(s => s.GetType().FullName == fullName);
    public Mod GetMod(string modID) => mods.FirstOrDefault(m => m.Info.ModID == modID);
    public bool IsModEnabled(string modID) => Mods.Any(m => m.Info.ModID == modID);

    /// <summary>Makes the systems that load on this side, then runs StartPre, Start and the side's start on each in turn.</summary>
    public void Start(ICoreAPI api)
    {
        foreach (ModContainer mod in Mods.Cast<ModContainer>())
            foreach (Type type in mod.SystemTypes)
            {
                var system = (ModSystem) Activator.CreateInstance(type);
                system.Mod = mod;
                if (system.ShouldLoad(side)) systems.Add(system);
            }
        systems = [.. systems.OrderBy(s => s.ExecuteOrder())];
        foreach (ModSystem system in systems) Run(api, system, "StartPre", () => system.StartPre(api));
        foreach (ModSystem system in systems) Run(api, system, "Start", () => system.Start(api));
        foreach (ModSystem system in systems)
            if (side == EnumAppSide.Client) Run(api, system, "StartClientSide", () => system.StartClientSide((ICoreClientAPI) api));
            else Run(api, system, "StartServerSide", () => system.StartServerSide((ICoreServerAPI) api));
        api.Logger.Notification("{0} mod systems started on the {1} side", systems.Count, side);
    }

    /// <summary>A failing system is logged, and the others still run.</summary>
    static void Run(ICoreAPI api, ModSystem system, string stage, Action call)
    {
        try { call(); }
        catch (Exception e) { api.Logger.Error("{0}.{1} failed: {2}", system.GetType().Name, stage, e); }
    }

    public void Dispose(ICoreAPI api)
    {
        foreach (ModSystem system in systems) Run(api, system, "Dispose", system.Dispose);
        systems.Clear();
    }
}
