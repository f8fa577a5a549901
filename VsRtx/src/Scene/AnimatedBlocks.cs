/*
 * Keeps clones of the skinned meshes the game uploads, and each frame turns the animated-block
 * renderers the recorder does not trace into entries the engine can pose. OnMeshUploaded stores
 * one clone per mesh ref, bounded by an optional ceiling and, under memory pressure, by a tighter
 * limit; the oldest copies are let go first. Collect walks the game's Opaque and OIT renderer
 * lists, sends each instance's mesh once through its callback, and builds a camera-relative model
 * matrix with joint matrices. An instance that stops being drawn is held at its last pose until it
 * expires or OnChunkMeshes reports its chunk; its id then goes into Forgotten.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using VsRtx.Engine;
using static VsRtx.Engine.RtxSeams;
using ClientGame = Vintagestory.Client.NoObf.ClientMain;

namespace VsRtx.Scene;

/// <summary>
/// The blocks that move while it is being drawn: moving blocks, butterflies, birds on ledges, block
/// animations such as the wavering of foliage. The game draws one of these itself, in an extra room of
/// bytes of its own that the engine cannot reach through the indices in the mesh data there.
/// </summary>
/// <remarks>
/// The mesh the game uploads for one is already that shape at the frame it is animating: it changes
/// only when something else about the entity does, and when it does the event fires again.
/// </remarks>
sealed class AnimatedBlocks
{
    const string LogPrefix = "[vspt] ";
    /// <summary>
    /// Share of total available memory subtracted from the runtime's high-load threshold to decide
    /// when memory counts as pressed. With 16 GB available, the margin is about 0.32 GB below the
    /// threshold.
    /// </summary>
    const double MemoryNearShare = 0.02;
    /// <summary>
    /// Minimum gap between two Tidy passes, measured with Environment.TickCount64.
    /// </summary>
    const long TidyIntervalMs = 1000;

    /// <summary>
    /// The floor beneath the share bytes may take of the memory the engine gets to keep when the system
    /// is under pressure. Below this is already a problem for the game, so it is accepted rather than
    /// being traded away.
    /// </summary>
    const long PressedFloorBytes = 64 * 1024 * 1024;

    /// <summary>
    /// How long an instance keeps what it had when it stops drawing, in case it is back: an ostrich
    /// turning its head is not dying.
    /// </summary>
    const int HeldAfterChunkFrames = 3;

    /// <summary>The most it is held for, if it never comes back.</summary>
    const int HeldAtMostFrames = 180;

    /// <summary>
    /// A position in a chunk is held here as the dimension times this, then the height within the
    /// dimension, which is how the rest of the game writes it on the wire: the dimension's blocks all
    /// fit below, so no height within one reaches it.
    /// </summary>
    const int DimensionStride = 32 * 1024;

    /// <summary>
    /// Edge length of a chunk in blocks, used to test whether a held block lies inside a chunk that
    /// has just been sent.
    /// </summary>
    const int ChunkSize = 32;

    /// <summary>
    /// Read by reflection because the field is not public. It is null if the field does not exist,
    /// and Collect then logs once and stops.
    /// </summary>
    static readonly FieldInfo? PositionField = typeof(AnimatableRenderer).GetField("pos", BindingFlags.Instance | BindingFlags.NonPublic);
    static readonly FieldInfo? AnimatorField = typeof(AnimatableRenderer).GetField("animator", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>The most mesh copies the engine keeps, whatever the memory says: -1 for no limit.</summary>
    static readonly long CeilingBytes = double.TryParse(Environment.GetEnvironmentVariable("VS_RTX_LIVE_MESH_COPIES_MB"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var _limitMb) && _limitMb >= 0
        ? (long)(_limitMb * 1024 * 1024)
        : long.MaxValue;

    /// <summary>
    /// Used for the world, to reach the game's renderer lists, and for the logger.
    /// </summary>
    readonly ICoreClientAPI api;

    // Copies of what the game sends, for the renderers the recorder does not trace. One of these per
    // MultiTextureMeshRef, held weakly: the game disposes the mesh and this is gone with it, the same as
    // the geometry is in the engine.
    readonly ConditionalWeakTable<MultiTextureMeshRef, Copy> meshes = new();

    // The instances it is tracking, and whether the game drew them this frame.
    readonly Dictionary<AnimatableRenderer, Tracked> tracked = new();
    /// <summary>
    /// Scratch list reused each frame, so that entries can be removed from tracked outside the loop
    /// that enumerates it.
    /// </summary>
    readonly List<AnimatableRenderer> gone = new();
    /// <summary>
    /// Every copy in upload order, oldest first, which is the order LetOldestGo frees them. Entries
    /// whose copy is already dropped stay until Tidy or LetOldestGo removes them.
    /// </summary>
    readonly List<(WeakReference<MultiTextureMeshRef> mesh, Copy copy)> kept = new();
    /// <summary>
    /// Counts up, and NextId turns each value into a distinct id.
    /// </summary>
    long nextId;
    /// <summary>
    /// Starts far in the past, so the first Tidy runs at once; halving it keeps now minus this from
    /// overflowing.
    /// </summary>
    long tidyMs = long.MinValue / 2;
    /// <summary>
    /// Running total of the estimated bytes of live copies. Only OnMeshUploaded adds to it and only
    /// Drop subtracts from it.
    /// </summary>
    long capturedBytes;
    /// <summary>
    /// Incremented once per Collect; every held expiry is measured in these frames.
    /// </summary>
    int frame;

    /// <summary>
    /// Result of the last Tidy, which tightens the limit in OnMeshUploaded.
    /// </summary>
    bool pressed;
    /// <summary>
    /// These flags make each warning appear at most once per instance of the class.
    /// </summary>
    bool letGoLogged;
    bool fieldsMissingLogged;

    /// <summary>
    /// What the seam has sent for chunks, and what it had drawn when those chunks stop drawing. Those
    /// chunks come back to an animated block, so its record of them ends and it is sent again the one
    /// time the game draws it, which is when it is back.
    /// </summary>
    readonly List<Held> held = new();

    /// <summary>
    /// The instances that have left the world for good, whose copies can be let go along with their
    /// geometry: set fresh each frame, as a list rather than an event because the engine is a plain
    /// object with nothing to subscribe to on this side.
    /// </summary>
    public List<long> Forgotten { get; } = [];

    /// <summary>
    /// Subscribes to static events on RtxSeams, which keep this object reachable until Stop removes
    /// the handlers.
    /// </summary>
    public AnimatedBlocks(ICoreClientAPI api)
    {
        this.api = api;
        MeshUploaded += OnMeshUploaded;
        ChunkMeshes += OnChunkMeshes;
    }

    public void Stop()
    {
        MeshUploaded -= OnMeshUploaded;
        ChunkMeshes -= OnChunkMeshes;
    }

    /// <summary>
    /// A chunk of the world has been sent. One that begins where an animated block is standing is being
    /// drawn again for the first time, so the record of it goes and the block is sent once afresh.
    /// </summary>
    void OnChunkMeshes(int originX, int originY, int originZ, int dimension, bool edge, ushort[] rainHeights, ReadOnlySpan<RtxChunkPart> parts)
    {
        // Only held instances are checked, so a chunk arriving with nothing held does no work.
        foreach (var h in held)
        {
            // An instance already matched keeps its earlier, shorter deadline. Matching is by
            // dimension first, because heights are compared within a dimension.
            if (h.ChunkSeen || h.Block.dimension != dimension)
                continue;
            var dx = h.Block.X - originX;
            // Each axis is half-open: with originX 64, block X 95 gives dx 31 and is inside, while
            // 96 gives dx 32 and is outside.
            if (dx < 0 || dx >= ChunkSize)
                continue;
            var dy = h.Block.Y - originY;
            if (dy < 0 || dy >= ChunkSize)
                continue;
            var dz = h.Block.Z - originZ;
            if (dz < 0 || dz >= ChunkSize)
                continue;
            // Within range, and unsure of its height: the mesh that puts it back may be this one or a
            // later one of the same chunk, so what it had is kept for one more frame than that.
            h.ChunkSeen = true;
            // Min keeps an earlier deadline. Held at frame 10 with Until 190 and matched at frame
            // 50, Until becomes 53, so it is still drawn on frames 50 to 52.
            h.Until = Math.Min(h.Until, frame + HeldAfterChunkFrames);
        }
    }

    #region Counters this frame

    /// <summary>
    /// Posed, Seen, Animating and WithMesh are reset by every Collect. Captured is never reset and
    /// counts every copy ever taken.
    /// </summary>
    public int Posed { get; private set; }
    public int Captured { get; private set; }
    public int Seen { get; private set; }
    public int Animating { get; private set; }
    public int WithMesh { get; private set; }

    /// <summary>The mesh data the game has uploaded for the given mesh ref, if it is still there.</summary>
    internal bool TryGetUploaded(MultiTextureMeshRef meshRef, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out MeshData mesh)
    {
        // A copy that has been let go has Data null, so it reads as absent even if the table entry
        // were still there.
        mesh = meshes.TryGetValue(meshRef, out var copy) ? copy.Data : null;
        return mesh is not null;
    }

    #endregion

    #region Keeping what the game uploads

    /// <summary>
    /// Runs for every upload the seam reports; only meshes with per-vertex custom ints are kept.
    /// </summary>
    void OnMeshUploaded(MultiTextureMeshRef meshRef, MeshData data)
    {
        // These always carry a bone index and a skinning weight per vertex: the animation runs on the
        // graphics card and the game's own compositing reads the index here. A mesh without any is drawn
        // from the mesh itself, and is not given to the engine here.
        if (data.CustomInts?.Values is null || data.VerticesCount <= 0
            || data.CustomInts.Count < data.VerticesCount || data.CustomInts.Count % data.VerticesCount != 0)
        {
            // The count must be a positive whole multiple of the vertices: 100 vertices with 400
            // ints passes at four per vertex, while 150 ints is rejected.
            return;
        }
        // The game's vertex, forty bytes, and its index. An estimate, because it is a copy of the
        // game's data that has to be looked at in order to sum it.
        var bytes = (long)data.VerticesCount * 40 + (long)data.IndicesCount * 4;

        // Tidy runs first, so copies freed by it and the current pressure state count before the
        // limit is worked out.
        Tidy();
        // Whatever is actually there is what is kept somewhere: the most the game's memory allows out of
        // all of it, and never less than the floor beneath which this is already a problem for the game.
        // So raising it is the player's decision, which is the only decision that can be made.
        var limit = pressed ? Math.Min(CeilingBytes, Math.Max(capturedBytes, PressedFloorBytes)) : CeilingBytes;
        // Under pressure the limit is the current total, never below the 64 MB floor, and never
        // above the ceiling. With 100 MB held and a new 1 MB mesh, 1 MB of the oldest is freed;
        // with 10 MB held, the limit is 64 MB.
        if (capturedBytes + bytes > limit)
            LetOldestGo(capturedBytes + bytes - limit);

        // A re-upload of the same mesh ref replaces its old copy. The old entry in kept is left
        // with Data null, to be skipped and pruned later.
        if (meshes.TryGetValue(meshRef, out var old))
            Drop(meshRef, old);
        capturedBytes += bytes;
        Captured++;
        KeptCount++;
        // The data is cloned because the game keeps its own MeshData. A mesh of 100 vertices and
        // 300 indices counts 4000 + 1200 = 5200 bytes.
        var copy = new Copy { Data = data.Clone(), Bytes = bytes };
        meshes.AddOrUpdate(meshRef, copy);
        kept.Add((new WeakReference<MultiTextureMeshRef>(meshRef), copy));
    }

    /// <summary>Mesh copies held.</summary>
    internal int KeptCount { get; private set; }

    /// <summary>Mesh copies taken, and the megabytes they add up to.</summary>
    internal double KeptMegabytes => capturedBytes / (1024 * 1024.0);

    /// <summary>How often room was made by letting the oldest go, and how often a copy was let go
    /// because its renderer is traced.</summary>
    internal int LetGoForRoom { get; private set; }
    /// <summary>
    /// Both counters grow over the object's lifetime and are never reset.
    /// </summary>
    internal int LetGoTraced { get; private set; }

    /// <summary>
    /// Once a second at most: lets go of the copies of traced renderers and of meshes the game has
    /// disposed, and looks at whether the system's memory is close to the line of pressure.
    /// </summary>
    void Tidy()
    {
        var now = Environment.TickCount64;
        // Returns without work when called again within a second, so both OnMeshUploaded and
        // Collect can call it freely.
        if (now - tidyMs < TidyIntervalMs)
            return;
        tidyMs = now;
        // Traced copies are dropped before the sweep below, so the sweep removes their kept
        // entries in the same pass.
        LetTracedGo();
        kept.RemoveAll(k =>
        {
            // Already let go by Drop elsewhere, so only the list entry remains to remove.
            if (k.copy.Data is null)
                return true;
            if (k.mesh.TryGetTarget(out var meshRef) && !meshRef.Disposed)
                return false;
            // meshRef is null when the weak reference has died. Drop then skips the table, whose
            // entry went with the key.
            Drop(meshRef, k.copy);
            return true;
        });
        // Pressed once the load is within a small share of all memory below the line past which the
        // runtime starts collecting hard.
        var info = GC.GetGCMemoryInfo();
        // Index is zero until the runtime has recorded a collection, and then nothing counts as
        // pressed. Zero totals or thresholds also leave it unpressed.
        pressed = info.Index > 0 && info.TotalAvailableMemoryBytes > 0 && info.HighMemoryLoadThresholdBytes > 0
            && info.MemoryLoadBytes >= info.HighMemoryLoadThresholdBytes - (long)(info.TotalAvailableMemoryBytes * MemoryNearShare);
    }

    /// <summary>The copies of renderers the recorder traces are not needed here.</summary>
    void LetTracedGo()
    {
        foreach (var renderer in Renderers(traced: true))
        {
            // Only the opaque mesh ref is looked up, since copies are keyed by it.
            var meshRef = renderer.mtmeshrefOpaque;
            if (meshRef is null || !meshes.TryGetValue(meshRef, out var copy))
                continue;
            Drop(meshRef, copy);
            LetGoTraced++;
        }
    }

    /// <summary>Lets the oldest copies go until at least the given number of bytes is free.</summary>
    void LetOldestGo(long bytes)
    {
        long freed = 0;
        var count = 0;
        // Walks from the front until enough is freed or the list ends, so freed can fall short of
        // the request when little is held.
        for (; count < kept.Count && freed < bytes; count++)
        {
            var (mesh, copy) = kept[count];
            // Entries already dropped free nothing, but they are still inside the removed prefix.
            if (copy.Data is null)
                continue;
            freed += copy.Bytes;
            // A mesh ref that has died is passed as null; Drop still clears the copy and its byte
            // count.
            Drop(mesh.TryGetTarget(out var meshRef) ? meshRef : null, copy);
            LetGoForRoom++;
        }
        // Removes exactly the walked prefix, in one shift rather than one per entry.
        kept.RemoveRange(0, count);

        // Returns silently when nothing was freed, so the one warning is kept for a real eviction.
        if (letGoLogged || freed <= 0)
            return;
        letGoLogged = true;
        // Being pressed is reported as the reason even when the ceiling also applied.
        var reason = pressed
            ? "the system's memory is near the line where the runtime stops the game for full collections"
            : $"they reached the {CeilingBytes / (1024 * 1024.0):0.##} MB ceiling VS_RTX_LIVE_MESH_COPIES_MB sets";
        api.Logger.Warning(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{LogPrefix}Mesh copies: the oldest are let go to keep new ones ({KeptMegabytes:0.0} MB in {KeptCount} copies): {reason}. " +
            $"An entity whose copy has gone is asked for again when it is next needed. Logged once."));
    }

    /// <summary>Forgets a copy, and its mesh ref if it still has one.</summary>
    void Drop(MultiTextureMeshRef? meshRef, Copy copy)
    {
        // Removing from the table makes TryGetUploaded miss, so Collect asks again only if a new
        // upload arrives.
        if (meshRef is not null)
            meshes.Remove(meshRef);
        // Makes Drop idempotent: a second call for the same copy changes neither the total nor the
        // count.
        if (copy.Data is null)
            return;
        copy.Data = null;
        capturedBytes -= copy.Bytes;
        KeptCount--;
    }

    #endregion

    #region The list that goes to the scene

    /// <summary>
    /// Fills into with this frame's entries and Forgotten with the ids that end. sendMesh receives
    /// an instance id and its mesh, and returns whether it took them; if it refuses, the instance
    /// is tried again on a later frame.
    /// </summary>
    public void Collect(Vec3d camera, double radius, Func<long, MeshData, bool> sendMesh, List<Entry> into)
    {
        // Captured is left out on purpose, because it counts over the whole lifetime.
        Posed = Seen = Animating = WithMesh = 0;
        Forgotten.Clear();
        frame++;
        // Tidy runs before enumeration so traced copies and disposed meshes are gone before they
        // are looked up.
        Tidy();

        // From the game's own registrations rather than a hook on its creation, because that is not
        // touched from here and two renderers can have the very same mesh data to draw.
        foreach (var renderer in Renderers(traced: false))
        {
            Seen++;
            // Not in this frame's list: the game is not drawing it, and the one drawn alongside it
            // elsewhere is the one there.
            if (!renderer.ShouldRender)
                continue;
            var meshRef = renderer.mtmeshrefOpaque;
            if (meshRef is null || meshRef.Disposed)
                continue;
            Animating++;
            // WithMesh counts only renderers whose upload is still held, whether or not it has
            // been sent.
            WithMesh += TryGetUploaded(meshRef, out _) ? 1 : 0;

            // Both reflected fields are needed together; if either is missing or has an unexpected
            // type, no renderer can be posed.
            if (PositionField?.GetValue(renderer) is not Vec3d position || AnimatorField?.GetValue(renderer) is not AnimatorBase animator)
            {
                if (!fieldsMissingLogged)
                {
                    fieldsMissingLogged = true;
                    api.Logger.Warning(LogPrefix + "AnimatableRenderer does not have the fields this game version was expected to have, so " +
                        "animated blocks are not ray traced.");
                }
                // Leaves Collect entirely, so nothing after this loop runs this frame.
                return;
            }

            var relativeX = position.X - camera.X;
            var relativeY = position.Y - camera.Y;
            var relativeZ = position.Z - camera.Z;
            // Compared squared, so no square root is needed. With radius 64, a block at offset
            // (40, 0, 50) has 4100 > 4096 and is skipped.
            if (relativeX * relativeX + relativeY * relativeY + relativeZ * relativeZ > radius * radius)
                continue;

            // An id is given once per renderer object and reused on every frame that renderer
            // stays tracked.
            if (!tracked.TryGetValue(renderer, out var entry))
                tracked[renderer] = entry = new Tracked { Id = NextId() };
            // Posed is per renderer and cleared after the loop, so this skips a renderer reached
            // twice in one frame, such as one listed in both the Opaque and OIT stages.
            if (entry.Posed)
            {
                // A second entity built from the very same mesh data: one instance, drawn twice at two
                // places. Recorded again would send the mesh a second time and pose two entries onto
                // that one instance, one of which would be where the other should be.
                continue;
            }

            if (!entry.HasMesh)
            {
                // The mesh is sent only once per tracked instance; the joints change every frame,
                // the mesh does not.
                if (!TryGetUploaded(meshRef, out var mesh) || !sendMesh(entry.Id, mesh))
                    continue;
                entry.HasMesh = true;
            }

            // The position the game draws it at: a block entity's block translated to the camera, then
            // its own scale and rotation about the middle of its base.
            var model = new float[16];
            Mat4f.Identity(model);
            // Mat4f post-multiplies, so the last call listed acts on the vertex first. The vertex
            // is shifted by half a block, rotated, scaled, shifted back, then placed relative to
            // the camera.
            Mat4f.Translate(model, model, (float)relativeX, (float)relativeY, (float)relativeZ);
            // A custom transform of exactly 16 floats replaces the default scale and rotation
            // entirely; any other length falls back to them.
            if (renderer.CustomTransform is { Length: 16 } custom)
            {
                Mat4f.Multiply(model, model, custom);
            }
            else
            {
                Mat4f.Translate(model, model, 0.5f, 0, 0.5f);
                Mat4f.Scale(model, model, renderer.ScaleX, renderer.ScaleY, renderer.ScaleZ);
                Mat4f.RotateY(model, model, (renderer.rotationDeg?.Y ?? 0) * GameMath.DEG2RAD);
                Mat4f.Translate(model, model, -0.5f, 0, -0.5f);
            }

            // The renderer's own copy, not the animator's array: that one is the game's, is refilled on
            // the next frame, and one entry in the list is not guaranteed to have been taken into a
            // stream before the next entry is looked at.
            var given = new Entry(entry.Id, model, animator.Matrices, animator.MaxJointId);
            // Model is a fresh array every frame, so nothing later in this method writes into an
            // entry already handed out.
            into.Add(given);
            entry.Posed = true;
            Posed++;
            // Held for when the game stops drawing it: henceforth at the same place, so that when it no
            // longer is it goes on where it was instead of leaving a hole in the scene.
            entry.Last = given with { Joints = (float[])animator.Matrices?.Clone()! };
            entry.LastCamera.Set(camera);
            // Floor rather than truncation keeps negative coordinates in the right block: -0.5
            // gives -1, not 0.
            entry.Block.Set((int)Math.Floor(position.X), (int)Math.Floor(position.Y), (int)Math.Floor(position.Z));
            // The height within the dimension is all the block holds, and it carries the dimension
            // beside it: a chunk is claimed by this pair, or a chunk of a lower dimension overlapping
            // this one would claim what is drawn in one above.
            entry.Block.dimension = (int)Math.Floor(position.Y) / DimensionStride;
            // For Y = 32768 + 100, dimension is 1 and the height becomes 100, which matches how
            // OnChunkMeshes compares heights within a dimension.
            entry.Block.Y %= DimensionStride;
            // A live instance now stands on this block, so any held instance recorded there ends
            // and is forgotten.
            DropHeldAt(entry.Block);
        }

        // An instance the game is no longer drawing: gone if it was not drawn at all, or if the record of
        // it is from before a reload and this is a new client game.
        gone.Clear();
        foreach (var (renderer, entry) in tracked)
        {
            if (!entry.Posed)
                gone.Add(renderer);
            // Reset here, so that the next Collect starts with every tracked instance not yet
            // posed.
            entry.Posed = false;
        }
        foreach (var renderer in gone)
        {
            // An instance whose mesh was never sent has nothing in the engine to hold or forget.
            if (!tracked.Remove(renderer, out var entry) || !entry.HasMesh)
                continue;
            // Nothing to be the same as a moment later if there is nothing of it to hand on again.
            if (entry.Last is { } last)
            {
                // Holds at most HeldAtMostFrames frames; OnChunkMeshes can shorten that to a few
                // frames.
                held.Add(new Held
                {
                    Id = entry.Id,
                    Last = last,
                    Camera = entry.LastCamera,
                    Block = entry.Block,
                    Until = frame + HeldAtMostFrames,
                });
            }
            else
            {
                Forgotten.Add(entry.Id);
            }
        }

        // What has not yet been told otherwise, at the same place it was before: see Held.
        for (var i = held.Count - 1; i >= 0; i--)
        {
            var h = held[i];
            // Expiry is checked before drawing, so a held instance is not drawn on its Until
            // frame.
            if (frame >= h.Until)
            {
                Forgotten.Add(h.Id);
                held.RemoveAt(i);
                continue;
            }
            // Its place in the world as the world is now: what it was posed at, carried along as the
            // player has since moved, so that when the game stops drawing it where it was is where it
            // still is.
            var model = (float[])h.Last.Model.Clone();
            // Columns 12 to 14 hold the translation. Posed with camera X at 100 and now at 103, X
            // moves by -3 and stays at the same world place.
            model[12] += (float)(h.Camera.X - camera.X);
            model[13] += (float)(h.Camera.Y - camera.Y);
            model[14] += (float)(h.Camera.Z - camera.Z);
            into.Add(h.Last with { Model = model });
        }
    }

    /// <summary>
    /// The chunks have been sent for a position: held no longer, as the game's own record now is. Looked
    /// for on the dimension as well, for the reason given where this position is written down.
    /// </summary>
    void DropHeldAt(BlockPos block)
    {
        // Every held instance on the same block and dimension ends, backwards for safe removal.
        for (var i = held.Count - 1; i >= 0; i--)
        {
            if (!held[i].Block.Equals(block))
                continue;
            Forgotten.Add(held[i].Id);
            held.RemoveAt(i);
        }
    }

    /// <summary>
    /// Ids count down from a fixed negative base, one per new tracked instance of this object, and
    /// are never reused.
    /// </summary>
    long NextId() => -3298534883328L - nextId++;

    #endregion

    /// <summary>The animated renderers the game is drawing, those the recorder traces or those it does not.</summary>
    IEnumerable<AnimatableRenderer> Renderers(bool traced)
    {
        // A world of another type, or no renderer table, yields nothing.
        if (api.World is not ClientGame game || game.eventManager?.renderersByStage is not { } byStage)
            yield break;

        foreach (var stage in new[] { EnumRenderStage.Opaque, EnumRenderStage.OIT })
        {
            // Stage values beyond the table's length are treated as empty.
            var handlers = (int)stage < byStage.Length ? byStage[(int)stage] : null;
            if (handlers is null)
                continue;
            // Lazy: the count is read again on each step, because the list can change while this
            // iterator is suspended.
            for (var i = 0; i < handlers.Count; i++)
            {
                // The list is written to as it is drawn.
                if (i >= handlers.Count)
                    break;
                // The same test serves both callers: Tidy asks for traced renderers, Collect for
                // untraced ones.
                if (handlers[i]?.Renderer is AnimatableRenderer renderer && Recorder.Traces(renderer) == traced)
                    yield return renderer;
            }
        }
    }

    #region Bookkeeping of what the game has uploaded

    sealed class Copy
    {
        /// <summary>Null once this copy has been let go.</summary>
        public MeshData? Data;
        /// <summary>
        /// The estimate taken at upload, subtracted exactly once when the copy is dropped.
        /// </summary>
        public required long Bytes;
    }

    /// <summary>An instance the game draws, and what was given out of it.</summary>
    sealed class Tracked
    {
        /// <summary>
        /// HasMesh is set once the mesh is sent. Posed marks that the instance was drawn this frame
        /// and is cleared after each Collect.
        /// </summary>
        public long Id;
        public bool HasMesh;
        public bool Posed;

        /// <summary>
        /// How it was posed at the last frame it was drawn, and where that frame was from: what is kept
        /// when the game stops drawing it, so that it goes on where it was instead of leaving a hole in
        /// the scene. Null if it never got as far as being given out.
        /// </summary>
        public Entry? Last;
        /// <summary>
        /// Camera at the frame of Last, used to carry the held model along as the camera moves.
        /// </summary>
        public Vec3d LastCamera = new();
        /// <summary>
        /// Floored block with Y within its dimension and the dimension beside it, as set in
        /// Collect.
        /// </summary>
        public BlockPos Block = new(0, 0, 0);
    }

    #endregion

    #region Instances the game has stopped drawing

    /// <summary>
    /// What an instance had been given, asked for again when a chunk of the world is sent over the top of
    /// its position: the game's record of what it was is ended there, and the instance is sent afresh the
    /// one time the game draws it, which is when it is back. The block is both the position and the
    /// dimension, which is what a chunk is claimed by.
    /// </summary>
    sealed class Held
    {
        /// <summary>
        /// The id that goes into Forgotten when the hold ends.
        /// </summary>
        public required long Id;
        public required Entry Last;
        /// <summary>
        /// Camera at the pose time, subtracted from the current camera each frame to shift the
        /// translation.
        /// </summary>
        public required Vec3d Camera;
        public required BlockPos Block;
        /// <summary>
        /// First frame on which it is no longer drawn; only ever lowered after creation.
        /// </summary>
        public required int Until;

        /// <summary>
        /// A chunk in range has been sent since: it may be the one redrawn in place of this block, or
        /// another of the same chunk's parts a later one of them is, so the record is ended one
        /// time only when this turns out to be the last.
        /// </summary>
        public bool ChunkSeen;
    }

    #endregion

    /// <summary>
    /// One instance to be drawn where the game drew it: what its joints are posed to in its own space,
    /// and where that is within the world. The joints are the same array the game's own skinned animator
    /// is posed by. Used as an ordinary record in the collection, which builds one of these per instance
    /// with its id and joint count in place and keeps the rest as it is.
    /// </summary>
    internal readonly record struct Entry(long Id, float[] Model, float[] Joints, int JointCount);
}
