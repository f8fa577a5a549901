/*
 * Draws the game's highlighted blocks (what mods and commands mark with World.HighlightBlocks, e.g.
 * a claim's area or the highlight subcommand's cube) into the traced view as outlines. The game
 * keeps its highlights to itself, so the client world's HighlightBlocks methods get a Harmony
 * postfix that copies each call's slot, blocks, colours and mode here; each frame the outer edges
 * of every slot's blocks go to the core's highlight line slot. Edges inside a highlighted group,
 * where both blocks across them are highlighted too, are left out, so a cube reads as one cube.
 */
using HarmonyLib;
using LinesNative;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VsRtx.Scene;

/// <summary>Sends the game's block highlights to the native core as lines.</summary>
internal sealed class HighlightLink : IRenderer
{
    const int Slot = 1;
    const string HarmonyId = "vspt.highlights";
    /// <summary>The game's default highlight colour when a call gives none: a light green.</summary>
    const int DefaultColour = 0x5000FF00;

    /// <summary>Each slot's highlighted blocks with their colours; written by the postfix on the main thread.</summary>
    static readonly Dictionary<int, (List<BlockPos> Blocks, List<int>? Colours, bool Relative)> Slots = [];
    static int version;

    readonly ICoreClientAPI api;
    readonly Func<nint> live;
    readonly Func<bool> visible;
    readonly Func<Vec3d> camera;
    readonly Harmony harmony = new(HarmonyId);
    readonly List<Line> lines = [];
    readonly HashSet<(int, int, int)> cells = [];
    int sentVersion = -1;
    bool missing;

    public HighlightLink(ICoreClientAPI api, Func<nint> live, Func<bool> visible, Func<Vec3d> camera)
    {
        this.api = api;
        this.live = live;
        this.visible = visible;
        this.camera = camera;
        var postfix = new HarmonyMethod(typeof(HighlightLink), nameof(Recorded));
        try
        {
            foreach (var method in api.World.GetType().GetMethods())
                if (method.Name == "HighlightBlocks" && !method.IsAbstract && method.DeclaringType?.Assembly != typeof(IWorldAccessor).Assembly)
                    harmony.Patch(method, postfix: postfix);
        }
        catch (Exception e) when (e is HarmonyException or NotSupportedException or InvalidOperationException)
        {
            // Without the patch no highlight is seen, and none is drawn; the rest of the view runs.
            api.Logger.Warning("[vspt] Highlights: the game's highlights cannot be followed, so the traced view shows none: " + e.Message);
        }
        api.Event.RegisterRenderer(this, EnumRenderStage.AfterFinalComposition, "vsrtx-highlights");
    }

    /// <summary>Harmony postfix: keeps what the call highlighted under its slot; an empty list clears the slot.</summary>
    static void Recorded(object[] __args)
    {
        int? slot = null;
        List<BlockPos>? blocks = null;
        List<int>? colours = null;
        var relative = false;
        foreach (var arg in __args)
            switch (arg)
            {
                case int id when slot is null: slot = id; break;
                case List<BlockPos> b: blocks = b; break;
                case List<int> c: colours = c; break;
                case EnumHighlightBlocksMode mode: relative = mode != EnumHighlightBlocksMode.Absolute; break;
            }
        if (slot is not { } s) return;
        if (blocks is null || blocks.Count == 0) Slots.Remove(s);
        else Slots[s] = ([.. blocks.Select(b => b.Copy())], colours is null ? null : [.. colours], relative);
        version++;
    }

    public double RenderOrder => 0.98;

    public int RenderRange => 0;

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        var handle = live();
        if (handle == 0 || missing) return;
        var show = visible() && Slots.Count > 0;
        // Relative highlights follow the selection and the camera moves every frame, so only an
        // empty list is worth skipping.
        if (!show && sentVersion == -2) return;
        lines.Clear();
        if (show) Build(camera());
        sentVersion = show ? version : -2;
        Send(handle);
    }

    void Build(Vec3d eye)
    {
        var origin = api.World.Player?.CurrentBlockSelection?.Position;
        var width = 2f * Math.Max(1f, api.Render.FrameHeight / 1080f);
        foreach (var (blocks, colours, relative) in Slots.Values)
        {
            if (relative && origin is null) continue;
            cells.Clear();
            foreach (var b in blocks) cells.Add(Cell(b, relative ? origin : null));
            for (var i = 0; i < blocks.Count; i++)
            {
                var (x, y, z) = Cell(blocks[i], relative ? origin : null);
                var c = colours is { Count: > 0 } ? colours[Math.Min(i, colours.Count - 1)] : DefaultColour;
                // Red sits in the low byte, alpha in the high one; a faint fill colour is drawn at
                // least half opaque, as an outline.
                float r = (c & 0xFF) / 255f, g = ((c >> 8) & 0xFF) / 255f, bl = ((c >> 16) & 0xFF) / 255f, a = Math.Max(0.5f, ((c >> 24) & 0xFF) / 255f);
                Edges(x, y, z, (float)(x - eye.X), (float)(y - eye.Y), (float)(z - eye.Z), r, g, bl, a, width);
            }
        }
    }

    static (int, int, int) Cell(BlockPos pos, BlockPos? origin)
        => origin is null ? (pos.X, pos.InternalY, pos.Z) : (origin.X + pos.X, origin.InternalY + pos.Y, origin.Z + pos.Z);

    /// <summary>
    /// The block's edges that outline its group: around each edge lie four cells, and the edge shows
    /// unless they make a flat face (two side by side) or are all highlighted. Of the highlighted
    /// cells around an edge, only the lowest draws it, so no edge is sent twice.
    /// </summary>
    void Edges(int x, int y, int z, float rx, float ry, float rz, float r, float g, float b, float a, float width)
    {
        for (var i = 0; i < 4; i++)
        {
            int u = i & 1, v = (i >> 1) & 1, du = u * 2 - 1, dv = v * 2 - 1;
            if (Shows((x, y + du, z), (x, y, z + dv), (x, y + du, z + dv)))
                lines.Add(OutlineLink.Edge(rx, ry + u, rz + v, rx + 1, ry + u, rz + v, r, g, b, a, width));
            if (Shows((x + du, y, z), (x, y, z + dv), (x + du, y, z + dv)))
                lines.Add(OutlineLink.Edge(rx + u, ry, rz + v, rx + u, ry + 1, rz + v, r, g, b, a, width));
            if (Shows((x + du, y, z), (x, y + dv, z), (x + du, y + dv, z)))
                lines.Add(OutlineLink.Edge(rx + u, ry + v, rz, rx + u, ry + v, rz + 1, r, g, b, a, width));
        }

        bool Shows((int, int, int) across, (int, int, int) beside, (int, int, int) diagonal)
        {
            bool acrossIn = cells.Contains(across), besideIn = cells.Contains(beside), diagonalIn = cells.Contains(diagonal);
            var owner = (x, y, z);
            if ((acrossIn && Comparer<(int, int, int)>.Default.Compare(across, owner) < 0)
                || (besideIn && Comparer<(int, int, int)>.Default.Compare(beside, owner) < 0)
                || (diagonalIn && Comparer<(int, int, int)>.Default.Compare(diagonal, owner) < 0)) return false;
            var filled = 1 + (acrossIn ? 1 : 0) + (besideIn ? 1 : 0) + (diagonalIn ? 1 : 0);
            return filled switch { 4 => false, 2 => diagonalIn, _ => true };
        }
    }

    unsafe void Send(nint handle)
    {
        var array = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(lines);
        try
        {
            fixed (Line* first = array) Lines.Set(handle, Slot, first, array.Length);
        }
        catch (EntryPointNotFoundException) { missing = true; }
    }

    public void Dispose()
    {
        api.Event.UnregisterRenderer(this, EnumRenderStage.AfterFinalComposition);
        harmony.UnpatchAll(HarmonyId);
        Slots.Clear();
    }
}
