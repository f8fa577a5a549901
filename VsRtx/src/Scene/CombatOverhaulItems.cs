/*
 * Reads the posed parts of a weapon that Combat Overhaul animates in a player's hand, through
 * reflection, so they can be ray traced without drawing them. Parts finds the item's animatable
 * behaviour and binds Combat Overhaul's members by name once. It then runs that behaviour's own
 * pre-render and shape preparation, and copies out the model and joint matrices of the weapon and
 * of each active attachment. MeshOf then tesselates each part's shape once per key. Bindings,
 * behaviour lookups, meshes and per-hand buffers all live on the instance. A missing member, or
 * repeated draw failures, make Parts return false for good, so callers fall back to plain meshes.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace VsRtx.Scene;

/// <summary>
/// Reads Combat Overhaul's animatable items: the parts a hand holds, in the pose Combat Overhaul animates them, without drawing them.
/// </summary>
internal sealed class CombatOverhaulItems(ICoreClientAPI api)
{
    private const string LogPrefix = "[vspt] ";
    /// <summary>
    /// Non-public members are included because the fields and methods bound below are looked up by
    /// name whatever their access.
    /// </summary>
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private const BindingFlags Statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Draw failures allowed before Parts gives up on Combat Overhaul for the rest of the session.
    /// </summary>
    private const int MaxFailures = 20;

    /// <summary>
    /// The most parts bound for one hand.
    /// </summary>
    public const int MaxParts = 16;

    // true once the Combat Overhaul present lacks the members looked for, or its draw kept throwing, so its weapons are traced as plain meshes.
    private bool unavailable;

    // How often a draw of Combat Overhaul's threw under the view.
    private int failures;

    /// <summary>
    /// Null until the first Bind that finds every required member; after that it is reused for
    /// every item.
    /// </summary>
    private Bound? bound;

    // The animatable behaviour each item carries, looked up once per item.
    private readonly Dictionary<int, CollectibleBehavior?> animatableOf = new();

    // One key per cached shape of an item.
    private readonly Dictionary<string, long> keys = new(StringComparer.Ordinal);

    /// <summary>
    /// Keyed by KeyOf; a null entry is cached too, so a shape that gave no mesh is not tesselated
    /// again.
    /// </summary>
    private readonly Dictionary<long, MeshData?> meshes = new();
    /// <summary>
    /// One reused pair of arrays per holder entity id, hand and part slot: a 16-float model matrix
    /// and the joint matrices.
    /// </summary>
    private readonly Dictionary<(long Holder, bool Right, int Slot), (float[] Model, float[] Joints)> buffers = new();

    // Copied out of Combat Overhaul's own draw rather than composed, so that however it has worked out where a shape goes is what these bind.
    private readonly Matrixf itemMatrix = new();

    /// <summary>
    /// Slot 0 is the weapon itself and higher slots are attachments. Model and Joints are the
    /// reused buffers, overwritten by the next call for the same holder, hand and slot. Only the
    /// first JointCount 16-float matrices of Joints belong to this part.
    /// </summary>
    public readonly record struct Part(int Slot, long Key, object Shape, float[] Model, float[] Joints, int JointCount);

    /// <summary>
    /// The parts of what <paramref name="holder"/> carries in a hand, in the order Combat Overhaul draws them.
    /// False when it carries nothing of Combat Overhaul's, or Combat Overhaul does not draw it here.
    /// </summary>
    public bool Parts(EntityPlayer holder, ItemSlot slot, bool right, float[] holderModel, float dt, List<Part> parts)
    {
        // Bind is reached only for items that carry an animatable behaviour, which is what the
        // null-forgiving lookup in Bind relies on.
        if (unavailable || slot.Itemstack?.Item is not { } item || AnimatableOf(item) is not { } behaviour || Bind(behaviour) is not { } binding)
        {
            return false;
        }

        try
        {
            // The boxed result must be exactly true to skip the item; a null or false result goes
            // on to the draw.
            if (binding.IsTongsRender.Invoke(null, [holder, right]) is true)
            {
                return false;
            }
            // The hand's attachment point override is set on the behaviour before BeforeRender, so
            // the preparation that follows works with this hand's point.
            binding.AttachmentPointOverride.SetValue(behaviour, binding.AttachmentPointOverrideFor.Invoke(null, [holder, right]));
            // The third-person hand target is used because the pose is taken as others see the
            // holder.
            binding.BeforeRender.Invoke(behaviour, [api, slot.Itemstack, holder, EnumItemRenderTarget.HandTp, dt]);

            // PrepareShape is handed itemMatrix, and the weapon's part later copies its values as
            // its model matrix.
            if (binding.CurrentAnimatableShape.GetValue(behaviour) is null
                || binding.PrepareShape.Invoke(behaviour, [api, itemMatrix, holderModel, slot, holder, right, dt]) is not ItemRenderInfo info)
            {
                return false;
            }

            if (binding.GetCurrentShape.Invoke(behaviour, [slot.Itemstack]) is not { } shape
                || binding.GetAnimator.Invoke(shape, [holder.EntityId]) is not AnimatorBase animator)
            {
                // True is returned here with no part added, so a caller can get true with an empty
                // list.
                return true;
            }

            parts.Add(MakePart(binding, holder.EntityId, right, 0, shape, itemMatrix.Values, animator));

            if (binding.Attachable is { } members && members.Type.IsInstanceOfType(behaviour))
            {
                AddAttachments(binding, members, behaviour, holder.EntityId, right, shape, info, parts);
            }
            return true;
        }
        catch (TargetInvocationException error) //Combat Overhaul's draw threw under the view, and the mesh is the less than perfect view.
        {
            // Only the first failure and the MaxFailures-th are logged. For example, failures 2 to
            // 19 pass silently, and the 20th turns the reader off.
            if (failures++ == 0)
            {
                api.Logger.Warning($"{LogPrefix}Combat Overhaul's draw of {item.Code} threw under the view; it is traced as its plain mesh: {error.InnerException ?? error}");
            }
            else if (failures == MaxFailures)
            {
                unavailable = true;
                api.Logger.Warning($"{LogPrefix}Combat Overhaul's draw threw {MaxFailures} times under the view; its weapons are traced as their plain meshes from now on.");
            }
            // Clears the whole list given in, so parts added before the throw are never used.
            parts.Clear();
            return false;
        }
    }

    /// <summary>
    /// The mesh of the shape a <see cref="Part"/> is of, tesselated once per key.
    /// Null when the shape cannot be tesselated or is empty.
    /// </summary>
    public MeshData? MeshOf(Part part)
    {
        // A cached null is returned as is, so a failed or empty shape costs one dictionary lookup.
        if (meshes.TryGetValue(part.Key, out MeshData? result))
        {
            return result;
        }

        MeshData? mesh = null;
        // The shape object serves as its own texture source, so both the bound Shape property and
        // that interface are needed. If either is lacking, null is cached.
        if (bound?.ShapeOf.GetValue(part.Shape) is Shape shape && part.Shape is ITexPositionSource texturer)
        {
            try
            {
                api.Tesselator.TesselateShapeWithJointIds("collectible", shape, out MeshData data, texturer);
                // A mesh without vertices or without indices counts as nothing.
                mesh = data.VerticesCount > 0 && data.IndicesCount > 0 ? data : null;
            }
            catch (Exception error) when (error is NullReferenceException or InvalidOperationException or ArgumentException or KeyNotFoundException)
            {
                api.Logger.Warning($"{LogPrefix}A Combat Overhaul shape could not be tesselated for the ray traced view: {error.Message}");
            }
        }
        meshes[part.Key] = mesh;
        return mesh;
    }

    /// <summary>
    /// What Combat Overhaul attaches to the weapon (a nocked arrow), in the order it draws it,
    /// each with the matrix it mounts it with and the joints of its own animator.
    /// </summary>
    private void AddAttachments(Bound binding, AttachableMembers attachable, CollectibleBehavior behaviour, long holder, bool right, object shape, ItemRenderInfo info, List<Part> parts)
    {
        // The third-person shape must have an animator for this holder; otherwise no attachment is
        // added.
        if (binding.ThirdPersonShape.GetValue(behaviour) is not { } thirdPerson || binding.GetAnimator.Invoke(thirdPerson, [holder]) is null)
        {
            return;
        }
        // Both dictionaries are keyed by the holder's entity id. The active one maps each point of
        // this hand to a bool, and the other maps the point to its attachment object.
        if (attachable.Active.GetValue(behaviour) is not IDictionary active || !active.Contains(holder)
            || attachable.Attachments.GetValue(behaviour) is not IDictionary attachments || !attachments.Contains(holder))
        {
            return;
        }
        if (active[holder] is not IDictionary onThisHand || attachments[holder] is not IDictionary attachedHere)
        {
            return;
        }
        // Attachment point poses are read from the weapon shape's own animator, not the
        // third-person one.
        if (binding.GetAnimator.Invoke(shape, [holder]) is not AnimatorBase animator)
        {
            return;
        }

        int drawn = 0;
        foreach (DictionaryEntry point in onThisHand)
        {
            if (point.Value is not true || attachedHere[point.Key] is not { } attachment)
            {
                continue;
            }
            // drawn counts entries before the later checks can skip them, so slots can have gaps.
            // The 16th active entry hits the limit, so attachments take slots 1 to 15 and, with
            // the weapon in slot 0, there are at most MaxParts parts.
            if (++drawn >= MaxParts)
            {
                break;
            }

            if (attachable.PointCode.GetValue(attachment) is not string code || animator.GetAttachmentPointPose(code) is not { } pose)
            {
                continue;
            }
            if (attachable.RenderInfo.Invoke(attachment, [info.dt]) is not ItemRenderInfo renderInfo)
            {
                continue;
            }

            // CalculateMeshMatrix is given itemMatrix as PrepareShape left it. It writes its
            // result into the attachment's mesh matrix field, which is read on the next line.
            attachable.Matrix.Invoke(attachment, [itemMatrix, info, renderInfo, pose, pose.AttachPoint]);
            if (attachable.MeshMatrix.GetValue(attachment) is not Matrixf mount)
            {
                continue;
            }
            if (attachable.ShapeOf.Invoke(attachment, null) is not { } attached)
            {
                continue;
            }
            if (binding.GetAnimator.Invoke(attached, [holder]) is not AnimatorBase attachedAnimator)
            {
                continue;
            }

            parts.Add(MakePart(binding, holder, right, drawn, attached, mount.Values, attachedAnimator));
        }
    }

    private Part MakePart(Bound binding, long holder, bool right, int slot, object shape, float[] model, AnimatorBase animator)
    {
        float[] joints = animator.TransformationMatrices ?? [];
        // The count is capped by both the animator's joint count and the array's length. For
        // example, MaxJointId 10 with 192 floats gives min(10, 12) = 10 matrices.
        int count = Math.Min(animator.MaxJointId, joints.Length / 16);
        // A buffer grows only when too small, so a larger older buffer may hold stale matrices
        // beyond count. At least one matrix is always allocated, even for count 0.
        if (!buffers.TryGetValue((holder, right, slot), out var buffer) || buffer.Joints.Length < count * 16)
        {
            buffer = (new float[16], new float[Math.Max(count, 1) * 16]);
            buffers[(holder, right, slot)] = buffer;
        }
        Array.Copy(model, buffer.Model, 16);

        bool animated = false;
        for (int i = 0; i < count * 16; i++)
        {
            buffer.Joints[i] = joints[i];
            // If every copied value is zero, the animator has produced no pose yet.
            animated |= joints[i] != 0;
        }
        if (!animated) //A shape that animates nothing holds its own pose.
        {
            Array.Clear(buffer.Joints, 0, count * 16);
            for (int j = 0; j < count; j++)
            {
                // Sets elements 0, 5, 10 and 15, the diagonal of a 4×4 matrix, turning each joint
                // into the identity.
                buffer.Joints[j * 16] = buffer.Joints[j * 16 + 5] = buffer.Joints[j * 16 + 10] = buffer.Joints[j * 16 + 15] = 1;
            }
        }
        return new Part(slot, KeyOf(binding, shape), shape, buffer.Model, buffer.Joints, count);
    }

    /// <summary>
    /// One key for each cached shape of each item, under which its mesh is kept.
    /// </summary>
    private long KeyOf(Bound binding, object shape)
    {
        // Shapes with the same cache prefix and item code share one key. A null prefix or item
        // leaves that side of the bar empty.
        string name = $"{binding.CachePrefix.GetValue(shape)}|{(binding.ShapeItem.GetValue(shape) as Item)?.Code}";
        if (!keys.TryGetValue(name, out long key))
        {
            // New names get 2^50 plus the number of names seen before, so the first is 2^50, the
            // next 2^50 + 1, and so on.
            keys[name] = key = (1L << 50) + keys.Count;
        }
        return key;
    }

    private CollectibleBehavior? AnimatableOf(Item item)
    {
        // Items are cached by id, including those without the behaviour, so each item's behaviours
        // are scanned once.
        if (animatableOf.TryGetValue(item.Id, out CollectibleBehavior? behaviour))
        {
            return behaviour;
        }

        behaviour = null;
        foreach (CollectibleBehavior carried in item.CollectibleBehaviors ?? [])
        {
            if (AnimatableType(carried.GetType()) is not null)
            {
                behaviour = carried;
                break;
            }
        }
        animatableOf[item.Id] = behaviour;
        return behaviour;
    }

    private static Type? AnimatableType(Type? type)
    {
        // The type and its base types are compared by full name, so a subclass of Combat
        // Overhaul's animatable type also matches.
        for (; type is not null; type = type.BaseType)
        {
            if (type.FullName == "CombatOverhaul.Animations.Animatable")
            {
                return type;
            }
        }
        return null;
    }

    private Bound? Bind(CollectibleBehavior behaviour)
    {
        if (bound is not null)
        {
            return bound;
        }

        // All members are looked up in the assembly of the first animatable behaviour seen, and
        // that binding is kept for every later item.
        Type type = AnimatableType(behaviour.GetType())!;
        Assembly assembly = type.Assembly;
        Type? patches = assembly.GetType("CombatOverhaul.Integration.AnimationPatches");
        // The shape type is taken from GetCurrentShape's return type, and the shape members are
        // looked up on it.
        Type? shaped = type.GetMethod("GetCurrentShape", Members)?.ReturnType;

        List<string> missing = new();
        // Records the name of every member not found, so one warning can list them all.
        T? atHand<T>(T? member, string name) where T : MemberInfo
        {
            if (member is null)
            {
                missing.Add(name);
            }
            return member;
        }

        Bound result = new()
        {
            BeforeRender = atHand(type.GetMethod("BeforeRender", Members), "Animatable.BeforeRender"),
            PrepareShape = atHand(type.GetMethod("PrepareShape", Members), "Animatable.PrepareShape"),
            GetCurrentShape = atHand(type.GetMethod("GetCurrentShape", Members), "Animatable.GetCurrentShape"),
            CurrentAnimatableShape = atHand(type.GetProperty("CurrentAnimatableShape", Members), "Animatable.CurrentAnimatableShape"),
            AttachmentPointOverride = atHand(type.GetProperty("AttachmentPointOverride", Members), "Animatable.AttachmentPointOverride"),
            ThirdPersonShape = atHand(type.GetField("Shape", Members), "Animatable.Shape"),
            AttachmentPointOverrideFor = atHand(patches?.GetMethod("GetHeldItemAttachmentPointOverride", Statics), "AnimationPatches.GetHeldItemAttachmentPointOverride"),
            IsTongsRender = atHand(patches?.GetMethod("IsTongsHeldItemRender", Statics), "AnimationPatches.IsTongsHeldItemRender"),
            ShapeOf = atHand(shaped?.GetProperty("Shape", Members), "AnimatableShape.Shape"),
            GetAnimator = atHand(shaped?.GetMethod("GetAnimator", Members, [typeof(long)]), "AnimatableShape.GetAnimator"),
            CachePrefix = atHand(shaped?.GetField("_cachePrefix", Members), "AnimatableShape._cachePrefix"),
            ShapeItem = atHand(shaped?.GetField("_item", Members), "AnimatableShape._item"),
        };

        if (missing.Count > 0) //This version of the library has not the members that are looked for, so its weapons are traced as their plain meshes.
        {
            // Setting unavailable stops Parts before it calls Bind again, so this lookup and
            // warning happen only once.
            unavailable = true;
            api.Logger.Warning($"{LogPrefix}Combat Overhaul's weapons are traced as their plain meshes: this version of it has no {string.Join(", ", missing)}.");
            return null;
        }

        // The nocked arrow (and whatever else attaches to a shape) is bound the same way; without these members it is left out.
        Type? attachableType = assembly.GetType("CombatOverhaul.Animations.AnimatableAttachable");
        FieldInfo? attachments = attachableType?.GetField("Attachments", Members);
        FieldInfo? active = attachableType?.GetField("ActiveAttachments", Members);
        Type? attachmentType = assembly.GetType("CombatOverhaul.Animations.Attachment");
        MethodInfo? attachedShape = attachmentType?.GetMethod("GetShape", Members);
        MethodInfo? attachedInfo = attachmentType?.GetMethod("GetAttachmentRenderInfo", Members);
        MethodInfo? mount = attachmentType?.GetMethod("CalculateMeshMatrix", Members);
        FieldInfo? attachedMatrix = attachmentType?.GetField("_attachedMeshMatrix", Members);
        FieldInfo? attachedPoint = attachmentType?.GetField("_attachmentPointCode", Members);
        // All eight attachment members must be found; with any one missing, weapons are still
        // traced, only without attachments.
        if (attachableType is not null && attachments is not null && active is not null && attachedShape is not null
            && attachedInfo is not null && mount is not null && attachedMatrix is not null && attachedPoint is not null)
        {
            result.Attachable = new(attachableType, attachments, active, attachedShape, attachedInfo, mount, attachedMatrix, attachedPoint);
        }
        else
        {
            api.Logger.Warning($"{LogPrefix}Combat Overhaul's weapons are traced without what it attaches to them (a nocked arrow): this version of it has not the members looked for.");
        }

        api.Logger.Notification($"{LogPrefix}Combat Overhaul's animated weapons are traced as it draws them ({assembly.GetName().Name} {assembly.GetName().Version}).");
        // Assigns the cache and returns it in one step.
        return bound = result;
    }

    /// <summary>
    /// The members of Combat Overhaul this is bound to, looked up by name.
    /// </summary>
    private sealed class Bound
    {
        /// <summary>
        /// Each member is required at construction. Bind discards the object whenever any lookup
        /// came back null.
        /// </summary>
        public required MethodInfo BeforeRender { get; init; }
        public required MethodInfo PrepareShape { get; init; }
        public required MethodInfo GetCurrentShape { get; init; }
        public required PropertyInfo CurrentAnimatableShape { get; init; }
        public required PropertyInfo AttachmentPointOverride { get; init; }
        public required FieldInfo ThirdPersonShape { get; init; }
        public required MethodInfo AttachmentPointOverrideFor { get; init; }
        public required MethodInfo IsTongsRender { get; init; }
        public required PropertyInfo ShapeOf { get; init; }
        public required MethodInfo GetAnimator { get; init; }
        public required FieldInfo CachePrefix { get; init; }
        public required FieldInfo ShapeItem { get; init; }
        /// <summary>
        /// Settable after construction because Bind fills it in only when every attachment member
        /// is found.
        /// </summary>
        public AttachableMembers? Attachable { get; set; }
    }

    /// <summary>
    /// What Combat Overhaul attaches to a weapon, and the matrix it mounts it with.
    /// </summary>
    private sealed record AttachableMembers(Type Type, FieldInfo Attachments, FieldInfo Active, MethodInfo ShapeOf, MethodInfo RenderInfo, MethodInfo Matrix, FieldInfo MeshMatrix, FieldInfo PointCode);
}
