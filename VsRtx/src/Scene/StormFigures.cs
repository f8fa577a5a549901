/*
 * Feeds the temporal storm's gear figures to the pose sink by reading private fields of the game's
 * gear renderer through reflection: the gear list, how far the gears have risen, the spin counter
 * and the tripod animation. On first use, Collect uploads one shared mesh under each gear slot;
 * after that it writes a transform per gear every frame while the gears are risen. FlagsFor tags
 * the tripod's own renderer as a far figure, faded by its colour alpha and fog. The renderer is
 * found lazily and cached until Stop clears it along with the mesh flag.
 */
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsRtx.Scene;

/// <summary>
/// The gears of the temporal storm's <c>GearRenderer</c>, posed for the path tracer from the renderer's own state: the
/// <c>machinegear2.json</c> shape textured as the <c>platepile</c> block, one pose per gear, raised and spun as the game does.
/// </summary>
internal sealed class StormFigures(ICoreClientAPI api) : IPoseSource
{
    private const float GearFogCeiling = 0.7f;
    private const long IdBase = -13194139533312;
    private const int GearCount = 6;
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Each lookup is null when the field is absent. Every use then falls back to no gears, zero
    /// rise or zero counter instead of throwing.
    /// </summary>
    private static readonly FieldInfo? RendererField = typeof(TemporalStabilityEffects).GetField("renderer", Any);
    private static readonly FieldInfo? GearsField = typeof(GearRenderer).GetField("mgears", Any);
    private static readonly FieldInfo? RiseField = typeof(GearRenderer).GetField("raiseyRelGears", Any);
    private static readonly FieldInfo? CounterField = typeof(GearRenderer).GetField("counter", Any);
    private static readonly FieldInfo? TripodField = typeof(GearRenderer).GetField("tripodAnim", Any);

    private readonly Matrixf matrix = new();
    private readonly bool enabled = Environment.GetEnvironmentVariable("VS_RTX_LIVE_STORM_FIGURES") != "0";
    private GearRenderer? gears;
    private bool meshSent;

    /// <inheritdoc/>
    public int FlagsFor(object renderer) => enabled
        && Gears() is { } gears
        && TripodField?.GetValue(gears) is AnimationUtil { renderer: { } ours } && ReferenceEquals(renderer, ours)
            ? EntityNative.CameraOnly | EntityNative.FarFigure(1f - (Math.Clamp(ours.renderColor.A, 0f, 1f) * (1f - Math.Clamp(ours.FogAffectedness, 0f, 1f))))
            : 0;

    /// <inheritdoc/>
    public void Collect(IPoseSink sink, Vec3d camera, float deltaTime)
    {
        ArgumentNullException.ThrowIfNull(sink);
        ArgumentNullException.ThrowIfNull(camera);
        var gears = enabled ? Gears() : null;
        // Gears below 1% rise count as hidden, so nothing is posed or meshed until they start
        // coming up.
        var rise = gears is null ? 0f : (float)(RiseField?.GetValue(gears) ?? 0f);
        if (gears is null || rise < 0.01f || GearsField?.GetValue(gears) is not List<MachineGear> drawn || drawn.Count == 0
            || api.World.Player?.Entity is not { } entity || !EnsureMesh(sink)) return;
        var counter = (float)(CounterField?.GetValue(gears) ?? 0f);

        // Only the first GearCount gears are posed, matching the mesh slots that EnsureMesh sends.
        for (var index = 0; index < Math.Min(drawn.Count, GearCount); index++)
        {
            var gear = drawn[index];
            matrix.Identity();
            // Height is taken relative to the player entity's Y and lowered by 1.5 gear sizes times
            // the unrisen fraction; at rise 0.5, a size-2 gear sits 1.5 below its position.
            matrix.Translate((float)gear.Position.X, (float)(gear.Position.Y - entity.Pos.Y - ((1 - rise) * gear.Size * 1.5f)), (float)gear.Position.Z);
            matrix.RotateY((float)gear.Rot.Y);
            matrix.RotateX((float)gear.Rot.Z + MathF.PI / 2);
            matrix.Scale(gear.Size, gear.Size, gear.Size);
            // The spin is wrapped in moves of half a unit, so after scaling the gear turns about
            // its own centre.
            matrix.Translate(0.5f, 0.5f, 0.5f);
            matrix.RotateY(counter * gear.Velocity);
            matrix.Translate(-0.5f, -0.5f, -0.5f);
            sink.Pose(IdBase - index, matrix.Values, null, 0, EntityNative.CameraOnly | EntityNative.FarFigure(GearFogCeiling) | EntityNative.Silhouette, 0f, 0f);
        }
    }

    /// <inheritdoc/>
    public void Stop()
    {
        gears = null;
        meshSent = false;
    }

    private GearRenderer? Gears()
    {
        if (gears is null && api.ModLoader.GetModSystem<TemporalStabilityEffects>(true) is { } effects)
            gears = RendererField?.GetValue(effects) as GearRenderer;
        return gears;
    }

    /// <summary>
    /// Sends the gear mesh once under each gear's slot; a failed send is tried again on the next call.
    /// </summary>
    private bool EnsureMesh(IPoseSink sink)
    {
        if (meshSent) return true;
        // A missing shape or block leaves meshSent false, so the next Collect tries again.
        if (Shape.TryGet(api, "shapes/block/machine/machinegear2.json") is not { } shape || api.World.GetBlock(new AssetLocation("platepile")) is not { } body) return false;

        api.Tesselator.TesselateShape(body, shape, out var mesh);
        for (var slot = 0; slot < GearCount; slot++)
            if (!sink.SendMesh(IdBase - slot, mesh)) return false;
        return meshSent = true;
    }

}
