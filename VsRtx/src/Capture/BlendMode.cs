/*
 * The blend mode codes of a composite texture's parts, as CompositePart.BlendMode holds them.
 */
namespace VsRtx.Capture;

/// <summary>Blend mode codes a composite part is tested against.</summary>
public static class BlendMode
{
    /// <summary>The plain blend, laid over what is below: the one mode CompositeBaker composites into the colour image.</summary>
    public const int NoTile = 0;
}
