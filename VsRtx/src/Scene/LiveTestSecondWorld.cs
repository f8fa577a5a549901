/*
 * VS_RTX_LIVE_TEST_SECOND_WORLD=<save file>: once the first world's traced view has had the screen
 * for 20 s, leaves to the main menu, and from there opens the named save, so a run covers the live
 * view stopping with one world and starting again with the next in the same process (the photo
 * test then waits for that second world). The game's leave and single-player connect are reached
 * by name, as their screens are internal; a game without them is logged and the test ends there.
 */
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.Client;

namespace VsRtx.Scene;

/// <summary>Leaves the first world and opens a second one, once.</summary>
internal static class LiveTestSecondWorld
{
    const long ShownMs = 20_000;
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    static readonly string? Save = Environment.GetEnvironmentVariable("VS_RTX_LIVE_TEST_SECOND_WORLD");

    /// <summary>Whether a second world is asked for.</summary>
    public static bool Wanted => !string.IsNullOrWhiteSpace(Save);

    /// <summary>Worlds started in this process.</summary>
    public static int WorldsStarted { get; private set; }

    static bool left;

    public static void WorldStarted(ICoreClientAPI api, Func<bool> hasTakenScreen)
    {
        WorldsStarted++;
        if (!Wanted || WorldsStarted != 1) return;
        long listener = 0, shownAt = -1;
        listener = api.Event.RegisterGameTickListener(_ =>
        {
            if (shownAt < 0) { if (hasTakenScreen()) shownAt = api.ElapsedMilliseconds; return; }
            if (api.ElapsedMilliseconds - shownAt < ShownMs) return;
            api.Event.UnregisterGameTickListener(listener);
            var leave = api.World.GetType().GetMethod("DestroyGameSession", Any, [typeof(bool)]);
            api.Logger.Notification("[vspt] Test second world: " + (leave is null ? "the game has no way out to the menu here; the test ends." : "leaving the first world."));
            left = leave is not null;
            leave?.Invoke(api.World, [false]);
        }, 500);
    }

    public static void MainMenuStarted(ICoreClientAPI api)
    {
        if (!Wanted || !left || WorldsStarted != 1) return;
        left = false;
        var screens = api.GetType().GetField("screenManager", Any)?.GetValue(api) as ScreenManager;
        var connect = typeof(ScreenManager).GetMethod("ConnectToSingleplayer", Any, [typeof(string)]);
        api.Logger.Notification("[vspt] Test second world: " + (screens is null || connect is null ? "the menu cannot open a save here; the test ends." : "opening " + Save + "."));
        if (screens is not null) connect?.Invoke(screens, [Save]);
    }
}
