/*
 * VS_RTX_LIVE_TEST_VIEW_OFF=<seconds>: that long after the traced view has taken the screen in a
 * world, switches it off for good and says so, so a run shows the game's own renderer coming back
 * in a world that started traced.
 */
using System.Globalization;
using Vintagestory.API.Client;

namespace VsRtx.Scene;

/// <summary>Switches the traced view off once, some time after it took the screen.</summary>
internal static class LiveTestViewOff
{
    public static void WorldStarted(ICoreClientAPI api, Func<bool> hasTakenScreen, Action hideView)
    {
        if (!double.TryParse(Environment.GetEnvironmentVariable("VS_RTX_LIVE_TEST_VIEW_OFF"), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) || seconds < 0) return;
        long listener = 0, shownAt = -1;
        listener = api.Event.RegisterGameTickListener(_ =>
        {
            if (shownAt < 0)
            {
                if (hasTakenScreen()) shownAt = api.ElapsedMilliseconds;
                return;
            }
            if (api.ElapsedMilliseconds - shownAt < seconds * 1000) return;
            api.Event.UnregisterGameTickListener(listener);
            hideView();
            api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"[vspt] Test view off: the traced view switched off {seconds:0.#} s after it took the screen."));
        }, 200);
    }
}
