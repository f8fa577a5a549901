/*
 * Each frame, Collect walks the renderers the game runs in its opaque and order-independent stages
 * and keeps only the six kinds it knows. It reads their non-public state through fields and
 * methods looked up once by name, and for each tracked part it sends the sink a mesh plus a pose
 * matrix relative to the camera. Parts are keyed by owner and slot. A part's mesh is sent again
 * only when its stamp changes; the stamp is usually the renderer's own mesh reference. Entries not
 * claimed during a frame are forgotten once the frame ends. Mechanical devices differ: their
 * instanced meshes are copied as they are uploaded, and their poses come from per-device float
 * buffers after a forced rebuild.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;
using VsRtx.Engine;

namespace VsRtx.Scene;

/// <summary>
/// Block entities that draw part of themselves through <see cref="IRenderer.OnRenderFrame"/> rather
/// than through a chunk mesh: the firepit's contents, the forge's work item and coals, mechanical
/// devices, the helve hammer, the quern's upper stone and a support beam's preview. Their meshes are
/// read from the renderers themselves and posed the way each renderer poses them.
/// </summary>
internal sealed class BlockRenderers : IPoseSource
{
    private const string LogPrefix = "[vspt] ";
    /// <summary>
    /// Bytes per device in an instanced float buffer: 20 floats of 4 bytes each, matching
    /// InstanceFloats.
    /// </summary>
    private const int InstanceStride = 80;
    private const int InstanceFloats = 20;
    /// <summary>
    /// Cap on mechanical device poses sent from a single network per frame; it is counted per
    /// MechNetworkRenderer call, not across the whole frame.
    /// </summary>
    private const int MaxInstances = 1024;
    /// <summary>
    /// Ceiling on the bytes of instanced mesh copies kept by OnSingleMeshUploaded; the warning
    /// shifts it right by 20 to print megabytes (32).
    /// </summary>
    private const long CaptureBudgetBytes = 33554432L;

    /// <summary>
    /// Only renderers this close to the camera are read, because each one is a separate reflective read
    /// and, for machinery, a rebuild of its custom floats: leaving the whole world's machinery to be
    /// traced would re-read every block in the network several times a second. An environment variable
    /// (VS_RTX_LIVE_BLOCK_RANGE) sets the radius; old renderers are dropped with their distance rather
    /// than needing notification.
    /// </summary>
    private static readonly double Radius = double.TryParse(Environment.GetEnvironmentVariable("VS_RTX_LIVE_BLOCK_RANGE"),
        NumberStyles.Float, CultureInfo.InvariantCulture, out double configured) && configured > 0 ? configured : 128;

    /// <summary>
    /// Only the exact value "0" turns the feature off; an unset or any other value leaves it on.
    /// </summary>
    private readonly bool enabled = Environment.GetEnvironmentVariable("VS_RTX_LIVE_BLOCK_RENDERERS") != "0";
    private readonly ICoreClientAPI api;
    /// <summary>
    /// Mesh copies keyed by the float buffer they were uploaded with, so MechanicalNetwork can find
    /// the mesh from the buffer it reads; an entry lives only as long as its buffer is reachable.
    /// </summary>
    private readonly ConditionalWeakTable<CustomMeshDataPartFloat, MeshData> instanced = new();
    /// <summary>
    /// One entry per tracked part, holding its sink id, the stamp of the mesh last sent and whether
    /// it was claimed this frame.
    /// </summary>
    private readonly Dictionary<Key, Entry> entries = new();
    /// <summary>
    /// Scratch list reused by Forget, because entries cannot be removed while they are being
    /// enumerated.
    /// </summary>
    private readonly List<Key> gone = new();
    /// <summary>
    /// Renderer types that threw once in Collect; they are skipped for the rest of the session.
    /// </summary>
    private readonly HashSet<Type> broken = new();
    /// <summary>
    /// Tesselated meshes per item or block, built by MeshOf; null results are stored too, so a
    /// stack that failed is not tesselated again.
    /// </summary>
    private readonly Dictionary<long, MeshData> stackMeshes = new();
    /// <summary>
    /// Shared scratch matrix: each pose method fills it and passes it to the sink before the next
    /// pose overwrites it.
    /// </summary>
    private readonly float[] matrix = Mat4f.Create();

    /// <summary>
    /// Resolved on the first Collect, not in the constructor.
    /// </summary>
    private Reflected? fields;
    /// <summary>
    /// Counts down the id space in Track, so every entry gets a distinct id for the session.
    /// </summary>
    private long nextId;
    private bool subscribed;
    private bool loggedFailure;
    // One logged failure is useful. The same failure tesselating block entity after block entity is not, and
    // 100 lines later in the file the only sign of it being that other blocks are missing.
    private bool loggedBudget;
    /// <summary>
    /// Running total of estimated bytes held in instanced; it is checked against CaptureBudgetBytes
    /// before each copy.
    /// </summary>
    private long captured;
    /// <summary>
    /// Device types whose buffer rebuild threw; unlike broken, these leave the rest of their
    /// network traced.
    /// </summary>
    private readonly HashSet<Type> brokenMech = new();
    // Mechanical networks count their placed devices one frame at a time and compare the count with how many
    // float buffers they hold, so a count left from an earlier frame still fills its buffers.
    private static readonly Dictionary<Type, FieldInfo[]> MechCounters = new();

    /// <summary>
    /// Subscribes to uploads only when enabled; subscribed records that, so Stop removes the
    /// handler exactly once.
    /// </summary>
    public BlockRenderers(ICoreClientAPI api)
    {
        this.api = api;
        if (enabled)
        {
            subscribed = true;
            RtxMeshUploads.Uploaded += OnSingleMeshUploaded;
        }
    }

    /// <summary>
    /// Drops the upload handler and all tracked state; the sink is not told to forget the ids.
    /// </summary>
    public void Stop()
    {
        if (subscribed)
        {
            subscribed = false;
            RtxMeshUploads.Uploaded -= OnSingleMeshUploaded;
        }
        entries.Clear();
        stackMeshes.Clear();
    }

    /// <summary>
    /// Mark-and-sweep per frame: every entry is unmarked, each handler marks what it poses through
    /// Track, and Forget drops the rest.
    /// </summary>
    public void Collect(IPoseSink sink, Vec3d camera, float deltaTime)
    {
        ArgumentNullException.ThrowIfNull(sink);
        ArgumentNullException.ThrowIfNull(camera);
        if (!enabled) return;
        // Lazily resolved so the reflection runs only once the feature is used.
        fields ??= Resolve();
        foreach (Entry entry in entries.Values) entry.Seen = false;

        foreach (IRenderer renderer in Renderers())
        {
            // Only these renderer kinds are handled; every other renderer is passed over.
            if (renderer is not (FirepitContentsRenderer or ForgeContentsRenderer
                or MechNetworkRenderer or ModSystemSupportBeamPlacer or HelveHammerRenderer or QuernTopRenderer)) continue;
            if (broken.Contains(renderer.GetType())) continue;
            if (Recorder.Traces(renderer)) continue;
            try
            {
                // Exactly one handler runs, chosen by the renderer's runtime type.
                if (renderer is FirepitContentsRenderer firepit) Firepit(sink, camera, firepit);
                else if (renderer is ForgeContentsRenderer forge) Forge(sink, camera, forge);
                else if (renderer is MechNetworkRenderer network) MechanicalNetwork(sink, camera, network);
                else if (renderer is ModSystemSupportBeamPlacer beam) BeamPreview(sink, camera, beam);
                else if (renderer is HelveHammerRenderer helve) HelveHammer(sink, camera, helve);
                else if (renderer is QuernTopRenderer quern) QuernTop(sink, camera, quern);
            }
            catch (Exception exception)
            {
                // A failure excludes the whole renderer type, not just this instance, and it is
                // logged once for that type.
                Type type = renderer.GetType();
                broken.Add(type);
                api.Logger.Warning(string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}{type.Name} could not be rebuilt for the ray traced view, so it is left out for the rest of this session: {exception}"));
            }
        }
        // Must run after every handler, or entries claimed later in the frame would look unseen.
        Forget(sink);
    }

    /// <summary>
    /// Mechanical devices draw a building block instanced from their own float buffer, so there is
    /// no place they send themselves geometry from. A single mesh about to be drawn instanced is
    /// reported when it is uploaded, which does not keep the data around: so the float part is
    /// set aside while a copy is made and set back before returning, and the copy is remembered
    /// under the same buffer that turns up in a build.
    /// </summary>
    private void OnSingleMeshUploaded(MeshRef meshRef, MeshData? data)
    {
        CustomMeshDataPartFloat? floats = data?.CustomFloats;
        // Only instanced uploads whose per-instance stride is 80 bytes are kept; any other mesh is
        // ignored.
        if (data is null || data.VerticesCount <= 0 || data.IndicesCount <= 0 || floats is null ||
            !floats.Instanced || floats.InterleaveStride != InstanceStride) return;
        // Size estimate of 40 bytes per vertex and 4 per index: 1000 vertices and 3000 indices
        // count as 52,000 bytes.
        long bytes = SizeOf(data);
        // Before refusing, the total is recounted from the copies still held, so replaced or
        // collected copies no longer count.
        if (captured + bytes > CaptureBudgetBytes) captured = CapturedBytes();
        if (captured + bytes > CaptureBudgetBytes)
        {
            if (!loggedBudget)
            {
                loggedBudget = true;
                api.Logger.Warning(string.Create(CultureInfo.InvariantCulture,
                    $"{LogPrefix}More instanced meshes drawn by block entities than the {CaptureBudgetBytes >> 20} MB kept for them; the rest are not ray traced."));
            }
            return;
        }
        // The float part is detached so the clone carries none of it; the finally block restores
        // it even if Clone throws, so the game's own draw still gets its buffer.
        data.CustomFloats = null;
        try
        {
            // A buffer uploaded again replaces its earlier copy. captured adds the new bytes;
            // the replaced copy's stay counted until the recount above.
            instanced.AddOrUpdate(floats, data.Clone());
            captured += bytes;
        }
        finally
        {
            data.CustomFloats = floats;
        }
    }

    private long CapturedBytes()
    {
        long total = 0;
        foreach (KeyValuePair<CustomMeshDataPartFloat, MeshData> pair in instanced)
        {
            total += SizeOf(pair.Value);
        }
        return total;
    }

    private static long SizeOf(MeshData mesh) => mesh.VerticesCount * 40L + mesh.IndicesCount * 4L;

    private void Firepit(IPoseSink sink, Vec3d camera, FirepitContentsRenderer firepit)
    {
        // Returns when contentStackRenderer is set or when any field it needs is missing or null.
        if (firepit.contentStackRenderer is not null || firepit.ContentStack is not ItemStack stack
            || firepit.Transform is not ModelTransform transform
            || fields!.FirepitMesh?.GetValue(firepit) is not object mesh
            || fields.FirepitPos?.GetValue(firepit) is not BlockPos pos)
        {
            return;
        }
        if (!Near(pos.X, pos.Y, pos.Z, camera)) return;
        // Slot 0 is the only part a firepit has.
        Entry? entry = Track(new Key(firepit, 0));
        // The renderer's mesh reference is the stamp, so the stack is tesselated again only when
        // that reference object changes.
        if (entry is null || !Ready(sink, entry, mesh, () => MeshOf(stack))) return;

        FastVec3f translation = transform.Translation, origin = transform.Origin, rotation = transform.Rotation, scale = transform.ScaleXYZ;
        Mat4f.Identity(matrix);
        // Moves to the block relative to the camera, plus the transform's translation.
        Mat4f.Translate(matrix, matrix, (float)(pos.X - camera.X) + translation.X, (float)(pos.Y - camera.Y) + translation.Y, (float)(pos.Z - camera.Z) + translation.Z);
        // Lifts by 0.6 and moves to the pivot, so the rotations and scale below turn about origin;
        // the matching translate back undoes the origin but not the 0.6 lift.
        Mat4f.Translate(matrix, matrix, origin.X, 0.6f + origin.Y, origin.Z);
        Mat4f.RotateX(matrix, matrix, rotation.X * GameMath.DEG2RAD);
        Mat4f.RotateY(matrix, matrix, rotation.Y * GameMath.DEG2RAD);
        Mat4f.RotateZ(matrix, matrix, rotation.Z * GameMath.DEG2RAD);
        Mat4f.Scale(matrix, matrix, scale.X, scale.Y, scale.Z);
        Mat4f.Translate(matrix, matrix, -origin.X, -origin.Y, -origin.Z);
        sink.Pose(entry.Id, matrix);
    }

    /// <summary>
    /// Two meshes: the work item on the surface and the coals under it. Each travels its own instance
    /// and is rebuilt only when its own draw has changed what it is.
    /// </summary>
    private void Forge(IPoseSink sink, Vec3d camera, ForgeContentsRenderer forge)
    {
        if (fields!.ForgePos?.GetValue(forge) is not BlockPos pos || !Near(pos.X, pos.Y, pos.Z, camera)) return;
        // A missing fuel level counts as 0, which also hides the coals below.
        float fuel = (float?)fields.ForgeFuelLevel?.GetValue(forge) ?? 0;
        // A missing rotation falls back to a zero vector, leaving the meshes unturned.
        Vec3f rotation = fields.ForgeRotation?.GetValue(forge) as Vec3f ?? new Vec3f();

        // Slot 0 is the work item, slot 1 the coals; each has its own stamp, so one can be rebuilt
        // without the other.
        if (fields.ForgeStack?.GetValue(forge) is ItemStack stack && fields.ForgeWorkItemMesh?.GetValue(forge) is object workItem)
        {
            Entry? entry = Track(new Key(forge, 0));
            if (entry is not null && Ready(sink, entry, workItem, () => ForgeWorkItemMesh(forge, stack, rotation)))
            {
                // The item rides on the fuel: with fuelLevel 5, (5 - 1) / 16 / 4 = 0.0625, so it
                // sits 0.75 above the block; with 1, it sits at 0.6875.
                Translation(camera, pos.X, pos.Y + 0.6875 + (fuel - 1) / 16f / 4f, pos.Z);
                // Also passes HotItems.Celsius for the stack.
                sink.Pose(entry.Id, matrix, null, 0, 0, HotItems.Celsius(api.World, stack), 0f);
            }
        }
        if (fuel > 0 && fields.ForgeCoalMesh?.GetValue(forge) is object coal)
        {
            bool burning = (bool?)fields.ForgeBurning?.GetValue(forge) ?? false;
            Entry? entry = Track(new Key(forge, 1));
            if (entry is not null && Ready(sink, entry, coal, () => ForgeCoalMesh(forge, burning, rotation)))
            {
                // The coals get the same fuel-dependent lift without the 0.6875 surface offset.
                Translation(camera, pos.X, pos.Y + (fuel - 1) / 16f / 4f, pos.Z);
                sink.Pose(entry.Id, matrix);
            }
        }
    }

    private MeshData? ForgeWorkItemMesh(ForgeContentsRenderer forge, ItemStack stack, Vec3f rotation)
    {
        // With no collectible the code is empty and none of the branches match, so the result is
        // null.
        string code = stack.Collectible?.FirstCodePart() ?? "";
        MeshData? mesh = null;
        // && binds tighter than ||: a work item always matches, an ironbloom only when it carries
        // voxels.
        if (code == "workitem" || code == "ironbloom" && stack.Attributes.HasAttribute("voxels"))
        {
            mesh = ItemWorkItem.GenMesh(api, stack, ItemWorkItem.GetVoxels(stack));
            if (mesh is null) return null;
            // Shrinks the voxel mesh to 0.9 and drops it by 0.5625 before the forge's own rotation
            // is applied.
            mesh.Scale(0.9f, 0.9f, 0.9f);
            mesh.Translate(0, -0.5625f, 0);
        }
        else if (code == "metalplate" || code == "ingot")
        {
            // Ingots and plates are drawn as a pile whose shape and block depend on the item kind.
            string block = code == "ingot" ? "ingotpile" : "platepile";
            string shape = code == "ingot" ? "shapes/block/stone/forge/ingotpile.json" : "shapes/block/stone/forge/platepile.json";
            Block? pile = api.World.GetBlock(new AssetLocation(block));
            Shape? loaded = pile is null ? null : Shape.TryGet(api, shape);
            if (pile is null || loaded is null) return null;
            // The metal comes from the stack's last code part; MetalTextures maps every texture
            // code of the pile to that one metal.
            var textures = new MetalTextures(api, api.Tesselator.GetTextureSource(pile), stack.Collectible?.LastCodePart() ?? "");
            // StackSize is passed as the element quantity, so the pile shows as many pieces as the
            // stack holds.
            api.Tesselator.TesselateShape("vsrtx-forge", loaded, out mesh, textures, null, 0, 0, 0, stack.StackSize, null);
        }
        else if (stack.Collectible?.Attributes?.IsTrue("forgable") == true)
        {
            // Whatever else an item is about to be hammered into shows as itself, turned over the way the
            // forge puts it in.
            mesh = MeshOf(stack)?.Clone();
            ModelTransform? transform = stack.Collectible.Attributes["inForgeTransform"].AsObject<ModelTransform>(null);
            if (mesh is not null && transform is not null)
            {
                transform.EnsureDefaultValues();
                mesh.ModelTransform(transform);
            }
        }
        // Every kind of work item turns about the block's centre at floor height by the forge's
        // rotation.
        mesh?.Rotate(new Vec3f(0.5f, 0, 0.5f), rotation.X, rotation.Y, rotation.Z);
        return mesh;
    }

    private MeshData? ForgeCoalMesh(ForgeContentsRenderer forge, bool burning, Vec3f rotation)
    {
        // Null when the forge block defines no coalshapeloc attribute.
        if (fields!.ForgeBlock?.GetValue(forge) is not Block block
            || block.Attributes?["coalshapeloc"] is not JsonObject location || !location.Exists) return null;
        // Gets the block's domain, and a ".json" suffix and "shapes/" prefix added only if they
        // are absent.
        AssetLocation path = AssetLocation.Create(location.ToString() ?? "", block.Code.Domain).WithPathAppendixOnce(".json").WithPathPrefixOnce("shapes/");
        Shape? loaded = Shape.TryGet(api, path);
        if (loaded is null) return null;
        // The coal texture switches between ember and plain coal by the burning flag.
        loaded.Textures["coal"] = block.Textures[burning ? "fuel-ember" : "fuel-coal"].Base;
        api.Tesselator.TesselateShape("vsrtx-forge-coal", loaded, out MeshData? mesh, new ShapeTextureSource(api, loaded, path.ToString()));
        mesh?.Rotate(new Vec3f(0.5f, 0, 0.5f), rotation.X, rotation.Y, rotation.Z);
        return mesh;
    }

    /// <summary>
    /// UpdateCustomFloatBuffer counts the placed devices with `quantity++` on fields it never sets to
    /// zero. So the count only turns into something to draw if they are zeroed before every read, and
    /// without it one device that was placed and has been removed would be drawn forever. The fields
    /// are found by name, on the renderer's own type and every type it derives from.
    /// </summary>
    private static void ResetFrameCounters(MechBlockRenderer block)
    {
        Type type = block.GetType();
        // The counter fields of each device type are searched once and cached, since the search
        // walks the whole type chain.
        if (!MechCounters.TryGetValue(type, out FieldInfo[]? counters))
        {
            List<FieldInfo> found = new();
            for (Type? walk = type; walk is not null && walk != typeof(object); walk = walk.BaseType)
            {
                foreach (FieldInfo field in walk.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // quantityBlocks is the count of custom floats in the mesh itself (filled by AddCustomFloat),
                    // not a per-device counter, so it must not be zeroed before the update.
                    if (field.Name.StartsWith("quantity", StringComparison.Ordinal) && field.Name != "quantityBlocks" &&
                        (field.FieldType == typeof(int) || field.FieldType == typeof(int[])))
                    {
                        found.Add(field);
                    }
                }
            }
            MechCounters[type] = counters = found.ToArray();
        }
        foreach (FieldInfo field in counters)
        {
            // Ints are set to 0; arrays are kept and their elements cleared, so an array the
            // device holds keeps its identity.
            if (field.FieldType == typeof(int)) field.SetValue(block, 0);
            else if (field.GetValue(block) is int[] many) Array.Clear(many);
        }
    }

    /// <summary>
    /// A mechanical block (a clutch, a gears connector, dozens of machines) draws its building block
    /// instanced, out of a float buffer it fills in itself by counting the placed devices in its own
    /// mesh. Each device's matrix is the last 16 floats of its own 20. Only the first quantity
    /// matrices are read, and one whose last element is zero is skipped.
    /// </summary>
    private void MechanicalNetwork(IPoseSink sink, Vec3d camera, MechNetworkRenderer network)
    {
        // Returns when the network's renderer collection cannot be read.
        if (fields!.MechRenderers?.GetValue(network) is not System.Collections.IEnumerable renderers) return;
        // Counts poses across all devices of this network against MaxInstances.
        int shown = 0;
        foreach (object? renderer in renderers)
        {
            if (renderer is not MechBlockRenderer block || brokenMech.Contains(block.GetType())) continue;
            try
            {
                // The counters are reset before the update, so the update counts only the devices
                // placed now.
                ResetFrameCounters(block);
                fields.MechUpdate?.Invoke(block, null);
            }
            catch (Exception exception)
            {
                brokenMech.Add(block.GetType());
                api.Logger.Warning(string.Create(CultureInfo.InvariantCulture,
                    $"{LogPrefix}{block.GetType().Name} could not be read for the ray traced view, so that kind of device is left out; the rest of the mechanical network is not: {exception}"));
                continue;
            }
            // Read after the update, so it reflects the buffer just rebuilt.
            int quantity = (int?)fields.MechQuantity?.GetValue(block) ?? 0;
            if (quantity <= 0) continue;
            // Every float buffer on the device type is tried; only buffers that have a captured
            // upload produce poses.
            foreach (FieldInfo field in Instanced(block.GetType()))
            {
                if (field.GetValue(block) is not CustomMeshDataPartFloat floats || floats.Values is null) continue;
                if (!instanced.TryGetValue(floats, out MeshData? mesh)) continue;
                float[] values = floats.Values;
                // Bounded by both quantity and the buffer's length: with quantity 3 and 60 values,
                // indices 0 to 2 are read.
                for (int index = 0; index < quantity && index * InstanceFloats + InstanceFloats <= values.Length; index++)
                {
                    // Skips the first 4 floats of each 20-float block: for index 2, the matrix
                    // starts at 44 and occupies 44 to 59.
                    int at = index * InstanceFloats + 4;
                    // Element 15 of the matrix is its last; translation sits at 12 to 14 and is
                    // measured against the origin, not the camera.
                    if (values[at + 15] == 0 || !Near(values[at + 12], values[at + 13], values[at + 14]))
                    {
                        continue;
                    }
                    // Once the cap is reached, the remaining devices in this network are skipped
                    // without being tracked.
                    if (shown >= MaxInstances) continue;
                    Entry? entry = Track(new Key(floats, index));
                    // The captured copy is its own stamp, so a new upload under the same buffer
                    // sends the new mesh.
                    if (entry is null || !Ready(sink, entry, mesh, mesh)) continue;
                    // The 16 floats are copied as they are into the pose matrix.
                    Array.Copy(values, at, matrix, 0, 16);
                    sink.Pose(entry.Id, matrix);
                    shown++;
                }
            }
        }
    }

    /// <summary>
    /// Every float buffer declared on the type or on one it derives from, so that one a device type
    /// inherits from its base class is found as well as one it declared itself.
    /// </summary>
    private static IEnumerable<FieldInfo> Instanced(Type type)
    {
        for (Type? walk = type; walk is not null && walk != typeof(object); walk = walk.BaseType)
        {
            // DeclaredOnly keeps a field from being returned again when the walk reaches its
            // declaring base type.
            foreach (FieldInfo field in walk.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (field.FieldType == typeof(CustomMeshDataPartFloat)) yield return field;
            }
        }
    }

    /// <summary>The helve hammer's mesh is its own, built the way the renderer builds it; the hammer swings on <see cref="HelveHammerRenderer.AngleRad"/>.</summary>
    private void HelveHammer(IPoseSink sink, Vec3d camera, HelveHammerRenderer helve)
    {
        // Returns when there is no hammer stack, no facing or no mesh reference, or when any field
        // it needs is missing.
        if (fields!.HelveBlockEntity?.GetValue(helve) is not BEHelveHammer block || block.HammerStack is null
            || block.facing is not BlockFacing facing
            || fields.HelveMesh?.GetValue(helve) is not object mesh
            || fields.HelvePos?.GetValue(helve) is not BlockPos pos) return;
        if (!Near(pos.X, pos.Y, pos.Z, camera)) return;
        Entry? entry = Track(new Key(helve, 0));
        // The hammer mesh is regenerated only when the renderer's mesh reference changes.
        if (entry is null || !Ready(sink, entry, mesh, () => fields.HelveGenMesh?.Invoke(block, null) as MeshData)) return;

        // Turns the facing into a yaw: a horizontal angle index of 3 gives 270 degrees.
        float degrees = facing.HorizontalAngleIndex * 90;
        // Picks the hinge's x in the rotated frame: -0.0625 for north and west, 1.0625 for the
        // other facings.
        float hinge = facing == BlockFacing.NORTH || facing == BlockFacing.WEST ? -0.0625f : 1.0625f;
        Mat4f.Identity(matrix);
        Mat4f.Translate(matrix, matrix, (float)(pos.X - camera.X), (float)(pos.Y - camera.Y), (float)(pos.Z - camera.Z));
        // Turns into the facing's frame, swings about the hinge at (hinge, 0.78125, 0.5) around Z,
        // then turns back, so the swing follows the block's orientation.
        Mat4f.RotateY(matrix, matrix, degrees * GameMath.DEG2RAD);
        Mat4f.Translate(matrix, matrix, hinge, 0.78125f, 0.5f);
        Mat4f.RotateZ(matrix, matrix, helve.AngleRad);
        Mat4f.Translate(matrix, matrix, -hinge, -0.78125f, -0.5f);
        Mat4f.RotateY(matrix, matrix, -degrees * GameMath.DEG2RAD);
        sink.Pose(entry.Id, matrix);
    }

    /// <summary>The quern's upper stone turns on <see cref="QuernTopRenderer.AngleRad"/> around a 0.6875-high pivot, with no model transform other than that.</summary>
    private void QuernTop(IPoseSink sink, Vec3d camera, QuernTopRenderer quern)
    {
        // Nothing is posed unless ShouldRender is true, and the entry is dropped by Forget.
        if (fields!.QuernShouldRender?.GetValue(quern) is not bool turning || !turning
            || fields.QuernMesh?.GetValue(quern) is not object mesh
            || fields.QuernPos?.GetValue(quern) is not BlockPos pos) return;
        if (!Near(pos.X, pos.Y, pos.Z, camera)) return;
        // The block entity is needed because the top mesh is generated from it.
        if (api.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityQuern be) return;
        Entry? entry = Track(new Key(quern, 0));
        // GenMesh is called with "top", producing only the upper stone.
        if (entry is null || !Ready(sink, entry, mesh, () => fields.QuernGenMesh?.Invoke(be, new object?[] { "top" }) as MeshData)) return;

        Mat4f.Identity(matrix);
        Mat4f.Translate(matrix, matrix, (float)(pos.X - camera.X), (float)(pos.Y - camera.Y), (float)(pos.Z - camera.Z));
        // Pivots about the stone's centre at height 0.6875; only x and z are moved back, so the
        // stone stays raised by that height.
        Mat4f.Translate(matrix, matrix, 0.5f, 0.6875f, 0.5f);
        Mat4f.RotateY(matrix, matrix, quern.AngleRad);
        Mat4f.Translate(matrix, matrix, -0.5f, 0f, -0.5f);
        sink.Pose(entry.Id, matrix);
    }

    /// <summary>A beam's preview is a mesh in its workspace; where it ends is worked out from the player's own aim.</summary>
    private void BeamPreview(IPoseSink sink, Vec3d camera, ModSystemSupportBeamPlacer placer)
    {
        // The placer keeps one workspace per player UID; only the local player's is read.
        if (fields!.BeamWorkspaces?.GetValue(placer) is not System.Collections.IDictionary workspaces
            || api.World.Player is not IClientPlayer player
            || player.PlayerUID is not string uid
            || workspaces[uid] is not BeamPlacerWorkSpace workspace) return;
        // Posed only while the player is placing a beam that has a start and has meshes to build
        // from.
        if (!workspace.nowBuilding || workspace.currentMeshes is null || workspace.startOffset is null) return;
        // The end the player is aiming at, worked out the way the placer works it out, rather than
        // copied out of its state.
        if (fields.BeamEndOffset?.Invoke(placer, new object?[] { player, workspace }) is not Vec3f end) return;
        // A beam shorter than 0.1 is not shown.
        if (workspace.startOffset.DistanceTo(end) < 0.1f) return;
        // The computed end is written back into the workspace before the mesh is built from it.
        workspace.endOffset = end;
        Entry? entry = Track(new Key(workspace, 0));
        // The stamp is a tuple of the end's coordinates, whose Equals compares by value, so the
        // beam is rebuilt only when its end moves.
        if (entry is null || !Ready(sink, entry, (end.X, end.Y, end.Z), () => Beam(workspace, end))) return;
        // The beam mesh is posed at its start position with translation only.
        Translation(camera, workspace.startPos.X, workspace.startPos.InternalY, workspace.startPos.Z);
        sink.Pose(entry.Id, matrix);
    }

    private static MeshData? Beam(BeamPlacerWorkSpace workspace, Vec3f end)
    {
        // Slump defaults to 0 when the block or its attribute is absent.
        float slump = workspace.block?.Attributes?["slumpPerMeter"].AsFloat(0) ?? 0;
        return ModSystemSupportBeamPlacer.generateMesh(workspace.startOffset!, end, workspace.onFacing, workspace.currentMeshes!, slump);
    }

    /// <summary>
    /// Creates an entry on first sight and marks it seen. A second claim of the same key in one
    /// frame returns null, so only the first claimant poses it.
    /// </summary>
    private Entry? Track(Key key)
    {
        // Ids start at a fixed negative value and decrease by one per new entry.
        if (!entries.TryGetValue(key, out Entry? entry)) entries[key] = entry = new Entry { Id = -4398046511104 - nextId++ };
        else if (entry.Seen) return null;
        entry.Seen = true;
        return entry;
    }

    private static bool Ready(IPoseSink sink, Entry entry, object? stamp, Func<MeshData?> build)
    {
        // The builder runs only when the stamp differs, so unchanged parts cost nothing but a
        // comparison.
        return Equals(entry.MeshStamp, stamp) || Ready(sink, entry, stamp, build());
    }

    private static bool Ready(IPoseSink sink, Entry entry, object? stamp, MeshData? mesh)
    {
        if (Equals(entry.MeshStamp, stamp)) return true;
        // On an empty mesh or a rejected send the stamp is left unchanged, so the part is tried
        // again next frame.
        if (mesh is null || mesh.VerticesCount == 0 || mesh.IndicesCount == 0 || !sink.SendMesh(entry.Id, mesh)) return false;
        entry.MeshStamp = stamp;
        return true;
    }

    private void Forget(IPoseSink sink)
    {
        gone.Clear();
        foreach (var (key, entry) in entries) if (!entry.Seen) gone.Add(key);
        foreach (Key key in gone)
        {
            // Only entries whose mesh was sent have anything in the sink to forget.
            if (entries.Remove(key, out Entry? entry) && entry.MeshStamp is not null) sink.Forget(entry.Id);
        }
    }

    private MeshData? MeshOf(ItemStack stack)
    {
        // Class goes in bit 32, the id in the low 32 bits: block id 5 gives 0x100000005, item id 5
        // gives 5.
        long key = (stack.Class == EnumItemClass.Block ? 1L : 0L) << 32 | (uint)stack.Id;
        if (stackMeshes.TryGetValue(key, out MeshData? mesh)) return mesh;
        mesh = null;
        try
        {
            // Blocks and items use different tesselators; a stack with neither leaves mesh null.
            if (stack.Class == EnumItemClass.Block && stack.Block is not null)
            {
                api.Tesselator.TesselateBlock(stack.Block, out MeshData built);
                mesh = built;
            }
            else if (stack.Item is not null)
            {
                api.Tesselator.TesselateItem(stack.Item, out MeshData built);
                mesh = built;
            }
        }
        catch (Exception exception) when (exception is NullReferenceException or InvalidOperationException or ArgumentException)
        {
            Failed("A block entity's contents could not be tesselated for the ray traced view", exception);
        }
        // Empty tesselations are stored as null, so callers check only for null.
        if (mesh is not null && (mesh.VerticesCount == 0 || mesh.IndicesCount == 0)) mesh = null;
        stackMeshes[key] = mesh;
        return mesh;
    }

    private void Translation(Vec3d camera, double x, double y, double z)
    {
        Mat4f.Identity(matrix);
        Mat4f.Translate(matrix, matrix, (float)(x - camera.X), (float)(y - camera.Y), (float)(z - camera.Z));
    }

    /// <summary>
    /// Squared distance compared with Radius squared, so no square root is taken: a block 100 away
    /// passes the default 128.
    /// </summary>
    private static bool Near(double x, double y, double z, Vec3d camera)
    {
        double dx = x - camera.X, dy = y - camera.Y, dz = z - camera.Z;
        return dx * dx + dy * dy + dz * dz <= Radius * Radius;
    }

    /// <summary>
    /// Distance from the origin, for positions that are already relative to the camera.
    /// </summary>
    private static bool Near(float x, float y, float z) => x * x + y * y + z * z <= Radius * Radius;

    /// <summary>
    /// Logs only the first failure of the session; later ones are silent.
    /// </summary>
    private void Failed(string what, Exception? e)
    {
        if (!loggedFailure)
        {
            loggedFailure = true;
            api.Logger.Warning(string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}{what}; it and others like it are not traced. {e?.Message}"));
        }
    }

    /// <summary>
    /// A member not found resolves to null, and each use guards with ?., so its handler simply
    /// skips that data.
    /// </summary>
    private static Reflected Resolve()
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        return new Reflected
        {
            FirepitPos = typeof(FirepitContentsRenderer).GetField("pos", flags),
            FirepitMesh = typeof(FirepitContentsRenderer).GetField("meshref", flags),
            ForgePos = typeof(ForgeContentsRenderer).GetField("pos", flags),
            ForgeStack = typeof(ForgeContentsRenderer).GetField("stack", flags),
            ForgeFuelLevel = typeof(ForgeContentsRenderer).GetField("fuelLevel", flags),
            ForgeBurning = typeof(ForgeContentsRenderer).GetField("burning", flags),
            ForgeRotation = typeof(ForgeContentsRenderer).GetField("rotationRad", flags),
            ForgeBlock = typeof(ForgeContentsRenderer).GetField("block", flags),
            ForgeWorkItemMesh = typeof(ForgeContentsRenderer).GetField("workItemMeshRef", flags),
            ForgeCoalMesh = typeof(ForgeContentsRenderer).GetField("coalMeshRef", flags),
            MechRenderers = typeof(MechNetworkRenderer).GetField("MechBlockRenderer", flags),
            MechQuantity = typeof(MechBlockRenderer).GetField("quantityBlocks", flags),
            MechUpdate = typeof(MechBlockRenderer).GetMethod("UpdateCustomFloatBuffer", flags, Type.EmptyTypes),
            BeamWorkspaces = typeof(ModSystemSupportBeamPlacer).GetField("workspaceByPlayer", flags),
            BeamEndOffset = typeof(ModSystemSupportBeamPlacer).GetMethod("getEndOffset", flags, new[] { typeof(IPlayer), typeof(BeamPlacerWorkSpace) }),
            HelveBlockEntity = typeof(HelveHammerRenderer).GetField("be", flags),
            HelvePos = typeof(HelveHammerRenderer).GetField("pos", flags),
            HelveMesh = typeof(HelveHammerRenderer).GetField("meshref", flags),
            HelveGenMesh = typeof(BEHelveHammer).GetMethod("GenHammerMesh", flags, Type.EmptyTypes),
            QuernPos = typeof(QuernTopRenderer).GetField("pos", flags),
            QuernMesh = typeof(QuernTopRenderer).GetField("meshref", flags),
            QuernShouldRender = typeof(QuernTopRenderer).GetField("ShouldRender", flags),
            QuernGenMesh = typeof(BlockEntityQuern).GetMethod("GenMesh", flags, new[] { typeof(string) }),
        };
    }

    /// <summary>
    /// The game's renderer fields and methods that are not public, looked up once.
    /// </summary>
    private sealed class Reflected
    {
        public FieldInfo? FirepitPos, FirepitMesh;
        public FieldInfo? ForgePos, ForgeStack, ForgeFuelLevel, ForgeBurning, ForgeRotation, ForgeBlock, ForgeWorkItemMesh, ForgeCoalMesh;
        public FieldInfo? MechRenderers, MechQuantity;
        public MethodInfo? MechUpdate;
        public FieldInfo? BeamWorkspaces;
        public MethodInfo? BeamEndOffset;
        public FieldInfo? HelveBlockEntity, HelvePos, HelveMesh;
        public MethodInfo? HelveGenMesh;
        public FieldInfo? QuernPos, QuernMesh, QuernShouldRender;
        public MethodInfo? QuernGenMesh;
    }

    /// <summary>
    /// Compares Owner with its Equals and Slot by value; renderers, buffers and workspaces are the
    /// owners used.
    /// </summary>
    private readonly record struct Key(object Owner, int Slot);

    /// <summary>
    /// Mutable, so Track and Ready update it in place inside the dictionary.
    /// </summary>
    private sealed class Entry
    {
        public long Id;
        public object? MeshStamp;
        public bool Seen;
    }

    /// <summary>Resolves the per-block-entity textures the same way a block renderer does, so the tracked mesh matches the in-game one's UVs.</summary>
    private sealed class MetalTextures(ICoreClientAPI api, ITexPositionSource source, string metal) : ITexPositionSource
    {
        public Size2i AtlasSize => api.BlockTextureAtlas.Size;
        /// <summary>
        /// Every texture code in the shape resolves to the metal's texture, falling back to the
        /// atlas's unknown position when the source has none.
        /// </summary>
        public TextureAtlasPosition this[string textureCode] => source[metal] ?? api.BlockTextureAtlas.UnknownTexturePosition;
    }

    /// <summary>The renderers the game runs every frame, in both of the stages they are drawn in.</summary>
    private IEnumerable<IRenderer> Renderers()
    {
        // Yields nothing unless the world is a ClientMain with a per-stage renderer list.
        if (api.World is not ClientMain main || main.eventManager?.renderersByStage is not List<RenderHandler>[] byStage) yield break;
        foreach (EnumRenderStage stage in new[] { EnumRenderStage.Opaque, EnumRenderStage.OIT })
        {
            // A stage beyond the array's length, or one with no list, is skipped.
            List<RenderHandler>? handlers = (int)stage < byStage.Length ? byStage[(int)stage] : null;
            if (handlers is null) continue;
            // Taken by index and not enumerated: a mod's renderer that removes itself while its own frame
            // is drawing (common, on deactivation) would otherwise make this call throw, once per frame.
            for (int index = 0; index < handlers.Count; index++)
            {
                // The list can shrink while the caller runs between yields, so the bound is
                // checked again before indexing.
                if (index >= handlers.Count) break;
                IRenderer? renderer = handlers[index]?.Renderer;
                if (renderer is not null) yield return renderer;
            }
        }
    }
}
