/*
 * Decides, for each game renderer and render stage, whether the renderer keeps drawing beside the
 * traced view, is left out, or runs silent. It hands that choice to RtxWorldDraws through the
 * RendererMode delegate, which Install sets and Uninstall clears. Mode answers every call. The
 * Ortho stage is settled by assembly alone, and other stages are cached per renderer type and
 * event name, so only a cache miss reaches Decide, which logs once per pair. Environment variables
 * read in the constructor can turn the whole thing off, choose silent over left out, add names
 * that keep drawing, or make the two modes alternate on a timer.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using VsRtx.Engine;

namespace VsRtx.Scene;

internal sealed class VanillaDraws
{
    const string LogPrefix = "[vspt] ";

    /// <summary>
    /// Registered names and type-name fragments that keep drawing while silent mode is off;
    /// fragments match anywhere in the type's full name.
    /// </summary>
    static readonly HashSet<string> KeptNames = new(StringComparer.Ordinal)
    {
        "rep-opa", "rep-oit", "ree", "ret-op", "ret-oit", "ret-aoit", "beanimutil", "beamplacer",
    };
    static readonly string[] KeptTypes =
    {
        "CloudRenderer", "WeatherSimulationLightning", "ClothManager", "GroundStorageRenderer",
    };

    /// <summary>
    /// Consulted only in silent mode: these are left out rather than run silent.
    /// </summary>
    static readonly HashSet<string> SkippedNames = new(StringComparer.Ordinal)
    {
        "scr", "debwt-oit",
    };
    static readonly string[] SkippedTypes = { "SystemRenderOITLayers" };

    readonly ILogger logger;
    readonly Assembly ours;
    readonly HashSet<string> extraKept;

    /// <summary>
    /// Keyed by renderer type and the full event name, so each pair is decided and logged once
    /// until Alternate empties it.
    /// </summary>
    readonly Dictionary<(Type, string), RtxRendererMode> decided = new();

    readonly bool enabled;
    bool silent;

    // The test alternates: every this many seconds, first silent, then left out.
    readonly long alternateTicks;
    long alternateFrom;

    public VanillaDraws(ILogger logger)
    {
        this.logger = logger;
        ours = typeof(VanillaDraws).Assembly;
        enabled = Environment.GetEnvironmentVariable("VS_RTX_LIVE_SKIP_RENDERERS") != "0";
        silent = Environment.GetEnvironmentVariable("VS_RTX_LIVE_SILENT_RENDERERS") != "0";
        // A positive whole number of seconds becomes Stopwatch ticks, so "5" gives 5 ×
        // Stopwatch.Frequency; an unparsable, zero or negative value gives 0, which turns
        // alternation off.
        alternateTicks =
            long.TryParse(
                Environment.GetEnvironmentVariable("VS_RTX_TEST_SILENT_ALTERNATE"),
                NumberStyles.Integer, CultureInfo.InvariantCulture,
                out long seconds) && seconds > 0
                ? seconds * Stopwatch.Frequency
                : 0;
        // Comma-separated, trimmed, with empty entries dropped; each entry is matched against the
        // registered name or the type's short name.
        extraKept = new(
            (Environment.GetEnvironmentVariable("VS_RTX_LIVE_KEEP_DRAWS") ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.Ordinal);
    }

    public void Install()
    {
        if (!enabled)
        {
            return;
        }

        RtxWorldDraws.RendererMode = Mode;
    }

    public void Uninstall()
    {
        // Delegates compare equal on the same instance and method, so the hook is cleared only
        // while it is still this one's, and a hook installed later is left alone.
        if (RtxWorldDraws.RendererMode == Mode)
        {
            RtxWorldDraws.RendererMode = null;
        }
    }

    void Alternate()
    {
        long now = Stopwatch.GetTimestamp();
        if (alternateFrom == 0)
        {
            alternateFrom = now;
            logger.Notification(FormattableString.Invariant(
                $"{LogPrefix}Silent renderers alternate with left out every {alternateTicks / Stopwatch.Frequency} s from QPC {alternateFrom}, silent first"));
        }

        // The count of whole periods picks the mode: with 10 s, seconds 0–9 and 20–29 are silent
        // and seconds 10–19 are left out.
        bool wanted = ((now - alternateFrom) / alternateTicks) % 2 == 0;
        if (wanted != silent)
        {
            silent = wanted;
            // Cached decisions were made under the other mode, so they are dropped to be decided,
            // and logged, again.
            decided.Clear();
        }
    }

    RtxRendererMode Mode(IRenderer renderer, string name, EnumRenderStage stage)
    {
        if (stage == EnumRenderStage.Ortho)
        {
            // Not cached: in the Ortho stage everything from other assemblies is left out and only
            // this assembly's renderers draw.
            return renderer.GetType().Assembly != ours ? RtxRendererMode.LeftOut : RtxRendererMode.Draws;
        }

        if (alternateTicks > 0)
        {
            Alternate();
        }

        Type type = renderer.GetType();
        if (decided.TryGetValue((type, name), out RtxRendererMode decision))
        {
            return decision;
        }

        return Decide(renderer, type, name, stage);
    }

    RtxRendererMode Decide(IRenderer renderer, Type type, string name, EnumRenderStage stage)
    {
        // The event name is the stage and a dash in front of the registered name.
        string registered = name.StartsWith(stage + "-", StringComparison.Ordinal)
            ? name[(stage.ToString().Length + 1)..]
            : name;
        string typeName = type.FullName ?? type.Name;
        RtxRendererMode mode;
        string what;
        // The checks run in order: this assembly, then the environment list, then the mode. In
        // silent mode KeptNames and KeptTypes are never consulted, so those renderers run silent
        // rather than draw.
        if (type.Assembly == ours)
        {
            mode = RtxRendererMode.Draws;
            what = "ours";
        }
        else if (extraKept.Contains(registered) || extraKept.Contains(type.Name))
        {
            mode = RtxRendererMode.Draws;
            what = "kept, drawing (VS_RTX_LIVE_KEEP_DRAWS)";
        }
        else if (!silent)
        {
            bool keep = KeptNames.Contains(registered) || Array.Exists(KeptTypes, fragment => typeName.Contains(fragment, StringComparison.Ordinal));
            mode = keep ? RtxRendererMode.Draws : RtxRendererMode.LeftOut;
            what = keep ? "kept" : "left out";
        }
        else if (SkippedNames.Contains(registered) || Array.Exists(SkippedTypes, fragment => typeName.Contains(fragment, StringComparison.Ordinal)))
        {
            mode = RtxRendererMode.LeftOut;
            what = "left out, a draw and nothing else";
        }
        else
        {
            mode = RtxRendererMode.Silent;
            what = "silent";
        }

        // Stored under the full event name, not the stripped one, to match the lookup in Mode.
        decided[(type, name)] = mode;
        logger.Notification(FormattableString.Invariant(
            $"{LogPrefix}Vanilla renderer '{name}' ({typeName}) at {stage}, order {renderer.RenderOrder}: {what}"));
        return mode;
    }
}
