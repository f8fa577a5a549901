/*
 * Gathers hand-held spotlights from online players near the eye and writes up to eight of them
 * into a caller's float buffer. Fill runs each player's right and left slots through Add. Add
 * places the light from the held pose the EntityLink reports, or beside, below and ahead of the
 * holder's eye when the pose or the lens data is missing. For our own player Fill first works out
 * a world target with Target, which uses the probed depth, the screen ray from Through and
 * Unproject, or the LookingAt ray cast. Add hands that target to HandAim so the arm is aimed even
 * while the light is off. ProbePoint supplies the screen point whose depth the caller can pass
 * back to Fill.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace VsRtx.Scene;

/// <summary>
/// Spotlights carried in hand, for the renderer's light buffer.
///
/// A held item opts in with the collectible attribute <c>vsptSpotLens</c>:
/// <code>
/// "vsptSpotLens": {
///     "point": [ 7, 12, 0 ],   // the lens, in the held item's model space
///     "axis":  [ 1, 0, 0 ]     // which way the beam points
/// }
/// </code>
/// The stack's <c>vsptSpot</c> attribute tree switches it (<c>on</c>) and carries
/// the beam: <c>innerDegrees</c>, <c>outerDegrees</c>, <c>lumens</c> and the
/// <c>r</c>/<c>g</c>/<c>b</c> tint. Where the held pose is unknown, the light is
/// placed beside, below and ahead of the holder's eye along the look direction.
/// </summary>
internal sealed class HandSpotLights
{
    private ICoreClientAPI capi;
    /// <summary>
    /// Called anew on every Add, so a link that appears or changes later is picked up; a null link
    /// leads to the fallback placement.
    /// </summary>
    private Func<EntityLink> entityLink;

    /// <summary>Up to 8 lights, <see cref="Floats"/> floats each.</summary>
    public const int Max = 8;
    /// <summary>
    /// Entry layout: 0–2 position relative to the eye, 3–5 unit direction, 6 inner and 7 outer cone
    /// degrees, 8 lumens, 9–11 tint, 12–20 zero. The buffer must hold Max × Floats = 168 floats.
    /// </summary>
    public const int Floats = 21;

    // Holders farther than this from the eye are skipped.
    private const double Reach = 96.0;

    /// <summary>Length of the look ray cast for the aim target.</summary>
    private const double AimReach = 64.0;

    /// <summary>In third person, a probed target closer than this to the holder's
    /// own eye is taken as the holder's own model, and the look ray is cast instead.</summary>
    private const double SelfReach = 1.2;

    /// <summary>Fallback placement relative to the eye: sideways, below, ahead.</summary>
    private const float Side = 0.20f;
    private const float Below = 0.25f;
    private const float Ahead = 0.30f;

    /// <summary>Gathered entries: distance to the eye, point, direction, attributes, and first-person flag.</summary>
    private readonly List<(double depth, Vec3d point, Vec3f dir, ITreeAttribute attr, bool firstPerson)> found;

    /// <summary>Whether the holder being gathered is our own player in first person.</summary>
    private bool ownFirstPerson;

    // Per-frame scratch, reused: no allocation.
    private readonly float[] heldModel;
    /// <summary>
    /// Inverse of projection × view, rebuilt on every Through call and read by Unproject.
    /// </summary>
    private readonly double[] unprojectMatrix;
    /// <summary>
    /// Keeps the borrowed shoulder across frames; Fill releases it in any frame where no own arm
    /// was aimed.
    /// </summary>
    private readonly HandAim aim;

    /// <param name="entities">Polled each frame for the link that supplies held poses.</param>
    public HandSpotLights(ICoreClientAPI api, Func<EntityLink> entities)
    {
        capi          = api;
        entityLink    = entities;
        found         = new List<(double, Vec3d, Vec3f, ITreeAttribute, bool)>();
        heldModel     = new float[16];
        unprojectMatrix = new double[16];
        aim = new HandAim(capi);
    }

    /// <summary>Screen fraction to probe for the aim depth: the mouse when free, else the centre.
    /// False when our player holds no lens.</summary>
    public bool ProbePoint(out float u, out float v)
    {
        // -1 marks that no point applies when no lens is held.
        u = v = -1f;
        // Either hand counts; an empty slot or an item without the lens attribute is ignored.
        var holdsLens = HasLens(capi.World.Player?.Entity?.RightHandItemSlot?.Itemstack)
                     || HasLens(capi.World.Player?.Entity?.LeftHandItemSlot?.Itemstack);
        if (!holdsLens) return false;
        // With the cursor grabbed, or a zero-sized frame, the screen centre is probed. Otherwise
        // the mouse becomes a frame fraction clamped to [0, 1]: X 480 on a 1920-wide frame gives u
        // = 0.25.
        if (capi.Input.MouseGrabbed || capi.Render.FrameWidth <= 0 || capi.Render.FrameHeight <= 0)
        {
            u = v = 0.5f;
            return true;
        }
        u = Math.Clamp((float)capi.Input.MouseX / capi.Render.FrameWidth,  0f, 1f);
        v = Math.Clamp((float)capi.Input.MouseY / capi.Render.FrameHeight, 0f, 1f);
        return true;
    }

    /// <summary>Entries from our own first-person view this frame (sorted first).</summary>
    public int OwnCount { get; private set; }

    /// <summary>
    /// Fill <paramref name="spots"/> with up to <see cref="Max"/> lights relative to
    /// the eye (absolute coordinates stay off the GPU). Unlit items add nothing.
    /// Our own first-person entries first, then nearest first.
    /// </summary>
    public unsafe int Fill(float* spots, Vec3d eye, bool probed, float probeU, float probeV, float probeDepth)
    {
        // found is reused each frame, and own records whether any arm was aimed.
        found.Clear();
        var me = capi.World.Player;
        var own = false;
        foreach (var player in capi.World.AllOnlinePlayers)
        {
            var entity = player.Entity;
            // Distance is taken from the entity position, and players without an entity are
            // skipped.
            if (entity == null || entity.Pos.DistanceTo(eye) > Reach) continue;
            var mine = me != null && player.PlayerUID == me.PlayerUID;
            // Own first person: from the camera, with the camera's pitch/yaw.
            var first = mine && me.CameraMode == EnumCameraMode.FirstPerson;
            // In own first person the render eye and camera angles are used; otherwise the
            // entity's eye and its body pitch and yaw.
            var pos  = first ? eye : entity.Pos.XYZ.Add(entity.LocalEyePos);
            var view = first ? View(me.CameraPitch, me.CameraYaw) : View(entity.Pos.Pitch, entity.Pos.Yaw);
            // Only our own player gets a target; others get null, so Add never aims their arms.
            Vec3d target = mine ? Target(me, entity, eye, probed, probeU, probeV, probeDepth) : null;
            // Set before both Add calls, which tag their entries with it.
            ownFirstPerson = first;
            own |= Add(entity, entity.RightHandItemSlot, pos, view, right: true,  eye, target);
            own |= Add(entity, entity.LeftHandItemSlot,  pos, view, right: false, eye, target);
        }
        // If no own arm was aimed, for example because the lens was put away, the shoulder offsets
        // return to zero.
        if (!own) aim.Release();
        // Own first-person entries first, everyone else nearest first.
        found.Sort((a, b) => a.firstPerson != b.firstPerson
            ? (a.firstPerson ? -1 : 1) : a.depth.CompareTo(b.depth));
        // Entries past Max after sorting are dropped, so the farthest non-own lights are the ones
        // lost.
        var count = Math.Min(found.Count, Max);
        OwnCount = 0;
        while (OwnCount < count && found[OwnCount].firstPerson) OwnCount++;
        for (int i = 0; i < count; i++)
        {
            var (_, p, d, a, _) = found[i];
            float* s = spots + i * Floats;
            // The eye is subtracted in double before the cast, so small offsets keep their
            // precision at large world coordinates.
            s[0]  = (float)(p.X - eye.X);
            s[1]  = (float)(p.Y - eye.Y);
            s[2]  = (float)(p.Z - eye.Z);
            s[3]  = d.X;
            s[4]  = d.Y;
            s[5]  = d.Z;
            // Missing values give a zero-degree cone and zero lumens but a white tint.
            s[6]  = a.GetFloat("innerDegrees", 0f);
            s[7]  = a.GetFloat("outerDegrees", 0f);
            s[8]  = a.GetFloat("lumens", 0f);
            s[9]  = a.GetFloat("r", 1f);
            s[10] = a.GetFloat("g", 1f);
            s[11] = a.GetFloat("b", 1f);
            // The remaining floats of the entry are cleared.
            new Span<float>(s + 12, Floats - 12).Clear();
        }
        return count;
    }

    /// <summary>
    /// Checks only that vsptSpotLens is present, not that its point and axis are usable.
    /// </summary>
    private static bool HasLens(ItemStack stack)
    {
        if (stack == null) return false;
        var a = stack.Collectible?.Attributes?["vsptSpotLens"];
        return a != null && a.Exists;
    }

    /// <summary>
    /// The world point our own held light aims at: the probed depth along the ray
    /// through the screen point, else what the look ray from the eye hits.
    /// </summary>
    private Vec3d Target(IClientPlayer me, EntityAgent entity, Vec3d eye, bool probed, float probeU, float probeV, float probeDepth)
    {
        // The camera gaze is both the fallback ray and the reference direction for the probed
        // depth.
        var cameraView = View(me.CameraPitch, me.CameraYaw);
        var mouseFree  = !capi.Input.MouseGrabbed;
        // Without a probe the point is recomputed from the mouse, with frame sizes floored at 1 to
        // avoid dividing by zero.
        var u = probed ? probeU
            : (mouseFree ? (float)capi.Input.MouseX / Math.Max(capi.Render.FrameWidth,  1) : 0.5f);
        var v = probed ? probeV
            : (mouseFree ? (float)capi.Input.MouseY / Math.Max(capi.Render.FrameHeight, 1) : 0.5f);
        // The centre uses the camera's gaze directly; elsewhere the screen ray,
        // falling back to the gaze when it cannot be computed.
        var centred = Math.Abs(u - 0.5f) < 0.0001f && Math.Abs(v - 0.5f) < 0.0001f;
        var view = centred ? cameraView : (Through(u, v) ?? cameraView);
        // The holder's own eye, which in third person is apart from the camera eye.
        var ourPos = entity.Pos.XYZ.Add(entity.LocalEyePos);
        if (probed)
        {
            // The probed depth is along the gaze; divide by the cosine to the ray
            // (at least 0.05) for the distance along the ray. No depth: full reach.
            var length = probeDepth > 0 ? probeDepth / Math.Max(view.X * cameraView.X + view.Y * cameraView.Y + view.Z * cameraView.Z, 0.05) : AimReach;
            var ray = new Vec3d(eye.X + view.X * length, eye.Y + view.Y * length, eye.Z + view.Z * length);
            // In third person a probed hit this close to our own eye is our own
            // model; cast the look ray past it instead.
            if (me.CameraMode == EnumCameraMode.FirstPerson || ray.DistanceTo(ourPos) > SelfReach)
                return ray;
        }
        // First person casts from the camera eye, third person from the holder's eye, both along
        // the chosen view ray.
        return LookingAt(entity.EntityId,
            me.CameraMode == EnumCameraMode.FirstPerson ? eye : ourPos, view);
    }

    /// <summary>
    /// One held item → its light in <see cref="found"/>, if it is on.
    /// Returns whether the holder's arm was aimed.
    /// </summary>
    private bool Add(EntityAgent entity, ItemSlot slot, Vec3d eyeOf, Vec3f view, bool right, Vec3d eye, Vec3d target)
    {
        var stack = slot?.Itemstack;
        if (stack == null) return false;
        var lens = stack.Collectible?.Attributes?["vsptSpotLens"];
        var point = lens?["point"].AsArray<double>();
        var axis  = lens?["axis"]?.AsArray<double>();
        var camera = new Vec3d();
        // The held pose is used only when point and axis both have three elements and the link
        // reports a pose for that hand; camera then comes from that report.
        var modelKnown = point != null && point.Length == 3 && axis?.Length == 3
                       && entityLink() is { } ents && ents.HeldPose(entity.EntityId, right, heldModel, out camera);
        var aimed = false;
        // The arm is aimed before the on switch is read, so it tracks the target even while the
        // light is off.
        if (modelKnown && target != null) { aim.Aim(entity, slot, right, heldModel, camera, target!, point!, axis!); aimed = true; }
        var attr = stack.Attributes?.GetTreeAttribute("vsptSpot");
        // Without a vsptSpot tree, or with on false, no light is added, but whether the arm was
        // aimed is still returned.
        if (attr == null || !attr.GetBool("on", false)) return aimed;

        if (modelKnown)
        {
            // The same mapping as the held point in HandAim.Residual: camera plus the column-major
            // held matrix applied to point.
            var origin = new Vec3d(
                camera.X + heldModel[0] * point![0] + heldModel[4] * point[1] + heldModel[8]  * point[2] + heldModel[12],
                camera.Y + heldModel[1] * point[0]  + heldModel[5] * point[1] + heldModel[9]  * point[2] + heldModel[13],
                camera.Z + heldModel[2] * point[0]  + heldModel[6] * point[1] + heldModel[10] * point[2] + heldModel[14]);
            // Direction only: the translation column does not enter.
            var dir = new Vec3f(
                (float)(heldModel[0] * axis![0] + heldModel[4] * axis[1] + heldModel[8]  * axis[2]),
                (float)(heldModel[1] * axis[0]  + heldModel[5] * axis[1] + heldModel[9]  * axis[2]),
                (float)(heldModel[2] * axis[0]  + heldModel[6] * axis[1] + heldModel[10] * axis[2]));
            // A direction shorter than 1e-6 falls through to the eye-relative fallback instead of
            // adding a light with no beam direction.
            if (dir.Length() > 1e-6f) { found.Add((origin.DistanceTo(eye), origin, dir.Normalize(), attr, ownFirstPerson)); return aimed; }
        }

        // Hinted: right of the body (left of it for the left hand), ahead, below.
        var r        = right ? 1f : -1f;
        var sideways = new Vec3d(-view.Z, 0, view.X);             // on the horizontal
        // Normalising over X and Z keeps the side offset Side long at any pitch. Looking straight
        // down, both are zero, the side offset vanishes and the light sits 0.25 + 0.30 = 0.55
        // below the eye.
        var len = Math.Max(Math.Sqrt(sideways.X * sideways.X + sideways.Z * sideways.Z), 1e-6);
        var pos = new Vec3d(eyeOf.X + r * Side * sideways.X / len + Ahead * view.X,
                            eyeOf.Y - Below + Ahead * view.Y,
                            eyeOf.Z + r * Side * sideways.Z / len + Ahead * view.Z);
        // The fallback beam points along the gaze.
        found.Add((pos.DistanceTo(eye), pos, view, attr, ownFirstPerson));
        return aimed;
    }

    /// <summary>
    /// Where the player's own gaze stops: the nearest block or entity *other than the
    /// holder*, or the end of the ray. The holder is excluded because a torch carried
    /// in hand practically always stands inside their own look cone.
    /// </summary>
    private Vec3d LookingAt(long holderId, Vec3d eyeOf, Vec3f view)
    {
        // End of a 64-block ray, which is also the result when nothing is struck.
        var to = new Vec3d(eyeOf.X + view.X * AimReach, eyeOf.Y + view.Y * AimReach, eyeOf.Z + view.Z * AimReach);
        BlockSelection block = null;
        EntitySelection ent = null;
        // The filter leaves the holder's own entity out of the cast.
        capi.World.RayTraceForSelection(eyeOf, to, ref block, ref ent, null, e => e.EntityId != holderId);
        var dist = AimReach;
        var hit = to;

        var b = block?.FullPosition;
        // A block hit replaces the ray end only when it is nearer.
        if (b != null && b.DistanceTo(eyeOf) < dist) { dist = b.DistanceTo(eyeOf); hit = b; }

        var e = ent?.Entity;
        // HitPosition is an offset from the entity's position; the entity hit wins only when it is
        // nearer than the block or the ray end.
        if (e?.Pos is { } p && ent.HitPosition is { } hp)
        {
            // World position of the struck point.
            var end = p.XYZ.Add(hp);
            if (end.DistanceTo(eyeOf) < dist) hit = end;
        }
        return hit;
    }

    /// <summary>
    /// The view ray through a screen point: the inverse view-projection, unprojected
    /// at the near and far planes and differenced. Null when the matrix or the
    /// result is degenerate.
    /// </summary>
    private Vec3f Through(float u, float v)
    {
        // Recomputed on every call; a matrix that cannot be inverted yields null.
        Mat4d.Multiply(unprojectMatrix, capi.Render.PerspectiveProjectionMat, capi.Render.PerspectiveViewMat);
        if (Mat4d.Invert(unprojectMatrix, unprojectMatrix) == null) return null;
        var ndcX = u * 2.0 - 1.0;
        // Screen v grows downward while NDC y grows upward, hence 1 − v: u = 0.25 and v = 0.25
        // give NDC (-0.5, 0.5).
        var ndcY = (1.0 - v) * 2.0 - 1.0;
        // Depths -1 and 1 are the near and far planes of OpenGL clip space, so their difference
        // runs along the view ray.
        if (!Unproject(ndcX, ndcY, depth: -1.0, out var near)) return null;
        if (!Unproject(ndcX, ndcY, depth: 1.0, out var far)) return null;
        var d = far.SubCopy(near);
        var n = d.Length();
        return n > 1e-9 ? new Vec3f((float)(d.X / n), (float)(d.Y / n), (float)(d.Z / n)) : null;
    }

    private bool Unproject(double x, double y, double depth, out Vec3d point)
    {
        // Column-major: element (row, column) sits at column * 4 + row.
        var m = unprojectMatrix;
        // w is the fourth row dotted with (x, y, depth, 1); near zero the point cannot be divided
        // through, so false.
        var w = m[0 * 4 + 3] * x + m[1 * 4 + 3] * y + m[2 * 4 + 3] * depth + m[3 * 4 + 3];
        if (Math.Abs(w) < 1e-12) { point = new Vec3d(); return false; }
        point = new Vec3d(
            (m[0 * 4 + 0] * x + m[1 * 4 + 0] * y + m[2 * 4 + 0] * depth + m[3 * 4 + 0]) / w,
            (m[0 * 4 + 1] * x + m[1 * 4 + 1] * y + m[2 * 4 + 1] * depth + m[3 * 4 + 1]) / w,
            (m[0 * 4 + 2] * x + m[1 * 4 + 2] * y + m[2 * 4 + 2] * depth + m[3 * 4 + 2]) / w);
        return true;
    }

    /// <summary>Unit gaze vector for a pitch and yaw.</summary>
    private static Vec3f View(float pitch, float yaw)
    {
        // Pitch 0 and yaw 0 give (0, 0, -1), and positive pitch tilts the vector up; its length is
        // always 1 since cp²(sin² + cos²) + sin²(pitch) = 1.
        var cp = MathF.Cos(pitch);
        return new Vec3f(-cp * MathF.Sin(yaw), MathF.Sin(pitch), -cp * MathF.Cos(yaw));
    }
}
