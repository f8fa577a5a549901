/*
 * Hands the native ray-tracing core everything in the scene that moves: each tracked entity's mesh
 * and its parts, held items, falling blocks, poses from added sources, and the entity and item
 * atlas pages. The pose builders each append to the shared `poses` array and advance a count
 * passed by reference. The `Tracked` records keep each entity's mesh current: from the game's kept
 * upload, from a redraw the game is asked for, or from a TesselateShape callback that lands in
 * OnMesh. Meshes derived from an entity get negative ids built from its id. Atlases go over whole
 * once they have been left alone for a while, and the rectangles written into them in between
 * follow as regions. Stop unhooks every event; after it nothing more is sent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using VsRtx.Engine;
using VsRtx.Settings;

namespace VsRtx.Scene;

/// <summary>Entities and animated blocks, sent to the core each frame.</summary>
internal sealed partial class EntityLink : IRenderer, IDisposable, IPoseSink
{
    const string LogPrefix = "[vspt] ";

    const int CutOutPass = 1;
    // The shortest time between two asks for an entity's mesh, in milliseconds.
    const long RetesselateIntervalMs = 1000;

    // How long an atlas has to have been left alone before it is sent again, in milliseconds.
    const long AtlasLatestMs = 2000;
    // How long an asked mesh may take before the ask is taken as lost, in milliseconds.
    const long AskTimeoutMs = 10000;
    /// <summary>
    /// Once a redraw has been asked for and the mesh reference has not changed, AskRedraw waits
    /// this long before asking again.
    /// </summary>
    const long RedrawWaitMs = 5000;
    /// <summary>
    /// After this many unanswered redraw asks, AskRedraw stops asking until RedrawRetryMs has
    /// passed since the last one.
    /// </summary>
    const int MaxRedraws = 3;
    /// <summary>
    /// The pause after MaxRedraws unanswered asks; when it ends, the ask count starts again from
    /// zero.
    /// </summary>
    const long RedrawRetryMs = 60000;

    /// <summary>
    /// The time spent in TesselateShape asks this frame, in Stopwatch ticks, with the slowest ask
    /// and its entity code below; LogSlowAsks reports these and resets them.
    /// </summary>
    long frameAskTicks;
    int frameAsks;
    long slowestAskTicks;
    string slowestAsk;
    /// <summary>
    /// A Stopwatch timestamp; once the clock passes it, FollowMesh makes no new mesh asks.
    /// </summary>
    long meshAsksUntil;
    readonly ICoreClientAPI api;
    /// <summary>
    /// Returns the core's current handle. `live` caches it, and zero means there is no core.
    /// </summary>
    readonly Func<nint> handle;
    readonly string packFolder;
    readonly Func<bool> active;
    nint live;
    /// <summary>
    /// Keyed by entity id. OnMesh compares a callback's Tracked with the one stored here, so a
    /// reply that arrives after the entity was replaced or forgotten is dropped.
    /// </summary>
    readonly Dictionary<long, Tracked> tracked = new();
    readonly ItemMeshes items;
    readonly CombatOverhaulItems overhaulItems;
    readonly List<CombatOverhaulItems.Part> overhaulParts = new();
    /// <summary>
    /// This frame's and last frame's posed overhaul part ids. ForgetOverhaulParts compares the two
    /// sets and then swaps them.
    /// </summary>
    HashSet<long> overhaulPosed = new();
    HashSet<long> overhaulPosedBefore = new();
    readonly HeldItemClamp heldClamp;
    bool ownMeshLogged;
    SettingsModSystem settingsSystem;
    AvoidClip avoidClip;
    /// <summary>
    /// The largest clamp shift given this frame to the player's own held items that are not drawn
    /// as a seen copy.
    /// </summary>
    Vec3f ownArmsShift = new();
    readonly AtlasShare share;
    /// <summary>
    /// Maps each held, part or derived id to the key of the mesh last sent for it. A matching key
    /// means the mesh is not sent again. Clearing the map forces every item mesh to be resent.
    /// </summary>
    readonly Dictionary<long, long> itemMeshSent = new();
    PageLayout pagesMapped = PageLayout.None;
    /// <summary>
    /// Ids whose meshes should leave the core; ForgetGoneItems drains this list.
    /// </summary>
    readonly List<long> itemsGone = new();
    readonly DroppedItems droppedItems;
    readonly AnimatedBlocks animatedBlocks;
    readonly List<IPoseSource> sources = new();
    readonly HashSet<IPoseSource> brokenSources = new();
    readonly Dictionary<IPoseSource, int> sourceFailures = new();
    /// <summary>
    /// While PoseSources runs, these hold the pose count and the camera that sources work with
    /// through the IPoseSink members; the count is read back afterwards.
    /// </summary>
    int sinkCount;
    Vec3d sinkCamera = new();
    /// <summary>
    /// Maps a falling block's id to the block id whose mesh was sent for it, so the mesh is sent
    /// again only when the block changes.
    /// </summary>
    readonly Dictionary<long, int> fallingSent = new();
    readonly HashSet<long> fallingSeen = new();
    readonly List<long> fallingLanded = new();
    readonly float[] fallingModel = Mat4f.Create();
    ModSystemRenderFallingBlocksFast fallingRenderer;
    readonly List<AnimatedBlocks.Entry> animatedEntries = new();
    /// <summary>
    /// Any value other than "0", including none at all, turns these features on. "ask" for the
    /// entity-mesh variable both follows meshes and makes FollowMesh ask for a tesselation rather
    /// than reuse kept uploads.
    /// </summary>
    readonly bool traceOwnBody = Environment.GetEnvironmentVariable("VS_RTX_LIVE_BODY") != "0";
    readonly bool traceItems = Environment.GetEnvironmentVariable("VS_RTX_LIVE_ITEMS") != "0";
    readonly bool followMeshes = Environment.GetEnvironmentVariable("VS_RTX_LIVE_ENTITY_MESHES") != "0";
    readonly bool alwaysAsk = Environment.GetEnvironmentVariable("VS_RTX_LIVE_ENTITY_MESHES") == "ask";
    int meshesReused;
    int redrawsAsked;
    int asksLost;
    bool askLostLogged;
    bool redrawGiveUpLogged;
    readonly Dictionary<Type, bool> modTesselates = new();
    /// <summary>
    /// Parsed with the invariant culture. A value that is missing, unparsable, zero or negative
    /// gives 96. For example, "48.5" gives 48.5 and "-3" gives 96.
    /// </summary>
    readonly double traceRadius = double.TryParse(Environment.GetEnvironmentVariable("VS_RTX_LIVE_ENTITY_RANGE"),
        NumberStyles.Float, CultureInfo.InvariantCulture, out double range) && range > 0 ? range : 96;
    /// <summary>
    /// Handles that pin overhaul part joint arrays. Poses keep raw pointers into those arrays, so
    /// the arrays must stay pinned while the core may read the poses.
    /// </summary>
    readonly List<GCHandle> pins = new();
    /// <summary>
    /// Starts with room for 64 poses.
    /// </summary>
    EntityNative.Pose[] poses = new EntityNative.Pose[64];
    int posesSentCount;
    bool stopped;
    bool posesSent;
    readonly SentAtlas entityAtlas = new("Entity");
    readonly SentAtlas itemAtlas = new("Item");
    long lastLogMs;
    bool unknownPageLogged;
    int itemsPosed;
    int posedUndrawn;
    bool loggedMatrixFailure;
    int framesThisWindow;
    readonly float[] ownCameraModel = new float[16];
    readonly float[] ownBodyModel = new float[16];
    readonly string lookWanted = Environment.GetEnvironmentVariable("VS_RTX_LIVE_LOOK");
    long lookAtMs;
    bool lookDone;
    int poseSetsThisWindow;
    int probePosed;
    int probePlaceChanges;
    int probeJointChanges;
    ulong buildsAtWindowStart;
    uint shownAtWindowStart;
    int regionsSent;
    // Past this many written rectangles on one page the whole page is sent again instead.
    const int MaxRegionsPerTexture = 64;
    /// <summary>
    /// Rectangles written into each GL texture since the last send, each clipped to its page where
    /// the page is known.
    /// </summary>
    readonly Dictionary<int, List<(int X, int Y, int Width, int Height)>> dirtyRegions = new();
    readonly HashSet<int> wholePagesWritten = new();
    /// <summary>
    /// Scratch space for reading a rectangle back. It grows to the largest rectangle read so far
    /// and never shrinks.
    /// </summary>
    byte[] regionBuffer = Array.Empty<byte>();
    /// <summary>
    /// A test switch. When set to "1", SendAtlasIfNeeded injects one write that lies partly off the
    /// first entity page, so the off-page path runs once.
    /// </summary>
    bool offPageWanted = Environment.GetEnvironmentVariable("VS_RTX_TEST_OFF_PAGE") == "1";
    bool offPageLogged;
    readonly bool strayGlErrorWanted = Environment.GetEnvironmentVariable("VS_RTX_TEST_GL_ERROR") == "1";

    /// <summary>
    /// Builds the helpers first. If the renderer's mesh reference field is missing, the link marks
    /// itself stopped before hooking any event, and nothing is ever registered.
    /// </summary>
    public EntityLink(ICoreClientAPI api, Func<nint> handle, Func<bool> active, string packFolder = null)
    {
        this.api = api;
        this.packFolder = packFolder;
        this.handle = handle;
        this.active = active;
        items = new ItemMeshes(api);
        overhaulItems = new CombatOverhaulItems(api);
        heldClamp = new HeldItemClamp(api);
        share = new AtlasShare(api);
        droppedItems = new DroppedItems(api);
        // Null when switched off with "0"; every use below goes through a null-conditional.
        animatedBlocks = Environment.GetEnvironmentVariable("VS_RTX_LIVE_ANIMATED_BLOCKS") == "0"
            ? null : new AnimatedBlocks(api);
        // The same radius as WithinReach is shared with RtxWorldDraws.
        RtxWorldDraws.EntityRadius = (float)traceRadius;
        if (MeshRefField is null)
        {
            api.Logger.Warning(LogPrefix + "EntityShapeRenderer has no meshRefOpaque field in this"
                + " game version, so entities are not ray traced.");
            stopped = true;
            return;
        }

        // The hooks below are undone in Stop, in the same set.
        api.Event.OnEntityDespawn += OnEntityDespawn;
        api.Event.LeaveWorld += OnLeaveWorld;
        RtxSeams.TextureWritten += OnTextureWritten;
        api.Event.RegisterRenderer(this, EnumRenderStage.AfterFinalComposition, "vsrtx-entities");
    }

    /// <summary>
    /// Sources are collected in the order they were added, and each is stopped when this link
    /// stops.
    /// </summary>
    public void AddSource(IPoseSource source) => sources.Add(source);

    #region IRenderer

    /// <summary>
    /// Runs in AfterFinalComposition, ordered by this value against the other renderers in that
    /// stage.
    /// </summary>
    public double RenderOrder => 0.99;

    public int RenderRange => 0;

    #endregion

    /// <summary>Stops receiving entities and animated blocks and lets go of the atlases shared
    /// for them.</summary>
    public void Stop()
    {
        // The `stopped` flag makes Stop run its body at most once. Each source's Stop has its own
        // try, so one source that throws does not keep the others running.
        if (stopped) return;
        stopped = true;
        animatedBlocks?.Stop();
        foreach (IPoseSource source in sources)
        {
            try { source.Stop(); }
            catch (Exception e) { api.Logger.Warning($"{LogPrefix}{source.GetType().Name} threw while stopping: {e}"); }
        }
        api.Event.OnEntityDespawn -= OnEntityDespawn;
        api.Event.LeaveWorld -= OnLeaveWorld;
        RtxSeams.TextureWritten -= OnTextureWritten;
        api.Event.UnregisterRenderer(this, EnumRenderStage.AfterFinalComposition);
        share.Release();
        tracked.Clear();
    }

    public void Dispose() => Stop();

    /// <summary>One line of counts for the diagnostics.</summary>
    public unsafe string Describe()
    {
        EntityNative.Stats stats;
        // "entities off" stands for any of these: the link is stopped, there is no core, or the
        // stats call fails.
        if (stopped || live == 0 || EntityNative.GetStats(live, &stats) != 1)
        {
            return "entities off";
        }
        return string.Create(CultureInfo.InvariantCulture, $"{stats.Shown} shown of {stats.Meshes}"
            + $" with meshes ({itemsPosed} of them items, {meshesReused} taken from the game's own"
            + $" uploads, {redrawsAsked} times the game was asked to draw one again, {asksLost}"
            + $" asks unanswered), {stats.Vertices:N0} vertices, {fallingSent.Count} falling,"
            + $" {animatedBlocks?.Posed ?? 0} animated blocks ({animatedBlocks?.Seen ?? 0} seen,"
            + $" {animatedBlocks?.Animating ?? 0} animating, {animatedBlocks?.WithMesh ?? 0} with a"
            + $" kept mesh of {animatedBlocks?.Captured ?? 0}), mesh copies"
            + $" {animatedBlocks?.KeptMegabytes ?? 0:0.0} MB in {animatedBlocks?.KeptCount ?? 0}"
            + $" ({animatedBlocks?.LetGoTraced ?? 0} let go as the recorder traces their blocks,"
            + $" {animatedBlocks?.LetGoForRoom ?? 0} for room), {posedUndrawn} the game did not"
            + $" draw, {regionsSent} atlas rectangles");
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        // Only EntryPointNotFoundException is caught here, meaning the core lacks the entity
        // calls; it stops the link for good. Any other exception passes on to the caller.
        if (stopped) return;
        try
        {
            Frame(deltaTime);
        }
        catch (EntryPointNotFoundException)
        {
            api.Logger.Warning(LogPrefix + "vspt_native.dll is older than this mod and knows nothing"
                + " of entities, so they are not ray traced. Deploy them together (scripts/deploy.ps1).");
            Stop();
        }
    }

    /// <summary>Whether the entity is in the player's dimension and within the traced radius of
    /// the camera.</summary>
    bool WithinReach(Entity entity, Vec3d camera)
    {
        // An entity counts only in the player's dimension, or in dimension 0 when there is no
        // player.
        IPlayer self = api.World.Player;
        if (entity.Pos.Dimension != (self?.Entity.Pos.Dimension ?? 0)) return false;
        double dx = entity.Pos.X - camera.X;
        double dy = entity.Pos.InternalY - camera.Y;
        double dz = entity.Pos.Z - camera.Z;
        // Compares squared distances, so no square root is needed. With the radius at 96, an
        // offset of (60, 0, 80) is 100 away: 10000 > 9216, so the entity is out of reach.
        return dx * dx + dy * dy + dz * dz <= traceRadius * traceRadius;
    }

    #region Held items

    /// <summary>
    /// Gives each entity's two hands distinct negative ids: right is -(2·id+1) and left is
    /// -(2·id+2). For entity 7, right is -15 and left is -16.
    /// </summary>
    static long HeldId(long entityId, bool right) => -(entityId * 2 + (right ? 1 : 2));

    /// <summary>
    /// The seen copy's id: the same per-hand number, moved down by 14·2^40.
    /// </summary>
    static long HeldSeenId(long entityId, bool right) => -(14L << 40) - (entityId * 2 + (right ? 1 : 2));

    /// <summary>
    /// Room for 16 slots per hand; right hands use index 2·id and left hands 2·id+1. For entity 7,
    /// right, slot 3: 14·16+3 = 227, giving -(5·2^40) - 227.
    /// </summary>
    static long HeldPartId(long entityId, bool right, int slot)
        => -(5L << 40) - ((entityId * 2 + (right ? 0 : 1)) * 16 + slot);

    /// <summary>Drops the poses from <paramref name="from"/> on that carry flag 2, and marks the
    /// ones kept.</summary>
    void HideFromCamera(int from, ref int count)
    {
        // Compacts in place and keeps the order. Each pose that is kept has bit 16 cleared and bit
        // 1 set, and `count` shrinks to match.
        int keep = from;
        for (int i = from; i < count; i++)
        {
            if ((poses[i].Flags & EntityNative.CameraOnly) == 0)
            {
                poses[keep] = poses[i];
                poses[keep].Flags = (poses[i].Flags & ~EntityNative.Hands) | EntityNative.SecondaryOnly;
                keep++;
            }
        }
        count = keep;
    }

    /// <summary>A held item as its own mesh, posed at the hand's attachment point every frame.</summary>
    void PoseHeldItem(EntityAgent agent, float[] model, Vec3d camera, float deltaTime, bool right,
        int flags, ref int count)
    {
        // An empty hand, a missing slot or a skill slot queues the hand's id for removal, so a
        // mesh posed last frame leaves the core.
        long id = HeldId(agent.EntityId, right);
        ItemSlot slot = right ? agent.RightHandItemSlot : agent.LeftHandItemSlot;
        ItemStack stack = slot?.Itemstack;
        if (slot is null || stack is null || slot is ItemSlotSkill)
        {
            itemsGone.Add(id);
            return;
        }

        ItemSlot offSlot = right ? agent.LeftHandItemSlot : agent.RightHandItemSlot;
        ItemStack offhand = offSlot?.Itemstack;
        bool isPlayer = agent is EntityPlayer;
        // A hot item in a player's right hand, with heat-resistant gear in the left, is held in tongs.
        bool heatResistant = right && isPlayer && offhand is not null
            && offhand.ItemAttributes?.IsTrue("heatResistant") == true
            && stack.Collectible.GetTemperature(api.World, stack) > GlobalConstants.TooHotToTouchTemperature;
        // The tongs case uses a fixed key. In a player's left hand, the key is the right-hand
        // stack's tongOpening attribute. Otherwise there is no key. The key becomes part of the
        // item mesh key, so a different opening sends a different mesh.
        string tongOpening = heatResistant ? "\x01held-in-tongs"
            : (!right && isPlayer ? offhand?.Collectible?.Attributes?["tongOpening"]?.AsString() : null);

        // True only for an ordinary right-hand item. An item held in tongs is posed at the left
        // hand with the off-hand render target.
        bool held = right && !heatResistant;
        // For players, the overhaul path is tried first. When it poses the item, nothing below
        // runs.
        if (!heatResistant && agent is EntityPlayer holder
            && PoseOverhaulItem(holder, slot, model, camera, deltaTime, right, flags, ref count))
        {
            return;
        }

        string bone = held ? "RightHand" : "LeftHand";
        AttachmentPointAndPose pose = agent.AnimManager?.Animator?.GetAttachmentPointPose(bone);
        if (pose is null)
        {
            itemsGone.Add(id);
            return;
        }
        ItemRenderInfo info = api.Render.GetItemStackRenderInfo(slot,
            held ? EnumItemRenderTarget.HandTp : EnumItemRenderTarget.HandTpOff, deltaTime);
        if (heatResistant)
        {
            // The tong transform is read from the stack under the off-hand item's transformCode
            // when the stack has that attribute. Otherwise onTongTransform is used, and the game's
            // default tong transform is the last fallback.
            string key = offhand.ItemAttributes?["transformCode"]?.AsString();
            if (key is null
                || stack.ItemAttributes is not JsonObject attributes || attributes[key]?.Exists != true)
            {
                key = "onTongTransform";
            }
            info.Transform = stack.ItemAttributes?[key]?.AsObject<ModelTransform>(
                EntityPlayerShapeRenderer.DefaultTongTransform)
                ?? EntityPlayerShapeRenderer.DefaultTongTransform;
        }
        float[] heldModel = ItemMeshes.HeldMatrix(model, pose, info);
        // Without a hand matrix or an item mesh, no pose is added this frame.
        if (heldModel is null || !SendItemMesh(id, stack, tongOpening))
        {
            return;
        }
        float celsius = HotItems.Celsius(api.World, stack);
        // A stack counts as emitting when its light level is above zero or HotItems gives it a
        // temperature above zero.
        bool emits = Emits(stack) || celsius > 0f;
        long seenId = HeldSeenId(agent.EntityId, right);
        bool drawn = emits && (flags & EntityNative.Hands) != 0;
        // The clone is taken before the clamp runs, so whatever Apply does to heldModel does not
        // reach the seen copy.
        float[] seenModel = drawn ? (float[])heldModel.Clone() : null;
        if (avoidClip is AvoidClip.All || (avoidClip is AvoidClip.LightsOnly && emits))
        {
            MeshData heldMesh = items.For(stack, tongOpening);
            if (heldMesh is not null)
            {
                Vec3f shift = heldClamp.Apply(id, heldModel, heldMesh, camera, HolderEye(agent, camera),
                    agent.Pos.Dimension, deltaTime);
                // Only the player's own items that get no seen copy feed ownArmsShift, and only a
                // longer shift replaces the one kept.
                if (!drawn && agent == api.World.Player?.Entity && shift.Length() > ownArmsShift.Length())
                {
                    ownArmsShift = shift;
                }
            }
        }
        if (seenModel is not null && SendItemMesh(seenId, stack, tongOpening))
        {
            // The seen copy gets flags 2|16 plus the caller's bit 32, along with the stack's
            // lumens and temperature. Without a seen copy, its id is queued for removal.
            AddItemPose(seenId, seenModel, camera, EntityNative.CameraOnly | EntityNative.Hands | (flags & EntityNative.Attached), ref count);
            poses[count - 1].LampLumens = LampLumens(stack);
            poses[count - 1].Temperature = celsius;
        }
        else
        {
            itemsGone.Add(seenId);
        }
        if (emits)
        {
            // For an emitting item, the main pose's flags change. With a seen copy they become 1
            // plus the caller's bit 32; without one, bits 2 and 16 are cleared. For example, 48
            // with a seen copy becomes 33, and 3 without one becomes 1.
            flags = drawn ? EntityNative.SecondaryOnly | (flags & EntityNative.Attached) : flags & ~(EntityNative.CameraOnly | EntityNative.Hands);
        }
        AddItemPose(id, heldModel, camera, flags, ref count);
        poses[count - 1].LampLumens = LampLumens(stack);
        poses[count - 1].Temperature = celsius;
    }

    /// <summary>The boat flags for a boat or for an entity riding one; zero otherwise.</summary>
    static int SeaRide(Entity entity, EntityPlayer self)
    {
        if (IsBoat(entity))
        {
            float length = entity.CollisionBox is { } collision
                ? 0.5f * Math.Max(collision.XSize, collision.ZSize) : 0.75f;
            return EntityNative.RidesSea | EntityNative.SeaBoat | EntityNative.SeaSpan(length);
        }
        if (entity is EntityAgent rider && rider.MountedOn?.Entity is { } mount && IsBoat(mount))
        {
            // A reference comparison with the local player entity.
            return EntityNative.RidesSea | (entity == (object)self ? EntityNative.SeaEye : 0);
        }
        return 0;
    }

    static bool IsBoat(Entity entity) => entity.Properties?.Class == "EntityBoat";

    /// <summary>ORs the boat flags into the poses from <paramref name="from"/> up to
    /// <paramref name="to"/>.</summary>
    void MarkSeaRide(int from, int to, int flags)
    {
        if (flags == 0) return;
        for (int i = from; i < to; i++) poses[i].Flags |= flags;
    }

    /// <summary>Where the holder looks from: the local eye position for the player in first
    /// person, otherwise the eye relative to the camera.</summary>
    Vec3d HolderEye(EntityAgent agent, Vec3d camera)
    {
        // In first person the eye is given in local terms. Otherwise it is the world eye position
        // minus the camera, in the same camera-relative space as the models.
        if (agent == api.World.Player?.Entity && api.World.Player.CameraMode == EnumCameraMode.FirstPerson)
        {
            return new Vec3d(agent.LocalEyePos.X, agent.LocalEyePos.Y, agent.LocalEyePos.Z);
        }
        return new Vec3d(
            agent.Pos.X + agent.LocalEyePos.X - camera.X,
            agent.Pos.InternalY + agent.LocalEyePos.Y - camera.Y,
            agent.Pos.Z + agent.LocalEyePos.Z - camera.Z);
    }

    #region Light the held item gives off

    internal const float TorchLumens = 24100f;
    const float OtherLanternLumens = 36200f;

    /// <summary>
    /// The torch's light level; its square, 196, scales other stacks in LampLumens.
    /// </summary>
    internal const float TorchLevel = 14f;

    /// <summary>
    /// Scratch matrices reused by KeepLampOut on every call.
    /// </summary>
    readonly float[] lampMatrix = new float[16];
    readonly float[] lampJoint = new float[16];

    /// <summary>How much light the stack gives off when held: its own lampLumens attribute,
    /// else a value for lanterns, oil lamps and torches, else scaled from the torch by the square
    /// of its light level. Zero when it gives off no light.</summary>
    internal static float LampLumens(ItemStack stack)
    {
        // A stack with no light level gives 0, even when it has a lampLumens attribute.
        int level = stack is null ? 0 : LightLevel(stack);
        if (stack is null || level <= 0) return 0f;
        // The lookup order is: the stack's own attribute, then the block classes, then the code
        // path ("lantern" is checked before "torch"), then scaling. A level-7 stack with no other
        // match gives 24100·49/196 = 6025.
        float own = stack.Collectible?.Attributes?["lampLumens"].AsFloat(0f) ?? 0f;
        if (own > 0f) return own;
        if (stack.Block is BlockLantern) return 31300f;
        if (stack.Block is BlockOilLamp) return 5700f;
        string name = stack.Collectible?.Code?.Path ?? string.Empty;
        if (name.Contains("lantern", StringComparison.Ordinal)) return OtherLanternLumens;
        if (name.Contains("torch", StringComparison.Ordinal)) return TorchLumens;
        return TorchLumens * (level * level) / 196f;
    }

    /// <summary>The light level of the stack's block or item.</summary>
    static int LightLevel(ItemStack stack)
    {
        // Reads the block's LightHsv for block stacks and the item's otherwise. The level is the
        // third byte, and fewer than three bytes count as level 0.
        ThreeBytes? hsv = stack.Class == EnumItemClass.Block ? stack.Block?.LightHsv : stack.Item?.LightHsv;
        byte[] bytes = hsv.HasValue ? (byte[])hsv.Value : null;
        if (bytes is null || bytes.Length < 3) return 0;
        return bytes[2];
    }

    /// <summary>Whether the stack gives off any light of its own.</summary>
    static bool Emits(ItemStack stack)
    {
        // The same test as LightLevel(stack) > 0.
        ThreeBytes? hsv = stack.Class == EnumItemClass.Block ? stack.Block?.LightHsv : stack.Item?.LightHsv;
        byte[] bytes = hsv.HasValue ? (byte[])hsv.Value : null;
        return bytes is not null && bytes.Length >= 3 && bytes[2] > 0;
    }

    /// <summary>Sends a held item's own mesh once, and again when the item in the slot has
    /// changed.</summary>
    bool SendItemMesh(long id, ItemStack stack, string tongOpening = null)
    {
        // When the cached key matches, nothing is sent. The result is then true only for a nonzero
        // key, so an unchanged zero key keeps answering false.
        long signature = items.KeyOf(stack, tongOpening);
        if (itemMeshSent.TryGetValue(id, out long sent) && sent == signature) return signature != 0;
        MeshData mesh = items.For(stack, tongOpening);
        if (mesh is null)
        {
            itemsGone.Add(id);
            return false;
        }
        // Lantern and oil lamp meshes go through their cell helpers before sending; other stacks
        // are sent as they are. Item meshes carry no joints.
        MeshData toSend = stack?.Block switch
        {
            BlockLantern => LanternCells.Held(api, mesh),
            BlockOilLamp => OilLampCells.Held(api, mesh),
            _ => mesh,
        };
        SendMesh(id, toSend, withJoints: false);
        itemMeshSent[id] = signature;
        return true;
    }

    unsafe bool PoseOverhaulItem(EntityPlayer holder, ItemSlot slot, float[] model, Vec3d camera,
        float deltaTime, bool right, int flags, ref int count)
    {
        overhaulParts.Clear();
        // False means the overhaul helper has nothing for this hand, and PoseHeldItem falls back
        // to its own path.
        if (!overhaulItems.Parts(holder, slot, right, model, deltaTime, overhaulParts)) return false;

        long root = HeldId(holder.EntityId, right);
        // The overhaul path makes no seen copy, so any seen copy left from the plain path is
        // queued for removal.
        itemsGone.Add(HeldSeenId(holder.EntityId, right));
        bool hasRoot = false;
        foreach (CombatOverhaulItems.Part part in overhaulParts)
        {
            // Slot 0 reuses the hand's own held id, so a root part and a plain held item take
            // turns at one id.
            long id = part.Slot == 0 ? root : HeldPartId(holder.EntityId, right, part.Slot);
            if (!itemMeshSent.TryGetValue(id, out long sent) || sent != part.Key)
            {
                MeshData mesh = overhaulItems.MeshOf(part);
                // A part with no mesh is skipped for this frame and gets no pose.
                if (mesh is null) continue;
                SendMesh(id, mesh, withJoints: true);
                itemMeshSent[id] = part.Key;
            }
            AddItemPose(id, part.Model, camera, flags, ref count);
            if (part.JointCount > 0)
            {
                // Pinned until the poses have been sent.
                GCHandle pin = GCHandle.Alloc(part.Joints, GCHandleType.Pinned);
                pins.Add(pin);
                // The pointer stays valid only while the pin in `pins` is held.
                poses[count - 1].Joints = (float*)pin.AddrOfPinnedObject();
                poses[count - 1].JointCount = part.JointCount;
            }
            if (part.Slot == 0)
            {
                hasRoot = true;
                poses[count - 1].Temperature = HotItems.Celsius(api.World, slot.Itemstack);
            }
            else
            {
                overhaulPosed.Add(id);
            }
        }

        // When no root part was posed, the hand's own held mesh is queued for removal.
        if (!hasRoot) itemsGone.Add(root);
        return true;
    }

    /// <summary>
    /// Must run once per frame, after every PoseOverhaulItem call. A part posed last frame but not
    /// this one is queued for removal. The swap then makes this frame's set the previous one, and
    /// the old set is cleared and reused.
    /// </summary>
    void ForgetOverhaulParts()
    {
        foreach (long id in overhaulPosedBefore)
        {
            if (!overhaulPosed.Contains(id)) itemsGone.Add(id);
        }

        (overhaulPosedBefore, overhaulPosed) = (overhaulPosed, overhaulPosedBefore);
        overhaulPosed.Clear();
    }

    #endregion

    #endregion

    #region Falling blocks

    // Each falling block is sent as the default mesh of its own block.
    void PoseFallingBlocks(Vec3d camera, ref int count)
    {
        if (!traceItems) return;
        // The lookup repeats each frame until the mod system is found.
        fallingRenderer ??= api.ModLoader.GetModSystem<ModSystemRenderFallingBlocksFast>(true);
        // Where the recorder traces the game's falling-block renderer, none are sent from here.
        bool traces = fallingRenderer is not null && Recorder.Traces(fallingRenderer);
        foreach (Entity entity in api.World.LoadedEntities.Values)
        {
            // When the recorder traces the game's renderer, the loop ends at once. Nothing is then
            // seen, and the cleanup below removes every falling block sent earlier.
            if (traces) break;
            if (entity is not EntityBlockFalling falling || !WithinReach(entity, camera)) continue;
            if (!falling.DoRender) continue;
            // A falling block is skipped while its starting block has not been removed and the
            // world still holds a block with a nonzero id there.
            if (!falling.InitialBlockRemoved
                && api.World.BlockAccessor.GetBlock(falling.initialPos).Id != 0) continue;
            Block block = falling.Block;
            if (block is null || block.BlockId == 0) continue;
            long id = FallingId(entity.EntityId);
            MeshData mesh;
            // The default block mesh is sent only when this id has none yet or the block changed.
            // A core without the entry point ends the whole method, cleanup included.
            if (!fallingSent.TryGetValue(id, out int sentId) || sentId != block.BlockId)
            {
                mesh = api.TesselatorManager.GetDefaultBlockMesh(block);
                if (mesh is null || mesh.VerticesCount == 0) continue;
                try { SendMesh(id, mesh, withJoints: false); }
                catch (EntryPointNotFoundException) { return; }
                fallingSent[id] = block.BlockId;
            }
            // The model is a plain translation to the selection box's lower corner, relative to
            // the camera. For an entity at x 100.5 with box X1 -0.5 and the camera at 98, the x
            // offset is 2.
            Cuboidf b = entity.SelectionBox;
            Mat4f.Identity(fallingModel);
            Mat4f.Translate(fallingModel, fallingModel,
                (float)(entity.Pos.X + b.X1 - camera.X),
                (float)(entity.Pos.InternalY + b.Y1 - camera.Y),
                (float)(entity.Pos.Z + b.Z1 - camera.Z));
            AddItemPose(id, fallingModel, camera, 0, ref count);
            fallingSeen.Add(id);
        }

        // Falling blocks not seen this frame are forgotten.
        fallingLanded.Clear();
        foreach (long id in fallingSent.Keys)
        {
            if (!fallingSeen.Contains(id)) fallingLanded.Add(id);
        }
        foreach (long id in fallingLanded)
        {
            fallingSent.Remove(id);
            EntityNative.Remove(live, id);
        }
        fallingSeen.Clear();
    }

    /// <summary>
    /// 2^41 plus the entity id, negated.
    /// </summary>
    static long FallingId(long entityId) => -(1L << 41) - entityId;

    #endregion

    /// <summary>
    /// False where the core lacks the mesh entry point; any other failure passes on to the caller.
    /// </summary>
    bool SendAnimatedMesh(long id, MeshData mesh)
    {
        try { SendMesh(id, mesh, withJoints: true); return true; }
        catch (EntryPointNotFoundException) { return false; }
    }

    bool IPoseSink.SendMesh(long id, MeshData mesh, bool withJoints)
    {
        try { SendMesh(id, mesh, withJoints); return true; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>
    /// Lets a source drop one of its meshes from the core.
    /// </summary>
    void IPoseSink.Forget(long id) => EntityNative.Remove(live, id);

    /// <summary>Lets every source add its poses; a source that throws five times is left out for
    /// the rest of the session.</summary>
    void PoseSources(Vec3d camera, float deltaTime, ref int count)
    {
        // Sources add poses through the sink starting at sinkCount, and the total is copied back
        // into `count`. Failure counts only grow. A source that throws on its first, third,
        // fourth, sixth and ninth frames is logged on the first and ninth, then left out.
        if (sources.Count == 0) return;
        sinkCount = count;
        sinkCamera = camera;
        foreach (IPoseSource source in sources)
        {
            if (brokenSources.Contains(source)) continue;
            try { source.Collect(this, camera, deltaTime); }
            catch (Exception e)
            {
                sourceFailures.TryGetValue(source, out int failures);
                sourceFailures[source] = failures = failures + 1;
                if (failures >= 5) brokenSources.Add(source);
                // Logged on the first failure and when the source is left out.
                if (failures is 1 or 5)
                {
                    api.Logger.Warning($"{LogPrefix}{source.GetType().Name} threw while collecting its"
                        + $" geometry{(failures >= 5 ? ", five times now, so it is left out for the"
                            + " rest of this session" : "")}: {e}");
                }
            }
        }
        count = sinkCount;
    }

    /// <summary>Forgets the copies of held items that are gone.</summary>
    void ForgetGoneItems()
    {
        foreach (long id in itemsGone)
        {
            // Only ids with a recorded mesh are removed from the core, so a repeated or unknown id
            // in the list does nothing.
            if (itemMeshSent.Remove(id)) EntityNative.Remove(live, id);
        }
        itemsGone.Clear();
    }

    #region Following an entity's mesh

    /// <summary>Keeps the core's copy of an entity's mesh current: from the game's last upload
    /// where there is one, by asking the game to redraw where a mod tesselates it, or by asking the
    /// renderer to tesselate it.</summary>
    void FollowMesh(Entity entity, EntityShapeRenderer renderer, Tracked state, long now)
    {
        if (!followMeshes) return;
        // An ask older than AskTimeoutMs is given up, and the entity switches to game meshes.
        if (state.Pending && now - state.TesselatedMs >= AskTimeoutMs) LoseAsk(entity, renderer, state);
        // For the player renderer, the third-person reference is used when it is set. Otherwise
        // the renderer's opaque mesh reference is used.
        object rendered = (renderer is EntityPlayerShapeRenderer playerRenderer
            ? ThirdPersonMeshRefField?.GetValue(playerRenderer) : null)
            ?? MeshRefField!.GetValue(renderer);
        bool changed = rendered is not null && !ReferenceEquals(rendered, state.MeshRef);
        // An entity is left alone when its reference is unchanged and a mesh is held, when an ask
        // is pending or was made less than a second ago, when there is no reference yet and the
        // shape is fresh, or when this frame's ask budget is spent.
        if (!changed && state.HasMesh) return;
        if (state.Pending || now - state.TesselatedMs < RetesselateIntervalMs) return;
        if (rendered is null && entity.ShapeFresh) return;
        if (Stopwatch.GetTimestamp() > meshAsksUntil) return;
        bool useGameMesh = state.UseGameMesh || ModTesselates(renderer);
        // A kept upload of what the renderer last drew is reused unless asking is forced for this
        // entity. OnMesh gets a clone, so the kept upload stays as it was.
        if ((useGameMesh || !alwaysAsk) && rendered is MultiTextureMeshRef lastDrawn
            && animatedBlocks?.TryGetUploaded(lastDrawn, out MeshData uploaded) == true)
        {
            state.HandBackFreshness = false;
            state.MeshRef = rendered;
            state.Pending = false;
            state.TesselatedMs = now;
            state.Redraws = 0;
            meshesReused++;
            OnMesh(entity.EntityId, state, uploaded.Clone());
            return;
        }
        if (useGameMesh)
        {
            AskRedraw(entity, renderer, state, rendered, changed, now);
            return;
        }
        // When the renderer has drawn nothing yet, the reply or LoseAsk calls MarkShapeModified
        // afterwards, so the game redraws the entity too.
        state.HandBackFreshness = rendered is null;
        state.MeshRef = rendered;
        state.Pending = true;
        state.TesselatedMs = now;
        long id = entity.EntityId;
        long mark = Stopwatch.GetTimestamp();
        // The callback may come at once or later. It carries the id and this Tracked, so OnMesh
        // can tell a stale reply apart.
        renderer.TesselateShape(mesh => OnMesh(id, state, mesh), null);
        long elapsed = Stopwatch.GetTimestamp() - mark;
        frameAskTicks += elapsed;
        frameAsks++;
        if (elapsed > slowestAskTicks)
        {
            slowestAskTicks = elapsed;
            slowestAsk = entity.Code?.ToShortString();
        }
    }

    /// <summary>Whether the renderer's TesselateShape is declared outside the game's own
    /// assemblies.</summary>
    bool ModTesselates(EntityShapeRenderer renderer)
    {
        // The answer is cached per renderer type. The public parameterless TesselateShape is
        // looked up, and its declaring assembly is compared with the game's. No method found
        // counts as the game's own.
        Type type = renderer.GetType();
        if (modTesselates.TryGetValue(type, out bool known)) return known;
        Type decl = type.GetMethod("TesselateShape", BindingFlags.Public | BindingFlags.Instance, Type.EmptyTypes)?.DeclaringType;
        string assembly = decl?.Assembly.GetName().Name;
        known = assembly is not null && !GameAssemblies.Contains(assembly);
        modTesselates[type] = known;
        if (known) api.Logger.Notification(LogPrefix + "Entities: " + type.FullName + " tesselates in "
            + decl!.FullName + " (" + assembly + "), a mod's own code, so its meshes are taken from the"
            + " game's own draws and never asked for.");
        return known;
    }

    /// <summary>Asks the game to draw the entity again, at most <see cref="MaxRedraws"/> times
    /// before waiting <see cref="RedrawRetryMs"/>.</summary>
    void AskRedraw(Entity entity, EntityShapeRenderer renderer, Tracked state,
        object meshRef, bool changed, long now)
    {
        // No reference means nothing has been drawn, so there is nothing to ask a redraw of.
        if (meshRef is null) return;
        // With the reference unchanged, a new ask waits RedrawWaitMs after the last one. Asks at
        // 0, 5 and 10 s reach the limit. At 15 s the entity waits, since only 5 s have passed of
        // the 60. At 70 s the count resets and the game is asked again.
        if (!changed && state.Redraws > 0 && now - state.TesselatedMs < RedrawWaitMs) return;
        if (state.Redraws >= MaxRedraws)
        {
            if (!redrawGiveUpLogged)
            {
                redrawGiveUpLogged = true;
                api.Logger.Warning(string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}Entities: {entity.Code?.ToShortString()}"
                    + $" (id {entity.EntityId}, {renderer.GetType().FullName}) was asked of the game"
                    + $" {MaxRedraws} times and no copy of its mesh was kept: the game's own"
                    + $" tesselation of it failed (it logs \"Failed tesselating entity\"), or its copy was let"
                    + $" go to make room ({animatedBlocks?.KeptMegabytes ?? 0:0.0} MB in"
                    + $" {animatedBlocks?.KeptCount ?? 0} copies). It is left out of the view and asked"
                    + $" again in {RedrawRetryMs / 1000} s. Logged once."));
            }
            if (now - state.TesselatedMs < RedrawRetryMs) return;
            state.Redraws = 0;
        }
        state.MeshRef = meshRef;
        state.TesselatedMs = now;
        state.Redraws++;
        redrawsAsked++;
        // Asks the game to redraw; the new upload is picked up by a later FollowMesh.
        entity.MarkShapeModified();
    }

    /// <summary>Gives up on an ask that never came back; the entity's meshes are taken from the
    /// game's draws from then on.</summary>
    void LoseAsk(Entity entity, EntityShapeRenderer renderer, Tracked state)
    {
        // UseGameMesh stays set for this Tracked, so later updates come only from kept uploads and
        // redraw asks.
        state.Pending = false;
        state.UseGameMesh = true;
        asksLost++;
        if (state.HandBackFreshness)
        {
            state.HandBackFreshness = false;
            entity.MarkShapeModified();
        }
        if (!askLostLogged)
        {
            askLostLogged = true;
            api.Logger.Warning(string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}Entities: the mesh asked of {renderer.GetType().FullName}"
                + $" for {entity.Code?.ToShortString()} (id {entity.EntityId}) never came in"
                + $" {AskTimeoutMs / 1000} s; the game logs why (\"Failed tesselating entity\")."
                + $" Its meshes are taken from the game's own draws from now on. Logged once."));
        }
    }

    /// <summary>Reports a frame whose asks took 8 ms or more, and resets the counts.</summary>
    void LogSlowAsks()
    {
        // Converts ticks to milliseconds. At a frequency of 10,000,000, 90,000 ticks is 9 ms,
        // which is reported. The counts reset every call.
        double toMs = 1000.0 / Stopwatch.Frequency;
        if (frameAskTicks * toMs >= 8)
        {
            api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}Entities: {frameAsks} meshes asked of the game"
                + $" took {frameAskTicks * toMs:0.0} ms of this frame on the game's thread, the slowest"
                + $" {slowestAskTicks * toMs:0.0} ({slowestAsk})"));
        }
        frameAskTicks = 0;
        frameAsks = 0;
        slowestAskTicks = 0;
        slowestAsk = null;
    }

    void OnMesh(long id, Tracked state, MeshData mesh)
    {
        // The pending flag is cleared, and any freshness handed back, before the staleness check,
        // so a dropped reply still frees the entity for a new ask.
        state.Pending = false;
        if (state.HandBackFreshness)
        {
            state.HandBackFreshness = false;
            api.World.GetEntityById(id)?.MarkShapeModified();
        }
        // A reply is dropped when the link stopped, there is no core, or the entity is untracked
        // or has a newer Tracked.
        if (stopped || live == 0 || !tracked.TryGetValue(id, out Tracked current) || current != state) return;
        // An empty mesh, or one without texture ids, removes the entity's mesh from the core.
        if (mesh is null || mesh.VerticesCount == 0 || mesh.IndicesCount == 0 || mesh.TextureIds is null)
        {
            state.HasMesh = false;
            EntityNative.Remove(live, id);
            return;
        }
        try
        {
            Entity loaded = api.World.GetEntityById(id);
            if (loaded is not null && MountsLantern(loaded))
            {
                mesh = LanternCells.Mounted(api, mesh);
            }
            // Where the entity wears something that gives off light, the glowing faces are sent
            // apart from the rest.
            MeshData glow = loaded is not null && WornLumens(loaded) > 0f ? GlowingPart(mesh, true) : null;
            MeshData plain = glow is not null ? GlowingPart(mesh, false) : null;
            if (glow is null || plain is null)
            {
                plain = null;
                glow = null;
            }
            if (loaded is not null)
            {
                // The player's own body is also sent in parts: without and with the head, and
                // without and with the arms.
                if (loaded == api.World.Player?.Entity)
                {
                    MeshData drawn = plain ?? mesh;
                    string leftArmBone = loaded.GetBoneName("upperArmLBoneName", "UpperArmL");
                    // The "Neck" subtree marks the head. The arm parts use the entity's own names
                    // for the upper-arm bones, and UpperArmR and UpperArmL when it gives none.
                    // Each flag records whether that part reached the core.
                    state.HasHeadless = SendPart(HeadlessId(id), PartOf(loaded, drawn, new [] { "Neck" }, keep: false));
                    state.HasHead = SendPart(HeadId(id), PartOf(loaded, drawn, new [] { "Neck" }, keep: true));
                    state.HasArms = SendPart(ArmsId(id), PartOf(loaded,
                        drawn, new [] { loaded.GetBoneName("upperArmRBoneName", "UpperArmR"), leftArmBone }, keep: true));
                    state.HasArmless = SendPart(ArmlessId(id),
                        PartOf(loaded, drawn,
                            new [] { loaded.GetBoneName("upperArmRBoneName", "UpperArmR"), leftArmBone }, keep: false));
                    if (!ownMeshLogged)
                    {
                        ownMeshLogged = true;
                        api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}Your own body is traced: {mesh.VerticesCount}"
                            + $" vertices, arms {(state.HasArms ? "yes" : "no")}, headless body"
                            + $" {(state.HasHeadless ? "yes" : "no")}, {(RtxWorldDraws.Skip
                                ? "while vanilla draws nothing" : "while vanilla draws")}"));
                    }
                }
            }
            if (glow is not null && plain is not null)
            {
                state.LampMesh = glow.Clone();
                // The lamp rides the joint id stored for the glow mesh's first vertex, or joint 0
                // when there are none.
                state.LampJoint = (glow.CustomInts is { Count: > 0 } joints) ? joints.Values[0] : 0;
                // The glowing faces are sent under two ids and the rest under a third, each as its
                // own MeshData instance. LampMesh keeps another copy for the clamp in KeepLampOut.
                SendMesh(SeenLampId(id), glow.Clone(), withJoints: true);
                SendMesh(LampId(id), glow, withJoints: true);
                SendMesh(DarkId(id), plain, withJoints: true);
                state.HasLamp = true;
            }
            else if (state.HasLamp)
            {
                EntityNative.Remove(live, LampId(id));
                EntityNative.Remove(live, SeenLampId(id));
                EntityNative.Remove(live, DarkId(id));
                state.HasLamp = false;
                state.LampMesh = null;
            }
            SendMesh(id, mesh, withJoints: true);
            state.HasMesh = true;
            // The water mask is drawn from the body's first texture, with its texture indices cleared.
            MeshData mask = loaded is not null ? WaterMaskMesh(loaded) : null;
            if (mask?.TextureIds is { Length: > 0 } maskTextures
                && mesh.TextureIds is { Length: > 0 } bodyTextures)
            {
                // The mask borrows the body's first texture, and every face index is zeroed so
                // each face samples that texture.
                maskTextures[0] = bodyTextures[0];
                if (mask.TextureIndices is not null) Array.Fill<byte>(mask.TextureIndices, 0);
                SendMesh(WaterMaskId(id), mask, withJoints: true);
                state.HasWaterMask = true;
            }
            else if (state.HasWaterMask)
            {
                EntityNative.Remove(live, WaterMaskId(id));
                state.HasWaterMask = false;
            }
            Vintagestory.Client.ScreenManager.FrameProfiler.Mark("vsrtx-entity-mesh");
        }
        catch (EntryPointNotFoundException)
        {
            // A core without these entry points: OnRenderFrame warns of it.
        }
    }

    /// <summary>
    /// Each derived id is minus a power of two minus the entity id. For entity 7, the headless body
    /// is -(2^40) - 7 = -1099511627783.
    /// </summary>
    static long HeadlessId(long entityId) => -(1L << 40) - entityId;

    static long HeadId(long entityId) => -(1L << 45) - entityId;

    static long ArmlessId(long entityId) => -(1L << 46) - entityId;

    bool SendPart(long id, MeshData part)
    {
        // A null part sends nothing, and false records in Tracked that the part is absent.
        if (part is null) return false;
        SendMesh(id, part, withJoints: true);
        return true;
    }

    /// <summary>Gives the renderer the client's own player where its player field is still
    /// null.</summary>
    void OwnPlayerFor(EntityPlayerShapeRenderer renderer)
    {
        // Only fills the field when it is null and the client has its own player.
        if (RendererPlayerField is not null && RendererPlayerField.GetValue(renderer) is null
            && api.World.Player is IClientPlayer own)
        {
            RendererPlayerField.SetValue(renderer, own);
        }
    }

    static long ArmsId(long entityId) => -(1L << 41) - entityId;

    static long LampId(long entityId) => -(1L << 42) - entityId;

    /// <summary>Clamps the worn lamp's copy, posed through the joint it rides, away from what is
    /// in front of the wearer's eye.</summary>
    Vec3f KeepLampOut(EntityAgent wearer, Tracked state, float[] model, float[] joints,
        Vec3d camera, float deltaTime)
    {
        float[] lamp = lampMatrix;
        // When the lamp's joint matrix lies inside `joints`, the lamp matrix is the model times
        // that joint. Joint 3 starts at float 48 and needs at least 64 floats. Otherwise the model
        // is used alone.
        int offset = state.LampJoint * 16;
        if (joints is not null && offset >= 0 && offset + 16 <= joints.Length)
        {
            Array.Copy(joints, offset, lampJoint, 0, 16);
            Mat4f.Mul(lamp, model, lampJoint);
        }
        else
        {
            Array.Copy(model, lamp, 16);
        }
        // The clamp state is kept under the lamp's id, apart from held items.
        return heldClamp.Apply(LampId(wearer.EntityId), lamp, state.LampMesh, camera,
            HolderEye(wearer, camera), wearer.Pos.Dimension, deltaTime);
    }

    static long SeenLampId(long entityId) => -(1L << 44) - entityId;

    static long WaterMaskId(long entityId) => -(1L << 45) - entityId;

    /// <summary>The element named by the entity's water-surface-hiding behavior, tesselated on its
    /// own. Null where there is no such behavior, shape or element.</summary>
    MeshData WaterMaskMesh(Entity entity)
    {
        // Found by type name.
        EntityBehavior behavior = null;
        // Without behaviors, an empty list is iterated.
        foreach (EntityBehavior candidate in entity.SidedProperties?.Behaviors ?? new List<EntityBehavior>())
        {
            if (candidate.GetType().Name == "EntityBehaviorHideWaterSurface") { behavior = candidate; break; }
        }
        CompositeShape shape = entity.Properties?.Client?.Shape;
        Shape loaded = entity.Properties?.Client?.LoadedShapeForEntity;
        // The element name is read from the behavior's hideWaterElement field. The behavior must
        // also serve as the texture source.
        if (behavior is not ITexPositionSource source || shape is null || loaded is null
            || behavior.GetType().GetField("hideWaterElement",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(behavior) is not string surface)
        {
            return null;
        }
        try
        {
            // Tesselates only the named element, with joint ids, using the shape's rotation; the
            // shape's offset is then applied as a translation.
            TesselationMetaData meta = new()
            {
                QuantityElements = shape.QuantityElements,
                SelectiveElements = new [] { surface },
                TexSource = source,
                WithJointIds = true,
                TypeForLogging = "entity",
                Rotation = new Vec3f(shape.rotateX, shape.rotateY, shape.rotateZ),
            };
            api.Tesselator.TesselateShape(meta, loaded, out MeshData mesh);
            mesh.Translate(shape.offsetX, shape.offsetY, shape.offsetZ);
            return mesh.VerticesCount > 0 && mesh.IndicesCount > 0 ? mesh : null;
        }
        catch (Exception e) when (e is NullReferenceException or InvalidOperationException or ArgumentException)
        {
            api.Logger.Warning($"{LogPrefix}Could not tesselate {entity.Code}'s water mask: {e.Message}");
            return null;
        }
    }

    static long DarkId(long entityId) => -(1L << 43) - entityId;

    /// <summary>The faces of which any vertex carries glow (or, with <paramref name="glowing"/>
    /// false, none does). Null where the mesh has no flags or the part is empty.</summary>
    static MeshData GlowingPart(MeshData mesh, bool glowing)
    {
        // Without per-vertex flags there is no way to split, so the result is null.
        int[] flags = mesh.Flags;
        if (flags is null) return null;
        MeshData part = mesh.EmptyClone();
        part.AddMeshData(mesh, face =>
        {
            bool glows = false;
            // A face is four vertices, and any one with nonzero low 8 flag bits makes the face
            // glow. A flag of 0x100 on all four leaves it dark. The vertex-count bound stops at a
            // short final face.
            for (int i = face * 4; i < face * 4 + 4 && i < mesh.VerticesCount; i++)
            {
                if ((flags[i] & 0xFF) != 0)
                {
                    glows = true;
                    break;
                }
            }

            return glows == glowing;
        });
        return part.VerticesCount > 0 ? part : null;
    }

    /// <summary>The most light any stack in the entity's inventory gives off; a boat's lanterns
    /// are not counted.</summary>
    static float WornLumens(Entity entity)
    {
        // The brightest stack counts, not the sum. A boat's lanterns are left out; OnMesh handles
        // them through MountsLantern.
        InventoryBase inventory = entity.GetBehavior<EntityBehaviorContainer>()?.Inventory;
        if (inventory is null) return 0f;
        bool boat = IsBoat(entity);
        float lumens = 0f;
        foreach (ItemSlot slot in inventory)
        {
            ItemStack stack = slot?.Itemstack;
            if (stack is not null && !(boat && stack.Block is BlockLantern)) lumens = Math.Max(lumens, LampLumens(stack));
        }
        return lumens;
    }

    static bool MountsLantern(Entity entity)
    {
        // True only for a boat with a lantern in any slot.
        if (!IsBoat(entity)) return false;
        InventoryBase inventory = entity.GetBehavior<EntityBehaviorContainer>()?.Inventory;
        if (inventory is null) return false;
        foreach (ItemSlot slot in inventory)
        {
            if (slot?.Itemstack?.Block is BlockLantern) return true;
        }
        return false;
    }

    /// <summary>The faces whose first vertex is skinned to one of the named bones or their
    /// children (<paramref name="keep"/> true), or to none of them (false). Null where the entity
    /// has no animator, the mesh no joints, no bone is found or the part is empty.</summary>
    static MeshData PartOf(Entity entity, MeshData mesh, string[] bones, bool keep)
    {
        IAnimator animator = entity.AnimManager?.Animator;
        int[] joints = mesh.CustomInts?.Values;
        if (animator is null || joints is null) return null;
        HashSet<int> named = new();

        // Gathers the joint id of a bone and of all its descendants, recursively.
        void Name(ElementPose pose)
        {
            named.Add(pose.ForElement.JointId);
            foreach (ElementPose child in pose.ChildElementPoses) Name(child);
        }

        foreach (string bone in bones)
        {
            // Bone names are matched ignoring case. Names not found are skipped, and if none is
            // found the result is null.
            ElementPose pose = animator.GetPosebyName(bone, StringComparison.InvariantCultureIgnoreCase);
            if (pose is not null) Name(pose);
        }
        if (named.Count == 0) return null;
        MeshData part = mesh.EmptyClone();
        // A face's bone comes from its first vertex. With "Neck" and keep false, everything but
        // the neck and its children remains.
        part.AddMeshData(mesh, face => face * 4 < joints.Length && named.Contains(joints[face * 4]) == keep);
        return part.VerticesCount > 0 ? part : null;
    }

    /// <summary>The render pass of a face, without its extra bits; -1 where the mesh has none.</summary>
    static int FaceRenderPass(MeshData mesh, int face)
    {
        if (mesh.RenderPassesAndExtraBits is null || face >= mesh.RenderPassCount) return -1;
        int pass = mesh.RenderPassesAndExtraBits[face];
        // Passes of 1024 and above carry extra bits above the low ten, which are masked off: 1027
        // gives 3.
        if (pass < 1024) return pass;
        return pass & 1023;
    }

    /// <summary>Splits the transparent faces off a mesh. Null where it has none.</summary>
    static (MeshData Glass, MeshData Remainder)? SplitOffGlass(MeshData part)
    {
        // First scans for any transparent face, then splits into two meshes. When no opaque face
        // remains, the rest is an empty clone rather than null.
        if (part.RenderPassesAndExtraBits is null || part.RenderPassCount == 0) return null;
        bool any = false;
        for (int face = 0; face < part.RenderPassCount && !any; face++)
        {
            any = FaceRenderPass(part, face) == (int)EnumChunkRenderPass.Transparent;
        }
        if (!any) return null;
        MeshData glass = part.EmptyClone();
        MeshData rest = part.EmptyClone();
        glass.AddMeshData(part, face => FaceRenderPass(part, face) == (int)EnumChunkRenderPass.Transparent);
        rest.AddMeshData(part, face => FaceRenderPass(part, face) != (int)EnumChunkRenderPass.Transparent);
        if (glass.VerticesCount <= 0) return null;
        if (rest.VerticesCount <= 0) return (glass, part.EmptyClone());
        return (glass, rest);
    }

    #endregion

    #region Atlases

    /// <summary>Notes a rectangle written into an atlas page, clipped to the page.</summary>
    void OnTextureWritten(int textureId, int x, int y, int width, int height)
    {
        (int, int)? size = AtlasPageSize(textureId);
        // Rectangles on a known page are clipped to it. The first partly-off write is logged with
        // its stack trace, and a write wholly off the page is dropped. On a 4096 page, 64×64 at
        // (4080, 4080) becomes 16×16. Writes to unknown textures are kept unclipped.
        if (size is { } page)
        {
            (int pageWidth, int pageHeight) = page;
            int left = Math.Max(x, 0);
            int top = Math.Max(y, 0);
            int right = Math.Min(x + width, pageWidth);
            int bottom = Math.Min(y + height, pageHeight);
            if (left != x || top != y || right - left != width || bottom - top != height)
            {
                if (!offPageLogged)
                {
                    offPageLogged = true;
                    api.Logger.Warning(string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}Something drew {width}x{height}"
                        + $" at ({x}, {y}) into an atlas page of {pageWidth}x{pageHeight} (GL texture {textureId}),"
                        + $" partly off it; only the part on the page is traced. Drawn from:{Environment.NewLine}"
                        + $"{Environment.StackTrace}"));
                }
                if (right <= left || bottom <= top) return;
                (x, y, width, height) = (left, top, right - left, bottom - top);
            }
        }
        if (!dirtyRegions.TryGetValue(textureId, out List<(int X, int Y, int Width, int Height)> regions))
        {
            dirtyRegions[textureId] = regions = new();
        }
        // Past MaxRegionsPerTexture rectangles, a page that is not a block page is marked to be
        // sent whole, and its list starts over. Block pages keep every rectangle.
        if (regions.Count >= MaxRegionsPerTexture && !IsBlockAtlasPage(textureId))
        {
            wholePagesWritten.Add(textureId);
            regions.Clear();
            return;
        }
        // An exact duplicate rectangle is recorded once.
        if (!regions.Contains((x, y, width, height))) regions.Add((x, y, width, height));
    }

    (int, int)? AtlasPageSize(int textureId)
    {
        // Searches the block, entity and item atlases in turn; null when no page has this texture
        // id.
        ReadOnlySpan<ITextureAtlasAPI> atlases = [api.BlockTextureAtlas, api.EntityTextureAtlas, api.ItemTextureAtlas];
        foreach (ITextureAtlasAPI atlas in atlases)
        {
            foreach (LoadedTexture page in atlas.AtlasTextures)
            {
                if (page.TextureId == textureId) return (page.Width, page.Height);
            }
        }
        return null;
    }

    bool IsBlockAtlasPage(int textureId)
    {
        foreach (LoadedTexture page in api.BlockTextureAtlas.AtlasTextures)
        {
            if (page.TextureId == textureId) return true;
        }
        return false;
    }

    /// <summary>Sends the written rectangles of the pages the core holds, copied on the card where
    /// it can and read back otherwise. Block atlas pages the core does not hold keep theirs.</summary>
    unsafe void SendAtlasRegions()
    {
        List<int> kept = null;
        foreach ((int textureId, List<(int X, int Y, int Width, int Height)> regions) in dirtyRegions)
        {
            // A block page the core holds no layer for keeps its rectangles for a later call.
            // Rectangles on pages with a layer are sent and dropped. Any others are dropped
            // unsent.
            int page = items.PageOf(textureId);
            if (page < 0 && regions.Count > 0 && IsBlockAtlasPage(textureId))
            {
                (kept ??= new()).Add(textureId);
            }
            else if (page >= 0 && regions.Count != 0)
            {
                foreach ((int x, int y, int width, int height) in regions)
                {
                    // Four bytes per pixel: 64×64 needs 16384.
                    int bytes = width * height * 4;
                    if (bytes <= 0) continue;
                    // Tries a copy on the card first. When that fails, the pixels are read back
                    // and handed over.
                    if (!share.CopyRegion(textureId, page, x, y, width, height))
                    {
                        if (regionBuffer.Length < bytes) regionBuffer = new byte[bytes];
                        RtxSeams.ReadTexturePixels(textureId, x, y, width, height, regionBuffer);
                        fixed (byte* pixels = regionBuffer)
                        {
                            EntityNative.UpdateAtlasRegion(live, page, x, y, width, height, pixels);
                        }
                    }
                    regionsSent++;
                }
            }
        }
        foreach (int textureId in dirtyRegions.Keys)
        {
            // Every page's list is dropped except the kept block pages'.
            if (kept is null || !kept.Contains(textureId)) dirtyRegions.Remove(textureId);
        }
    }

    unsafe void SendAtlasIfNeeded()
    {
        long now = api.ElapsedMilliseconds;
        // `followed` feeds the whole-page copy below.
        bool followed = share.Follow(live);
        if (strayGlErrorWanted)
        {
            OpenTK.Graphics.OpenGL.GL.BindVertexArray(int.MaxValue - 1);
        }
        PageLayout layout = PagesHeld();
        bool remapped = false;
        // A change of layout counts only once the core reports block pages. Every mesh textured
        // from the moved layers is then sent again, because ForgetMeshPages clears the records of
        // what was sent.
        if (layout.BlockPages > 0 && layout != pagesMapped)
        {
            ForgetMeshPages();
            if (pagesMapped.BlockPages > 0 && layout.BlockPages != pagesMapped.BlockPages)
            {
                api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}The core holds {layout.BlockPages}"
                    + $" block atlas pages (was {pagesMapped.BlockPages}): the entity and item layers moved up,"
                    + $" and every mesh textured from them is sent again."));
            }
            pagesMapped = layout;
            items.MapPages(layout.BlockPages, (layout.EntityFirst, layout.EntityCount), (layout.ItemFirst, layout.ItemCount));
            remapped = true;
        }
        bool entitySent = SendIfStale(entityAtlas, api.EntityTextureAtlas.AtlasTextures, EntityNative.SetAtlas, now);
        // The item atlas is only considered once the entity atlas has been sent at least once.
        bool itemSent = entityAtlas.PagesSent > 0
            && SendIfStale(itemAtlas, api.ItemTextureAtlas.AtlasTextures, EntityNative.SetItemAtlas, now);
        if (entitySent)
        {
            AuxAtlasMaterials.Send(api, handle, AuxAtlasMaterials.EntitySlot, api.EntityTextureAtlas, packFolder, api.Logger);
        }
        if (itemSent)
        {
            AuxAtlasMaterials.Send(api, handle, AuxAtlasMaterials.ItemSlot, api.ItemTextureAtlas, packFolder, api.Logger);
        }
        // Cleared after both stale checks have read it. An atlas still settling keeps its
        // DirtySinceMs, so its resend is not lost.
        wholePagesWritten.Clear();
        if (entitySent || itemSent)
        {
            // Pages just sent whole drop their pending rectangles.
            foreach (LoadedTexture page in api.EntityTextureAtlas.AtlasTextures)
            {
                dirtyRegions.Remove(page.TextureId);
            }
            if (itemSent)
            {
                foreach (LoadedTexture page in api.ItemTextureAtlas.AtlasTextures)
                {
                    dirtyRegions.Remove(page.TextureId);
                }
            }
        }
        // With sharing ready, pages are copied whole into their layers whenever anything about
        // them changed this frame.
        if (share.Ready && (followed || entitySent || itemSent || remapped))
        {
            CopyAtlasPages(api.EntityTextureAtlas.AtlasTextures);
            CopyAtlasPages(api.ItemTextureAtlas.AtlasTextures);
        }
        if (offPageWanted && entityAtlas.PagesSent > 0 && !entitySent)
        {
            offPageWanted = false;
            LoadedTexture first = api.EntityTextureAtlas.AtlasTextures[0];
            OnTextureWritten(first.TextureId, first.Width - 16, first.Height - 16, 64, 64);
        }
        // Runs last, so rectangles from the test write above are sent this frame.
        SendAtlasRegions();
    }

    void CopyAtlasPages(List<LoadedTexture> pages)
    {
        foreach (LoadedTexture page in pages)
        {
            // Pages without a layer in the core are skipped.
            int layer = items.PageOf(page.TextureId);
            if (layer >= 0)
            {
                share.CopyRegion(page.TextureId, layer, 0, 0, page.Width, page.Height);
                regionsSent++;
            }
        }
    }

    unsafe PageLayout PagesHeld()
    {
        // A failed native call leaves -1 for a first page and 0 for a count, and no core gives
        // PageLayout.None.
        if (live == 0) return PageLayout.None;
        int blockPages;
        if (EntityNative.BlockAtlasPages(live, &blockPages) != 1) blockPages = -1;
        int entityFirst, entityCount;
        if (EntityNative.AuxAtlasPages(live, AuxAtlasMaterials.EntitySlot, &entityFirst, &entityCount) != 1)
        {
            entityFirst = -1;
            entityCount = 0;
        }
        int itemFirst, itemCount;
        if (EntityNative.AuxAtlasPages(live, AuxAtlasMaterials.ItemSlot, &itemFirst, &itemCount) != 1)
        {
            itemFirst = -1;
            itemCount = 0;
        }
        return new PageLayout(blockPages, entityFirst, entityCount, itemFirst, itemCount);
    }

    void ForgetMeshPages()
    {
        foreach (Tracked state in tracked.Values)
        {
            // A null MeshRef makes FollowMesh treat the next reference it sees as changed.
            state.MeshRef = null;
        }
        itemMeshSent.Clear();
        fallingSent.Clear();
    }

    /// <summary>Sends an atlas whose pages have changed, once it has been left alone for
    /// <see cref="AtlasLatestMs"/>.</summary>
    bool SendIfStale(SentAtlas sent, List<LoadedTexture> pages, SetAtlasCall send, long now)
    {
        // An atlas is stale when its page count differs, when it was reserved but sharing is no
        // longer ready, when any page's texture id differs, or when a page was marked written
        // whole.
        if (pages.Count == 0) return false;
        bool stale = pages.Count != sent.PagesSent || (sent.Reserved && !share.Ready);
        for (int i = 0; i < pages.Count && !stale; i++)
        {
            stale = i >= sent.TextureIds.Length || sent.TextureIds[i] != pages[i].TextureId
                || wholePagesWritten.Contains(pages[i].TextureId);
        }
        // The first time an atlas is found stale is recorded. The first send goes at once. Later
        // ones wait AtlasLatestMs from that time: stale at 10,000 means sent at 12,000 or after.
        if (stale && sent.DirtySinceMs < 0) sent.DirtySinceMs = now;
        if (sent.DirtySinceMs < 0) return false;
        if (sent.PagesSent > 0 && now - sent.DirtySinceMs < AtlasLatestMs) return false;
        return SendAtlas(sent, pages, send);
    }

    /// <summary>Reserves the atlas's layers in the shared array where sharing is ready, or hands
    /// its pixels to the core otherwise. False where its pages differ in size.</summary>
    unsafe bool SendAtlas(SentAtlas sent, List<LoadedTexture> pages, SetAtlasCall send)
    {
        // Every page must match the first page's size, or nothing is sent and the atlas stays
        // stale. A 4096×4096 page needs 67,108,864 bytes.
        int width = pages[0].Width;
        int height = pages[0].Height;
        int bytes = width * height * 4;
        for (int i = 1; i < pages.Count; i++)
        {
            if (pages[i].Width != width || pages[i].Height != height) return false;
        }
        if (share.Ready)
        {
            // With sharing ready, only null pixel pointers go across, which reserves the layers;
            // the pixels themselves are copied on the card.
            byte** none = stackalloc byte*[pages.Count];
            int[] reservedIds = new int[pages.Count];
            for (int i = 0; i < pages.Count; i++)
            {
                none[i] = null;
                reservedIds[i] = pages[i].TextureId;
            }
            send(live, width, height, pages.Count, none);
            if (sent.PagesSent != pages.Count)
            {
                api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}{sent.What} atlas:"
                    + $" {pages.Count} layers reserved in the shared array, {width}x{height}. Its pixels never cross."));
            }
            sent.PagesSent = pages.Count;
            sent.TextureIds = reservedIds;
            sent.DirtySinceMs = -1;
            sent.Reserved = true;
            return true;
        }
        // The pinned buffers are reused while the page count and size stay the same. The count is
        // checked first, so an empty set never reads Pixels[0].
        if (sent.Pixels.Length != pages.Count || sent.Pixels[0].Length != bytes)
        {
            sent.Pixels = new byte[pages.Count][];
            for (int i = 0; i < pages.Count; i++)
            {
                sent.Pixels[i] = GC.AllocateUninitializedArray<byte>(bytes, pinned: true);
            }
        }
        byte** pixels = stackalloc byte*[pages.Count];
        int[] textureIds = new int[pages.Count];
        for (int i = 0; i < pages.Count; i++)
        {
            RtxSeams.ReadTexturePixels(pages[i].TextureId, sent.Pixels[i]);
            // The arrays were allocated pinned, so these raw pointers stay valid during the call.
            pixels[i] = (byte*)Unsafe.AsPointer(ref MemoryMarshal.GetArrayDataReference(sent.Pixels[i]));
            textureIds[i] = pages[i].TextureId;
        }
        send(live, width, height, pages.Count, pixels);
        if (sent.PagesSent != pages.Count || sent.Reserved)
        {
            api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}{sent.What} atlas handed to"
                + $" the native core: {width}x{height} x {pages.Count} pages"
                + $"{(sent.Reserved ? ", as pixels now the sharing has ended" : "")}."));
        }
        sent.PagesSent = pages.Count;
        sent.TextureIds = textureIds;
        sent.DirtySinceMs = -1;
        sent.Reserved = false;
        return true;
    }

    #endregion

    void OnEntityDespawn(Entity entity, EntityDespawnData reason)
    {
        // Only tracked entities are handled. The handle is refreshed, because this runs outside
        // the frame.
        if (stopped || !tracked.Remove(entity.EntityId)) return;
        if ((live = handle()) == 0) return;
        try
        {
            // Removes the entity's own mesh and every derived one. Held item and falling block ids
            // are removed through their own paths.
            EntityNative.Remove(live, entity.EntityId);
            EntityNative.Remove(live, HeadlessId(entity.EntityId));
            EntityNative.Remove(live, ArmsId(entity.EntityId));
            EntityNative.Remove(live, HeadId(entity.EntityId));
            EntityNative.Remove(live, ArmlessId(entity.EntityId));
            EntityNative.Remove(live, LampId(entity.EntityId));
            EntityNative.Remove(live, DarkId(entity.EntityId));
            EntityNative.Remove(live, SeenLampId(entity.EntityId));
            EntityNative.Remove(live, WaterMaskId(entity.EntityId));
        }
        catch (EntryPointNotFoundException)
        {
        }
    }

    /// <summary>
    /// Clears only this side's records; the atlases forget what was sent, so the next world sends
    /// them again.
    /// </summary>
    void OnLeaveWorld()
    {
        tracked.Clear();
        itemMeshSent.Clear();
        itemsGone.Clear();
        overhaulPosed.Clear();
        overhaulPosedBefore.Clear();
        posesSent = false;
        entityAtlas.Forget();
        itemAtlas.Forget();
    }

    // The game's own assemblies; a TesselateShape declared anywhere else is a mod's.
    static readonly HashSet<string> GameAssemblies = new(StringComparer.Ordinal)
    {
        typeof(EntityShapeRenderer).Assembly.GetName().Name ?? "VSEssentials",
        "VSSurvivalMod",
        "VSCreativeMod",
    };

    /// <summary>
    /// Three milliseconds in Stopwatch ticks: 30,000 at a frequency of 10,000,000.
    /// </summary>
    static readonly long MeshAskBudgetTicks = Stopwatch.Frequency * 3 / 1000;

    // EntityShapeRenderer's mesh reference of what it last drew.
    static readonly FieldInfo MeshRefField = typeof(EntityShapeRenderer)
        .GetField("meshRefOpaque", BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>EntityPlayerShapeRenderer's mesh reference for third person.</summary>
    static readonly FieldInfo ThirdPersonMeshRefField = typeof(EntityPlayerShapeRenderer)
        .GetField("thirdPersonMeshRef", BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>EntityShapeRenderer's player field.</summary>
    static readonly FieldInfo RendererPlayerField = typeof(EntityShapeRenderer)
        .GetField("player", BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>
    /// What one atlas last sent. A PagesSent of 0 means never sent, a DirtySinceMs of -1 means not
    /// stale, and Reserved means the last send was a reservation. Forget keeps the pixel buffers.
    /// </summary>
    sealed class SentAtlas
    {
        public readonly string What;
        public int PagesSent;
        public int[] TextureIds = Array.Empty<int>();
        public byte[][] Pixels = Array.Empty<byte[]>();
        public long DirtySinceMs = -1;
        public bool Reserved;

        public SentAtlas(string what) => What = what;

        public void Forget()
        {
            PagesSent = 0;
            TextureIds = Array.Empty<int>();
            DirtySinceMs = -1;
            Reserved = false;
        }
    }

    /// <summary>
    /// Per-entity mesh state for FollowMesh and OnMesh. TesselatedMs starts at half of
    /// long.MinValue, so the first interval checks pass without overflow.
    /// </summary>
    sealed class Tracked
    {
        public object MeshRef;
        public bool Pending;
        public bool HasMesh;
        public bool HasHeadless;
        public bool HasArms;
        public bool HasHead;
        public bool HasArmless;
        public bool HasLamp;
        public bool HasWaterMask;
        public MeshData LampMesh;
        public int LampJoint;
        public double ProbePlace;
        public float ProbeJoints;
        public bool HandBackFreshness;
        public bool UseGameMesh;
        public int Redraws;
        public long TesselatedMs = long.MinValue / 2;
    }

    readonly record struct PageLayout(int BlockPages, int EntityFirst, int EntityCount, int ItemFirst, int ItemCount)
    {
        /// <summary>
        /// A block page count of -1 makes any reported layout with positive block pages compare as
        /// different.
        /// </summary>
        public static readonly PageLayout None = new(-1, -1, 0, -1, 0);
    }

    /// <summary>
    /// The shape shared by the native SetAtlas and SetItemAtlas calls. A null page pointer means
    /// the layer is reserved without pixels.
    /// </summary>
    unsafe delegate int SetAtlasCall(nint live, int width, int height, int pageCount, byte** pages);
}
