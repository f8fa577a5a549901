/*
 * The kinds of drawn-in light a material holds. The sidecar packs the value into three bits of the
 * flags the replacement shader reads, so every value stays within 0 to 7 and None is zero, what a
 * file from before the flags reads as. The lamps follow the order of their colour settings.
 */
namespace VsRtx.Capture;

/// <summary>Which light a material's glowing texels belong to.</summary>
public enum LightKind { None = 0, Torch = 1, Lantern = 2, OilLamp = 3, Candle = 4, Fire = 5 }
