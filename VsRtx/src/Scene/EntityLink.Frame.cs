/*
 * The per-frame half of EntityLink: each frame it follows every entity in reach (its mesh through
 * FollowMesh, its pose from the game's renderer and animator), poses held items, falling blocks and
 * every added source, and hands the whole set of poses to the core in one call. The player's own
 * body is shown by parts: in first person the body only casts (HideFromCamera) and the arms are
 * posed as hands. SendMesh turns a MeshData into the core's mesh records, one per atlas page and
 * render pass, all sharing the vertex streams. Every ten seconds a line sums up what was posed.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using VsRtx.Settings;

namespace VsRtx.Scene;

internal sealed partial class EntityLink
{
    /// <summary>How often the summary line is written, in milliseconds.</summary>
    const long LogWindowMs = 10000;

    void Frame(float deltaTime)
    {
        live = handle();
        EntityPlayer self = api.World.Player?.Entity;
        if (live == 0 || self is null) return;
        if (!active())
        {
            // A hidden view keeps no poses, so the core does not trace last frame's figures.
            if (posesSent) SetPoses(0);
            return;
        }
        settingsSystem ??= api.ModLoader.GetModSystem<SettingsModSystem>(true);
        avoidClip = settingsSystem?.Current.AvoidClip ?? AvoidClip.LightsOnly;
        SendAtlasIfNeeded();
        Vec3d camera = self.CameraPos ?? self.Pos.XYZ;
        long now = api.ElapsedMilliseconds;
        meshAsksUntil = Stopwatch.GetTimestamp() + MeshAskBudgetTicks;
        ownArmsShift.Set(0, 0, 0);
        int count = 0;
        bool firstPerson = api.World.Player.CameraMode == EnumCameraMode.FirstPerson;

        posedUndrawn = 0;
        foreach (Entity entity in api.World.LoadedEntities.Values)
        {
            if (entity is EntityBlockFalling || !WithinReach(entity, camera)) continue;
            if (entity is EntityItem dropped)
            {
                if (traceItems) PoseDropped(dropped, camera, deltaTime, ref count);
                continue;
            }
            if (entity.Properties?.Client?.Renderer is not EntityShapeRenderer renderer) continue;
            if (renderer is EntityPlayerShapeRenderer playerRenderer) OwnPlayerFor(playerRenderer);
            bool own = entity == self;
            if (own && !traceOwnBody) continue;
            if (!tracked.TryGetValue(entity.EntityId, out Tracked state)) tracked[entity.EntityId] = state = new Tracked();
            FollowMesh(entity, renderer, state, now);
            float[] model = renderer.ModelMat;
            if (model is null || model.Length != 16 || model[15] == 0)
            {
                if (!loggedMatrixFailure) api.Logger.Warning($"{LogPrefix}Entities: {entity.Code} has no model matrix yet; it is left out until it has one. Logged once.");
                loggedMatrixFailure = true;
                continue;
            }
            int from = count;
            if (state.HasMesh) PoseBody(entity, state, model, camera, deltaTime, own && firstPerson && state.HasHeadless, ref count);
            // In first person the own body only casts: the camera sits inside its head.
            if (own && firstPerson)
            {
                HideFromCamera(from, ref count);
                if (state.HasArms) AddItemPose(ArmsId(entity.EntityId), model, camera, EntityNative.Hands, ref count);
            }
            if (traceItems && entity is EntityAgent agent)
            {
                int hands = own && firstPerson ? EntityNative.Hands : 0;
                PoseHeldItem(agent, model, camera, deltaTime, true, hands, ref count);
                PoseHeldItem(agent, model, camera, deltaTime, false, hands | EntityNative.Attached, ref count);
            }
            MarkSeaRide(from, count, SeaRide(entity, self));
            if (count > from && !entity.IsRendered) posedUndrawn++;
            Probe(state, entity, count > from ? from : -1);
        }

        PoseFallingBlocks(camera, ref count);
        if (animatedBlocks is not null)
        {
            animatedEntries.Clear();
            animatedBlocks.Collect(camera, traceRadius, SendAnimatedMesh, animatedEntries);
            foreach (AnimatedBlocks.Entry entry in animatedEntries)
                PoseOf(entry.Id, entry.Model, entry.Joints, entry.JointCount, 0, camera, ref count);
            foreach (long gone in animatedBlocks.Forgotten) EntityNative.Remove(live, gone);
            animatedBlocks.Forgotten.Clear();
        }
        droppedItems.EndFrame();
        // Dropped items gone from reach (or picked up) leave the core with their meshes.
        foreach (long id in droppedBefore)
            if (!droppedPosed.Contains(id)) itemsGone.Add(id);
        (droppedBefore, droppedPosed) = (droppedPosed, droppedBefore);
        droppedPosed.Clear();
        PoseSources(camera, deltaTime, ref count);
        ForgetOverhaulParts();
        ForgetGoneItems();
        heldClamp.Prune();
        SetPoses(count);
        LogSlowAsks();
        LogWindow(now);
    }

    /// <summary>This frame's and last frame's posed dropped items, compared as ForgetOverhaulParts does.</summary>
    HashSet<long> droppedPosed = new(), droppedBefore = new();

    /// <summary>A dropped item, as its stack's own mesh where the game lays it.</summary>
    void PoseDropped(EntityItem item, Vec3d camera, float deltaTime, ref int count)
    {
        ItemStack stack = item.Itemstack;
        if (stack is null || item.Properties?.Client?.Renderer is not EntityItemRenderer renderer
            || droppedItems.Model(item, renderer, camera, deltaTime) is not { } model || !SendItemMesh(item.EntityId, stack)) return;
        AddItemPose(item.EntityId, model, camera, 0, ref count);
        poses[count - 1].LampLumens = LampLumens(stack);
        poses[count - 1].Temperature = HotItems.Celsius(api.World, stack);
        droppedPosed.Add(item.EntityId);
    }

    /// <summary>
    /// The entity's body and what it wears, posed with its animator's joints; <paramref name="headless"/>
    /// poses the body without its head, for a camera inside that head.
    /// </summary>
    void PoseBody(Entity entity, Tracked state, float[] model, Vec3d camera, float deltaTime, bool headless, ref int count)
    {
        float[] joints = entity.AnimManager?.Animator?.Matrices;
        int jointCount = joints is null ? 0 : joints.Length / 16;
        long id = entity.EntityId;
        if (!state.HasLamp)
        {
            PoseOf(headless ? HeadlessId(id) : id, model, joints, jointCount, 0, camera, ref count);
        }
        else
        {
            // The lamp's light leaves from where it cannot end up inside a wall, while the copy the
            // camera sees stays where it is worn.
            PoseOf(DarkId(id), model, joints, jointCount, 0, camera, ref count);
            PoseOf(SeenLampId(id), model, joints, jointCount, EntityNative.CameraOnly, camera, ref count);
            float[] clamped = (float[])model.Clone();
            if (entity is EntityAgent wearer)
            {
                Vec3f shift = KeepLampOut(wearer, state, model, joints, camera, deltaTime);
                clamped[12] += shift.X;
                clamped[13] += shift.Y;
                clamped[14] += shift.Z;
            }
            PoseOf(LampId(id), clamped, joints, jointCount, EntityNative.SecondaryOnly, camera, ref count);
            poses[count - 1].LampLumens = WornLumens(entity);
        }
        if (state.HasWaterMask) PoseOf(WaterMaskId(id), model, joints, jointCount, EntityNative.WaterMask, camera, ref count);
    }

    /// <summary>Adds one pose, growing the array as needed; joints are pinned until the poses are sent.</summary>
    unsafe void PoseOf(long id, float[] model, float[] joints, int jointCount, int flags, Vec3d camera, ref int count)
    {
        if (count == poses.Length) Array.Resize(ref poses, poses.Length * 2);
        ref EntityNative.Pose pose = ref poses[count++];
        pose = default;
        pose.Id = id;
        (pose.X, pose.Y, pose.Z) = (camera.X, camera.Y, camera.Z);
        for (int i = 0; i < 16; i++) pose.Model[i] = model[i];
        if (joints is not null && jointCount > 0)
        {
            GCHandle pin = GCHandle.Alloc(joints, GCHandleType.Pinned);
            pins.Add(pin);
            pose.Joints = (float*)pin.AddrOfPinnedObject();
            pose.JointCount = Math.Min(jointCount, joints.Length / 16);
        }
        pose.Flags = flags;
    }

    /// <summary>A pose of an item or part mesh, without joints.</summary>
    void AddItemPose(long id, float[] model, Vec3d camera, int flags, ref int count)
    {
        PoseOf(id, model, null, 0, flags, camera, ref count);
        itemsPosed++;
    }

    void IPoseSink.Pose(long id, float[] model, float[] joints, int jointCount, int flags, float temperature, float emissionGain)
    {
        PoseOf(id, model, joints, jointCount, flags, sinkCamera, ref sinkCount);
        poses[sinkCount - 1].Temperature = temperature;
        poses[sinkCount - 1].EmissionGain = emissionGain;
    }

    /// <summary>
    /// Where the entity's hand holds its item this frame: the held matrix relative to the camera it
    /// was built for. False for an entity not followed, or a hand the game gives no attach point.
    /// </summary>
    public bool HeldPose(long entityId, bool right, float[] model, out Vec3d camera)
    {
        camera = null;
        if (stopped || api.World.GetEntityById(entityId) is not EntityAgent agent
            || agent.Properties?.Client?.Renderer is not EntityShapeRenderer renderer
            || (right ? agent.RightHandItemSlot : agent.LeftHandItemSlot) is not { Itemstack: not null } slot) return false;
        AttachmentPointAndPose hand = agent.AnimManager?.Animator?.GetAttachmentPointPose(right ? "RightHand" : "LeftHand");
        ItemRenderInfo info = api.Render.GetItemStackRenderInfo(slot, right ? EnumItemRenderTarget.HandTp : EnumItemRenderTarget.HandTpOff, 0);
        float[] held = renderer.ModelMat is { Length: 16 } body ? ItemMeshes.HeldMatrix(body, hand, info) : null;
        if (held is null) return false;
        Array.Copy(held, model, 16);
        EntityPlayer self = api.World.Player?.Entity;
        camera = self?.CameraPos?.Clone() ?? self?.Pos.XYZ ?? new Vec3d();
        return true;
    }

    /// <summary>
    /// Sends a mesh under an id: one record per atlas page and render pass, sharing the vertex
    /// streams. Faces on a page the core does not hold are left out, and said once.
    /// </summary>
    unsafe void SendMesh(long id, MeshData mesh, bool withJoints)
    {
        int quads = mesh.IndicesCount / 6;
        var groups = new Dictionary<(int Page, int Pass), List<int>>();
        for (int face = 0; face < quads; face++)
        {
            int textureId = mesh.TextureIds is { Length: > 0 } ids
                ? ids[mesh.TextureIndices is { } which && face < which.Length ? Math.Min(which[face], ids.Length - 1) : 0]
                : api.BlockTextureAtlas.AtlasTextures.Count > 0 ? api.BlockTextureAtlas.AtlasTextures[0].TextureId : 0;
            int page = items.PageOf(textureId);
            if (page < 0)
            {
                if (!unknownPageLogged && items.Mapped)
                    api.Logger.Warning(string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}Entities: mesh {id} uses GL texture {textureId}, which is on no page the core holds; those faces are left out. Logged once."));
                unknownPageLogged |= items.Mapped;
                continue;
            }
            int pass = Math.Max(0, FaceRenderPass(mesh, face));
            if (!groups.TryGetValue((page, pass), out List<int> list)) groups[(page, pass)] = list = new List<int>();
            for (int i = face * 6; i < face * 6 + 6; i++) list.Add(mesh.Indices[i]);
        }
        int[] joints = withJoints && mesh.CustomInts is { Count: > 0 } custom ? custom.Values : null;
        int stride = joints is null || mesh.VerticesCount == 0 ? 0 : mesh.CustomInts.Count / mesh.VerticesCount;
        var indices = new int[groups.Count][];
        var records = new EntityNative.Mesh[Math.Max(1, groups.Count)];
        int n = 0;
        foreach (((int page, int pass), List<int> list) in groups)
        {
            indices[n] = list.ToArray();
            records[n++] = new EntityNative.Mesh { RenderPass = pass, AtlasPage = page, VertexCount = mesh.VerticesCount, IndexCount = list.Count, JointStride = stride };
        }
        var pinned = new List<GCHandle>();
        try
        {
            nint Pin(Array array)
            {
                GCHandle pin = GCHandle.Alloc(array, GCHandleType.Pinned);
                pinned.Add(pin);
                return pin.AddrOfPinnedObject();
            }
            float* xyz = (float*)Pin(mesh.xyz);
            float* uv = (float*)Pin(mesh.Uv);
            int* flags = mesh.Flags is null ? null : (int*)Pin(mesh.Flags);
            int* jointIds = joints is null ? null : (int*)Pin(joints);
            for (int i = 0; i < n; i++)
            {
                records[i].Xyz = xyz;
                records[i].Uv = uv;
                records[i].Flags = flags;
                records[i].Joints = jointIds;
                records[i].Indices = (int*)Pin(indices[i]);
            }
            fixed (EntityNative.Mesh* first = records) EntityNative.SetMesh(live, id, first, n);
        }
        finally
        {
            foreach (GCHandle pin in pinned) pin.Free();
        }
    }

    /// <summary>Hands this frame's poses to the core and lets the joint arrays go.</summary>
    unsafe void SetPoses(int count)
    {
        try
        {
            fixed (EntityNative.Pose* first = poses) EntityNative.SetPoses(live, first, count);
        }
        finally
        {
            foreach (GCHandle pin in pins) pin.Free();
            pins.Clear();
        }
        posesSent = count > 0;
        posesSentCount = count;
        poseSetsThisWindow++;
    }

    /// <summary>Counts, for the summary, entities whose place or joints changed since the last frame.</summary>
    void Probe(Tracked state, Entity entity, int poseIndex)
    {
        if (poseIndex < 0) return;
        probePosed++;
        double place = entity.Pos.X + entity.Pos.InternalY * 3 + entity.Pos.Z * 7;
        float joints = 0;
        if (entity.AnimManager?.Animator?.Matrices is { } m)
            for (int i = 12; i < m.Length; i += 16) joints += m[i] + m[i + 1] + m[i + 2];
        if (place != state.ProbePlace) probePlaceChanges++;
        if (joints != state.ProbeJoints) probeJointChanges++;
        (state.ProbePlace, state.ProbeJoints) = (place, joints);
        // With VS_RTX_LIVE_LOOK=<entity code> the first such entity in reach is described once.
        if (!lookDone && lookWanted is not null && entity.Code?.Path == lookWanted && api.ElapsedMilliseconds >= lookAtMs)
        {
            lookDone = true;
            api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
                $"{LogPrefix}Entities: {entity.Code} (id {entity.EntityId}) posed at {entity.Pos.X:0.0}, {entity.Pos.Y:0.0}, {entity.Pos.Z:0.0} with {poses[poseIndex].JointCount} joints, flags {poses[poseIndex].Flags}, mesh {(state.HasMesh ? "sent" : "not yet sent")}."));
        }
    }

    /// <summary>One line every ten seconds: frames, pose sets, poses, and what the core built and shows.</summary>
    unsafe void LogWindow(long now)
    {
        framesThisWindow++;
        if (now - lastLogMs < LogWindowMs) return;
        EntityNative.Stats stats;
        if (EntityNative.GetStats(live, &stats) != 1) stats = default;
        if (lastLogMs != 0 && probePosed > 0)
        {
            api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
                $"{LogPrefix}Entities: {framesThisWindow} frames, {poseSetsThisWindow} pose sets, {posesSentCount} poses last ({itemsPosed} item poses), "
                + $"{probePosed} figures posed ({probePlaceChanges} moved, {probeJointChanges} stirred), {stats.Builds - buildsAtWindowStart} builds, "
                + $"{stats.Shown} shown (was {shownAtWindowStart}), {regionsSent} atlas rectangles"));
        }
        lastLogMs = now;
        lookAtMs = lookAtMs == 0 ? now + 30000 : lookAtMs;
        framesThisWindow = poseSetsThisWindow = probePosed = probePlaceChanges = probeJointChanges = itemsPosed = 0;
        buildsAtWindowStart = stats.Builds;
        shownAtWindowStart = stats.Shown;
    }
}
