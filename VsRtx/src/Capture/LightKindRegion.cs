namespace VsRtx.Capture;

/// <summary>
/// A rectangle of pixels and the light kind placed on it.
/// </summary>
public readonly record struct LightKindRegion(LightKind Kind, int X, int Y, int Width, int Height);
