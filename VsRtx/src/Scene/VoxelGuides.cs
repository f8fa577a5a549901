/*
 * Rebuilds the knapping and clay forming recipe outlines as camera-relative lines for the traced
 * view. Each frame Collect walks the in-world renderers, and for a knapping or clay forming one
 * near the camera compares its block entity's recipe voxels with the voxels there, adding twelve
 * lines per cell that differ. The renderers' private position fields and the form's layer method
 * are looked up by reflection on the first Collect and reused after. A renderer type that throws
 * goes into a set and is skipped for the rest of the session, and one count shared across the
 * frame caps how many cells are drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using LinesNative;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsRtx.Scene;

/// <summary>
/// The recipe outlines of the knapping and clay forming tools, which the game draws with their own
/// renderers, rebuilt as lines for the ray traced view. The members the renderers keep private are
/// read by reflection; a renderer whose members cannot be read is left out for the rest of the
/// session.
/// </summary>
internal sealed class VoxelGuides
{
    /// <summary>
    /// Set from outside; when it answers true for a renderer type, that renderer is skipped here.
    /// </summary>
    public Func<Type, bool>? Recorded { get; set; }

    /// <summary>Whether the recipe outlines are drawn at all: on unless <c>VS_RTX_LIVE_GUIDES=0</c>.</summary>
    private readonly bool enabled
        = Environment.GetEnvironmentVariable("VS_RTX_LIVE_GUIDES") != "0";

    /// <summary>Where the camera is this frame; every line is placed relative to it.</summary>
    private readonly Func<Vec3d> cameraPosition;

    /// <summary>The members this can read, by name; null for what the running build does not have.</summary>
    private Reflected? fields;

    /// <summary>
    /// Renderer types whose outline threw once; checked before each is drawn.
    /// </summary>
    private readonly HashSet<Type> broken = [];
    private readonly ICoreClientAPI api;

    public VoxelGuides(ICoreClientAPI api, Func<Vec3d> cameraPosition)
    {
        this.api = api;
        this.cameraPosition = cameraPosition;
    }

    /// <summary>
    /// Appends, for whichever of the two tools has an object open, the cells where the work does not
    /// yet match the recipe: what is wanted and is not there is drawn green, and what is there and
    /// is not wanted orange. Each cell is drawn as the twelve edges of its cube.
    /// </summary>
    public void Collect(List<Line> into)
    {
        ArgumentNullException.ThrowIfNull(into);

        // Nothing is added while the outlines are turned off or the GUI is hidden.
        if (!enabled || api.HideGuis) return;

        // Resolved once; a member the lookup did not find stays null, and the tool methods then
        // return early through their null checks.
        fields ??= Resolve();

        var camera = cameraPosition();
        // The wireframe thickness setting, at least one pixel.
        var width = Math.Max(1f, api.Settings.Float["wireframethickness"]);

        // One count for both tools, so the cap holds for the whole frame.
        var cells = 0;

        foreach (var renderer in SceneRenderers.InWorldStages(api))
        {
            bool knapping = renderer is KnappingRenderer;
            bool clay = renderer is ClayFormRenderer;

            if (!knapping && !clay) continue;
            if (broken.Contains(renderer.GetType())) continue;
            // A renderer whose own drawing is already recorded is not drawn twice.
            if (Recorded?.Invoke(renderer.GetType()) ?? false) continue;

            try
            {
                switch (renderer)
                {
                    case KnappingRenderer knap:
                        Knapping(into, camera, knap, width, ref cells);
                        break;
                    case ClayFormRenderer form:
                        ClayForming(into, camera, form, width, ref cells);
                        break;
                }
            }
            catch (Exception ex)
            {
                // A reflection the running build no longer has is not tried again every frame.
                broken.Add(renderer.GetType());
                api.Logger.Warning(string.Create(CultureInfo.InvariantCulture,
                    $"{LogPrefix}{renderer.GetType().Name}'s recipe outline could not be rebuilt for the ray traced view, so it is left out for the rest of this session: {ex}"));
            }
        }
    }

    private void Knapping(List<Line> into, Vec3d camera, KnappingRenderer renderer, float width, ref int cells)
    {
        // Stops when the field is missing, holds no position, or the block is beyond 24 blocks.
        if (fields!.KnapPos?.GetValue(renderer) is not BlockPos pos || !Near(pos, camera)) return;
        if (api.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityKnappingSurface surface
            || surface.SelectedRecipe?.Voxels is not { } wanted) return;

        var there = surface.Voxels;

        // Knapping has one layer: the recipe's layer 0 against the surface's flat grid, drawn
        // 0.001 block above the block's floor.
        for (int x = 0; x < 16; x++)
            for (int z = 0; z < 16; z++)
            {
                var here = wanted[x, 0, z];
                // The recipe's value picks the color: true, wanted and missing, is green; false,
                // present and unwanted, is orange.
                if (here != there[x, z]) Cell(into, camera, pos, x, 0.001f, z, here, width, ref cells);
            }
    }

    private void ClayForming(List<Line> into, Vec3d camera, ClayFormRenderer renderer, float width, ref int cells)
    {
        if (fields!.ClayPos?.GetValue(renderer) is not BlockPos pos || !Near(pos, camera)) return;
        if (api.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityClayForm form
            || form.SelectedRecipe?.Voxels is not { } wanted) return;

        // The form's own rule for which layer is shown; a layer that getter cannot name cannot be
        // drawn, and is skipped for this frame only.
        if (fields.ClayNextLayer?.Invoke(form, new object[] { 0 }) is not int y) return;
        // A layer outside the recipe's height is skipped.
        if (y < 0 || y >= wanted.GetLength(1)) return;

        var there = form.Voxels;

        for (int x = 0; x < 16; x++)
            for (int z = 0; z < 16; z++)
            {
                var here = wanted[x, y, z];
                // The layer index is turned into blocks, a sixteenth each, and lifted 0.001 so the
                // outline sits just above the layer below.
                if (here != there[x, y, z]) Cell(into, camera, pos, x, y / 16f + 0.001f, z, here, width, ref cells);
            }
    }

    /// <summary>
    /// x and z arrive as voxel indices, while y is already in blocks.
    /// </summary>
    private void Cell(List<Line> into, Vec3d camera, BlockPos pos, int x, float y, int z, bool wanted, float thickness, ref int cells)
    {
        Vec4f color;

        // Once the frame has MaxCells cells, further cells are dropped.
        if (cells >= MaxCells)
        {
            // One warning, so that an always-full frame does not say it each time.
            if (!loggedFull)
            {
                loggedFull = true;
                api.Logger.Warning(string.Create(CultureInfo.InvariantCulture,
                    $"{LogPrefix}More than {MaxCells} cells of recipe outline in one frame; the rest are not drawn."));
            }
            return;
        }

        cells++;
        // The colors come from the game's own preset, so they follow whatever it sets.
        color = ColorUtil.ToRGBAVec4f(api.ColorPreset.GetColor(wanted ? "voxelColorGreen" : "voxelColorOrange"));

        // The cell's corner relative to the camera; a voxel is a sixteenth of a block.
        var x0 = (float)(pos.X - camera.X) + x / 16f;
        // InternalY, the same coordinate Near measures against.
        var y0 = (float)(pos.InternalY - camera.Y) + y;
        var z0 = (float)(pos.Z - camera.Z) + z / 16f;
        // A voxel's edge: a sixteenth of a block.
        const float h = 1f / 16;

        var x1 = x0 + h;
        var y1 = y0 + h;
        var z1 = z0 + h;

        // The twelve edges of the cell's cube.
        Edge(into, color, thickness, x0, y0, z0, x1, y0, z0);
        Edge(into, color, thickness, x1, y0, z0, x1, y0, z1);
        Edge(into, color, thickness, x1, y0, z1, x0, y0, z1);
        Edge(into, color, thickness, x0, y0, z1, x0, y0, z0);
        Edge(into, color, thickness, x0, y1, z0, x1, y1, z0);
        Edge(into, color, thickness, x1, y1, z0, x1, y1, z1);
        Edge(into, color, thickness, x1, y1, z1, x0, y1, z1);
        Edge(into, color, thickness, x0, y1, z1, x0, y1, z0);
        Edge(into, color, thickness, x0, y0, z0, x0, y1, z0);
        Edge(into, color, thickness, x1, y0, z0, x1, y1, z0);
        Edge(into, color, thickness, x1, y0, z1, x1, y1, z1);
        Edge(into, color, thickness, x0, y0, z1, x0, y1, z1);
    }

    /// <summary>
    /// One line per edge, sharing the cell's color and the wireframe width.
    /// </summary>
    private static void Edge(List<Line> into, Vec4f c, float width, float fx, float fy, float fz, float tx, float ty, float tz)
        => into.Add(new Line { FromX = fx, FromY = fy, FromZ = fz, ToX = tx, ToY = ty, ToZ = tz, R = c.R, G = c.G, B = c.B, A = c.A, WidthPixels = width });

    /// <summary>Whether the block is within <see cref="Range"/> blocks of the camera.</summary>
    private static bool Near(BlockPos pos, Vec3d camera)
    {
        var dx = pos.X - camera.X;
        var dy = pos.InternalY - camera.Y;
        var dz = pos.Z - camera.Z;
        // Squares are compared, so no root is taken: the limit is 576.
        return dx * dx + dy * dy + dz * dz <= Range * Range;
    }

    /// <summary>
    /// The most cells one frame draws, groups of twelve lines. A layer has 16 by 16 voxels, so the
    /// cap does not bite on one tool's own outline.
    /// </summary>
    private const int MaxCells = 1024;

    /// <summary>The distance from the camera within which an outline is drawn, in blocks.</summary>
    private const int Range = 24;
    private const string LogPrefix = "[vspt] ";

    private bool loggedFull;

    /// <summary>
    /// The lookups see private and public instance members alike; a name that is not found leaves
    /// that member null rather than throwing.
    /// </summary>
    private static Reflected Resolve()
    {
        var flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        return new Reflected
        {
            // The fields the renderers draw from; private in the game, by name.
            KnapPos = typeof(KnappingRenderer).GetField("pos", flags),
            ClayPos = typeof(ClayFormRenderer).GetField("pos", flags),

            // Which layer the form shows and asks for.
            ClayNextLayer = typeof(BlockEntityClayForm).GetMethod("NextNotMatchingRecipeLayer", flags, new[] { typeof(int) }),
        };
    }

    /// <summary>
    /// Holds the lookups so they are made once per VoxelGuides, not every frame.
    /// </summary>
    private sealed class Reflected
    {
        public FieldInfo? KnapPos;
        public FieldInfo? ClayPos;
        public MethodInfo? ClayNextLayer;
    }
}
