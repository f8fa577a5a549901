/*
 * Shrinks the page size of the block, item and entity atlas managers to at most MaxSide per side,
 * as long as they have no pages yet. Apply only acts when the world is a ClientMain and runs Cap
 * on each manager in turn. A caught exception stops the managers after it and is logged.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace VsRtx.Scene;

/// <summary>
/// The game sizes every texture atlas page by the limit in its settings, and
/// reserves the whole square of video memory for each page.
///
/// This caps the pages of the block, item and entity atlases at
/// <see cref="MaxSide"/>, which hold the same textures in far less video memory.
/// An atlas that already has pages keeps its size, and that is reported.
/// </summary>
internal static class AtlasLimit
{
    public const int MaxSide = 4096;

    public static void Apply(ICoreClientAPI api)
    {
        ArgumentNullException.ThrowIfNull(api);
        if (api.World is not ClientMain main) return;

        try
        {
            Cap(api, "block", main.BlockAtlasManager);
            Cap(api, "item", main.ItemAtlasManager);
            Cap(api, "entity", main.EntityAtlasManager);
        }
        catch (Exception exception) when (exception is NullReferenceException or InvalidOperationException or ArgumentException)
        {
            api.Logger.Warning("[vspt] The texture atlas limit was left as it was: {0}", exception.Message);
        }
    }

    private static void Cap(ICoreClientAPI api, string which, TextureAtlasManager? manager)
    {
        // A manager that is absent, or already within 4096 on both sides, is left alone.
        if (manager is null || (manager.Size.Width <= MaxSide && manager.Size.Height <= MaxSide)) return;

        // Once pages exist, the size is left as it is and only reported.
        if (manager.AtlasTextures is { Count: > 0 })
        {
            api.Logger.Warning(
                "[vspt] The {0} texture atlas already has pages of {1}x{2}; its limit was not changed.",
                which, manager.Size.Width, manager.Size.Height);
            return;
        }

        var was = manager.Size;
        // Each side is capped on its own: 8192x8192 becomes 4096x4096, and 8192x2048 becomes
        // 4096x2048.
        manager.Size = new Size2i(Math.Min(was.Width, MaxSide), Math.Min(was.Height, MaxSide));
        // The float copy of the size is set to match the new size.
        manager.SizeAsVec2f = new Vec2f(manager.Size);
        api.Logger.Notification(
            "[vspt] The {0} texture atlas: the game's limit is {1}x{2} (clientsettings.json); " +
            "VSPT makes its pages {3}x{4}, which hold the same textures in far less video memory.",
            which, was.Width, was.Height, manager.Size.Width, manager.Size.Height);
    }
}
