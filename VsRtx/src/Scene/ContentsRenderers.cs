/*
 * Rebuilds, for a ray-traced pose sink, the meshes that nine Survival-mod in-world renderers draw
 * themselves, and places them each frame relative to the camera. Collect walks the in-world
 * renderers, keeps the known kinds, reads their private state through reflection resolved once,
 * and hands each one to a method for its kind. Each of those methods keeps the same order: check
 * range and content, Track a key for the renderer and slot, let Ready build and send a mesh only
 * when its stamp changed, then fill the shared model matrix and Pose it. Entries not touched
 * during a Collect are dropped by Forget at its end. A renderer type that throws once is skipped
 * from then on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using VsRtx.Engine;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace VsRtx.Scene;

internal sealed partial class ContentsRenderers : IPoseSource
{
    private const string LogPrefix = "[vspt] ";
    private readonly ICoreClientAPI api;
    private readonly AtlasEntries atlas;
    private Reflected fields;
    /// <summary>
    /// Any value other than "0", an unset variable included, leaves the live contents on; it is
    /// read once, at construction.
    /// </summary>
    private readonly bool enabled = Environment.GetEnvironmentVariable("VS_RTX_LIVE_CONTENTS") != "0";
    /// <summary>
    /// One entry per renderer and slot, keyed by the renderer object itself, holding the sink id
    /// and the stamp of the mesh last sent under that id.
    /// </summary>
    private readonly Dictionary<Key, Entry> entries = [];
    /// <summary>
    /// Scratch list reused by Forget, so keys are not removed from entries while it is being
    /// enumerated.
    /// </summary>
    private readonly List<Key> gone = [];
    /// <summary>
    /// Renderer types that threw during Collect; checked before each dispatch so one failure is not
    /// retried every frame.
    /// </summary>
    private readonly HashSet<Type> broken = [];
    /// <summary>
    /// Makes each new entry's id distinct; nothing here resets it, so an id is not handed out twice
    /// even after Stop or Forget.
    /// </summary>
    private long nextId;
    /// <summary>
    /// One matrix shared by every kind; each method rebuilds it from Identity before posing.
    /// </summary>
    private readonly Matrixf model = new();
    /// <summary>
    /// Clone of the last mesh upload seen while armed; Mash returns it once reloadMeshes has run.
    /// </summary>
    private MeshData captured;
    /// <summary>
    /// True only between Arm and Disarm, so uploads made at any other time are ignored.
    /// </summary>
    private bool arming;
    /// <summary>
    /// Whether OnMeshUploaded is attached, so Arm never attaches it twice and Disarm never detaches
    /// it when it is not attached.
    /// </summary>
    private bool subscribed;

    /// <summary>
    /// The charcoal tile used for the bloomery cube.
    /// </summary>
    private static readonly AssetLocation OreCoalMix = new("block/coal/orecoalmix");
    /// <summary>
    /// The block whose texture for a material supplies the knapped voxels.
    /// </summary>
    private static readonly AssetLocation KnappingSurface = new("knappingsurface");
    /// <summary>
    /// The block whose texture for a material supplies the clay voxels.
    /// </summary>
    private static readonly AssetLocation ClayForm = new("clayform");
    private const int MaxSlots = 4;

    /// <summary>
    /// Members of game types read by reflection; any name that is not found stays null, and every
    /// use goes through ?., so that kind simply draws nothing.
    /// </summary>
    private sealed class Reflected
    {
        public FieldInfo GroundStorage, DisplayMeshCache;
        public MethodInfo DisplayMeshCacheKey;
        public FieldInfo IngotPos, IngotEntity;
        public FieldInfo ToolPos, ToolEntity, ToolFillQuads;
        public FieldInfo AnvilPos, AnvilEntity, AnvilMesh;
        public FieldInfo BloomeryPos, BloomeryHeight;
        public FieldInfo PressPos, PressEntity, PressMesh;
        public FieldInfo ResonatorPos, ResonatorRotation, ResonatorUpdated;
        public FieldInfo KnapPos;
        public FieldInfo ClayPos, ClayWorkItem;
    }

    /// <summary>
    /// Owner is the renderer and Slot tells the two casts of a double ingot mould apart; all other
    /// kinds use slot 0.
    /// </summary>
    private readonly record struct Key(object Owner, int Slot);

    /// <summary>
    /// Id is what the sink knows the mesh by, MeshStamp the value the current mesh was built for
    /// (null until a mesh was sent), Seen whether this Collect already used the entry.
    /// </summary>
    private sealed class Entry
    {
        public long Id;
        public object MeshStamp;
        public bool Seen;
    }

    public ContentsRenderers(ICoreClientAPI api)
    {
        this.api = api;
        atlas = new AtlasEntries(api);
    }

    /// <summary>
    /// Drops the upload hook, every entry and the atlas lookups; a later Collect sends fresh meshes
    /// under new ids.
    /// </summary>
    public void Stop()
    {
        Disarm();
        entries.Clear();
        atlas.Clear();
    }

    public void Collect(IPoseSink sink, Vec3d camera, float deltaTime)
    {
        ArgumentNullException.ThrowIfNull(sink);
        ArgumentNullException.ThrowIfNull(camera);

        if (!enabled)
        {
            return;
        }

        // Reflection is resolved on the first enabled call and kept for the life of the instance.
        fields ??= Resolve();

        // Seen is cleared first so Track can tell a first visit this frame from a repeat, and
        // Forget can find the entries nothing touched.
        foreach (Entry entry in entries.Values)
        {
            entry.Seen = false;
        }

        foreach (IRenderer renderer in SceneRenderers.InWorldStages(api))
        {
            // Only these kinds have a rebuild; every other in-world renderer is passed over.
            if (renderer is not (GroundStorageRenderer or IngotMoldRenderer or ToolMoldRenderer
                or AnvilWorkItemRenderer or BloomeryContentsRenderer or FruitpressContentsRenderer
                or ResonatorRenderer or KnappingRenderer or ClayFormRenderer))
            {
                continue;
            }

            // Types that failed before are skipped, as are renderers for which Recorder.Traces
            // returns true.
            if (broken.Contains(renderer.GetType()) || Recorder.Traces(renderer))
            {
                continue;
            }

            try
            {
                switch (renderer)
                {
                    case GroundStorageRenderer storage:
                        GroundStorage(sink, camera, storage);
                        break;
                    case IngotMoldRenderer ingot:
                        IngotMould(sink, camera, ingot);
                        break;
                    case ToolMoldRenderer tool:
                        ToolMould(sink, camera, tool);
                        break;
                    case AnvilWorkItemRenderer work:
                        AnvilWorkItem(sink, camera, work);
                        break;
                    case BloomeryContentsRenderer charcoal:
                        Bloomery(sink, camera, charcoal);
                        break;
                    case FruitpressContentsRenderer juice:
                        FruitPress(sink, camera, juice);
                        break;
                    case ResonatorRenderer resonator:
                        Resonator(sink, camera, resonator);
                        break;
                    case KnappingRenderer knapped:
                        Knapping(sink, camera, knapped);
                        break;
                    case ClayFormRenderer formed:
                        ClayForming(sink, camera, formed);
                        break;
                }
            }
            catch (Exception exception)
            {
                // A throw disables the whole renderer type, not just this instance, and the full
                // exception is logged once.
                Type type = renderer.GetType();
                broken.Add(type);

                api.Logger.Warning(string.Create(CultureInfo.InvariantCulture,
                    $"{LogPrefix}{type.Name} could not be rebuilt for the ray traced view, so it is left out for the rest of this session: {exception}"));
            }
        }

        // Runs after every renderer, so anything not tracked this frame, such as an out-of-range
        // or emptied block, is released.
        Forget(sink);
    }

    /// <summary>
    /// Prefers the mesh the display block entity already cached for this slot, found under its own
    /// cache key. Otherwise it takes the default block mesh for a block stack or a fresh
    /// tessellation for an item stack. It returns null when the stack has no block or item.
    /// </summary>
    private MeshData StoredMesh(BlockEntityGroundStorage storage, ItemSlot slot, ItemStack stack)
    {
        if (fields.DisplayMeshCacheKey?.Invoke(storage, [slot]) is string key
            && fields.DisplayMeshCache?.GetValue(storage) is Dictionary<string, MeshData> cache
            && cache.TryGetValue(key, out MeshData stored) && stored is not null && stored.VerticesCount > 0)
        {
            return stored;
        }

        if (stack.Class == EnumItemClass.Block)
        {
            return stack.Block is null ? null : api.TesselatorManager.GetDefaultBlockMesh(stack.Block);
        }

        if (stack.Item is null)
        {
            return null;
        }

        api.Tesselator.TesselateItem(stack.Item, out MeshData mesh);
        return mesh;
    }

    /// <summary>
    /// Poses one or two ingot quads depending on QuantityMolds. Angle and heat come from the block
    /// entity when the reflected field yields one, and from the renderer otherwise.
    /// </summary>
    private void IngotMould(IPoseSink sink, Vec3d camera, IngotMoldRenderer renderer)
    {
        if (fields.IngotPos?.GetValue(renderer) is not BlockPos pos || !Near(pos, camera, renderer.RenderRange))
        {
            return;
        }

        BlockEntityIngotMold mould = fields.IngotEntity?.GetValue(renderer) as BlockEntityIngotMold;
        float angle = mould?.MeshAngle ?? 0f;

        // The renderer's own offsets and heat, kept rather than re-derived, so the two mould shapes
        // it knows cannot drift apart.
        float spaceX = renderer.QuantityMolds > 1 ? 4.5f : 8.5f;
        // The left cast sits 4.5 sixteenths across in a double mould and 8.5 in a single one; the
        // right cast is always at 11.5.
        Mould(sink, camera, renderer, pos, angle, 0, renderer.LevelLeft, renderer.TextureNameLeft, spaceX,
            mould is not null ? HotItems.Hot(mould.TemperatureLeft) : HotItems.Hot(renderer.TemperatureLeft));

        if (renderer.QuantityMolds > 1)
        {
            Mould(sink, camera, renderer, pos, angle, 1, renderer.LevelRight, renderer.TextureNameRight, 11.5f,
                mould is not null ? HotItems.Hot(mould.TemperatureRight) : HotItems.Hot(renderer.TemperatureRight));
        }
    }

    /// <summary>
    /// An empty cast or one without a texture draws nothing. The stamp is the texture name alone,
    /// so a change of level only moves the quad and does not rebuild it.
    /// </summary>
    private void Mould(IPoseSink sink, Vec3d camera, IngotMoldRenderer renderer, BlockPos pos,
        float angle, int slot, int level, AssetLocation texture, float x, float temperature)
    {
        if (level <= 0 || texture is null)
        {
            return;
        }

        Entry entry = Track(new Key(renderer, slot));
        if (entry is null || !Ready(sink, entry, texture.ToString(), () => AtlasQuad(texture, 0f, 0f, 3f / 16f, 7f / 16f)))
        {
            return;
        }

        // Turns about the block centre by the mould angle, then lifts by one sixteenth plus
        // level/850 (level 100 gives 0.0625 + 0.118, about 0.18). RotateX lays the quad flat, and
        // the scale turns the two-unit quad into 3 by 7 sixteenths, the same 3/16 by 7/16 share of
        // the texture that AtlasQuad samples.
        model.Identity()
            .Translate(pos.X - camera.X, pos.Y - camera.Y, pos.Z - camera.Z)
            .Translate(0.5f, 0f, 0.5f).RotateY(angle).Translate(-0.5f, 0f, -0.5f)
            .Translate(x / 16f, 1f / 16f + level / 850f, 8.5f / 16f)
            .RotateX(GameMath.PIHALF)
            .Scale(1.5f / 16f, 3.5f / 16f, 8f / 16f);

        sink.Pose(entry.Id, model.Values, null, 0, 0, temperature, 0f);
    }

    /// <summary>
    /// Only the quad for the current fill level is drawn.
    /// </summary>
    private void ToolMould(IPoseSink sink, Vec3d camera, ToolMoldRenderer renderer)
    {
        if (renderer.Level <= 0f
            || renderer.TextureName is not AssetLocation texture
            || fields.ToolFillQuads?.GetValue(renderer) is not Cuboidf[] quads || quads.Length == 0
            || fields.ToolPos?.GetValue(renderer) is not BlockPos pos || !Near(pos, camera, renderer.RenderRange))
        {
            return;
        }

        // The float level is clamped and then truncated: level 3.7 with five quads picks index 3,
        // and level 9 picks the last, index 4.
        int level = (int)GameMath.Clamp(renderer.Level, 0, quads.Length - 1);
        Cuboidf quad = quads[level];
        float angle = (fields.ToolEntity?.GetValue(renderer) as BlockEntityToolMold)?.MeshAngle ?? 0f;

        Entry entry = Track(new Key(renderer, 0));
        // The stamp pairs the texture with the level index, so each step of filling builds a new
        // quad.
        if (entry is null || !Ready(sink, entry, (texture.ToString(), level),
                () => AtlasQuad(texture, quad.X1 / 16f, quad.Z1 / 16f, quad.X2 / 16f, quad.Z2 / 16f)))
        {
            return;
        }

        // The final Scale and Translate(-1,-1,0) put the quad between minus the cuboid size and 0,
        // so it spans 1 − X2/16 to 1 − X1/16, mirrored, and the same in z; X1 2 and X2 6 give
        // 10/16 to 14/16. The height follows Level/16 − 1/48 above 1.01/16 and never goes below
        // it.
        model.Identity()
            .Translate(pos.X - camera.X, pos.Y - camera.Y, pos.Z - camera.Z)
            .Translate(0.5f, 0f, 0.5f).RotateY(angle).Translate(-0.5f, 0f, -0.5f)
            .Translate(1f - quad.X1 / 16f, 1.01f / 16f + Math.Max(0f, renderer.Level / 16f - 1f / 48f), 1f - quad.Z1 / 16f)
            .RotateX(GameMath.PIHALF)
            .Scale(0.5f * quad.Width / 16f, 0.5f * quad.Length / 16f, 0.5f)
            .Translate(-1f, -1f, 0f);

        // The block entity's temperature wins over the renderer's when the field yields one.
        float temperature = (fields.ToolEntity?.GetValue(renderer) as BlockEntityToolMold)?.Temperature ?? renderer.Temperature;
        sink.Pose(entry.Id, model.Values, null, 0, 0, HotItems.Hot(temperature), 0f);
    }

    // What is on the anvil, the blank being shaped.
    private void AnvilWorkItem(IPoseSink sink, Vec3d camera, AnvilWorkItemRenderer renderer)
    {
        // The renderer's workItemMeshRef is used only as the stamp: when it holds a value not
        // equal to the last one, the mesh is regenerated from the anvil's stack and voxels.
        if (fields.AnvilPos?.GetValue(renderer) is not BlockPos pos || !Near(pos, camera, renderer.RenderRange)
            || fields.AnvilMesh?.GetValue(renderer) is not { } stamp
            || fields.AnvilEntity?.GetValue(renderer) is not BlockEntityAnvil anvil || anvil.WorkItemStack is null)
        {
            return;
        }

        Entry entry = Track(new Key(renderer, 0));
        if (entry is null || !Ready(sink, entry, stamp, () => ItemWorkItem.GenMesh(api, anvil.WorkItemStack, anvil.Voxels)))
        {
            return;
        }

        Translation(camera, pos.X, pos.Y, pos.Z);
        // Posed at the block corner without rotation; the heat is taken from the work item stack
        // itself.
        sink.Pose(entry.Id, model.Values, null, 0, 0, HotItems.Celsius(api.World, anvil.WorkItemStack), 0f);
    }

    // The charcoal held in the pit, shrinking with the pile.
    private void Bloomery(IPoseSink sink, Vec3d camera, BloomeryContentsRenderer renderer)
    {
        // A zero height means an empty pit and draws nothing. The height itself is the stamp, so
        // every change of height rebuilds the cube.
        if (fields.BloomeryHeight?.GetValue(renderer) is not float height || height == 0f
            || fields.BloomeryPos?.GetValue(renderer) is not BlockPos pos || !Near(pos, camera, renderer.RenderRange))
        {
            return;
        }

        Entry entry = Track(new Key(renderer, 0));
        if (entry is null || !Ready(sink, entry, height, () => AtlasCube(OreCoalMix, 0.25f, height / 32f)))
        {
            return;
        }

        // AtlasCube is centred on its origin, so it is raised by its half-height, height/32, to
        // stand on the floor; height 8 gives a cube 0.5 wide and 0.5 tall, centred 0.25 up.
        Translation(camera, pos.X + 0.5, pos.Y + height / 32f, pos.Z + 0.5);
        sink.Pose(entry.Id, model.Values, null, 0, 0, 0f, 0f);
    }

    // squeezeRel is the animation the renderer itself plays.
    private void FruitPress(IPoseSink sink, Vec3d camera, FruitpressContentsRenderer renderer)
    {
        // A live mash mesh on the renderer and a mash stack in the press are both needed before
        // anything is drawn.
        if (fields.PressPos?.GetValue(renderer) is not BlockPos pos || !Near(pos, camera, renderer.RenderRange)
            || fields.PressMesh?.GetValue(renderer) is not MultiTextureMeshRef mesh || mesh.Disposed
            || fields.PressEntity?.GetValue(renderer) is not BlockEntityFruitPress press
            || press.MashSlot?.Itemstack is not ItemStack mash)
        {
            return;
        }

        Entry entry = Track(new Key(renderer, 0));
        // The stamp holds only the mash kind and a count from 1 to 9, so squeezing never rebuilds;
        // squeeze only scales the pose.
        if (entry is null || !Ready(sink, entry, MashStamp(mash), () => Mash(renderer, press, mash)))
        {
            return;
        }

        // An absent squeezeRel counts as 1, an unsqueezed mash. It scales height only, about the
        // point 0.8 up the block.
        double squeeze = mash.Attributes?.GetDouble("squeezeRel", 1.0) ?? 1.0;

        model.Identity()
            .Translate(pos.X - camera.X, pos.Y - camera.Y, pos.Z - camera.Z)
            .Translate(0f, 0.8f, 0f)
            .Scale(1f, (float)squeeze, 1f);

        sink.Pose(entry.Id, model.Values, null, 0, 0, 0f, 0f);
    }

    /// <summary>
    /// Gets the press's own mash mesh by having the renderer regenerate it while the upload hook is
    /// armed; the last mesh it uploads in that window is returned, or null if it uploaded none.
    /// Disarm sits in finally, so a throw cannot leave the hook attached.
    /// </summary>
    private MeshData Mash(FruitpressContentsRenderer renderer, BlockEntityFruitPress press, ItemStack mash)
    {
        Arm();
        try
        {
            renderer.reloadMeshes(press.getJuiceableProps(mash), true);
        }
        finally
        {
            Disarm();
        }

        return captured;
    }

    /// <summary>
    /// The count follows the kind of mash. Rotten mash uses half the stack size. Mash that carries
    /// juiceableLitresLeft uses left plus transferred litres. Anything else uses the stack size.
    /// Each is held to 1 to 9: 25 rotten gives 12 and then 9, and 3.4 left plus 2 moved gives 5.
    /// </summary>
    private static string MashStamp(ItemStack mash)
    {
        string code = mash.Collectible?.Code?.ToString() ?? "";
        double left = mash.Attributes?.GetDecimal("juiceableLitresLeft", 0) ?? 0;
        double moved = mash.Attributes?.GetDecimal("juiceableLitresTransfered", 0) ?? 0;
        int count = code.EndsWith("rot", StringComparison.Ordinal) ? Math.Clamp(mash.StackSize / 2, 1, 9)
            : mash.Attributes?.HasAttribute("juiceableLitresLeft") == true ? (int)GameMath.Clamp((float)(left + moved), 1, 9)
            : Math.Clamp(mash.StackSize, 1, 9);

        return string.Create(CultureInfo.InvariantCulture, $"{code}/{count}");
    }

    /// <summary>
    /// Draws only when the block entity at the renderer's pos is a container whose first slot holds
    /// an item; that item is tessellated as the disc.
    /// </summary>
    private void Resonator(IPoseSink sink, Vec3d camera, ResonatorRenderer renderer)
    {
        if (renderer.cylinderMeshRef is null or { Disposed: true }
            || fields.ResonatorPos?.GetValue(renderer) is not BlockPos pos || !Near(pos, camera, renderer.RenderRange)
            || api.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityContainer container
            || container.Inventory is null || container.Inventory.Count <= 0
            || container.Inventory[0].Itemstack?.Item is not Item disc)
        {
            return;
        }

        Entry entry = Track(new Key(renderer, 0));
        // The stamp is the renderer's cylinder mesh reference, so a new reference brings a new
        // disc mesh.
        if (entry is null || !Ready(sink, entry, renderer.cylinderMeshRef, () => DiscMesh(disc)))
        {
            return;
        }

        float rotation = (fields.ResonatorRotation?.GetValue(renderer) as float?) ?? 0f;
        long updated = (fields.ResonatorUpdated?.GetValue(renderer) as long?) ?? 0L;
        // The angle grows by π every 500 ms since updatedTotalMs, one full turn a second; 250 ms
        // after the update it is π/2.
        float spin = (api.InWorldEllapsedMilliseconds - updated) / 500f * GameMath.PI;

        // Block rotation in degrees about the centre, the disc's offset on the player, its spin, a
        // 0.9 scale, and a half-block shift so it spins and scales about (0.5, 0.5, 0.5) of its
        // own space.
        model.Identity()
            .Translate(pos.X - camera.X, pos.Y - camera.Y, pos.Z - camera.Z)
            .Translate(0.5f, 0f, 0.5f).RotateYDeg(rotation)
            .Translate(-0.25f, 0.64375f, 0.1375f)
            .Rotate(new Vec3f(0f, spin, 0f))
            .Scale(0.9f, 0.9f, 0.9f)
            .Translate(-0.5f, -0.5f, -0.5f);

        sink.Pose(entry.Id, model.Values, null, 0, 0, 0f, 0f);
    }

    // Tessellated, the same mesh the item draws anywhere else.
    private MeshData DiscMesh(Item disc)
    {
        api.Tesselator.TesselateItem(disc, out MeshData mesh);
        return mesh;
    }

    // Stone knapped into a shape, textured with the material it was knapped out of.
    private void Knapping(IPoseSink sink, Vec3d camera, KnappingRenderer renderer)
    {
        if (fields.KnapPos?.GetValue(renderer) is not BlockPos pos || !Near(pos, camera, renderer.RenderRange)
            || renderer.Material is not { Length: > 0 } material
            || api.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityKnappingSurface surface)
        {
            return;
        }

        // The stamp hashes every cell together with the material, so the mesh is rebuilt only when
        // a cell or the material changes.
        bool[,] voxels = surface.Voxels;
        string stamp = Stamp(voxels, material);

        Entry entry = Track(new Key(renderer, 0));
        if (entry is null || !Ready(sink, entry, stamp, () => KnappedMesh(material, voxels)))
        {
            return;
        }

        Translation(camera, pos.X, pos.InternalY, pos.Z);
        sink.Pose(entry.Id, model.Values, null, 0, 0, 0f, 0f);
    }

    // A lump of clay being worked, one voxel per cell of its own small grid.
    private void ClayForming(IPoseSink sink, Vec3d camera, ClayFormRenderer renderer)
    {
        // The work item is read from the block entity, not the renderer; its short code is the
        // texture name looked up on the clayform block.
        if (fields.ClayPos?.GetValue(renderer) is not BlockPos pos || !Near(pos, camera, renderer.RenderRange)
            || api.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityClayForm form
            || fields.ClayWorkItem?.GetValue(form) is not ItemStack work
            || work.Collectible?.Code?.ToShortString() is not { Length: > 0 } material)
        {
            return;
        }

        bool[,,] voxels = form.Voxels;
        string stamp = Stamp(voxels, material);

        Entry entry = Track(new Key(renderer, 0));
        if (entry is null || !Ready(sink, entry, stamp, () => ClayMesh(material, voxels)))
        {
            return;
        }

        Translation(camera, pos.X, pos.InternalY, pos.Z);
        sink.Pose(entry.Id, model.Values, null, 0, 0, 0f, 0f);
    }

    /// <summary>
    /// Each set cell of the 16 by 16 grid becomes one cube on the floor layer, all merged into one
    /// mesh. It returns null when no cell is set or the material has no texture on the knapping
    /// block.
    /// </summary>
    private MeshData KnappedMesh(string material, bool[,] voxels)
    {
        Block block = api.World.GetBlock(KnappingSurface);
        if (block is null || Voxel(block, material) is not (MeshData voxel, TextureAtlasPosition sprite))
        {
            return null;
        }

        MeshData mesh = new(24, 36, false, true, true, true);
        // Scratch copy that Place overwrites for every cell before appending it.
        MeshData copy = voxel.Clone();
        float atlasWidth = api.BlockTextureAtlas.Size.Width, atlasHeight = api.BlockTextureAtlas.Size.Height;

        for (int x = 0; x < 16; x++)
        {
            for (int z = 0; z < 16; z++)
            {
                if (voxels[x, z])
                {
                    // Each cell moves its UVs by 2 atlas pixels, so the 16 cells span 32; cell 8
                    // on a 1024-wide atlas moves by 16/1024.
                    Place(mesh, voxel, copy, x / 16f, 0f, z / 16f, x / 16f * 32f / atlasWidth, z / 16f * 32f / atlasHeight);
                }
            }
        }

        mesh.TextureIds = [sprite.atlasTextureId];
        return mesh.VerticesCount > 0 ? mesh : null;
    }

    private MeshData ClayMesh(string material, bool[,,] voxels)
    {
        Block block = api.World.GetBlock(ClayForm);
        if (block is null || Voxel(block, material) is not (MeshData voxel, TextureAtlasPosition sprite))
        {
            return null;
        }

        MeshData mesh = new(24, 36, false, true, true, true);
        MeshData copy = voxel.Clone();
        float atlasWidth = api.BlockTextureAtlas.Size.Width, atlasHeight = api.BlockTextureAtlas.Size.Height;

        // x and z across the cell, y the layer, each voxel drawn at its fixed one-sixteenth size and
        // its texture offset by where it falls.
        for (int x = 0; x < 16; x++)
        {
            for (int y = 0; y < 16; y++)
            {
                for (int z = 0; z < 16; z++)
                {
                    if (voxels[x, y, z])
                    {
                        // (x + y * 4) % 16 wraps the u offset so each layer starts four cells
                        // further along; x 14 on layer 1 gives 18 % 16 = 2.
                        Place(mesh, voxel, copy, x / 16f, y / 16f, z / 16f,
                            (x + y * 4) % 16 / 16f * 32f / atlasWidth, z / 16f * 32f / atlasHeight);
                    }
                }
            }
        }

        mesh.TextureIds = [sprite.atlasTextureId];
        return mesh.VerticesCount > 0 ? mesh : null;
    }

    // A voxel cube textured from the material's own atlas sub-rectangle.
    private (MeshData voxel, TextureAtlasPosition sprite)? Voxel(Block block, string material)
    {
        // The sprite is the block's texture under the material's name; without one, no voxel can
        // be built.
        TextureAtlasPosition sprite = api.BlockTextureAtlas.GetPosition(block, material, true);
        if (sprite is null)
        {
            return null;
        }

        // A cube of exactly a sixteenth on every side.
        MeshData cube = CubeMeshUtil.GetCubeOnlyScaleXyz(1f / 32f, 1f / 32f, new Vec3f(1f / 32f, 1f / 32f, 1f / 32f));
        // All 24 vertices are opaque white, so the texture shows unchanged.
        cube.Rgba = new byte[24 * 4];
        Array.Fill(cube.Rgba, (byte)255);
        CubeMeshUtil.SetXyzFacesAndPacketNormals(cube);

        float subX = api.BlockTextureAtlas.SubPixelPaddingX, subY = api.BlockTextureAtlas.SubPixelPaddingY;
        for (int i = 0; i < cube.Uv.Length; i += 2)
        {
            // The cube's UVs are scaled by 2 over the atlas size, moved to the sprite's corner and
            // pulled back by the atlas sub-pixel padding.
            cube.Uv[i] = sprite.x1 + cube.Uv[i] * 2f / api.BlockTextureAtlas.Size.Width - subX;
            cube.Uv[i + 1] = sprite.y1 + cube.Uv[i + 1] * 2f / api.BlockTextureAtlas.Size.Height - subY;
        }

        // The face indices are cloned so that editing this mesh cannot alter the shared
        // CubeFaceIndices; the colour map arrays are sized for the six faces.
        cube.XyzFaces = (byte[])CubeMeshUtil.CubeFaceIndices.Clone();
        cube.XyzFacesCount = 6;
        cube.ClimateColorMapIds = new byte[6];
        cube.SeasonColorMapIds = new byte[6];
        cube.ColorMapIdsCount = 6;

        return (cube, sprite);
    }

    /// <summary>
    /// The cube parameter is the untouched template and scratch the copy written to. Positions and
    /// UVs are written into scratch, offset by the cell, and scratch is then appended; the same
    /// scratch is overwritten for the next cell only after that append.
    /// </summary>
    private static void Place(MeshData into, MeshData cube, MeshData scratch, float x, float y, float z, float u, float v)
    {
        for (int i = 0; i < cube.xyz.Length; i += 3)
        {
            scratch.xyz[i] = x + cube.xyz[i];
            scratch.xyz[i + 1] = y + cube.xyz[i + 1];
            scratch.xyz[i + 2] = z + cube.xyz[i + 2];
        }

        for (int i = 0; i < cube.Uv.Length; i += 2)
        {
            scratch.Uv[i] = cube.Uv[i] + u;
            scratch.Uv[i + 1] = cube.Uv[i + 1] + v;
        }

        into.AddMeshData(scratch);
    }

    /// <summary>
    /// Both grid shapes go through the same row-major enumerator walk, and the cell count goes into
    /// the string as well.
    /// </summary>
    private static string Stamp(bool[,] voxels, string material) => Stamp(voxels.Length, voxels.GetEnumerator(), material);
    private static string Stamp(bool[,,] voxels, string material) => Stamp(voxels.Length, voxels.GetEnumerator(), material);

    /// <summary>
    /// Each cell folds a 1 or a 0 into the hash; a 16 by 16 grid gives material/256/ followed by
    /// the hash in hex.
    /// </summary>
    private static string Stamp(int count, IEnumerator voxels, string material)
    {
        // FNV-1a over the cells themselves, so a corner knocked off changes the stamp.
        ulong hash = 0xcbf29ce484222325;
        while (voxels.MoveNext())
        {
            hash = (hash ^ (voxels.Current is true ? 1u : 0u)) * 0x100000001b3;
        }

        return string.Create(CultureInfo.InvariantCulture, $"{material}/{count}/{hash:x}");
    }

    /// <summary>
    /// The quad runs from −1 to 1 in x and y at z 0 and samples the given fractions of the
    /// texture's atlas rectangle, with u mirrored so that x −1 takes the right edge. u from 0 to
    /// 3/16 on a sprite spanning 0.5 to 0.6 gives left 0.5 and right 0.51875. It returns null when
    /// the atlas has no place for the texture.
    /// </summary>
    private MeshData AtlasQuad(AssetLocation texture, float u1, float v1, float u2, float v2)
    {
        TextureAtlasPosition position = Located(texture);
        if (position is null)
        {
            return null;
        }

        float left = position.x1 + u1 * (position.x2 - position.x1);
        float right = position.x1 + u2 * (position.x2 - position.x1);
        float top = position.y1 + v1 * (position.y2 - position.y1);
        float bottom = position.y1 + v2 * (position.y2 - position.y1);

        MeshData mesh = Empty(4, 6);
        Vertex(mesh, -1f, -1f, 0f, right, bottom);
        Vertex(mesh, 1f, -1f, 0f, left, bottom);
        Vertex(mesh, 1f, 1f, 0f, left, top);
        Vertex(mesh, -1f, 1f, 0f, right, top);
        Face(mesh, 0, 1, 2, 3);

        mesh.TextureIds = [position.atlasTextureId];
        return mesh;
    }

    // The six faces of a voxel, every one the same tile.
    private MeshData AtlasCube(AssetLocation texture, float half, float halfHeight)
    {
        TextureAtlasPosition position = Located(texture);
        if (position is null)
        {
            return null;
        }

        float u = position.x2 - position.x1, v = position.y2 - position.y1;
        float width = 2f * half;

        MeshData mesh = Empty(24, 36);
        float[,] faces =
        {
            { -1f, -1f, -1f,  1f, -1f, -1f,  1f,  1f, -1f, -1f,  1f, -1f },
            {  1f, -1f, -1f,  1f, -1f,  1f,  1f,  1f,  1f,  1f,  1f, -1f },
            {  1f, -1f,  1f, -1f, -1f,  1f, -1f,  1f,  1f,  1f,  1f,  1f },
            { -1f, -1f,  1f, -1f, -1f, -1f, -1f,  1f, -1f, -1f,  1f,  1f },
            { -1f,  1f, -1f,  1f,  1f, -1f,  1f,  1f,  1f, -1f,  1f,  1f },
            { -1f, -1f,  1f,  1f, -1f,  1f,  1f, -1f, -1f, -1f, -1f, -1f }
        };

        for (int face = 0; face < 6; face++)
        {
            // The top and the bottom are square whatever the height is.
            float side = (face < 4 ? halfHeight : half) * 2f;
            float left = position.x1, right = position.x1 + u * width;
            float top = position.y1, bottom = position.y1 + v * side;

            // first is the vertex count before this face, so each face's indices point at its own
            // four vertices.
            int first = mesh.VerticesCount;
            Vertex(mesh, faces[face, 0] * half, faces[face, 1] * halfHeight, faces[face, 2] * half, left, bottom);
            Vertex(mesh, faces[face, 3] * half, faces[face, 4] * halfHeight, faces[face, 5] * half, right, bottom);
            Vertex(mesh, faces[face, 6] * half, faces[face, 7] * halfHeight, faces[face, 8] * half, right, top);
            Vertex(mesh, faces[face, 9] * half, faces[face, 10] * halfHeight, faces[face, 11] * half, left, top);
            Face(mesh, first, first + 1, first + 2, first + 3);
        }

        mesh.TextureIds = [position.atlasTextureId];
        return mesh;
    }

    private TextureAtlasPosition Located(AssetLocation texture) => atlas.Of(texture);

    private static MeshData Empty(int vertices, int indices) => new(vertices, indices, false, true, true, true);

    private static void Vertex(MeshData mesh, float x, float y, float z, float u, float v) => mesh.AddVertex(x, y, z, u, v, -1);

    /// <summary>
    /// Two triangles, a-b-c and a-c-d, share the diagonal a-c and wind the same way.
    /// </summary>
    private static void Face(MeshData mesh, int a, int b, int c, int d)
    {
        mesh.AddIndex(a); mesh.AddIndex(b); mesh.AddIndex(c);
        mesh.AddIndex(a); mesh.AddIndex(c); mesh.AddIndex(d);
    }

    private void OnMeshUploaded(MultiTextureMeshRef meshRef, MeshData data)
    {
        // Only non-empty uploads made while armed are kept; a later one in the same window
        // replaces the earlier.
        if (arming && data is not null && data.VerticesCount > 0 && data.IndicesCount > 0)
        {
            captured = data.Clone();
        }
    }

    private void Arm()
    {
        // Cleared first, so a mesh from an earlier capture is never returned.
        captured = null;
        if (!subscribed)
        {
            subscribed = true;
            RtxSeams.MeshUploaded += OnMeshUploaded;
        }

        arming = true;
    }

    private void Disarm()
    {
        // Detaches as well, so the hook is attached only while a Mash call runs.
        arming = false;
        if (subscribed)
        {
            subscribed = false;
            RtxSeams.MeshUploaded -= OnMeshUploaded;
        }
    }

    /// <summary>
    /// Returns null for a key already used in this Collect, so each renderer and slot is posed at
    /// most once. A new key gets a fresh negative id, each one below the last.
    /// </summary>
    private Entry Track(Key key)
    {
        if (!entries.TryGetValue(key, out Entry entry))
        {
            entries[key] = entry = new Entry { Id = -0x00080000000000 - nextId++ };
        }
        else if (entry.Seen)
        {
            return null;
        }

        entry.Seen = true;
        return entry;
    }

    /// <summary>
    /// Returns true at once when the mesh was built for an equal stamp, without calling build.
    /// Otherwise it builds and sends, and records the stamp only when the sink took a non-empty
    /// mesh. On failure the old stamp stays, so the entry is not posed this frame and the build is
    /// tried again next frame.
    /// </summary>
    private static bool Ready(IPoseSink sink, Entry entry, object stamp, Func<MeshData> build)
    {
        if (Equals(entry.MeshStamp, stamp))
        {
            return true;
        }

        MeshData mesh = build();
        if (mesh is null || mesh.VerticesCount == 0 || mesh.IndicesCount == 0 || !sink.SendMesh(entry.Id, mesh, false))
        {
            return false;
        }

        entry.MeshStamp = stamp;
        return true;
    }

    private void Forget(IPoseSink sink)
    {
        gone.Clear();
        foreach ((Key key, Entry entry) in entries)
        {
            if (!entry.Seen)
            {
                gone.Add(key);
            }
        }

        foreach (Key key in gone)
        {
            // An entry whose mesh was never sent has a null MeshStamp and is removed without
            // telling the sink, which never received its id.
            if (entries.Remove(key, out Entry entry) && entry.MeshStamp is not null)
            {
                sink.Forget(entry.Id);
            }
        }
    }


    /// <summary>
    /// Camera-relative placement with no rotation or scale.
    /// </summary>
    private void Translation(Vec3d camera, double x, double y, double z) =>
        model.Identity().Translate(x - camera.X, y - camera.Y, z - camera.Z);

    /// <summary>
    /// Compares squared distances from the block corner, so no square root is needed; the cast to
    /// double keeps range * range from overflowing int.
    /// </summary>
    private static bool Near(BlockPos pos, Vec3d camera, int range)
    {
        double dx = pos.X - camera.X, dy = pos.Y - camera.Y, dz = pos.Z - camera.Z;
        return dx * dx + dy * dy + dz * dz <= (double)range * range;
    }

    /// <summary>
    /// Looks up every member by name, public or not. A name that is not found leaves null, which
    /// turns that content into a skip rather than an exception.
    /// </summary>
    private static Reflected Resolve()
    {
        Type display = typeof(BlockEntityDisplay);

        return new Reflected
        {
            GroundStorage = typeof(GroundStorageRenderer).GetField("groundStorage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            DisplayMeshCache = display.GetField("MeshCache", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            DisplayMeshCacheKey = display.GetMethod("getMeshCacheKey", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, [typeof(ItemSlot)]),
            IngotPos = typeof(IngotMoldRenderer).GetField("pos", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            IngotEntity = typeof(IngotMoldRenderer).GetField("entity", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            ToolPos = typeof(ToolMoldRenderer).GetField("pos", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            ToolEntity = typeof(ToolMoldRenderer).GetField("entity", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            ToolFillQuads = typeof(ToolMoldRenderer).GetField("fillQuadsByLevel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            AnvilPos = typeof(AnvilWorkItemRenderer).GetField("pos", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            AnvilEntity = typeof(AnvilWorkItemRenderer).GetField("beAnvil", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            AnvilMesh = typeof(AnvilWorkItemRenderer).GetField("workItemMeshRef", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            BloomeryPos = typeof(BloomeryContentsRenderer).GetField("pos", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            BloomeryHeight = typeof(BloomeryContentsRenderer).GetField("voxelHeight", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            PressPos = typeof(FruitpressContentsRenderer).GetField("pos", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            PressEntity = typeof(FruitpressContentsRenderer).GetField("befruitpress", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            PressMesh = typeof(FruitpressContentsRenderer).GetField("mashMeshref", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            ResonatorPos = typeof(ResonatorRenderer).GetField("pos", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            ResonatorRotation = typeof(ResonatorRenderer).GetField("blockRotation", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            ResonatorUpdated = typeof(ResonatorRenderer).GetField("updatedTotalMs", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            KnapPos = typeof(KnappingRenderer).GetField("pos", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            ClayPos = typeof(ClayFormRenderer).GetField("pos", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            ClayWorkItem = typeof(BlockEntityClayForm).GetField("workItemStack", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
        };
    }
}
