/*
 * Decides from the process image, the loaded engine's path and the command line whether the game
 * can be patched and how to start it again. Check refuses when the engine location is unknown,
 * when any sign points to an Optimum install, or when the engine's folder lacks the game's program
 * library. Otherwise it returns the folder and, where it recognises the launch, the program and
 * arguments to restart with. The public overload asks the real disk, while the second takes those
 * questions as delegates so the rules can run without one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VsRtx.Settings;

/// Where the game to change is: VSPT works on the game's own files, so those files have to be the ones the game starts.
/// Holds the reason it refuses, if it does, and how the game should be started again.
public sealed record GameHost(string? Refusal, string GameFolder, string? RelaunchExe, IReadOnlyList<string> RelaunchArguments)
{
    /// The game's engine library.
    public const string EngineFile = "VintagestoryLib.dll";
    /// <summary>
    /// Its presence marks a folder as a game install, and a dotnet launch is recognised by this
    /// file's path as the first argument.
    /// </summary>
    public const string GameFile = "Vintagestory.dll";

    /// The folder an Optimum install keeps its own copy of the game engine in.
    public const string OptimumFolder = ".optimum";

    public static string OptimumRefusal => Tr.Get("VSPT cannot set up here: this is an Optimum install, and Optimum runs its own copy of the game engine. Patching it stops Optimum from starting. To use VSPT, play from a normal Vintage Story install.");

    /// <summary>
    /// True only when Check recognised how the game was started; a refusal and an unrecognised
    /// launch both leave it false.
    /// </summary>
    public bool Restarts => RelaunchExe is not null;

    /// Checks where the game runs from, asking the disk.
    public static GameHost Check(string? processImage, string? engineLocation, IReadOnlyList<string> commandLine)
        => Check(processImage, engineLocation, commandLine,
                 folder => Directory.Exists(Path.Combine(folder, OptimumFolder)),
                 folder => File.Exists(Path.Combine(folder, GameFile)));

    /// The same check, with the questions to the disk passed in.
    public static GameHost Check(string? processImage, string? engineLocation, IReadOnlyList<string> commandLine,
                                 Func<string, bool> isOptimum, Func<string, bool> isGameFolder)
    {
        // A refusal carries an empty folder and no relaunch, so callers must test Refusal before
        // using GameFolder.
        static GameHost Refused(string why) => new(why, string.Empty, null, Array.Empty<string>());

        ArgumentNullException.ThrowIfNull(commandLine);
        ArgumentNullException.ThrowIfNull(isOptimum);
        ArgumentNullException.ThrowIfNull(isGameFolder);
        if (string.IsNullOrEmpty(engineLocation)) return Refused(Tr.Get("VSPT cannot set up here: it could not tell where the game's engine was loaded from."));

        // Full paths keep the later folder comparisons from depending on relative forms.
        var engineAt = Path.GetFullPath(engineLocation);
        var folder = Path.GetDirectoryName(engineAt)!;
        // A missing process image skips the program-folder checks and rules out any relaunch. The
        // engine path is also split on both separators, and any component matching .optimum in any
        // case refuses.
        var image = string.IsNullOrEmpty(processImage) ? null : Path.GetFullPath(processImage);

        // An Optimum install is refused, whether the engine's folder, the program's folder or the engine's path says so.
        if (isOptimum(folder) || (image is not null && isOptimum(Path.GetDirectoryName(image)!)) ||
            engineAt.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    .Contains(OptimumFolder, StringComparer.OrdinalIgnoreCase))
            return Refused(OptimumRefusal);

        // The folder the engine was taken from must be an install of the game.
        if (!isGameFolder(folder)) return Refused(Tr.Format("VSPT cannot set up here: the game runs its engine from {0}, which is not a Vintage Story install, so patching it would not reach the game.", folder));

        // The game's own program started it: start it again with the same arguments.
        if (image is not null && Same(Path.GetDirectoryName(image)!, folder) &&
            string.Equals(Path.GetFileNameWithoutExtension(image), "Vintagestory", StringComparison.OrdinalIgnoreCase))
            return new GameHost(null, folder, image, commandLine.Skip(1).ToList());

        // dotnet started the game's program, named as its first argument.
        if (image is not null && string.Equals(Path.GetFileNameWithoutExtension(image), "dotnet", StringComparison.OrdinalIgnoreCase) &&
            commandLine.Count > 0 && !string.IsNullOrEmpty(commandLine[0]) && Same(Path.GetFullPath(commandLine[0]), Path.Combine(folder, GameFile)))
            return new GameHost(null, folder, image, commandLine.ToArray());

        // Reached when the program is neither Vintagestory in the engine's folder, whose relaunch
        // drops the first command-line entry, nor dotnet given that folder's Vintagestory.dll
        // first, whose relaunch keeps every entry. The install is accepted without a relaunch.
        return new GameHost(null, folder, null, Array.Empty<string>());
    }

    /// <summary>
    /// Trailing separators are ignored and case matters only off Windows, so C:\Game\ equals
    /// c:\game on Windows.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(Path.TrimEndingDirectorySeparator(a), Path.TrimEndingDirectorySeparator(b),
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
