/*
 * Keeps render state for dropped items across frames, keyed by entity id, and prunes it once a
 * frame. An entry survives while it is marked Seen between two EndFrame calls. EndFrame removes
 * every unmarked entry and clears the mark on the rest, so an item must be marked again every
 * frame to stay. The reflection handles for EntityItemRenderer's scaleRand and yRotRand are looked
 * up once and are null when the game has no such field.
 */
using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsRtx.Scene;

/// <summary>
///     What is kept per dropped item between frames.
///     <para>
///         <c>EntityItemRenderer</c> rolls its own random numbers for an item; this reads the
///         game's own private roll fields rather than starting a random number generator of its
///         own.
///     </para>
/// </summary>
/// <remarks>
///     Kept per dropped item, keyed by entity id; an item that was not drawn in a frame is
///     dropped at <see cref="EndFrame" />.
/// </remarks>
internal sealed class DroppedItems
{
    /// <summary>
    ///     Where every dropped item's state is remembered, keyed by the entity's id.
    /// </summary>
    private readonly Dictionary<long, State> items = [];

    /// <summary>
    /// Ids found unseen in EndFrame, reused so that pruning does not allocate a new list every
    /// frame.
    /// </summary>
    private readonly List<long> gone = [];
    private readonly ICoreClientAPI api;
    private readonly float[] matrix = Mat4f.Create();

    // The roll fields are private to EntityItemRenderer, so they are read by reflection.
    private static readonly FieldInfo? ScaleRandField = typeof(EntityItemRenderer).GetField(
        "scaleRand", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Like ScaleRandField, resolved once when the class is first used, not per item.
    /// </summary>
    private static readonly FieldInfo? YRotRandField = typeof(EntityItemRenderer).GetField(
        "yRotRand", BindingFlags.Instance | BindingFlags.NonPublic);

    public DroppedItems(ICoreClientAPI api)
    {
        this.api = api;
    }

    /// <summary>
    ///     The dropped item's model matrix relative to <paramref name="camera"/>, as the game lays it
    ///     out: eased toward the entity's position, turned by the renderer's own roll, tumbling while it
    ///     falls and settling flat once it lies, and placed by the stack's ground transform. Marks the
    ///     item seen for this frame. Null where the stack has no ground transform.
    /// </summary>
    public float[]? Model(EntityItem item, EntityItemRenderer renderer, Vec3d camera, float deltaTime)
    {
        if (!this.items.TryGetValue(item.EntityId, out State? state))
        {
            this.items[item.EntityId] = state = new State
            {
                ScaleRand = ScaleRandField?.GetValue(renderer) as float? ?? 0f,
                YRotRand = YRotRandField?.GetValue(renderer) as float? ?? 0f,
                RotateWhenFalling = item.Itemstack?.Collectible?.Attributes?["rotateWhenFalling"].AsBool(true) ?? true,
            };
            state.LerpedPos.Set(item.Pos.X, item.Pos.InternalY, item.Pos.Z);
        }
        state.Seen = true;
        ItemRenderInfo? info = this.api.Render.GetItemStackRenderInfo(item.Slot, EnumItemRenderTarget.Ground, deltaTime);
        if (info?.Transform is null) return null;

        // Eases toward where the entity is, so a server step does not jump the item.
        float ease = Math.Min(1f, deltaTime * 10f);
        state.LerpedPos.Add((item.Pos.X - state.LerpedPos.X) * ease, (item.Pos.InternalY - state.LerpedPos.Y) * ease, (item.Pos.Z - state.LerpedPos.Z) * ease);
        long now = this.api.World.ElapsedMilliseconds;
        if (item.OnGround)
        {
            if (state.TouchGroundMs == 0) state.TouchGroundMs = now;
            // Lying down, the tumble settles flat within a fifth of a second.
            float settle = Math.Min(1f, deltaTime * 5f);
            state.XAngle -= state.XAngle * settle;
            state.ZAngle -= state.ZAngle * settle;
        }
        else
        {
            state.TouchGroundMs = 0;
            if (state.RotateWhenFalling)
            {
                state.XAngle += deltaTime * 3f;
                state.YAngle += deltaTime * 2f;
                state.ZAngle += deltaTime * 1.5f;
            }
        }

        ModelTransform transform = info.Transform.EnsureDefaultValues();
        float scale = 1f + state.ScaleRand;
        Mat4f.Identity(this.matrix);
        Mat4f.Translate(this.matrix, this.matrix, (float)(state.LerpedPos.X - camera.X), (float)(state.LerpedPos.Y - camera.Y), (float)(state.LerpedPos.Z - camera.Z));
        Mat4f.Translate(this.matrix, this.matrix, transform.Translation.X, transform.Translation.Y, transform.Translation.Z);
        Mat4f.Translate(this.matrix, this.matrix, transform.Origin.X, transform.Origin.Y, transform.Origin.Z);
        Mat4f.RotateY(this.matrix, this.matrix, state.YAngle + state.YRotRand + transform.Rotation.Y * GameMath.DEG2RAD);
        Mat4f.RotateX(this.matrix, this.matrix, state.XAngle + transform.Rotation.X * GameMath.DEG2RAD);
        Mat4f.RotateZ(this.matrix, this.matrix, state.ZAngle + transform.Rotation.Z * GameMath.DEG2RAD);
        Mat4f.Scale(this.matrix, this.matrix, [transform.ScaleXYZ.X * scale, transform.ScaleXYZ.Y * scale, transform.ScaleXYZ.Z * scale]);
        Mat4f.Translate(this.matrix, this.matrix, -transform.Origin.X, -transform.Origin.Y, -transform.Origin.Z);
        return this.matrix;
    }

    /// <summary>
    ///     Dropped once the game has gone past it: without this every item that has ever been
    ///     dropped would be held here for good.
    /// </summary>
    public void EndFrame()
    {
        // Not removed while the foreach below is over the dictionary.
        this.gone.Clear();

        foreach ((long id, State state) in this.items)
        {
            // An entry not marked since the previous EndFrame was not drawn this frame, so it is
            // removed below.
            if (!state.Seen)
            {
                this.gone.Add(id);
            }

            // Cleared for survivors too, so an item not drawn before the next EndFrame is removed
            // then.
            state.Seen = false;
        }

        foreach (long id in this.gone)
        {
            this.items.Remove(id);
        }
    }

    /// <summary>
    ///     The state of one dropped item that survives between frames.
    /// </summary>
    private sealed class State
    {
        /// <summary>
        ///     The eased position the item is drawn at.
        /// </summary>
        public Vec3d LerpedPos = new();

        // The roll fields of EntityItemRenderer, and whether the item rotates when falling.
        public float ScaleRand;
        public float YRotRand;
        public bool RotateWhenFalling;

        /// <summary>
        ///     When the item touched the ground, in milliseconds.
        /// </summary>
        public long TouchGroundMs;

        /// <summary>
        /// Kept with the rest of State, so each of these values carries over from frame to frame
        /// for the same entity id.
        /// </summary>
        public float XAngle;
        public float YAngle;
        public float ZAngle;

        /// <summary>
        ///     Whether the item was drawn since the last <see cref="DroppedItems.EndFrame" />.
        /// </summary>
        public bool Seen;
    }
}
