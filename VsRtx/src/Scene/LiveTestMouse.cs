/*
 * VS_RTX_LIVE_TEST_MOUSE=<degrees a second>[,<swing degrees>]: during the walk test, turns the
 * player's view at that rate, or swings it to and fro over that many degrees when a swing is
 * given, so the walk sweeps new geometry into view the way a player looking around does.
 */
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace VsRtx.Scene;

/// <summary>Turns the player's view while the walk test runs.</summary>
internal sealed class LiveTestMouse : IRenderer
{
    readonly ICoreClientAPI api;
    readonly float radiansPerSecond, swing;
    float turned, direction = 1;

    LiveTestMouse(ICoreClientAPI api, float degreesPerSecond, float swingDegrees)
    {
        this.api = api;
        radiansPerSecond = degreesPerSecond * GameMath.DEG2RAD;
        swing = swingDegrees * GameMath.DEG2RAD;
        api.Event.RegisterRenderer(this, EnumRenderStage.Before, "vsrtx-test-mouse");
        api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
            $"[vspt] Test mouse: turning {degreesPerSecond:0} degrees a second{(swing > 0 ? $", to and fro over {swingDegrees:0}" : "")}."));
    }

    public static LiveTestMouse? StartIfWanted(ICoreClientAPI api)
    {
        var parts = Environment.GetEnvironmentVariable("VS_RTX_LIVE_TEST_MOUSE")?.Split(',', StringSplitOptions.TrimEntries);
        if (parts is null || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var rate) || rate == 0) return null;
        var swing = parts.Length > 1 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s > 0 ? s : 0;
        return new LiveTestMouse(api, rate, swing);
    }

    public double RenderOrder => -0.4;

    public int RenderRange => 0;

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (api.World.Player?.Entity is not { } self) return;
        var step = radiansPerSecond * deltaTime * direction;
        // A swing turns back at either end of its arc.
        if (swing > 0 && Math.Abs(turned + step) > swing / 2)
        {
            direction = -direction;
            step = -step;
        }
        turned += step;
        api.Input.MouseYaw += step;
        self.Pos.Yaw = api.Input.MouseYaw;
    }

    public void Dispose() => api.Event.UnregisterRenderer(this, EnumRenderStage.Before);
}
