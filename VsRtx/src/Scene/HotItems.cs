/*
 * Turns an item's or a renderer's temperature into the glow temperature the native core takes with
 * a pose: the temperature in °C once it is hot enough to glow, else 0, which means no glow. Metal
 * starts to glow visibly at about 525 °C (the Draper point); below that a hot ingot looks cold.
 */
using Vintagestory.API.Common;

namespace VsRtx.Scene;

/// <summary>The glow temperature of hot items and moulds.</summary>
internal static class HotItems
{
    /// <summary>Where incandescence becomes visible, in °C.</summary>
    public const float GlowFrom = 525f;

    /// <summary>The stack's current temperature as a glow temperature; 0 for none, or no stack.</summary>
    public static float Celsius(IWorldAccessor world, ItemStack? stack)
        => stack?.Collectible is { } collectible ? Hot(collectible.GetTemperature(world, stack)) : 0f;

    /// <summary>A temperature as a glow temperature: itself when glowing, else 0.</summary>
    public static float Hot(float temperature) => temperature >= GlowFrom ? temperature : 0f;
}
