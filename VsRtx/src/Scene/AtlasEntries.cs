/*
 * Finds where a texture sits in the block atlas for block entities, loading and inserting it when
 * the atlas lacks it. Every answer, null included, is kept in known. Of(AssetLocation) strips the
 * file extension and tries InAtlas, then FromAssets, each over the same Candidates. Of(string,
 * build) inserts a bitmap that the caller builds. Every insertion goes through Insert, which
 * counts against MaxInserted, and Full and the missing-texture warning each log once per instance.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VsRtx.Scene;

/// <summary>
/// The block atlas's answer, for the textures the world's mods put there and
/// for the pictures a block entity draws with that the atlas does not have at all.
///
/// Two ways in: the block atlas itself, which holds every mod's textures in the
/// first place, and the asset source, from which a missing texture is loaded and
/// inserted into the block atlas.
/// </summary>
internal sealed class AtlasEntries
{
    private const string LogPrefix = "[vspt] ";

    /// <summary>
    /// Inserted pictures never leave an atlas for the game, so each one is a
    /// sub-texture of a page that exists for the rest of the session. After
    /// the cap nothing more is inserted, and Full names it once.
    /// </summary>
    private const int MaxInserted = 256;
    private readonly ICoreClientAPI api;
    /// <summary>
    /// Holds texture names without .png, together with the second Of's keys, in one dictionary; a
    /// null value records a miss so that it is not looked for again.
    /// </summary>
    private readonly Dictionary<string, TextureAtlasPosition?> known = new(StringComparer.Ordinal);
    private int inserted;
    private bool loggedFull;
    private bool loggedMissing;

    public AtlasEntries(ICoreClientAPI api) => this.api = api;

    public void Clear()
    {
        // Answers are forgotten and the insert count is reset, but the once-only warnings stay
        // spent.
        known.Clear();
        inserted = 0;
    }

    /// <summary>
    /// The rectangle a texture draws from, or null if there is no such texture:
    /// looked up in the block atlas, and failing that loaded from the assets and
    /// inserted into it. Asked once per texture.
    /// </summary>
    public TextureAtlasPosition? Of(AssetLocation texture)
    {
        ArgumentNullException.ThrowIfNull(texture);
        // A clone, so trimming the extension leaves the caller's location untouched: a path
        // "block/stone.png" becomes "block/stone" before the key is formed.
        var bare = texture.Clone();
        // The atlas knows its textures without the file extension.
        if (bare.Path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            bare.Path = bare.Path[..^4];
        var key = bare.ToString();
        if (known.TryGetValue(key, out var cached)) return cached;

        // The atlas is asked first; only a miss there leads to loading from the assets and using
        // up a slot under MaxInserted.
        var position = InAtlas(bare) ?? FromAssets(bare);
        known[key] = position;
        if (position is null && !loggedMissing)
        {
            // Said once, because every entity that names it comes here.
            loggedMissing = true;
            api.Logger.Warning(LogPrefix +
                $"A block entity draws from texture '{texture}', which is in no atlas and in no asset; that one thing is not ray traced.");
        }
        return position;
    }

    /// <summary>
    /// A rectangle for a picture the world does not have: built once for the
    /// key and held, so the atlas gains it once whatever the number of the
    /// things that want it. Null is asked once as well.
    /// </summary>
    public TextureAtlasPosition? Of(string key, Func<IBitmap?> build)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(build);
        if (known.TryGetValue(key, out var cached)) return cached;

        var bitmap = build();
        var position = bitmap is null ? null : Insert(bitmap);
        // Keys share the dictionary with the texture lookups above, so a key spelled like a
        // texture's string returns that entry. A null bitmap is stored too, so build is not called
        // again for the same key.
        known[key] = position;
        return position;
    }

    private TextureAtlasPosition? InAtlas(AssetLocation bare)
    {
        var atlas = api.BlockTextureAtlas;
        foreach (var candidate in Candidates(bare))
        {
            var position = atlas[candidate];
            // The atlas answers an unknown name with its placeholder position, which counts as not
            // found.
            if (position is not null && !ReferenceEquals(position, atlas.UnknownTexturePosition))
                return position;
        }
        return null;
    }

    /// <summary>
    /// The file a texture is loaded from at a first miss: prefixed with
    /// "textures/" and suffixed with ".png", under each candidate spelling.
    /// </summary>
    private TextureAtlasPosition? FromAssets(AssetLocation bare)
    {
        foreach (var candidate in Candidates(bare))
        {
            // A bare path "block/stone" is asked for as "textures/block/stone.png" in each
            // candidate's domain; the clone leaves the candidate unchanged.
            var asset = api.World.Api.Assets.TryGet(candidate.Clone().WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png"));
            if (asset is null) continue;
            // The first candidate that exists decides: if it cannot be decoded or inserted, the
            // rest are not tried.
            try { return Insert(asset.ToBitmap(api)); }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or NotSupportedException)
            {
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// The domains a texture is also looked up under, after the one it is
    /// written with.
    /// </summary>
    private static readonly string[] Domains = { "game", "survival", "creative" };

    private static IEnumerable<AssetLocation> Candidates(AssetLocation bare)
    {
        yield return bare;
        // For a texture in domain "mymod" the order is mymod, game, survival, creative; a domain
        // already tried first is not repeated.
        foreach (var domain in Domains)
            if (!string.Equals(domain, bare.Domain, StringComparison.Ordinal))
                yield return new AssetLocation(domain, bare.Path);
    }

    private TextureAtlasPosition? Insert(IBitmap bitmap)
    {
        // Only successful inserts are counted, so the cap is 256 rectangles placed since the last
        // Clear.
        if (inserted >= MaxInserted)
        {
            Full($"More than {MaxInserted} textures put into the block atlas in one session");
            return null;
        }
        // A refusal from the atlas is also reported through Full, and later calls still try to
        // insert.
        if (!api.BlockTextureAtlas.InsertTexture(bitmap, out _, out var position) || position is null)
        {
            Full("The block atlas would not take another texture");
            return null;
        }
        inserted++;
        return position;
    }

    private void Full(string what)
    {
        if (loggedFull) return;
        loggedFull = true;
        api.Logger.Warning(LogPrefix + $"{what}; block entities that want one after this are not ray traced.");
    }
}
