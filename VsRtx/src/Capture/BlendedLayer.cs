/*
 * Decides which atlas sub-ids belong to the partly transparent terrain layer. Marks and IsClear
 * classify a single block from its render pass, material string and liquid flag. SubIds applies
 * these rules over all blocks: it collects the sub-ids of marking blocks, then removes any sub-id
 * that a liquid or clear block can also place. SubIdsByLocation is a separate way in that picks
 * entries by texture-location prefix. Both return new sets that the caller owns.
 */
using System;
using System.Collections.Generic;

namespace VsRtx.Capture;

/// <summary>
/// Which parts of the scene are the partly transparent terrain. Kept apart from the loader so the
/// rule can be tested without a game to load.
/// </summary>
public static class BlendedLayer
{
    /// <summary>
    /// The renderer's transparent pass; the capture's regions carry the same value in
    /// <see cref="CaptureMesh.RenderPass"/>.
    /// </summary>
    public const int TransparentPass = 3;

    /// <summary>
    /// A block marks the alpha layer when the game draws it to the transparent pass and it is
    /// neither a liquid nor a clear block.
    /// </summary>
    public static bool Marks(int renderPass, string blockMaterial, bool liquid)
        => renderPass == TransparentPass && !liquid && !IsClear(blockMaterial);

    /// <summary> Whether a block is one the renderer draws as clear glass. </summary>
    public static bool IsClear(string blockMaterial)
        => blockMaterial == "Glass" || blockMaterial == "Ice" || blockMaterial == "Water" || blockMaterial == "Lava";

    /// <summary>
    /// Every atlas entry that any marking block of <paramref name="blocks"/> can place, less every
    /// one a liquid or clear block can place, and less sub-id 0.
    /// </summary>
    public static HashSet<int> SubIds(IEnumerable<BlockTextures> blocks)
    {
        // Blocks must not be null. Any order of blocks gives the same result, because clear
        // sub-ids are only subtracted after the loop.
        ArgumentNullException.ThrowIfNull(blocks);

        var marked = new HashSet<int>();
        var clear = new HashSet<int>();
        foreach (BlockTextures block in blocks)
        {
            // Liquid and clear blocks are tested first, so they never reach the marked set, even
            // when they are drawn in pass 3.
            if (block.Liquid || IsClear(block.Material))
            {
                clear.UnionWith(block.SubIds);
            }
            else if (Marks(block.RenderPass, block.Material, block.Liquid))
            {
                marked.UnionWith(block.SubIds);
            }
        }

        // If a sub-id is shared, clear wins. For example, leaves placing {5, 7} and glass placing
        // {7} leave {5}.
        marked.ExceptWith(clear);
        // Removing 0 does nothing when 0 was never added.
        marked.Remove(0); // the empty slot most atlases leave first
        return marked;
    }

    /// <summary>
    /// Every entry whose <see cref="CaptureAtlasEntry.Location"/> begins with one of the
    /// non-empty <paramref name="prefixes"/>.
    /// </summary>
    public static HashSet<int> SubIdsByLocation(IEnumerable<CaptureAtlasEntry> entries, IReadOnlyCollection<string> prefixes)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(prefixes);

        var matched = new HashSet<int>();
        foreach (CaptureAtlasEntry entry in entries)
        {
            foreach (string prefix in prefixes)
            {
                // StartsWith with an empty prefix is always true, so empty prefixes are skipped.
                // Otherwise they would match every entry. The comparison is ordinal, so it is
                // case-sensitive.
                if (prefix.Length > 0 && entry.Location.StartsWith(prefix, StringComparison.Ordinal))
                {
                    matched.Add(entry.SubId);
                    // One matching prefix is enough to add the entry. The set would ignore a
                    // repeat anyway.
                    break;
                }
            }
        }

        return matched;
    }
}

/// <summary>
/// Which atlas entries a block can place, with how the block is rendered.
/// </summary>
/// <param name="RenderPass">The render pass the block is drawn in.</param>
/// <param name="Material">
/// The block's material verbatim: <c>Glass</c>, <c>Ice</c>, <c>Leaves</c> and the rest.
/// </param>
/// <param name="Liquid">Whether the block is a liquid.</param>
/// <param name="SubIds">Every atlas entry this block can place on any face.</param>
public sealed record BlockTextures(int RenderPass, string Material, bool Liquid, IReadOnlyCollection<int> SubIds);
