/*
 * Each frame pulls new frame samples from the native handle into a ring buffer and reads the
 * game's debug screen flags to choose between no overlay, the two graphs alone, or graphs with
 * charts. It also switches native profiling to match that choice. Draw lays out panels stacked
 * upward from the frame-time graph and fills one shared Bars mesh with every colored quad: time
 * bars, GPU busy marks, rate columns and pie wedges. It then draws rulers, labels and text on top.
 * While the view runs, the game's graph hotkey handler is swapped for CycleGraphs, and Dispose
 * hands it back. Status and title texts are rebuilt at most every 500 ms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client;
using Vintagestory.Client.NoObf;
using VsRtx.Engine;

namespace VsRtx.Scene;

// Draws over the game's debug screen. The bottom graph shows frame times: stand-ins in orange and
// GPU busy time in yellow. Above it, a second graph shows the traced and shown frame rates, with
// the shader compile notices. The GPU breakdown pie, the video memory pie and the status lines sit
// above both and are left out when only the graphs are shown.
internal sealed class LiveFrameGraph : IRenderer
{
    /// <summary>
    /// Vertical scales for the frame-time graph. Draw takes the first one at least 1.25 times the
    /// 95th percentile, or else the last; a p95 of 30 ms needs 37.5, so the 50 ms scale is used.
    /// </summary>
    static readonly float[] MsRanges = [25f, 50f, 100f, 200f, 400f];

    /// <summary>
    /// Scales for the rate graph, picked as the first at least 1.1 times the peak rate; a peak of
    /// 100 needs 110, giving 120.
    /// </summary>
    static readonly float[] FpsRanges = [30f, 60f, 120f, 180f, 240f, 360f, 480f];

    /// <summary>
    /// Ruler lines are drawn only below the current scale's top, so on the 25 ms scale only the 8.3
    /// and 16.7 ms lines appear.
    /// </summary>
    static readonly (float Ms, string Text)[] MsLines =
        [(1000f / 120, "8.3 ms"), (1000f / 60, "16.7 ms"), (1000f / 30, "33.3 ms"), (1000f / 15, "66.7 ms"), (1000f / 7.5f, "133 ms")]; // 120, 60, 30, 15, 7.5 fps
    static readonly (float Ms, string Text)[] FpsLines = [(30f, "30/s"), (60f, "60/s"), (120f, "120/s"), (240f, "240/s")];

    /// <summary>
    /// One bar per frame, newest at the right. Each bar is scaleInt pixels wide, so the graph is
    /// 300 × scaleInt pixels across.
    /// </summary>
    const int TimeBars = 300;
    /// <summary>
    /// 150 columns of 0.2 s cover 30 seconds, but the ring holds only 4096 frames. Above about 136
    /// frames a second, the oldest columns stay empty.
    /// </summary>
    const int RateColumns = 150;
    const double RateBucketSeconds = 0.2;
    const int HistoryCapacity = 4096;
    /// <summary>
    /// Quads reserved for each pie; the two pies take PieQuads * 2 slots at the end of the shared
    /// mesh.
    /// </summary>
    const int PieQuads = 120;

    /// <summary>
    /// These tones match the compile notice colors in RefreshTitles, so the notice and its bars
    /// read as one.
    /// </summary>
    const byte StandInR = 255, StandInG = 150, StandInB = 30;
    const byte GameplayStandInR = 190, GameplayStandInG = 110, GameplayStandInB = 255;

    // A column can hold either kind or both, and then counts as the stronger one.
    enum StandInKind : byte { None, Gameplay, Full }

    /// <summary>
    /// Gameplay is only checked once StandIn is set. Because the enum runs None &lt; Gameplay &lt;
    /// Full, a plain greater-than comparison keeps the stronger kind.
    /// </summary>
    static StandInKind KindOf(in LiveNative.FrameSample s) =>
        !s.StandIn ? StandInKind.None : s.GameplayStandIn ? StandInKind.Gameplay : StandInKind.Full;

    readonly ICoreClientAPI api;
    /// <summary>
    /// Returns the native live handle; zero means there is nothing to sample or draw this frame.
    /// </summary>
    readonly Func<nint> handle;
    readonly Func<bool> active;
    readonly Func<bool> profileOneInFour;
    readonly Func<string> capReason;
    ChartStatus status;
    long statusAt;
    readonly AsyncTextTexture[] statusLines = new AsyncTextTexture[5];
    /// <summary>
    /// Ring of the newest samples, written at added % HistoryCapacity. added counts every sample
    /// ever taken, and lastNumber is the Number of the newest one.
    /// </summary>
    readonly LiveNative.FrameSample[] history = new LiveNative.FrameSample[HistoryCapacity];
    long added;
    ulong lastNumber;
    readonly Dictionary<string, LoadedTexture> labels = new(StringComparer.Ordinal);
    readonly float[] rateTraced = new float[RateColumns];
    readonly float[] rateShown = new float[RateColumns];
    readonly StandInKind[] rateStandIn = new StandInKind[RateColumns];
    /// <summary>
    /// Scratch list for the percentile sort, reused every frame.
    /// </summary>
    readonly List<float> sorted = new(TimeBars);
    readonly List<(float Y, string Text)> marks = [];
    /// <summary>
    /// -1 never matches a real bucket, so the first UpdateRates call always fills the columns.
    /// </summary>
    long ratesBucket = -1;
    HudDebugScreen debugScreen;
    // Alt+F3 first shows the graphs alone, then with the charts, then hands back to the game.
    readonly ActionConsumable<KeyCombination> graphKey;
    /// <summary>
    /// The handler the game had on the graph hotkey, passed on to by CycleGraphs and restored by
    /// Dispose.
    /// </summary>
    ActionConsumable<KeyCombination> gameGraphKey;
    bool withCharts;
    bool viewShownNow;
    bool graphKeyLogged;
    Bars bars;
    AsyncTextTexture timeTitle, rateTitle, compileTitle, gameplayCompileTitle;
    long titlesAt;
    readonly GpuBreakdownPie pie;
    readonly VideoMemoryPie memoryPie;
    readonly GlInventory inventory;
    /// <summary>
    /// The handle profiling was last switched on for, or zero when it is off or the switch failed;
    /// profilingMode is the level that was sent.
    /// </summary>
    nint profiling;
    int profilingMode;
    bool openForTest = Environment.GetEnvironmentVariable("VS_RTX_TEST_DEBUG_SCREEN") == "1";

    /// <summary>
    /// Both fields are read only through ?. and an `is bool` test. If a field is missing, every
    /// read counts as false.
    /// </summary>
    static readonly FieldInfo FullDebugField =
        typeof(HudDebugScreen).GetField("displayFullDebugInfo", BindingFlags.NonPublic | BindingFlags.Instance);

    static readonly FieldInfo GraphOnlyField =
        typeof(HudDebugScreen).GetField("displayOnlyFpsDebugInfo", BindingFlags.NonPublic | BindingFlags.Instance);

    public double RenderOrder => 1.01;
    public int RenderRange => 0;

    public LiveFrameGraph(ICoreClientAPI api, Func<nint> handle, Func<bool> active,
        Func<bool> profileOneInFour, Func<string> capReason)
    {
        this.api = api;
        this.handle = handle;
        this.active = active;
        this.profileOneInFour = profileOneInFour;
        this.capReason = capReason;
        pie = new GpuBreakdownPie(api);
        memoryPie = new VideoMemoryPie(api);
        inventory = new GlInventory(api);
        graphKey = new ActionConsumable<KeyCombination>(CycleGraphs);
        // Registering here means OnRenderFrame starts running on the next ortho pass, without any
        // further setup call.
        api.Event.RegisterRenderer(this, EnumRenderStage.Ortho, "vsrtx-frame-graph");
    }

    public void Dispose()
    {
        api.Event.UnregisterRenderer(this, EnumRenderStage.Ortho);
        RtxProfile.HideFpsGraph = false;
        bars?.Dispose();
        pie.Dispose();
        memoryPie.Dispose();
        timeTitle?.Dispose(); rateTitle?.Dispose(); compileTitle?.Dispose(); gameplayCompileTitle?.Dispose();
        timeTitle = rateTitle = compileTitle = gameplayCompileTitle = null;
        var key = GraphHotKey();
        // The game's handler is restored only if ours is still installed, so a handler put there
        // by something else is left alone.
        if (key != null && key.Handler == graphKey) key.Handler = gameGraphKey;
        for (var i = 0; i < statusLines.Length; i++) { statusLines[i]?.Dispose(); statusLines[i] = null; }
        foreach (var tx in labels.Values) tx.Dispose();
        labels.Clear();
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        var live = handle();
        // The inventory is ticked before the active check, so it runs even on frames that draw
        // nothing.
        inventory.Tick(live);
        var ok = live != 0 && active();
        viewShownNow = ok;
        // Runs every frame, so the hotkey is taken back whenever its handler has been replaced.
        KeepGraphKey();
        RtxProfile.HideFpsGraph = ok;
        if (!ok) return;
        // Samples are taken before the drawing checks, so the added > 1 test below sees this
        // frame's samples.
        Take(live);

        var game = api.World as ClientMain;
        var overlays = game != null && game.ShouldRender2DOverlays;
        var fpsGraph = overlays && Shown();
        var full = fpsGraph && FullDebugField?.GetValue(debugScreen) is bool fullDebugOn && fullDebugOn;
        // Once graph-only mode is off, the chart flag is cleared, so the next graph-only view
        // starts with the graphs alone.
        if (!(debugScreen != null && GraphOnlyField?.GetValue(debugScreen) is bool graphOnlyOn && graphOnlyOn)) withCharts = false;
        // Full debug info, or graph-only mode with withCharts, shows everything. Graph-only mode
        // alone, or an open settings window, shows just the graphs.
        var both = fpsGraph && (full || withCharts);
        var graphsOnly = overlays && !both && (fpsGraph || SettingsOpen());
        // Profiling level 0 is off; otherwise 1, or 2 when profileOneInFour is true.
        var graphLevel = !both ? 0 : !profileOneInFour() ? 1 : 2;
        // The native call is made only when the wanted state changes: charts toggled, a new
        // handle, or a new level. profiling == live means it is already on for this handle.
        if (both != (profiling == live) || both && graphLevel != profilingMode)
        {
            // A failed switch leaves profiling at zero, so while the charts are wanted the call is
            // retried on the next frame.
            profiling = LiveNative.SetProfiling(live, graphLevel) == 1 && both ? live : 0;
            profilingMode = graphLevel;
        }
        // At least two samples are needed before drawing, since the percentiles index into the
        // sorted list.
        if ((both || graphsOnly) && added > 1)
        {
            if (both) { pie.Update(live); memoryPie.Update(live); }
            Draw(game, deltaTime, live, graphsOnly);
        }
    }

    /// <summary>
    /// Returns null when the hotkey manager or the "fpsgraph" entry is absent; every caller checks
    /// for that.
    /// </summary>
    static HotKey GraphHotKey() =>
        ScreenManager.hotkeyManager?.HotKeys is { } keys && keys.TryGetValue("fpsgraph", out var key) ? key : null;

    void KeepGraphKey()
    {
        HotKey key = GraphHotKey();
        if (key == null || key.Handler == graphKey) return;
        gameGraphKey = key.Handler;
        key.Handler = graphKey;
        if (!graphKeyLogged)
        {
            graphKeyLogged = true;
            api.Logger.Notification("[vspt] Alt+F3 cycles the frame graphs: alone, with the charts, off");
        }
    }

    /// <summary>
    /// The first press while the game shows graph-only mode without charts turns the charts on and
    /// consumes the key. Any other press clears the charts and goes to the game's handler, or
    /// returns false if there is none.
    /// </summary>
    bool CycleGraphs(KeyCombination keys)
    {
        var graphOnly = debugScreen != null && GraphOnlyField?.GetValue(debugScreen) is bool graphOnlyOn && graphOnlyOn;
        var full = debugScreen != null && FullDebugField?.GetValue(debugScreen) is bool fullDebugOn && fullDebugOn;
        if (viewShownNow && !full && graphOnly && !withCharts) { withCharts = true; return true; }
        withCharts = false;
        return gameGraphKey?.Invoke(keys) ?? false;
    }

    // Whether the settings window is open specifically, rather than any dialog.
    bool SettingsOpen()
    {
        foreach (var gui in api.Gui.OpenedGuis)
            if (gui.ToggleKeyCombinationCode == "escapemenudialog"
                && (gui.SingleComposer?.DialogName?.StartsWith("gamesettings", StringComparison.Ordinal) ?? false))
                return true;
        return false;
    }

    bool Shown()
    {
        // The debug screen is looked up once and cached; until it is loaded, Shown returns false.
        debugScreen ??= api.Gui.LoadedGuis.OfType<HudDebugScreen>().FirstOrDefault();
        // For test runs, open the screen once the way the key would.
        if (openForTest && debugScreen != null)
        {
            openForTest = false;
            typeof(HudDebugScreen)
                .GetMethod("OnKeyDebugScreenAndGraph", BindingFlags.NonPublic | BindingFlags.Instance)
                ?.Invoke(debugScreen, [null]);
        }
        // The screen must be open, receiving render events and in one of its two display modes.
        if (debugScreen == null || !debugScreen.IsOpened() || !debugScreen.ShouldReceiveRenderEvents())
            return false;
        return FullDebugField?.GetValue(debugScreen) is bool fullDebugOn && fullDebugOn
            || GraphOnlyField?.GetValue(debugScreen) is bool graphOnlyOn && graphOnlyOn;
    }

    /// <summary>
    /// Reads samples in batches of 128 until a batch comes back short. Each call passes lastNumber,
    /// which is updated per sample, so the next call continues from the newest stored sample.
    /// </summary>
    unsafe void Take(nint live)
    {
        LiveNative.FrameSample* buffer = stackalloc LiveNative.FrameSample[128];
        int count;
        do
        {
            count = LiveNative.FrameSamples(live, lastNumber, buffer, 128u);
            for (var i = 0; i < count; i++)
            {
                history[added % HistoryCapacity] = buffer[i];
                added++;
                lastNumber = buffer[i].Number;
            }
        } while (count == 128);
    }

    /// <summary>
    /// back 0 is the newest sample, and back must stay below min(added, HistoryCapacity). With
    /// added = 5000, back 0 reads slot 4999 % 4096 = 903.
    /// </summary>
    ref LiveNative.FrameSample FromNewest(long back) => ref history[(added - 1 - back) % HistoryCapacity];

    void Draw(ClientMain game, float deltaTime, nint live, bool graphsOnly)
    {
        var guiScale = (float)GuiElement.scaled(1);
        // Rounding the GUI scale to a whole number, at least 1, keeps every time bar a whole
        // number of pixels wide.
        var scaleInt = Math.Max(1, (int)Math.Round(guiScale));
        float width = TimeBars * scaleInt;
        var height = MathF.Round(80 * guiScale);
        var pad = MathF.Round(4 * guiScale);
        var frameWidth = api.Render.FrameWidth;
        var frameHeight = api.Render.FrameHeight;
        var x1 = frameWidth - 10 - width;
        float bottom = frameHeight - 120;
        var timeTop = bottom - height;

        var avail = Math.Min(Math.Min(added, TimeBars), HistoryCapacity);
        sorted.Clear();
        for (var i = 0L; i < avail; i++) sorted.Add(FromNewest(i).IntervalMs);
        sorted.Sort();
        // Takes the upper middle element, so 300 samples give index 150. p95 and p99 use indices
        // 285 and 297; with two samples all three read index 1.
        var median = sorted[sorted.Count / 2];
        var p95 = sorted[Math.Min(sorted.Count - 1, (int)(sorted.Count * 0.95))];
        var p99 = sorted[Math.Min(sorted.Count - 1, (int)(sorted.Count * 0.99))];
        var msMax = MsRanges.FirstOrDefault(r => r >= p95 * 1.25f, MsRanges[^1]);

        // Rate buckets follow the newest sample's start time rather than the wall clock, so the
        // rate graph stops moving when no frames arrive.
        var nowTicks = FromNewest(0).StartQpc;
        UpdateRates(nowTicks);
        var shownPeak = 0f;
        for (var b = 0; b < RateColumns; b++)
            shownPeak = Math.Max(shownPeak, Math.Max(rateShown[b], rateTraced[b]));
        var fpsMax = FpsRanges.FirstOrDefault(r => r >= shownPeak * 1.1f, FpsRanges[^1]);

        // The blocks stack upwards from the frame time graph.
        var titleRow = MathF.Round(20 * guiScale);
        var compileRow = MathF.Round(16 * guiScale);
        var rateTitleRows = titleRow + compileRow;
        var rateBottom = timeTop - titleRow - pad * 4;
        var rateTop = rateBottom - height;
        var pieSize = MathF.Round(64 * guiScale);
        var pieBottom = rateTop - rateTitleRows - pad * 4;
        var pieTop = pieBottom - GpuBreakdownPie.Height(pieSize, pad);
        // The GPU pie block, minus its padding, is split into 12 legend rows, and the memory pie
        // legend uses the same row height.
        var legendRow = MathF.Floor((pieBottom - pieTop - pad * 2) / 12f);

        var statusLine = MathF.Round(15 * guiScale);
        var statusTitles = MathF.Round(5 * guiScale);
        var statusBottom = pieTop - pad * 2;
        var statusTop = statusBottom - statusLine * statusLines.Length - statusTitles - pad * 3;

        var memory = memoryPie.Available;
        var memoryPieSize = MathF.Round(52 * guiScale);
        var memoryBottom = statusTop - pad * 2;
        var memoryTop = memoryBottom - VideoMemoryPie.Height(memoryPieSize, pad, legendRow);
        var memIconTop = memoryTop + pad + VideoMemoryPie.TitleHeight(legendRow);

        // Status is only read when the charts are on, since graph-only mode never draws it.
        if (!graphsOnly)
            RefreshStatus(live);

        // Dim panels behind the whole block rather than behind each line.
        var panel = new Vec4f(0, 0, 0, 0.45f);
        game.Render2DTexture(game.WhiteTexture(), x1 - pad, timeTop - titleRow - pad * 2,
            width + pad * 2, height + titleRow + pad * 3, 50f, panel);
        game.Render2DTexture(game.WhiteTexture(), x1 - pad, rateTop - rateTitleRows - pad * 2,
            width + pad * 2, height + rateTitleRows + pad * 3, 50f, panel);
        if (!graphsOnly)
        {
            game.Render2DTexture(game.WhiteTexture(), x1 - pad, pieTop, width + pad * 2, pieBottom - pieTop, 50f, panel);
            game.Render2DTexture(game.WhiteTexture(), x1 - pad, statusTop, width + pad * 2, statusBottom - statusTop, 50f, panel);
        }
        if (memory && !graphsOnly)
            game.Render2DTexture(game.WhiteTexture(), x1 - pad, memoryTop, width + pad * 2, memoryBottom - memoryTop, 50f, panel);

        // The video memory budget bar, under the first status line.
        var budgetTop = statusTop + pad + statusLine;
        if (!graphsOnly) game.Render2DTexture(game.WhiteTexture(), x1, budgetTop, width, statusTitles, 50f, new Vec4f(1, 1, 1, 0.15f));
        if (status.VideoBudget > 0 && !graphsOnly)
        {
            var usage = status.VideoShare;
            // At 95% of the budget or more the bar is red, from 80% amber, otherwise green; 0.85
            // gives amber.
            var severity = usage >= 0.95 ? new Vec4f(1f, 0.35f, 0.27f, 0.9f)
                : usage >= 0.8 ? new Vec4f(1f, 0.8f, 0.3f, 0.9f)
                : new Vec4f(0.47f, 0.9f, 0.47f, 0.9f);
            game.Render2DTexture(game.WhiteTexture(), x1, budgetTop, (float)(width * Math.Clamp(usage, 0, 1)), statusTitles, 50f, severity);
        }

        // Slots are fixed: two per time bar (bar and busy mark), two per rate column, then both
        // pies, 1140 in all. The mesh keeps old values, so each slot must be set or hidden on
        // every frame.
        bars ??= new Bars(api, TimeBars * 2 + RateColumns * 2 + PieQuads * 2);
        var quad = 0;
        var thick = MathF.Max(1, MathF.Round(2 * guiScale));
        for (var col = 0; col < TimeBars; col++)
        {
            var x = x1 + col * scaleInt;
            var back = TimeBars - 1 - col;
            // Columns older than the stored samples still use up their two slots, so later slot
            // offsets do not shift.
            if (back >= avail)
            {
                bars.Hide(quad++);
                bars.Hide(quad++);
                continue;
            }
            ref var s = ref FromNewest(back);
            var barHeight = MathF.Min(s.IntervalMs / msMax, 1f) * height;
            // Real frames over twice the median are drawn in an alert tone.
            const byte caveatR = 255, caveatG = 90, caveatB = 70;
            // With a median of 16.7 ms, a real frame of 40 ms is over 33.4 and is drawn in the
            // alert tone.
            var unusual = s.IntervalMs > median * 2;
            if (s.GameplayStandIn)
                bars.Set(quad++, x, x + scaleInt, bottom, bottom - barHeight,
                    GameplayStandInR, GameplayStandInG, GameplayStandInB, 230);
            else if (s.StandIn)
                bars.Set(quad++, x, x + scaleInt, bottom, bottom - barHeight, StandInR, StandInG, StandInB, 230);
            else
                bars.Set(quad++, x, x + scaleInt, bottom, bottom - barHeight,
                    unusual ? caveatR : (byte)110, unusual ? caveatG : (byte)170, unusual ? caveatB : (byte)255, 230);

            // A thin mark at the GPU's busy time for this frame, clamped to the scale.
            if (s.GpuBusyMs <= 0)
            {
                bars.Hide(quad++);
            }
            else
            {
                var busy = bottom - MathF.Min(s.GpuBusyMs / msMax, 1f) * height;
                const byte busyR = 255, busyG = 210, busyB = 60;
                // The mark is thick pixels tall, centred on the busy time; at scale 1 that is 2
                // pixels, one on each side.
                bars.Set(quad++, x, x + scaleInt, busy + thick / 2, busy - thick / 2, busyR, busyG, busyB, 255);
            }
        }

        // Columns are fractional widths; a 300 pixel graph gives 2 pixels per column.
        var columnWidth = width / RateColumns;
        for (var b = 0; b < RateColumns; b++)
        {
            var cx = x1 + b * columnWidth;
            // Empty columns also hide their shown-rate line, since both quads are skipped
            // together.
            if (rateTraced[b] <= 0)
            {
                bars.Hide(quad++);
                bars.Hide(quad++);
                continue;
            }
            var tracedTop = rateBottom - MathF.Min(rateTraced[b] / fpsMax, 1f) * height;
            if (rateStandIn[b] == StandInKind.Full)
                bars.Set(quad++, cx, cx + columnWidth, rateBottom, tracedTop, StandInR, StandInG, StandInB, 200);
            else if (rateStandIn[b] == StandInKind.Gameplay)
                bars.Set(quad++, cx, cx + columnWidth, rateBottom, tracedTop,
                    GameplayStandInR, GameplayStandInG, GameplayStandInB, 200);
            else
                bars.Set(quad++, cx, cx + columnWidth, rateBottom, tracedTop, 110, 170, 255, 200);

            var shownTop = rateBottom - MathF.Min(rateShown[b] / fpsMax, 1f) * height;
            // The shown rate is drawn as a thin green line over the traced bar, and it may sit
            // above the bar when frames are generated.
            bars.Set(quad++, cx, cx + columnWidth, shownTop + thick / 2, shownTop - thick / 2, 120, 230, 120, 255);
        }

        if (graphsOnly)
            // Hide the wedges, so a pie drawn on an earlier frame cannot survive.
            for (var hidden = 0; hidden < PieQuads * 2; hidden++)
                bars.Hide(quad + hidden);
        else
        {
            pie.SetWedges(bars, quad, x1 + pad + pieSize, pieTop + pad + pieSize, pieSize);
            memoryPie.SetWedges(bars, quad + PieQuads, x1 + pad + memoryPieSize, memIconTop + memoryPieSize, memoryPieSize);
        }

        // Bars.Render draws the mesh directly, so the GUI shader's uniforms and texture are set
        // here before the call.
        var guiShader = game.guiShaderProg;
        game.Platform.BindTexture2d(game.WhiteTexture());
        guiShader.RgbaIn = new Vec4f(1, 1, 1, 1);
        guiShader.ExtraGlow = 0;
        guiShader.ApplyColor = 1;
        guiShader.AlphaTest = 0;
        guiShader.DarkEdges = 0;
        guiShader.NoTexture = 1;
        guiShader.Tex2d2D = game.WhiteTexture();
        guiShader.ProjectionMatrix = game.CurrentProjectionMatrix;
        guiShader.ModelViewMatrix = game.CurrentModelViewMatrix;
        bars.Render();

        // Separator lines, locked to each graph's ruler.
        var sep = new Vec4f(1, 1, 1, 0.35f);
        // Lines and labels share one list of y values, so each label stays on its line.
        marks.Clear();
        foreach (var (ms, label) in MsLines)
            if (ms < msMax) marks.Add((bottom - ms / msMax * height, label));
        foreach (var (rate, label) in FpsLines)
            if (rate < fpsMax) marks.Add((rateBottom - rate / fpsMax * height, label));
        foreach (var (y, _) in marks)
            game.Render2DTexture(game.WhiteTexture(), x1, y, width, 1f, 50f, sep);

        // Labels are drawn with premultiplied alpha, then blending goes back to standard for the
        // text that follows.
        game.Platform.GlToggleBlend(true, EnumBlendMode.PremultipliedAlpha);
        // Labels at the top-left of each line, nudged in off the panel's edge.
        foreach (var (y, label) in marks)
        {
            var tex = Label(label);
            game.Render2DLoadedTexture(tex, x1 + pad, y - tex.Height, 50f);
        }
        game.Platform.GlToggleBlend(true, EnumBlendMode.Standard);

        RefreshTitles(median, p99);
        timeTitle.Render(x1, timeTop - titleRow - pad + (titleRow - timeTitle.Height) / 2f);
        rateTitle.Render(x1, rateTop - rateTitleRows - pad + (titleRow - rateTitle.Height) / 2f);
        compileTitle.Render(x1, rateTop - compileRow - pad + (compileRow - compileTitle.Height) / 2f);
        // Both compile notices share one spot; RefreshTitles leaves at most one of them non-blank.
        gameplayCompileTitle.Render(x1, rateTop - compileRow - pad + (compileRow - gameplayCompileTitle.Height) / 2f);

        // Everything below this point is chart content, skipped in graph-only mode.
        if (graphsOnly) return;

        var legendLeft = x1 + pad * 4 + pieSize * 2;
        pie.DrawLegend(game, legendLeft, pieTop + pad, legendRow);
        if (memory)
            memoryPie.DrawLegend(game, x1, memoryTop + pad, x1 + pad * 4 + memoryPieSize * 2, memIconTop, legendRow);

        // The budget bar sits between the first status line and the rest.
        var statusY = statusTop + pad;
        for (var i = 0; i < statusLines.Length; i++)
        {
            var line = statusLines[i];
            if (line != null && line.Height > 0)
                line.Render(x1, statusY + (statusLine - line.Height) / 2f);
            // After the first line, the budget bar's height and a pad are added before the next
            // line.
            statusY += statusLine + (i == 0 ? statusTitles + pad : 0f);
        }
    }

    void RefreshStatus(nint live)
    {
        var now = Environment.TickCount64;
        // A statusAt of zero means status has never been read, so the first call always reads it.
        if (statusAt != 0 && now - statusAt < 500) return;
        statusAt = now;
        status = ChartStatus.Read(api, live, capReason());
        var lines = status.Lines();

        for (var i = 0; i < statusLines.Length; i++)
        {
            statusLines[i] ??= new AsyncTextTexture(api, () => Font(12));
            // Lines beyond what ChartStatus returns get a blank space, so old text does not
            // linger.
            statusLines[i].Set(i < lines.Count ? lines[i] : " ");
        }
    }

    /// <summary>
    /// Recomputes the columns only when the last complete 0.2 s bucket changes, so at most five
    /// times a second.
    /// </summary>
    void UpdateRates(long nowTicks)
    {
        var bucketTicks = (long)(Stopwatch.Frequency * RateBucketSeconds);
        // The current bucket is still filling, so the graph ends at the last whole one.
        var bucket = nowTicks / bucketTicks - 1;
        if (bucket == ratesBucket) return;
        ratesBucket = bucket;
        Array.Clear(rateTraced);
        Array.Clear(rateShown);
        Array.Clear(rateStandIn);
        Span<float> msAt = stackalloc float[RateColumns];
        Span<float> shownAt = stackalloc float[RateColumns];
        Span<int> frames = stackalloc int[RateColumns];
        var count = Math.Min(added, HistoryCapacity);
        for (var i = 0L; i < count; i++)
        {
            ref readonly var s = ref FromNewest(i);
            // A sample in the last whole bucket lands in column 149, and one bucket older in 148.
            // A sample from the current bucket maps to 150 and is skipped. Walking newest to
            // oldest, the first sample past column 0 ends the loop.
            var column = (RateColumns - 1) - (bucket - s.StartQpc / bucketTicks);
            if (column >= RateColumns) continue;
            if (column < 0) break;
            msAt[(int)column] += s.IntervalMs;
            shownAt[(int)column] += s.Shown;
            frames[(int)column]++;
            var kind = KindOf(s);
            if (kind > rateStandIn[column]) rateStandIn[column] = kind;
        }
        for (var b = 0; b < RateColumns; b++)
        {
            if (frames[b] > 0 && msAt[b] > 0)
            {
                // Rate is frames over summed frame time: 12 frames totalling 200 ms give 60 a
                // second. Shown frames are scaled the same way, so 24 shown give 120.
                rateTraced[b] = frames[b] * 1000f / msAt[b];
                rateShown[b] = shownAt[b] * 1000f / msAt[b];
            }
        }
    }

    /// <summary>
    /// The title textures are created on first use. Their text is rebuilt at most every 500 ms from
    /// the newest samples, summed until their frame times reach 1000 ms.
    /// </summary>
    void RefreshTitles(float median, float p99)
    {
        timeTitle ??= new AsyncTextTexture(api, () => Font(12f));
        rateTitle ??= new AsyncTextTexture(api, () => Font(12f));
        compileTitle ??= new AsyncTextTexture(api, () => Font(12f).WithColor([StandInR / 255d, StandInG / 255d, StandInB / 255d, 1]));
        gameplayCompileTitle ??= new AsyncTextTexture(api, () => Font(12f).WithColor([GameplayStandInR / 255d, GameplayStandInG / 255d, GameplayStandInB / 255d, 1]));
        var now = Environment.TickCount64;
        if (titlesAt != 0 && now - titlesAt < 500) return;
        titlesAt = now;
        var traced = 0.0;
        var busy = 0.0;
        var count = 0;
        var kind = StandInKind.None;
        var shown = 0L;
        // About the last second of frames; the compile notice looks at its newest half.
        var available = Math.Min(added, HistoryCapacity);
        for (var i = 0L; i < available && traced < 1000; i++)
        {
            ref var s = ref FromNewest(i);
            var k = KindOf(s);
            // Only samples met before 500 ms of frame time has been summed can set the compile
            // kind.
            if (traced < 500 && k > kind) kind = k;
            traced += s.IntervalMs;
            busy += s.GpuBusyMs;
            shown += s.Shown;
            count++;
        }
        // 60 frames summing 1000 ms give 60 a second and a frame time of 1000 / 60 = 16.7 ms. The
        // 0.001 floor avoids dividing by zero when there are no frames.
        var tracedPerSecond = traced > 0 ? count * 1000 / traced : 0;
        var shownPerSecond = traced > 0 ? shown * 1000L / traced : 0;
        // With no frames the ratio defaults to 1, and frame generation is only reported above
        // 1.05.
        var shownRate = count > 0 ? (double)shown / count : 1;
        var statusText = string.Create(CultureInfo.InvariantCulture,
            $"Traced frame time {1000.0 / Math.Max(tracedPerSecond, 0.001):0.0} ms, median {median:0.0}, p99 {p99:0.0}, GPU {busy / Math.Max(count, 1):0.0}");
        string shownText = shownRate > 1.05
            ? string.Create(CultureInfo.InvariantCulture, $"Traced {tracedPerSecond:0.0} a second, shown {shownPerSecond:0} ({shownRate:0.#}x frame generation)")
            : string.Create(CultureInfo.InvariantCulture, $"Traced {tracedPerSecond:0.0} a second");
        timeTitle.Set(statusText);
        rateTitle.Set(shownText);
        compileTitle.Set(kind == StandInKind.Full ? "Shader pipeline compiling" : " ");
        gameplayCompileTitle.Set(kind == StandInKind.Gameplay ? "Shader pipeline compiling, gameplay stand-in" : " ");
    }

    /// <summary>
    /// Label textures are cached by text and freed only in Dispose; the ruler label set is small
    /// and fixed.
    /// </summary>
    LoadedTexture Label(string text)
    {
        if (!labels.TryGetValue(text, out var tex))
        {
            tex = api.Gui.TextTexture.GenTextTexture(text, Font(10f), null);
            labels[text] = tex;
        }
        return tex;
    }

    internal static CairoFont Font(float size) =>
        CairoFont.WhiteDetailText().WithFontSize(size).WithStroke(ColorUtil.BlackArgbDouble, 1.5);

    // A fixed set of colored quads in one mesh, updated in place every frame.
    internal sealed class Bars : IDisposable
    {
        readonly ICoreClientAPI api;
        readonly MeshData mesh;
        MeshRef meshRef;

        public Bars(ICoreClientAPI api, int count)
        {
            this.api = api;
            mesh = new MeshData(count * 4, count * 6, false, true, true, false);
            for (var i = 0; i < count; i++)
                mesh.AddMeshData(QuadMeshUtilExt.GetCustomQuadModelData(0f, 0f, 50f, 0f, 0f, 0, 0, 0, 0, 0));
        }

        /// <summary>
        /// Writes x and y for the corners in order (x0, bottom), (x1, bottom), (x1, top), (x0,
        /// top), leaving each depth at 50.
        /// </summary>
        public void Set(int quad, float x0, float x1, float bottom, float top, byte r, byte g, byte b, byte a)
        {
            var xyz = mesh.xyz;
            var at = quad * 12;
            xyz[at] = x0;
            xyz[at + 1] = bottom;
            xyz[at + 3] = x1;
            xyz[at + 4] = bottom;
            xyz[at + 6] = x1;
            xyz[at + 7] = top;
            xyz[at + 9] = x0;
            xyz[at + 10] = top;
            SetColor(quad, r, g, b, a);
        }

        /// <summary>
        /// Collapses the quad to one point with zero alpha, so nothing of it is drawn.
        /// </summary>
        public void Hide(int quad) => Set(quad, 0f, 0f, 0f, 0f, 0, 0, 0, 0);

        /// <summary>
        /// Takes any four corners, such as a pie wedge, in the same corner order as Set.
        /// </summary>
        public void SetCorners(int quad, float x0, float y0, float x1, float y1, float x2, float y2, float x3, float y3,
            byte r, byte g, byte b, byte a)
        {
            var xyz = mesh.xyz;
            var at = quad * 12;
            xyz[at] = x0;
            xyz[at + 1] = y0;
            xyz[at + 3] = x1;
            xyz[at + 4] = y1;
            xyz[at + 6] = x2;
            xyz[at + 7] = y2;
            xyz[at + 9] = x3;
            xyz[at + 10] = y3;
            SetColor(quad, r, g, b, a);
        }

        void SetColor(int quad, byte r, byte g, byte b, byte a)
        {
            var rgba = mesh.Rgba;
            for (var corner = 0; corner < 4; corner++)
            {
                var at = quad * 16 + corner * 4;
                rgba[at] = r;
                rgba[at + 1] = g;
                rgba[at + 2] = b;
                rgba[at + 3] = a;
            }
        }

        public void Render()
        {
            // The first call uploads the whole mesh and then drops UV and indices; later calls
            // update the uploaded mesh in place from the positions and colors.
            if (meshRef == null)
            {
                meshRef = api.Render.UploadMesh(mesh);
                mesh.Uv = null;
                mesh.Indices = null;
            }
            else
            {
                api.Render.UpdateMesh(meshRef, mesh);
            }
            api.Render.RenderMesh(meshRef);
        }

        /// <summary>
        /// Only the GPU mesh is freed. A Render call after Dispose would upload the kept mesh data
        /// again.
        /// </summary>
        public void Dispose()
        {
            meshRef?.Dispose();
            meshRef = null;
        }
    }
}
