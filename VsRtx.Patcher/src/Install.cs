using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Mono.Cecil;

namespace VsRtx.Patcher;

// The patcher's front end: one command in, and the engine's DLL and the files
// beside it are rewritten, or put back.
internal static partial class Install
{
    private sealed record State(string Vanilla, string Patched, string Version, string Hooks, string Time);

    // The original DLLs vspt can patch, by SHA-256.
    private static readonly Dictionary<string, string> KnownVanilla = new(StringComparer.OrdinalIgnoreCase)
    {
        ["e08f22b493b92feaf0aaeb79d22437ea0f7efc38aa7f72a04a47f98bc0e40df0"] = "Vintage Story 1.22.7",
    };

    // Only while a setup runs.
    private static Mutex? setupLock;

    // Let go of the one-setup-at-a-time lock before the console is left open on
    // purpose: a window that waits for Enter holds the lock otherwise, and the
    // next setup is turned away for as long as the player leaves it open. The
    // second release on the way out is a no-op on a null mutex.
    internal static void ReleaseLock()
    {
        if (setupLock is null)
        {
            return;
        }

        setupLock.ReleaseMutex();
        setupLock.Dispose();
        setupLock = null;
    }

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    private const string EngineFile = "VintagestoryLib.dll";
    private const string SymbolsFile = "VintagestoryLib.pdb";
    private const string RuntimeConfigFile = "Vintagestory.runtimeconfig.json";
    private const string OptimumFolder = ".optimum";
    private const string SeamsType = "VsRtx.Engine.RtxSeams";
    private const string OriginalNotFound = "VSPT patched this engine from another data folder, and the backup of the original it made there is not where setup can find it. Nothing was changed. Get the original back with the game's own repair or reinstall (in a launcher, install this game version again), then set up again.";

    // The garbage collector's young generation, set to 8 MB, and its high-memory
    // line, set to 95 %. Left out where the game has no runtime config.
    private static readonly (string Name, long Value)[] GcProperties =
    [
        ("System.GC.Gen0MaxBudget", 8388608),
        ("System.GC.HighMemoryPercent", 95),
    ];

    public static int Run(string command, Dictionary<string, string> options)
    {
        if (options.ContainsKey("own-window"))
        {
            OwnConsole.Take();
        }

        var mutex = new Mutex(false, @"Local\vspt-patcher");
        bool acquired;
        try
        {
            acquired = mutex.WaitOne(TimeSpan.FromSeconds(1));
        }
        catch (AbandonedMutexException)
        {
            acquired = true;
        }

        if (!acquired)
        {
            // Another setup holds the lock: say so, and stop.
            mutex.Dispose();
            return Refused(command, options);
        }

        setupLock = mutex;
        try
        {
            return RunOwned(command, options);
        }
        finally
        {
            ReleaseLock();
        }
    }

    public static Dictionary<string, string> Options(IEnumerable<string> args)
    {
        var options = new Dictionary<string, string>();
        var list = args.ToArray();
        for (var i = 0; i < list.Length; i++)
        {
            if (!list[i].StartsWith("--", StringComparison.Ordinal) || i + 1 >= list.Length)
            {
                throw new PatchException("Expected --name value, found " + list[i] + ".");
            }

            var name = list[i][2..];
            options[name] = list[++i];
        }

        return options;
    }

    private static int Refused(string command, Dictionary<string, string> options)
    {
        Console.WriteLine("Another VSPT setup is still running or its window is still open. Close that window, then try again.");
        if (command != "setup")
        {
            // Only a setup writes a result and puts the game back; anything else
            // just stops.
            return 1;
        }

        var paths = new Paths(Required(options, "game"), Required(options, "data"));
        // Wait for the game the caller named to close first.
        if (options.TryGetValue("wait-pid", out var pidText))
        {
            WaitForExit(int.Parse(pidText, CultureInfo.InvariantCulture), Console.WriteLine);
        }

        Setup.WriteResult(options["data"], false, "Another VSPT setup is still running or its window is still open. Close that window, then try again.");
        if (options.TryGetValue("relaunch-args", out var argumentsFile))
        {
            Relaunch(paths, options, argumentsFile, Console.WriteLine);
        }

        RestartFromLauncher(command, options, Console.WriteLine);

        return 1;
    }

    private static void PauseOnError(Dictionary<string, string> options)
    {
        if (options.ContainsKey("pause-on-error") && !options.ContainsKey("restart-from-launcher"))
        {
            WaitForEnter("Press Enter to close this window.");
        }
    }

    // When the launcher started this, the player starts the game again from it:
    // say so, and keep the window open until they have read it.
    private static void RestartFromLauncher(
        string command, Dictionary<string, string> options, Action<string> say)
    {
        if ((command == "setup" || command == "restore")
            && options.ContainsKey("restart-from-launcher"))
        {
            say("Start Vintage Story again from your launcher.");
            WaitForEnter("Press Enter to close this window.");
        }
    }

    // Writes nothing over a console that redirected input is already reading.
    internal static void WaitForEnter(string prompt)
    {
        if (Console.IsInputRedirected)
        {
            return;
        }

        ReleaseLock();
        Console.WriteLine();
        Console.WriteLine(prompt);
        Console.ReadLine();
    }

    private static int Guarded(Func<int> action, Action<string> say)
    {
        try
        {
            return action();
        }
        catch (Exception ex) when (ex is PatchException or IOException or UnauthorizedAccessException)
        {
            say("Failed: " + ex.Message);
            return 1;
        }
        catch (Exception ex)
        {
            // An error setup did not expect, said with its type and its full detail.
            say("Failed on an error setup did not expect: " + ex.GetType().Name + ": " + ex.Message);
            say(ex.ToString());
            return 1;
        }
    }

    private static string Required(Dictionary<string, string> options, string name)
    {
        return options.TryGetValue(name, out var value) ? value : throw new PatchException("--" + name + " is required.");
    }

    private static void WaitForExit(int pid, Action<string> say)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            say($"Waiting for the game (process {pid}) to close...");
            if (!process.WaitForExit(TimeSpan.FromMinutes(5)))
            {
                throw new PatchException("The game did not close within five minutes. Nothing was changed.");
            }
        }
        catch (ArgumentException)
        {
            // The process is already gone, which is the normal case.
        }
    }

    private static int PatchEngine(Paths paths, string hooks, Action<string> say)
    {
        AssertNotRunning(paths);

        var hash = Hash(paths.Engine);
        var state = ReadState(paths);

        // Optimum runs its own copy of the engine, so patching the game's copy
        // does nothing and stops Optimum from starting: refuse, and say whether an
        // earlier patch of the game's own DLL needs putting back.
        if (Directory.Exists(Path.Combine(paths.Game, OptimumFolder)))
        {
            var unpatchable = state is not null && string.Equals(hash, state.Patched, StringComparison.OrdinalIgnoreCase);
            throw new PatchException("This is an Optimum install (it has a .optimum folder), and Optimum runs its own copy of the game engine, so VSPT cannot patch it: patching stops Optimum from starting. Nothing was changed. To use VSPT, play from a normal Vintage Story install."
                + (unpatchable ? " An earlier VSPT patched this engine: run this again with restore to put the original back." : string.Empty));
        }

        // The patcher's own version, recorded with the patch.
        var version = typeof(Install).Assembly.GetName().Version?.ToString() ?? "0";

        if (state is not null && string.Equals(hash, state.Patched, StringComparison.OrdinalIgnoreCase))
        {
            var backup = FindBackup(paths, state.Vanilla) ?? paths.Backup(state.Vanilla);
            if (state.Version == version && string.Equals(state.Hooks, Hash(hooks), StringComparison.OrdinalIgnoreCase))
            {
                // The runtime config is put back too: it is where the garbage
                // collector setting lives, and it may have been left behind by
                // anything that un-patched the DLL without restoring it.
                SetRuntimeConfig(paths, backup, say);
                say("The engine is already patched by this version. Nothing to do.");
                return 0;
            }

            say("The engine was patched by vspt " + state.Version + "; putting the original back to patch it again.");
            RestoreFrom(paths, backup, state.Vanilla, say);
            hash = Hash(paths.Engine);
        }
        else if (!KnownVanilla.ContainsKey(hash) && PatchedByVspt(paths.Engine))
        {
            // Not in this data folder's records, but is one vspt made, most likely
            // by a different data folder, whose patch.json is where the records
            // for it live. Put the original back from wherever that folder
            // backed it up, and patch again.
            var earlier = FindOriginal(paths)
                ?? throw new PatchException(OriginalNotFound);
            say("The engine was patched by VSPT from another data folder; putting the original back from " + earlier.Backup + " to patch it again.");
            RestoreFrom(paths, earlier.Backup, earlier.Vanilla, say);
            hash = Hash(paths.Engine);
        }

        if (!KnownVanilla.TryGetValue(hash, out var known))
        {
            throw new PatchException($"This VintagestoryLib.dll ({hash[..12]}) is not one vspt knows, so it was left alone. "
                + $"vspt patches {string.Join(", ", KnownVanilla.Values)}. If the game has updated, wait for a vspt update.");
        }

        say("Found " + known + ".");

        var folder = paths.Backup(hash);
        CreateInGame(paths, folder);
        CopyIfMissing(paths.Engine, Path.Combine(folder, EngineFile));

        // The runtime config is backed up before SetRuntimeConfig ever edits the
        // game's, so a restore puts back an un-edited copy.
        if (File.Exists(paths.RuntimeConfig))
        {
            CopyIfMissing(paths.RuntimeConfig, Path.Combine(folder, RuntimeConfigFile));
        }

        if (!string.Equals(Hash(Path.Combine(folder, EngineFile)), hash, StringComparison.OrdinalIgnoreCase))
        {
            throw new PatchException("The backup in " + folder + " does not match the game's DLL. Nothing was changed.");
        }

        BackUpSymbols(paths, folder, say);
        say("Backed up to " + folder + ".");

        var work = Path.Combine(paths.Root, "work");
        Directory.CreateDirectory(work);

        var output = Path.Combine(work, EngineFile);
        var sites = Program.Apply(Path.Combine(folder, EngineFile), hooks, output, [paths.Game]);
        say($"Patched {sites} sites.");

        // Both swaps happen before the record is written, and the record is
        // written last, so nothing that counts a patch as done sees one short.
        Swap(output, paths.Engine);
        var symbols = Path.Combine(work, SymbolsFile);
        if (File.Exists(symbols))
        {
            Swap(symbols, paths.Symbols);
        }

        // Last of the edits to the game's own folder and, like them, before the
        // record, so nothing that counts a patch as done sees one short.
        SetRuntimeConfig(paths, folder, say);

        var patched = Hash(paths.Engine);
        WriteState(paths, new State(hash, patched, version, Hash(hooks), DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)));
        say("Done. The engine is patched by vspt " + version + ". To undo: run this with restore.");
        return 0;
    }

    private static int Restore(Paths paths, Action<string> say)
    {
        // Never while the game runs: a process holding a file open makes part of
        // this move fail. It is the same refusal patching makes.
        AssertNotRunning(paths);

        var state = ReadState(paths);
        var hash = Hash(paths.Engine);
        if (KnownVanilla.ContainsKey(hash))
        {
            say("The engine is already the original. Nothing to do.");
            return 0;
        }

        string vanilla, backup;
        if (state is not null && string.Equals(hash, state.Patched, StringComparison.OrdinalIgnoreCase))
        {
            vanilla = state.Vanilla;
            backup = FindBackup(paths, vanilla) ?? paths.Backup(vanilla);
        }
        else if (PatchedByVspt(paths.Engine))
        {
            // A DLL from another vspt install: the original is wherever it
            // backed it up, under whichever data folder made the patch.
            var earlier = FindOriginal(paths);
            if (earlier is null)
            {
                throw new PatchException(OriginalNotFound);
            }
            vanilla = earlier.Value.Vanilla;
            backup = earlier.Value.Backup;
        }
        else
        {
            throw new PatchException("This VintagestoryLib.dll is neither the original nor one vspt patched, so it was left alone. Use the game's own repair or reinstall to get the original back.");
        }

        RestoreFrom(paths, backup, vanilla, say);
        DeleteIfThere(paths.StateFile);
        DeleteIfThere(paths.DataStateFile);

        // vspt's borderless fullscreen (window mode 4) goes with the patched
        // engine, so the game is put back in windowed mode.
        LeaveBorderless(paths, say);

        say("Done. The engine is the original again.");
        return 0;
    }

    private static void LeaveBorderless(Paths paths, Action<string> say)
    {
        if (!File.Exists(paths.ClientSettings))
        {
            return;
        }

        var text = File.ReadAllText(paths.ClientSettings);
        // The pattern takes nothing but digits after the known value, so a higher
        // mode number some later game release added is never mistaken for four.
        var restored = Regex.Replace(text, @"(""gameWindowMode""\s*:\s*)4(?![0-9])", "${1}0");
        if (restored == text)
        {
            return;
        }

        var work = Path.Combine(paths.Root, "work");
        Directory.CreateDirectory(work);
        var staged = Path.Combine(work, "clientsettings.json");
        File.WriteAllText(staged, restored, new System.Text.UTF8Encoding(false));
        Swap(staged, paths.ClientSettings);
        say("The game's window mode was VSPT's borderless fullscreen; it is windowed again.");
    }

    private static void RestoreFrom(Paths paths, string backup, string vanilla, Action<string> say)
    {
        var source = Path.Combine(backup, EngineFile);
        if (!File.Exists(source) || !string.Equals(Hash(source), vanilla, StringComparison.OrdinalIgnoreCase))
        {
            throw new PatchException("The backup in " + backup + " is missing or damaged. Use the game's own repair or reinstall.");
        }

        var work = Path.Combine(paths.Root, "work");
        Directory.CreateDirectory(work);

        File.Copy(source, Path.Combine(work, EngineFile), true);
        Swap(Path.Combine(work, EngineFile), paths.Engine);

        var symbols = Path.Combine(backup, SymbolsFile);
        if (File.Exists(symbols))
        {
            File.Copy(symbols, Path.Combine(work, SymbolsFile), true);
            Swap(Path.Combine(work, SymbolsFile), paths.Symbols);
        }

        // The runtime config, with the garbage collector setting, is put back
        // when the backup has one.
        var config = Path.Combine(backup, RuntimeConfigFile);
        if (File.Exists(config))
        {
            File.Copy(config, Path.Combine(work, RuntimeConfigFile), true);
            Swap(Path.Combine(work, RuntimeConfigFile), paths.RuntimeConfig);
        }

        if (!string.Equals(Hash(paths.Engine), vanilla, StringComparison.OrdinalIgnoreCase))
        {
            throw new PatchException("The restored DLL does not match the backup. Use the game's own repair or reinstall.");
        }

        say("Restored the original from " + backup + ".");
    }

    private static int Status(Paths paths, Action<string> say)
    {
        var hash = Hash(paths.Engine);
        var state = ReadState(paths);

        if (KnownVanilla.TryGetValue(hash, out var known))
        {
            say("original " + known);
        }
        else if (state is not null && string.Equals(hash, state.Patched, StringComparison.OrdinalIgnoreCase))
        {
            say("patched by vspt " + state.Version + ", from " + KnownVanilla.GetValueOrDefault(state.Vanilla, state.Vanilla));
        }
        else if (PatchedByVspt(paths.Engine))
        {
            // A DLL another vspt install patched; its records are the other
            // data folder's, so say that rather than guessing at a version.
            say("patched by vspt from another data folder, whose records are not here");
        }
        else
        {
            say("unknown " + hash);
        }

        return 0;
    }

    // Start the game again with the arguments it was opened with, as recorded
    // in the given file.
    private static void Relaunch(Paths paths, Dictionary<string, string> options, string argumentsFile, Action<string> say)
    {
        var arguments = JsonSerializer.Deserialize<string[]>(File.ReadAllText(argumentsFile)) ?? [];
        var binary = options.TryGetValue("relaunch-exe", out var recorded) && File.Exists(recorded)
            ? Path.GetFullPath(recorded)
            : Path.Combine(paths.Game, OperatingSystem.IsWindows() ? "Vintagestory.exe" : "Vintagestory");

        var start = new ProcessStartInfo(binary) { UseShellExecute = false, WorkingDirectory = paths.Game };
        // The arguments go through as recorded, except a mod install and its value.
        for (var i = 0; i < arguments.Length; i++)
        {
            if (arguments[i] == "-i" || arguments[i] == "--installmod")
            {
                i++;
                continue;
            }

            start.ArgumentList.Add(arguments[i]);
        }

        say("Starting the game again.");
        Process.Start(start)?.Dispose();
    }

    private static void AssertNotRunning(Paths paths)
    {
        foreach (var name in new[] { "Vintagestory", "Optimum" })
        {
            var exe = Path.Combine(paths.Game, name);
            foreach (var process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    // A process whose main module cannot be read counts only when it
                    // is named Vintagestory; otherwise it has to run from this game
                    // folder to count.
                    string? module;
                    try
                    {
                        module = process.MainModule?.FileName;
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                    {
                        module = null;
                    }

                    if (module == null
                        ? name == "Vintagestory"
                        : module.StartsWith(exe, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new PatchException("The game is running. Close it first; nothing was changed.");
                    }
                }
            }
        }
    }

    // Adds the properties above to the game's runtime config, in a copy that is
    // swapped in. The copy is built from the backed-up original, so running this
    // again does not stack edits.
    private static void SetRuntimeConfig(Paths paths, string backup, Action<string> say)
    {
        var original = Path.Combine(backup, RuntimeConfigFile);
        if (!File.Exists(original))
        {
            if (!File.Exists(paths.RuntimeConfig))
            {
                say("The game has no runtime config; the garbage collector setting was left out.");
                return;
            }

            CopyIfMissing(paths.RuntimeConfig, original);
        }

        var root = JsonNode.Parse(File.ReadAllText(original))
            ?? throw new PatchException("The game's runtime config is empty.");
        if (root["runtimeOptions"] is not JsonObject options)
        {
            throw new PatchException("The game's runtime config has no runtimeOptions.");
        }

        if (options["configProperties"] is not JsonObject properties)
        {
            properties = new JsonObject();
        }

        options["configProperties"] = properties;
        foreach (var (name, value) in GcProperties)
        {
            properties[name] = value;
        }

        Directory.CreateDirectory(Path.Combine(paths.Root, "work"));
        var staged = Path.Combine(paths.Root, "work", RuntimeConfigFile);
        File.WriteAllText(staged, root.ToJsonString(Indented));
        Swap(staged, paths.RuntimeConfig);
        say("Set the garbage collector's young generation to 8 MB and its high memory line to 95 % in the game's runtime config (shorter pauses, and fewer long ones when memory is short).");
    }

    // Copy, then move over: the copy goes to a file beside the target first, so
    // an interrupted copy cannot leave a half-written file in place. Replace()
    // keeps the old file under the game's name until the new one is in place.
    private static void Swap(string source, string target)
    {
        var staged = target + ".vspt-new";
        var parked = target + ".vspt-old";
        try
        {
            File.Copy(source, staged, true);
            if (File.Exists(target))
            {
                File.Replace(staged, target, parked, ignoreMetadataErrors: true);
                File.Delete(parked);
            }
            else
            {
                File.Move(staged, target);
            }
        }
        catch (UnauthorizedAccessException)
        {
            File.Delete(staged);
            throw NotWritable(Path.GetDirectoryName(target)!);
        }
        catch (IOException)
        {
            // Any other failure keeps its exception, but the staged copy is not
            // left behind.
            if (File.Exists(staged))
            {
                File.Delete(staged);
            }

            throw;
        }
    }

    // Says how to fix a folder that may not be written, in the terms of this OS.
    private static PatchException NotWritable(string folder)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new PatchException("VSPT may not change files in " + folder + ". Install Vintage Story to a folder you own (install.sh's default is fine), or make this one yours, and set up again.");
        }

        return new PatchException("Windows would not let VSPT change files in " + folder + ". Install Vintage Story to a folder you own (the installer's default is fine), or start the game once as administrator and set up again.");
    }

    private static void CreateInGame(Paths paths, string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
        }
        catch (UnauthorizedAccessException)
        {
            throw NotWritable(paths.Game);
        }
    }

    private static void DeleteIfThere(string file)
    {
        if (File.Exists(file))
        {
            File.Delete(file);
        }
    }

    // True when the file is an engine DLL vspt patched: a type the patcher
    // only ever adds. A game DLL that is merely too modern to recognise is not
    // patched, which is what sends it to the refusal rather than the restore.
    private static bool PatchedByVspt(string engine)
    {
        try
        {
            using var module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(engine)));
            return module.GetType(SeamsType) is not null;
        }
        catch (BadImageFormatException)
        {
            return false;
        }
    }

    // The first backup of a known original that can be found, and where it is.
    private static (string Vanilla, string Backup)? FindOriginal(Paths paths)
    {
        foreach (var vanilla in KnownVanilla.Keys)
        {
            var backup = FindBackup(paths, vanilla);
            if (backup is not null)
            {
                return (vanilla, backup);
            }
        }

        return null;
    }

    // The backup folder holding the original with this hash, looked for beside
    // the game, in this data folder, in the data folders beside it and in the
    // default data folder.
    private static string? FindBackup(Paths paths, string vanilla)
    {
        var parent = Path.GetDirectoryName(paths.Data);
        List<string> candidates = [paths.EngineRoot, paths.Root];
        if (parent is not null)
        {
            try
            {
                candidates.AddRange(Directory
                    .GetDirectories(parent)
                    .Select(sibling => Path.Combine(sibling, "vspt")));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        candidates.Add(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "VintagestoryData", "vspt"));
        foreach (var root in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var folder = Path.Combine(root, "backup", vanilla);
            var file = Path.Combine(folder, EngineFile);
            if (File.Exists(file) && string.Equals(Hash(file), vanilla, StringComparison.OrdinalIgnoreCase))
            {
                return folder;
            }
        }

        return null;
    }

    // Keeps beside the backed-up DLL the pdb that belongs to it. The pairing is
    // checked, never assumed: the game's pdb is taken only when it matches the
    // backed-up DLL, and a backed-up pdb that matches nothing is dropped.
    private static void BackUpSymbols(Paths paths, string folder, Action<string> say)
    {
        var backedUp = Path.Combine(folder, EngineFile);
        var held = Path.Combine(folder, SymbolsFile);
        var backupHasPdb = File.Exists(held);
        if (backupHasPdb && Program.SymbolsMatch(backedUp, held))
        {
            return;
        }

        if (File.Exists(paths.Symbols) && Program.SymbolsMatch(backedUp, paths.Symbols))
        {
            File.Copy(paths.Symbols, held + ".tmp", true);
            File.Move(held + ".tmp", held, true);
            if (backupHasPdb)
            {
                // A pdb saved earlier, belonging to a build that is no longer here.
                say("The backup's VintagestoryLib.pdb was not the original DLL's; replaced it with the game's, which is.");
            }

            return;
        }

        if (backupHasPdb)
        {
            File.Delete(held);
        }

        if (backupHasPdb || File.Exists(paths.Symbols))
        {
            say("No VintagestoryLib.pdb here belongs to the original DLL, so the engine is patched without one: the game runs the same, but crash logs give no line numbers in the engine.");
        }
    }

    private static void CopyIfMissing(string from, string to)
    {
        if (!File.Exists(to))
        {
            File.Copy(from, to + ".tmp", true);
            File.Move(to + ".tmp", to);
        }
    }

    public static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }

    // The record beside the game first, then an older one in the data folder.
    private static State? ReadState(Paths paths)
    {
        foreach (var file in new[] { paths.StateFile, paths.DataStateFile })
        {
            if (File.Exists(file))
            {
                return JsonSerializer.Deserialize<State>(File.ReadAllText(file));
            }
        }

        return null;
    }

    private static void WriteState(Paths paths, State state)
    {
        CreateInGame(paths, paths.EngineRoot);
        File.WriteAllText(paths.StateFile, JsonSerializer.Serialize(state, Indented));
        DeleteIfThere(paths.DataStateFile);
    }

    private sealed class Paths
    {
        public Paths(string game, string data)
        {
            Game = Path.GetFullPath(game);
            Data = Path.GetFullPath(data);
        }

        public string Game { get; }
        public string Engine => Path.Combine(Game, EngineFile);
        public string Symbols => Path.Combine(Game, SymbolsFile);
        public string RuntimeConfig => Path.Combine(Game, RuntimeConfigFile);
        public string Root => Path.Combine(Data, "vspt");
        public string Data { get; }

        // The game's own settings file in the data folder, where its window
        // mode is kept.
        public string ClientSettings => Path.Combine(Data, "clientsettings.json");

        // vspt's folder beside the game: the patch record and the backups.
        public string EngineRoot => Path.Combine(Game, "vspt");
        public string StateFile => Path.Combine(EngineRoot, "patch.json");
        public string Backup(string hash) => Path.Combine(EngineRoot, "backup", hash);

        // An earlier build kept its state in the data folder. Still read, and
        // deleted when a new record is written.
        public string DataStateFile => Path.Combine(Root, "patch.json");

        // The patcher's log.
        public string Log => Path.Combine(Root, "logs", "patcher.log");
    }
}
