/*
 * Builds one traceable mesh for each distinct way an item or block stack is drawn, and maps atlas
 * texture ids to page numbers. KeyOf turns a stack, plus an optional tong opening, into a long
 * key. For uses that key to look up its cache; on a miss it picks one tesselation path and stores
 * the result, null included. MapPages must run before PageOf returns anything but -1, and each run
 * replaces the previous mapping. HeldMatrix is static and separate: it only builds the pose of a
 * held shape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;

#nullable enable

namespace VsRtx.Scene
{
    /// <summary>
    /// Tesselates each distinct item or block stack once, so live entities can be
    /// traced as geometry. Stacks whose mesh depends on their content are keyed by
    /// that content; all others by class, id and baked alternate.
    /// </summary>
    internal sealed class ItemMeshes
    {
        /// <summary>
        /// The value is read by reflection from a non-public field; when the field is not found
        /// this is null and TongedShape never yields a shape.
        /// </summary>
        private static readonly FieldInfo? TongedShapeField = typeof(CollectibleBehaviorCustomTongedShape)
            .GetField("tongedShape", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// The exact string callers pass as tongOpening to ask for the item as it sits in tongs;
        /// TongedShape matches it by equality.
        /// </summary>
        public const string HeldInTongs = "\u0001held-in-tongs";
        /// <summary>
        /// Content keys are handed out upward from here in first-seen order: the first content
        /// string gets ContentHigh + 0, the second ContentHigh + 1.
        /// </summary>
        private const long ContentHigh = 1L << 40;
        private const string LogPrefix = "[vspt] ";
        private readonly ICoreClientAPI api;
        /// <summary>
        /// Cache of finished meshes by key; a null entry records a stack that gave no usable mesh,
        /// so it is not tesselated again.
        /// </summary>
        private readonly Dictionary<long, MeshData?> meshes = new();
        /// <summary>
        /// Never cleared, so the same content string keeps the same key for this object's lifetime.
        /// </summary>
        private readonly Dictionary<string, long> contentKeys = new(StringComparer.Ordinal);
        /// <summary>
        /// Both this map and notHeld are rebuilt by every MapPages call.
        /// </summary>
        private readonly Dictionary<int, int> pageOfTexture = new();
        private readonly HashSet<int> notHeld = new();
        private bool pagesKnown;
        /// <summary>
        /// Once set it is never reset, so at most one warning is logged per instance.
        /// </summary>
        private bool loggedTesselationFailure;

        public ItemMeshes(ICoreClientAPI api) { this.api = api; }

        /// <summary>How many leading block-atlas pages were on the GPU when we mapped,
        /// and where each entity/item pool's layers start and how many there are.
        /// Passing 0 for the block pages means "all currently in memory".</summary>
        public void MapPages(int blockPagesHeld, (int Base, int Count) entity, (int Base, int Count) item)
        {
            // Old entries are cleared first, so a texture left out of this mapping reads as
            // unmapped rather than keeping a stale page.
            pageOfTexture.Clear();
            notHeld.Clear();
            List<LoadedTexture> blocks = api.BlockTextureAtlas.AtlasTextures;
            // For example, 0 with 5 pages in memory maps all 5, 3 maps the first 3, and 8 is
            // capped at 5.
            int blockPages = blockPagesHeld > 0 ? Math.Min(blockPagesHeld, blocks.Count) : blocks.Count;
            for (int i = 0; i < blockPages; i++)
                pageOfTexture[blocks[i].TextureId] = i;
            ITextureAtlasAPI[] pools = [api.EntityTextureAtlas, api.ItemTextureAtlas];
            (int Base, int Count)[] held = [entity, item];
            for (int p = 0; p < pools.Length; p++)
            {
                (int poolBase, int poolCount) = held[p];
                List<LoadedTexture> layers = pools[p].AtlasTextures;
                for (int i = 0; i < layers.Count; i++)
                {
                    // Layer i gets page Base + i only while i < Count and Base is not negative.
                    // With entity (4, 2) and 3 layers: layer 0 gives 4, layer 1 gives 5, and layer
                    // 2 goes to notHeld. A negative Base sends every layer of that pool to
                    // notHeld.
                    if (poolBase >= 0 && i < poolCount) pageOfTexture[layers[i].TextureId] = poolBase + i;
                    else notHeld.Add(layers[i].TextureId);
                }
            }
            // With nothing mapped, PageOf answers -1 for every id.
            pagesKnown = pageOfTexture.Count > 0;
        }

        /// <summary>Atlas page of a texture, or -1 when it was not mapped.</summary>
        public int PageOf(int textureId)
            => pagesKnown && pageOfTexture.TryGetValue(textureId, out int page) ? page : -1;

        /// <summary>True when the texture is on a pool layer that was left out of the mapping.</summary>
        public bool NotHeld(int textureId) => notHeld.Contains(textureId);

        public bool Mapped => pagesKnown;

        /// <summary>
        /// Same key for the same rendered mesh. Stacks named by their content (tongs,
        /// work items, contained meshes) get keys from <see cref="ContentHigh"/> up;
        /// everything else is keyed by class, id and baked alternate.
        /// </summary>
        public long KeyOf(ItemStack stack, string? tongOpening = null)
        {
            // A null stack or collectible gets key 0; For returns null before asking for a key in
            // that case.
            if (stack?.Collectible is null) return 0;
            // Tong branches come first and in the same order as in For: an opening named in a
            // tongs item's shapeByOpening, then the held-in-tongs sentinel. Both produce content
            // strings, so they land in the content key range.
            string? content = TongShape(stack, tongOpening) is not null ? $"{stack.Collectible.Code}/tongs-open-{tongOpening}"
                : TongedShape(stack, tongOpening) is not null ? $"{stack.Collectible.Code}/held-in-tongs" : null;
            content ??= Contents(stack);
            if (content is not null)
            {
                // The key is fixed when a string is first seen, from the map's size at that
                // moment.
                if (!contentKeys.TryGetValue(content, out long key)) contentKeys[content] = key = ContentHigh + contentKeys.Count;
                return key;
            }
            // Bit 32 flags blocks above the unsigned id: block id 5 gives 0x1_0000_0005 and item
            // id 5 gives 5, so a block and an item with equal ids never share this value.
            long high = ((stack.Class == EnumItemClass.Block ? 1L : 0L) << 32) | (uint)stack.Id;
            return RenderVariant.Key(high, AlternateOf(stack));
        }

        /// <summary>Which of the shape's baked alternates this stack shows, its temporary pick first and its stored one second. A shape with none is zero whatever was asked.</summary>
        private static int AlternateOf(ItemStack stack)
        {
            // Only items are checked for baked alternates, so every block gets 0.
            CompositeShape[]? alternates = stack.Class == EnumItemClass.Item ? stack.Item?.Shape?.BakedAlternates : null;
            if (alternates is null || alternates.Length == 0) return 0;
            // A temporary renderVariant is passed only when that attribute exists, and null
            // otherwise; the stored one defaults to 0.
            return RenderVariant.Pick(
                stack.TempAttributes is { } temp && temp.HasAttribute("renderVariant") ? temp.GetInt("renderVariant") : null,
                stack.Attributes?.GetInt("renderVariant") ?? 0, alternates.Length);
        }

        /// <summary>What VS named the mesh by, or null when every stack of this item is the same mesh.</summary>
        private static string? Contents(ItemStack stack)
        {
            // Work items are keyed by a hash of their voxel bytes. A stack without voxels is keyed
            // "ingot", which matches WorkItemMesh building it from the plain ingot shape.
            if (stack.Collectible is ItemWorkItem)
            {
                byte[]? voxels = stack.Attributes?.GetBytes("voxels");
                return $"{stack.Collectible.Code}/work/{(voxels is null ? "ingot" : Hash(voxels))}";
            }

            // Without this interface the stack has no content key and KeyOf keys it by id.
            if (stack.Collectible.GetCollectibleInterface<IContainedMeshSource>() is not { } source) return null;
            string key = source.GetMeshCacheKey(new DummySlot(stack));
            // An empty cache key, or one equal to the item's code, does not tell stacks apart, so
            // the id key is used instead.
            return string.IsNullOrEmpty(key) || key == stack.Collectible.Code.ToString() ? null : key;
        }

        /// <summary>
        /// True when the stack is drawn with its own mesh rather than the type's default one.
        /// </summary>
        private bool SwapsMesh(ItemStack stack)
        {
            // Compares the model ref the game would draw in third-person hand against the type's
            // default ref; any other non-null ref means this stack has a mesh of its own.
            MultiTextureMeshRef? defaults = stack.Class == EnumItemClass.Block
                ? api.TesselatorManager.GetDefaultBlockMeshRef(stack.Block)
                : api.TesselatorManager.GetDefaultItemMeshRef(stack.Item!);
            ItemRenderInfo live = api.Render.GetItemStackRenderInfo(new DummySlot(stack), EnumItemRenderTarget.HandTpOff, 0);
            return live.ModelRef is not null && !ReferenceEquals(live.ModelRef, defaults);
        }

        private static string Hash(byte[] bytes)
        {
            // An xor-then-multiply pass over every byte, the FNV-1a pattern.
            ulong hash = 1469598103934665603UL;
            foreach (byte b in bytes) hash = (hash ^ b) * 0x100000001b3UL;
            // The length is prefixed, so 3 bytes give "3/" followed by the hex hash.
            return string.Create(CultureInfo.InvariantCulture, $"{bytes.Length}/{hash:x}");
        }

        private MeshData? WorkItemMesh(ItemStack stack)
        {
            byte[,,] voxels;
            if (stack.Attributes?.HasAttribute("voxels") == true)
                voxels = ItemWorkItem.GetVoxels(stack);
            else
            {
                // A 16 by 6 by 16 grid is filled from the ingot shape when the stack stores no
                // voxels.
                voxels = new byte[16, 6, 16];
                ItemIngot.CreateVoxelsFromIngot(api, ref voxels, false);
            }
            return ItemWorkItem.GenMesh(api, stack, voxels);
        }

        private static CompositeShape? TongedShape(ItemStack stack, string? tongOpening)
        {
            // This branch only ever applies when the caller passed the HeldInTongs sentinel.
            if (tongOpening != HeldInTongs || stack.Collectible?.CollectibleBehaviors is not { } behaviors) return null;
            foreach (CollectibleBehavior behavior in behaviors)
            {
                if (behavior is not CollectibleBehaviorCustomTongedShape) continue;
                // The first CustomTongedShape behavior holding a shape wins.
                if (TongedShapeField?.GetValue(behavior) is CompositeShape shape) return shape;
            }
            return null;
        }

        private static CompositeShape? TongShape(ItemStack stack, string? tongOpening)
        {
            // An empty opening, or a stack that is not tongs, never has a tong shape.
            if (string.IsNullOrEmpty(tongOpening) || stack.Collectible is not ItemTongs tongs) return null;
            // A missing attribute or opening entry gives null at any step of the chain.
            return tongs.Attributes?["shapeByOpening"]?[tongOpening]?.AsObject<CompositeShape>();
        }

        /// <summary>The shape an item stack is drawn from, swaps included; null when it cannot be tesselated.</summary>
        public MeshData? For(ItemStack stack, string? tongOpening = null)
        {
            if (stack?.Collectible is null) return null;
            long key = KeyOf(stack, tongOpening);
            // A cached null is returned as-is, so a failed stack is tried only once.
            if (meshes.TryGetValue(key, out MeshData? known)) return known;
            MeshData? mesh = null;
            try
            {
                // The branches are tried in this order: shape held in tongs, tongs by opening,
                // work item, contained mesh, block, creature, and then a plain item. Work items
                // and contained meshes are used only when KeyOf gave a content key.
                if (TongedShape(stack, tongOpening) is { } tonged)
                {
                    // The shape asset path gets a "shapes/" prefix and a ".json" suffix, each
                    // added only if missing.
                    AssetLocation location = tonged.Base.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
                    if (Shape.TryGet(api, location) is { } tongedShape)
                    {
                        // The shape is tesselated with the held stack's own collectible as the
                        // texture source.
                        api.Tesselator.TesselateShape(stack.Collectible, tongedShape, out MeshData fromShape);
                        mesh = fromShape;
                    }
                }
                else if (TongShape(stack, tongOpening) is { } tongShape && stack.Item is { } tongItem)
                {
                    AssetLocation location = tongShape.Base.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
                    if (Shape.TryGet(api, location) is { } head)
                    {
                        // Here the tongs item itself textures the head shape.
                        api.Tesselator.TesselateShape(tongItem, head, out MeshData fromShape);
                        mesh = fromShape;
                    }
                }
                else if (key >= ContentHigh && stack.Collectible is ItemWorkItem)
                    mesh = WorkItemMesh(stack);
                else if (key >= ContentHigh && stack.Collectible.GetCollectibleInterface<IContainedMeshSource>() is { } source
                    && (ReferenceEquals(source, stack.Collectible) || SwapsMesh(stack)))
                    mesh = source.GenMesh(new DummySlot(stack),
                        stack.Class == EnumItemClass.Block ? api.BlockTextureAtlas : api.ItemTextureAtlas, null);
                else if (stack.Class == EnumItemClass.Block && stack.Block is { } block)
                    mesh = block.ShapeInventory is { } inventoryShape && !block.Shape.VoxelizeTexture
                        ? InventoryMesh(block, inventoryShape)
                        : api.TesselatorManager.GetDefaultBlockMesh(block);
                else if (stack.Collectible is ItemCreature creature
                    && creature.Attributes?["stepParentShapes"].AsObject<CompositeShape[]>() is { Length: > 0 } overlays)
                    mesh = CreatureMesh(creature, overlays);
                else if (stack.Item is { } item)
                {
                    // Each baked alternate is its own mesh; tesselating the live shape for
                    // every stack would return the default one and hide the difference.
                    int alternate = AlternateOf(stack);
                    MeshData baked;
                    // An alternate n > 0 reads BakedAlternates[n - 1], so 0 means the default
                    // shape; for example, 2 tesselates BakedAlternates[1].
                    if (alternate > 0) api.Tesselator.TesselateItem(item, item.Shape.BakedAlternates[alternate - 1], out baked);
                    else api.Tesselator.TesselateItem(item, out baked);
                    mesh = baked;
                }
            }
            catch (Exception e) when (e is NullReferenceException or InvalidOperationException
                or ArgumentException or InvalidCastException or System.Collections.Generic.KeyNotFoundException or System.IO.FileNotFoundException)
            {
                // Missing shape, texture or content source: the traversal scene simply
                // omits it. Logged once, because otherwise every item it does not draw
                // looks like a rendering mistake.
                if (!loggedTesselationFailure)
                {
                    loggedTesselationFailure = true;
                    api.Logger.Warning($"{LogPrefix}An item could not be tesselated for the ray traced view; it and others like it are not traced. {e.Message}");
                }
            }
            // A mesh without vertices or indices is stored and returned as null, so callers see
            // only geometry they can trace.
            if (mesh is not null && (mesh.VerticesCount == 0 || mesh.IndicesCount == 0)) mesh = null;
            meshes[key] = mesh;
            return mesh;
        }

        /// <summary>The creature item's base shape with every loadable overlay stepped onto it, its textures baked into the item atlas.</summary>
        private MeshData? CreatureMesh(ItemCreature creature, CompositeShape[] overlays)
        {
            // Element filters and rotation come from the creature item's own shape config.
            CompositeShape config = creature.Shape;
            AssetLocation name = ShapeName(config.Base);
            // A base shape that cannot be loaded gives null, and For caches that null.
            if (Shape.TryGet(api, ShapePath(name)) is not { } baseShape) return null;
            string? prefix = creature.Attributes?["wearableTexturePrefixCode"].AsString();
            Dictionary<string, CompositeTexture> textures = creature.Textures;
            foreach (CompositeShape piece in overlays)
            {
                AssetLocation pieceName = ShapeName(piece.Base);
                // An overlay that fails to load is skipped; the rest are still applied.
                if (Shape.TryGet(api, ShapePath(pieceName)) is not { } overlay) continue;
                // Each overlay is prepared with the wearable texture prefix before it is stepped
                // onto the base.
                overlay.SubclassForStepParenting(prefix, 0);
                baseShape.StepParentShape(overlay, pieceName.ToShortString(), name.ToShortString(), api.Logger,
                    (code, location) =>
                    {
                        // Without a prefix, a texture code the creature already has keeps its
                        // existing texture.
                        if (prefix is null && textures.ContainsKey(code)) return;
                        CompositeTexture texture = new(location);
                        // The new texture goes in under prefix + code, so with prefix "w-" a code
                        // "skin" is stored as "w-skin".
                        textures[prefix + code] = texture;
                        texture.Bake(api.Assets);
                        // The texture is baked first, because its first file name is what gets
                        // inserted into the item atlas. The id that comes back is kept as the
                        // baked sub id, which lets tesselation find it.
                        api.ItemTextureAtlas.GetOrInsertTexture(texture.Baked.TextureFilenames[0], out int subId, out _);
                        texture.Baked.TextureSubId = subId;
                    });
            }
            TesselationMetaData meta = new()
            {
                QuantityElements = config.QuantityElements, SelectiveElements = config.SelectiveElements, IgnoreElements = config.IgnoreElements,
                TexSource = api.Tesselator.GetTextureSource(creature), WithJointIds = false, WithDamageEffect = false, TypeForLogging = "item",
                Rotation = new Vec3f(config.rotateX, config.rotateY, config.rotateZ),
            };
            // Joint ids and damage effects are left off because the mesh is traced static.
            api.Tesselator.TesselateShape(meta, baseShape, out MeshData mesh);
            return mesh;
        }

        /// <summary>The shape's name in its domain, without a leading "shapes/" or a trailing ".json".</summary>
        private static AssetLocation ShapeName(AssetLocation location)
        {
            string path = location.Path;
            // For example, "shapes/item/fish.json" becomes "item/fish"; ShapePath adds both parts
            // back.
            if (path.StartsWith("shapes/", StringComparison.Ordinal)) path = path["shapes/".Length..];
            if (path.EndsWith(".json", StringComparison.Ordinal)) path = path[..^".json".Length];
            return new AssetLocation(location.Domain, path);
        }

        private static AssetLocation ShapePath(AssetLocation name) =>
            name.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");

        private MeshData? InventoryMesh(Block block, CompositeShape shape)
        {
            // Textures come from the block atlas for this block. The mesh is built from its
            // inventory shape and not from its world shape.
            var textures = new TextureSource((ClientMain)api.World, api.BlockTextureAtlas.Size, block, true);
            ((ShapeTesselator)api.Tesselator).TesselateBlock(block, shape, out MeshData mesh, textures);
            return mesh;
        }

        /// <summary>
        /// The transform an item poses with in a hand: attach point, translation,
        /// rotation about origin, and the point it rotates around. AnimModelMatrix
        /// carries the hand's own motion, so the shape swings with the arms. Null
        /// without an attachment point or a render transform.
        /// </summary>
        public static float[]? HeldMatrix(float[] modelMat, AttachmentPointAndPose? apap, ItemRenderInfo? renderInfo)
        {
            // A missing attach point or render transform gives null, and no partial matrix.
            AttachmentPoint? ap = apap?.AttachPoint;
            if (ap is null || renderInfo?.Transform is null) return null;
            Matrixf mat = new();
            // Missing parts of the transform are filled with defaults first, so origin,
            // translation, rotation and scale can all be read.
            ModelTransform transform = renderInfo.Transform.EnsureDefaultValues();
            FastVec3f origin = transform.Origin, translation = transform.Translation, rotation = transform.Rotation, scale = transform.ScaleXYZ;
            // The order is: model, then hand animation, then a shift to the origin, then scale.
            // After that comes the attach point in pixels divided by 16, plus translation, then
            // rotation in radians, and finally the shift back from the origin. For example, an
            // attach PosX of 8 moves the shape half a block.
            mat.Set(modelMat).Mul(apap!.AnimModelMatrix)
                .Translate(origin.X, origin.Y, origin.Z)
                .Scale(scale.X, scale.Y, scale.Z)
                .Translate(ap.PosX / 16.0 + translation.X, ap.PosY / 16.0 + translation.Y, ap.PosZ / 16.0 + translation.Z)
                .Rotate((float)(ap.RotationX + rotation.X) * GameMath.DEG2RAD, (float)(ap.RotationY + rotation.Y) * GameMath.DEG2RAD, (float)(ap.RotationZ + rotation.Z) * GameMath.DEG2RAD)
                .Translate(-origin.X, -origin.Y, -origin.Z);
            return mat.Values;
        }
    }
}
