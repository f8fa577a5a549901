/*
 * The distances a captured mesh is drawn at. Capture files store the value as one byte.
 */
namespace VsRtx.Capture;

/// <summary>Which detail level a mesh belongs to: near only, at every distance, not far, or far only.</summary>
public enum LodBucket : byte { Near = 0, Always = 1, NotFar = 2, Far = 3 }
