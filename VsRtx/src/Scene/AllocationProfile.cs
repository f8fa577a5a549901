/*
 * With VS_RTX_ALLOCATIONS=1, listens to the runtime's allocation ticks (one event about every
 * 100 KB allocated, naming the type that crossed the mark) and, on Dispose, logs the types that
 * took the most ticks, so a frame-time hitch from garbage can be traced to what makes it.
 */
using System.Diagnostics.Tracing;
using Vintagestory.API.Client;

namespace VsRtx.Scene;

/// <summary>Sampled allocations by type, while the client runs.</summary>
internal sealed class AllocationProfile : EventListener
{
    /// <summary>The runtime's GC keyword; allocation ticks come at the verbose level.</summary>
    const EventKeywords GcKeyword = (EventKeywords)0x1;

    readonly Dictionary<string, long> ticks = new(StringComparer.Ordinal);
    ICoreClientAPI? api;

    public static AllocationProfile? StartIfWanted(ICoreClientAPI api)
    {
        if (Environment.GetEnvironmentVariable("VS_RTX_ALLOCATIONS") != "1") return null;
        api.Logger.Notification("[vspt] Allocation profile: sampling allocations by type (VS_RTX_ALLOCATIONS=1).");
        return new AllocationProfile { api = api };
    }

    protected override void OnEventSourceCreated(EventSource source)
    {
        if (source.Name == "Microsoft-Windows-DotNETRuntime") EnableEvents(source, EventLevel.Verbose, GcKeyword);
    }

    protected override void OnEventWritten(EventWrittenEventArgs e)
    {
        if (!(e.EventName?.StartsWith("GCAllocationTick", StringComparison.Ordinal) ?? false) || e.PayloadNames is null) return;
        var at = e.PayloadNames.IndexOf("TypeName");
        var type = at >= 0 ? e.Payload?[at] as string ?? "?" : "?";
        lock (ticks) ticks[type] = ticks.GetValueOrDefault(type) + 1;
    }

    public override void Dispose()
    {
        base.Dispose();
        if (api is null) return;
        KeyValuePair<string, long>[] top;
        lock (ticks) top = ticks.OrderByDescending(t => t.Value).Take(12).ToArray();
        api.Logger.Notification("[vspt] Allocation profile, ticks of about 100 KB by type: "
            + (top.Length == 0 ? "none seen" : string.Join(", ", top.Select(t => $"{t.Key} {t.Value}"))));
        api = null;
    }
}
