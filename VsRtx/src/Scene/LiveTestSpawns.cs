/*
 * VS_RTX_LIVE_TEST_SPAWN=<entity code>[,<count>[,<after s>]]: once the player has been in the
 * world for that long (30 s by default), asks the server to spawn that many (5) of the entity in
 * front of the player, and logs when each arrives on the client and how many the client holds, so
 * a run shows the entity link taking new entities while the view is up.
 */
using System.Diagnostics;
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace VsRtx.Scene;

/// <summary>Spawns test entities once, and logs their arrival.</summary>
internal sealed class LiveTestSpawns : IDisposable
{
    readonly ICoreClientAPI api;
    readonly string code;
    readonly int count;
    readonly long tick;
    long askedAt;
    int arrived;

    LiveTestSpawns(ICoreClientAPI api, string code, int count, double afterSeconds)
    {
        this.api = api;
        this.code = code;
        this.count = count;
        api.Event.OnEntitySpawn += OnSpawn;
        tick = api.Event.RegisterCallback(_ => Ask(), (int)(afterSeconds * 1000));
        api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"[vspt] Test spawn: {count} {code} in {afterSeconds:0} s."));
    }

    public static LiveTestSpawns? IfWanted(ICoreClientAPI api)
    {
        var parts = Environment.GetEnvironmentVariable("VS_RTX_LIVE_TEST_SPAWN")?.Split(',', StringSplitOptions.TrimEntries);
        if (parts is null || parts[0].Length == 0) return null;
        var count = parts.Length > 1 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : 5;
        var after = parts.Length > 2 && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s >= 0 ? s : 30;
        return new LiveTestSpawns(api, parts[0], count, after);
    }

    void Ask()
    {
        askedAt = Stopwatch.GetTimestamp();
        api.SendChatMessage(string.Create(CultureInfo.InvariantCulture, $"/entity spawn {code} {count}"));
    }

    void OnSpawn(Entity entity)
    {
        // The path alone is compared, so a code given with its domain ("game:sheep") matches as one without does.
        if (askedAt == 0 || entity.Code?.Path != new AssetLocation(code).Path) return;
        arrived++;
        api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
            $"[vspt] Test spawn: {entity.Code} {arrived} of {count} arrived {Stopwatch.GetElapsedTime(askedAt).TotalMilliseconds:0} ms after asking; {api.World.LoadedEntities.Count} entities loaded."));
    }

    public void Dispose()
    {
        api.Event.OnEntitySpawn -= OnSpawn;
        api.Event.UnregisterCallback(tick);
    }
}
