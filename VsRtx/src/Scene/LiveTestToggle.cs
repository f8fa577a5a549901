/*
 * VS_RTX_LIVE_TEST_TOGGLE=<seconds>: switches the traced view off and on again every that many
 * seconds, logging each switch, so a run covers the hand-back to the game's own renderer and the
 * return to the traced one many times over.
 */
using System.Globalization;
using Vintagestory.API.Client;

namespace VsRtx.Scene;

/// <summary>Flips the traced view on and off at a steady beat.</summary>
internal sealed class LiveTestToggle : IDisposable
{
    readonly ICoreClientAPI api;
    readonly long listener;
    int switches;

    LiveTestToggle(ICoreClientAPI api, Func<bool> visible, Action<bool> setVisible, double seconds)
    {
        this.api = api;
        listener = api.Event.RegisterGameTickListener(_ =>
        {
            var on = !visible();
            setVisible(on);
            switches++;
            api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"[vspt] Test toggle: view {(on ? "on" : "off")} ({switches} switches)."));
        }, (int)(seconds * 1000));
        api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"[vspt] Test toggle: the view switches every {seconds:0.#} s."));
    }

    public static LiveTestToggle? IfWanted(ICoreClientAPI api, Func<bool> visible, Action<bool> setVisible)
        => double.TryParse(Environment.GetEnvironmentVariable("VS_RTX_LIVE_TEST_TOGGLE"), NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s > 0
            ? new LiveTestToggle(api, visible, setVisible, s)
            : null;

    public void Dispose() => api.Event.UnregisterGameTickListener(listener);
}
