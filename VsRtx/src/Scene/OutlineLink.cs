/*
 * Draws the block-selection outline, and whatever line drawings the caller adds (the recorder's
 * wireframes and the voxel guides), into the traced view each frame as camera-relative lines. The
 * game draws the outline into its own frame, which the traced view replaces, so without this the
 * player would lose sight of the block they aim at. Where the recorder already caught the game's
 * own outline draw ("sbo"), that one is used and this class draws none of its own, so no outline
 * shows twice. Off screen (the view hidden, photo mode) an empty list is sent once, clearing it.
 */
using LinesNative;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace VsRtx.Scene;

/// <summary>Sends the selection outline and other lines to the native core each frame.</summary>
internal sealed class OutlineLink : IRenderer
{
    /// <summary>The core's line slot for outlines; highlights use slot 1.</summary>
    const int Slot = 0;
    /// <summary>The game's outline: black, a little see-through, two pixels at 1080 rows.</summary>
    const float Alpha = 0.4f, Width = 2f;

    readonly ICoreClientAPI api;
    readonly Func<nint> live;
    readonly Func<bool> visible;
    readonly Func<Vec3d> camera;
    readonly List<Line> lines = [];
    bool cleared = true, missing;

    public OutlineLink(ICoreClientAPI api, Func<nint> live, Func<bool> visible, Func<Vec3d> camera)
    {
        this.api = api;
        this.live = live;
        this.visible = visible;
        this.camera = camera;
        api.Event.RegisterRenderer(this, EnumRenderStage.AfterFinalComposition, "vsrtx-outline");
    }

    /// <summary>Adds the caller's lines to this frame's list.</summary>
    public Action<List<Line>>? More { get; init; }

    /// <summary>Whether the recorder caught the game's own outline draw this frame.</summary>
    public Func<bool>? OutlineRecorded { get; init; }

    /// <summary>Before the live view's own frame (order 1.0), so the lines go with it.</summary>
    public double RenderOrder => 0.98;

    public int RenderRange => 0;

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        var handle = live();
        if (handle == 0 || missing) return;
        lines.Clear();
        if (visible())
        {
            if (OutlineRecorded?.Invoke() != true) Selection(camera());
            More?.Invoke(lines);
        }
        else if (cleared) return;
        Send(handle);
        cleared = lines.Count == 0;
    }

    /// <summary>The selected block's selection boxes, each as its twelve edges.</summary>
    void Selection(Vec3d eye)
    {
        if (api.World.Player?.CurrentBlockSelection is not { } selection) return;
        var pos = selection.Position;
        var block = api.World.BlockAccessor.GetBlock(pos);
        var boxes = block?.GetSelectionBoxes(api.World.BlockAccessor, pos);
        if (boxes is null) return;
        var width = Width * Math.Max(1f, api.Render.FrameHeight / 1080f);
        foreach (var box in boxes)
            if (box is not null)
                Box(lines, (float)(pos.X - eye.X), (float)(pos.InternalY - eye.Y), (float)(pos.Z - eye.Z), box, 0, 0, 0, Alpha, width);
    }

    /// <summary>The twelve edges of a box placed at a camera-relative corner.</summary>
    internal static void Box(List<Line> into, float x, float y, float z, Cuboidf box, float r, float g, float b, float a, float width)
    {
        float x0 = x + box.X1, y0 = y + box.Y1, z0 = z + box.Z1, x1 = x + box.X2, y1 = y + box.Y2, z1 = z + box.Z2;
        for (var i = 0; i < 4; i++)
        {
            // i picks one of the four edges along each axis by its two other coordinates.
            float ya = (i & 1) == 0 ? y0 : y1, za = (i & 2) == 0 ? z0 : z1, xa = (i & 1) == 0 ? x0 : x1;
            into.Add(Edge(x0, ya, za, x1, ya, za, r, g, b, a, width));
            into.Add(Edge(xa, y0, za, xa, y1, za, r, g, b, a, width));
            into.Add(Edge(xa, (i & 2) == 0 ? y0 : y1, z0, xa, (i & 2) == 0 ? y0 : y1, z1, r, g, b, a, width));
        }
    }

    internal static Line Edge(float fx, float fy, float fz, float tx, float ty, float tz, float r, float g, float b, float a, float width)
        => new() { FromX = fx, FromY = fy, FromZ = fz, ToX = tx, ToY = ty, ToZ = tz, R = r, G = g, B = b, A = a, WidthPixels = width };

    unsafe void Send(nint handle)
    {
        var array = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(lines);
        try
        {
            fixed (Line* first = array) Lines.Set(handle, Slot, first, array.Length);
        }
        catch (EntryPointNotFoundException)
        {
            // An older core draws no lines; nothing more is tried.
            missing = true;
        }
    }

    public void Dispose() => api.Event.UnregisterRenderer(this, EnumRenderStage.AfterFinalComposition);
}
