/*
 * The classes whose shine the settings scale one by one. The sidecar packs the value into three
 * bits of the shader's flags, so every value stays within 0 to 7; Other is zero, what a file from
 * before the flags reads as, and is left as the renderer has it.
 */
namespace VsRtx.Capture;

/// <summary>A block material's shine class.</summary>
public enum ShineClass { Other = 0, Ground = 1, Plants = 2, Wood = 3, Stone = 4 }
