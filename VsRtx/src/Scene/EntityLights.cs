/*
 * Each call gathers the entities within Reach of the eye whose LightHsv is lit. It keeps those
 * whose own light is brighter than any lamp they hold or carry, and writes up to MaxSpots spots
 * into the caller's float buffer, nearest first. OwnLight finds each entity's strongest lamp
 * through Scan and LightOf and subtracts that lamp's lumens from the entity's own. Colour turns
 * the HSV into a linear Rec.2020 colour. The start index leaves the earlier spots of the buffer to
 * another writer.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsRtx.Scene;

/// <summary>
/// The lights loaded entities near the eye emit of their own, past what the lamps they hold or carry emit, as spots.
///
/// <para>
/// A spot is 21 floats: the position relative to the eye, the direction (0, -1, 0), two angles of 360, the lumens, the colour, and
/// then the half-size, the lower corner and the upper corner of the box the light spreads from, relative to the position.
/// </para>
/// </summary>
internal sealed class EntityLights(ICoreClientAPI api)
{
    /// <summary>Entities further from the eye than this are not looked at.</summary>
    private const float Reach = 64;

    /// <summary>How many spots there are room for in all.</summary>
    private const int MaxSpots = 8;

    /// <summary>
    /// The part of the entity's height the spot is spread across, as the fraction of it from the bottom.
    /// </summary>
    private const float UpperFrom = 0.45f, UpperTo = 0.95f;

    /// <summary>The half-width and half-length of the same box, as the fraction of the entity's own width and length.</summary>
    private const float Across = 0.25f;

    /// <summary>
    /// Holds one call's candidates; cleared at the start of every call.
    /// </summary>
    private readonly List<(double Distance, Vec3d Center, Vec3f Half, Vec3f Min, Vec3f Max, byte[] Hsv, float Lumens)> found = new();

    /// <summary>Fills spots from <paramref name="start"/> on, nearest first, and returns the index past the last one written.</summary>
    public unsafe int Fill(float* spots, int start, Vec3d eye)
    {
        // MaxSpots counts from the buffer's first spot, not from start. With start 6, at most 2
        // entity spots are written; with start 8 or more, none are.
        if (start >= MaxSpots) return start;

        found.Clear();
        // Reach is passed as both the horizontal and the vertical range. The Lit filter drops
        // unlit entities before OwnLight looks at their items.
        foreach (Entity entity in api.World.GetEntitiesAround(eye, Reach, Reach, entity => Lit(entity.LightHsv)))
        {
            if (OwnLight(entity) is not { } light) continue;

            // The upper part of the collision box, not its middle.
            Cuboidf box = entity.CollisionBox;
            // For example, a box with Y1 0 and height 2 gives yFrom 0.9 and yTo 1.9. That puts the
            // centre 1.4 up with a half-height of 0.5, and a width of 1 gives a half-width of
            // 0.25.
            float yFrom = box.Y1 + UpperFrom * box.Height, yTo = box.Y1 + UpperTo * box.Height;
            Vec3f localCenter = new((box.X1 + box.X2) / 2, (yFrom + yTo) / 2, (box.Z1 + box.Z2) / 2);
            Vec3d center = entity.Pos.XYZ.Add(localCenter.X, localCenter.Y, localCenter.Z);
            found.Add((center.DistanceTo(eye),
                center,
                new Vec3f(Across * box.Width, (yTo - yFrom) / 2, Across * box.Length),
                new Vec3f(box.X1 - localCenter.X, box.Y1 - localCenter.Y, box.Z1 - localCenter.Z),
                new Vec3f(box.X2 - localCenter.X, box.Y2 - localCenter.Y, box.Z2 - localCenter.Z),
                light.Hsv,
                light.Lumens));
        }
        // Sorted by distance so the nearest entities survive the cut to the spots left.
        found.Sort((a, b) => a.Distance.CompareTo(b.Distance));

        int count = Math.Min(found.Count, MaxSpots - start);
        for (int i = 0; i < count; i++)
        {
            var e = found[i];
            Vec3d c = e.Center;
            Vec3f h = e.Half;
            Vec3f min = e.Min;
            Vec3f max = e.Max;
            byte[] hsv = e.Hsv;
            float lumens = e.Lumens;
            // Each spot takes 21 floats, so the buffer must hold 21 floats for every spot up to
            // MaxSpots.
            float* s = spots + (start + i) * 21;
            s[0] = (float)(c.X - eye.X); s[1] = (float)(c.Y - eye.Y); s[2] = (float)(c.Z - eye.Z); // position
            s[3] = 0; s[4] = -1; s[5] = 0;
            s[6] = 360; s[7] = 360; s[8] = lumens;
            // The three colour floats go in slots 9 to 11.
            Colour(hsv, s + 9);
            s[12] = h.X; s[13] = h.Y; s[14] = h.Z;
            s[15] = min.X; s[16] = min.Y; s[17] = min.Z;
            s[18] = max.X; s[19] = max.Y; s[20] = max.Z;
        }
        return start + count;
    }

    /// <summary>
    /// What light an entity emits of its own: its <see cref="Entity.LightHsv"/>, when that is brighter than the brightest lamp in its
    /// hands or its inventory, and the lumens it emits past that lamp's.
    /// </summary>
    private (byte[] Hsv, float Lumens)? OwnLight(Entity entity)
    {
        byte[] hsv = entity.LightHsv;
        // Items on the ground and falling blocks are never given a spot.
        if (!Lit(hsv) || entity is EntityItem or EntityBlockFalling) return null;

        int lampLevel = 0;
        float lampLumens = 0;

        // Only agents have hand slots. Any entity with a container behaviour also has its
        // inventory scanned.
        if (entity is EntityAgent agent)
        {
            Scan(agent.RightHandItemSlot?.Itemstack, ref lampLevel, ref lampLumens);
            Scan(agent.LeftHandItemSlot?.Itemstack, ref lampLevel, ref lampLumens);
        }
        if (entity.GetBehavior<EntityBehaviorContainer>()?.Inventory is { } inventory)
            foreach (ItemSlot slot in inventory) Scan(slot?.Itemstack, ref lampLevel, ref lampLumens);

        // Entity lumens minus lamp lumens. For example, level 14 with a lamp reporting 6025 lumens
        // leaves 18075.
        float lumens = Lumens(hsv[2]) - lampLumens;
        // Both tests must pass: the entity's level must be above the lamp's, and some lumens must
        // be left over. A lamp at the same level cancels the entity's light.
        return hsv[2] > lampLevel && lumens > 0 ? (hsv, lumens) : null;
    }

    /// <summary>
    /// Null arrays and arrays shorter than three count as unlit.
    /// </summary>
    private static bool Lit(byte[] hsv) => hsv is { Length: >= 3 } && hsv[2] > 0;

    private byte[] LightOf(ItemStack stack) => stack?.Collectible?.GetLightHsv(api.World.BlockAccessor, null, stack);

    /// <summary>What a light at <paramref name="level"/> emits: growing with the square of the level, 24100 lumens at level 14.</summary>
    private static float Lumens(byte level) => EntityLink.TorchLumens * level * level / 196f;

    /// <summary>
    /// Row-major: each row weights linear r, g and b for one output channel.
    /// </summary>
    private static readonly float[] Rec709To2020 = [
        0.6274039f, 0.32928303f, 0.043313064f,
        0.06909729f, 0.9195404f, 0.011362316f,
        0.01639144f, 0.088013306f, 0.89559525f,
    ];

    private void Scan(ItemStack stack, ref int lampLevel, ref float lampLumens)
    {
        var hsv = LightOf(stack);
        if (hsv is not { Length: >= 3 } || hsv[2] <= 0) return;
        // Level and lumens are maxima taken separately, so they can come from different stacks.
        lampLevel = Math.Max(lampLevel, hsv[2]);
        lampLumens = Math.Max(lampLumens, EntityLink.LampLumens(stack));
    }

    /// <summary>
    /// The HSV to a linear Rec.2020 colour: hue and saturation quantised to the game's steps, the value at full.
    /// </summary>
    private static unsafe void Colour(byte[] hsv, float* colour)
    {
        // Hue is clamped to its last step, then multiplied by the integer 256 / HueQuantities,
        // putting it at the start of its step on the 0 to 255 scale. Saturation is handled the
        // same way, and the value is fixed at 255, so brightness lives only in the lumens.
        int hue = Math.Min(hsv[0], ColorUtil.HueQuantities - 1) * (256 / ColorUtil.HueQuantities);
        int sat = Math.Min(hsv[1], ColorUtil.SatQuantities - 1) * (256 / ColorUtil.SatQuantities);
        int[] rgb = ColorUtil.Hsv2RgbInts(hue, sat, 255);
        // sRGB -> linear
        float r = SrgbToLinear(rgb[0] / 255f), g = SrgbToLinear(rgb[1] / 255f), b = SrgbToLinear(rgb[2] / 255f);
        // Linear Rec.709 -> Rec.2020
        for (int i = 0; i < 3; i++) colour[i] = Rec709To2020[i * 3] * r + Rec709To2020[i * 3 + 1] * g + Rec709To2020[i * 3 + 2] * b;
    }

    /// <summary>sRGB's transfer function, from the encoded value to linear light.</summary>
    private static float SrgbToLinear(float c) => c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);
}
