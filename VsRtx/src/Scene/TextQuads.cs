/*
 * Finds the sign, chest-label and sign-post renderers each frame and redraws their text in the
 * traced scene. It paints a missing text texture if needed, copies it into an atlas, builds a quad
 * mesh, sends it once and then re-poses it every frame relative to the camera. Private game fields
 * are read through reflection, and each read falls back to a default when the field is absent.
 * Entries are marked unseen at the start of each frame and set seen as their owner is met. Any
 * entry still unseen afterwards has its mesh forgotten, so text that leaves range or whose
 * renderer goes away is dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using VsRtx.Engine;

namespace VsRtx.Scene;

/// <summary>
/// Draws the text of signs, chest labels and sign posts as textured quads in the ray traced view. Each text is
/// copied once into an atlas, keyed on the renderer type, the texture size and the text.
/// </summary>
internal sealed class TextQuads : IPoseSource
{
    private const string LogPrefix = "[vspt] ";

    /// <summary>
    /// Passed unchanged as the last argument of every sink.Pose call in this class.
    /// </summary>
    private const int Ink = 2;

    private readonly ICoreClientAPI api;
    /// <summary>
    /// Unset or any value other than "0" turns live text on; only "0" turns it off.
    /// </summary>
    private readonly bool enabled = Environment.GetEnvironmentVariable("VS_RTX_LIVE_TEXT") != "0";
    /// <summary>
    /// Keyed on the renderer object itself, so each sign renderer keeps one mesh id for as long as
    /// it stays in range.
    /// </summary>
    private readonly Dictionary<object, Entry> entries = new();
    /// <summary>
    /// Scratch list reused by Forget every frame.
    /// </summary>
    private readonly List<object> gone = new();
    private readonly AtlasEntries atlas;
    /// <summary>
    /// Renderer types that threw once; they are skipped for the rest of the session.
    /// </summary>
    private readonly HashSet<Type> broken = new();
    private readonly Matrixf model = new();
    /// <summary>
    /// Filled lazily on the first enabled Collect and reused after that.
    /// </summary>
    private Reflected? fields;
    /// <summary>
    /// Counts up without reset, so every new owner gets a fresh id even after old ones are
    /// forgotten.
    /// </summary>
    private long nextId;
    /// <summary>
    /// Reset at the start of each Collect; Painted stops painting once this reaches
    /// MaxPaintedPerFrame.
    /// </summary>
    private int paintedThisFrame;

    private const int MaxPaintedPerFrame = 4;

    /// <summary>
    /// Only their difference is used: a wall plaque gets offsetZ = 0.06999999 - 0.03515625 ≈
    /// 0.0348.
    /// </summary>
    private const float WallSignText = 0.06999999f;
    private const float PlaqueText = 0.03515625f;

    internal TextQuads(ICoreClientAPI api)
    {
        this.api = api;
        this.atlas = new AtlasEntries(api);
    }

    public void Stop()
    {
        this.entries.Clear();
        this.atlas.Clear();
    }

    public void Collect(IPoseSink sink, Vec3d camera, float deltaTime)
    {
        ArgumentNullException.ThrowIfNull(sink);
        ArgumentNullException.ThrowIfNull(camera);
        if (!this.enabled)
        {
            return;
        }

        // Must run before the renderer loop, which dereferences fields with the null-forgiving
        // operator.
        this.fields ??= Resolve();
        this.paintedThisFrame = 0;
        // Clear every seen flag first, so that Track can mark the owners still present and Forget
        // can drop the rest.
        foreach (Entry entry in this.entries.Values)
        {
            entry.Seen = false;
        }

        foreach (IRenderer renderer in SceneRenderers.InWorldStages(this.api))
        {
            // Chest labels pass this test as signs, since ChestLabel hands a ChestLabelRenderer to
            // Painted, which takes a BlockEntitySignRenderer.
            bool traced = renderer is BlockEntitySignRenderer or BlockEntitySignPostRenderer;
            // Renderers that Recorder.Traces reports are skipped here.
            if (!traced || this.broken.Contains(renderer.GetType()) || Recorder.Traces(renderer))
            {
                continue;
            }

            try
            {
                switch (renderer)
                {
                    // The ChestLabelRenderer case has to come before the sign case, or the broader
                    // sign pattern would catch chest labels first.
                    case ChestLabelRenderer label:
                        this.ChestLabel(sink, camera, label);
                        break;
                    case BlockEntitySignRenderer sign:
                        this.Sign(sink, camera, sign);
                        break;
                    case BlockEntitySignPostRenderer post:
                        this.SignPost(sink, camera, post);
                        break;
                }
            }
            catch (Exception error)
            {
                // A throw blocks the whole renderer type, not just this one instance, and logs the
                // warning only once.
                Type kind = renderer.GetType();
                this.broken.Add(kind);
                this.api.Logger.Warning(
                    string.Create(
                        CultureInfo.InvariantCulture,
                        $"{LogPrefix}{kind.Name} could not be rebuilt for the ray traced view, so it is left out for the rest of this session: {error}"));
            }
        }

        // Runs after every renderer has been visited, so only owners met this frame keep their
        // entries.
        this.Forget(sink);
    }

    private void ChestLabel(IPoseSink sink, Vec3d camera, ChestLabelRenderer label)
    {
        // Text is checked before Painted, so blank labels or labels out of range never spend the
        // paint budget.
        string? text = this.fields!.SignText?.GetValue(label) as string;
        if (text is not { Length: > 0 }
            || this.fields.SignPos?.GetValue(label) is not BlockPos pos
            || !Near(pos, camera, label.RenderRange)
            || this.Painted(label) is not { } tex)
        {
            return;
        }

        // Each missing field, or a value that is not a float, falls back to the literal default.
        float quadWidth = (this.fields.SignQuadWidth?.GetValue(label) as float?) ?? 0.875f;
        float quadHeight = (this.fields.SignQuadHeight?.GetValue(label) as float?) ?? 0.40625f;
        float rotY = (this.fields.SignRotation?.GetValue(label) as float?) ?? 0f;

        Entry? entry = this.Track(label);
        // Track returns null for an owner already met this frame, so it is posed only once. The
        // build lambda runs only when the text differs from the last mesh sent.
        if (entry is null || !Ready(sink, entry, text, () =>
        {
            TextureAtlasPosition? where = this.Writing(label, tex, text);
            return where is null ? null : Quad(where, 1f, 1f, 0f, 0f);
        }))
        {
            return;
        }

        // The label is placed around the block centre relative to the camera. It is turned by rotY
        // as radians plus half a turn, shifted back to the block corner, pushed to (0.5, 0.35,
        // 0.0925) and scaled by 0.45 of the quad size.
        this.model
            .Identity()
            .Translate(pos.X + 0.5 - camera.X, pos.Y + 0.5 - camera.Y, pos.Z + 0.5 - camera.Z)
            .RotateY(rotY + MathF.PI)
            .Translate(-0.5, -0.5, -0.5)
            .Translate(0.5f, 0.35f, 0.0925f)
            .Scale(0.45f * quadWidth, 0.45f * quadHeight, 0.45f * quadWidth);
        sink.Pose(entry.Id, this.model.Values, null, 0, Ink);
    }

    private void Sign(IPoseSink sink, Vec3d camera, BlockEntitySignRenderer sign)
    {
        string? text = this.fields!.SignText?.GetValue(sign) as string;
        if (text is not { Length: > 0 }
            || this.fields.SignPos?.GetValue(sign) is not BlockPos pos
            || !Near(pos, camera, sign.RenderRange)
            || this.Painted(sign) is not { } tex)
        {
            return;
        }

        float quadWidth = (this.fields.SignQuadWidth?.GetValue(sign) as float?) ?? 0.875f;
        float quadHeight = (this.fields.SignQuadHeight?.GetValue(sign) as float?) ?? 0.40625f;
        float rotY = (this.fields.SignRotation?.GetValue(sign) as float?) ?? 0f;
        float translateX = (this.fields.SignTranslateX?.GetValue(sign) as float?) ?? 0f;
        float translateY = (this.fields.SignTranslateY?.GetValue(sign) as float?) ?? 0f;
        float translateZ = (this.fields.SignTranslateZ?.GetValue(sign) as float?) ?? 0f;
        float offsetX = (this.fields.SignOffsetX?.GetValue(sign) as float?) ?? 0f;
        float offsetY = (this.fields.SignOffsetY?.GetValue(sign) as float?) ?? 0f;
        float offsetZ = (this.fields.SignOffsetZ?.GetValue(sign) as float?) ?? 0f;

        // On a wall-mounted fancy plaque, the offsetZ read from the renderer is replaced by this
        // fixed difference.
        if (this.IsWallPlaque(pos))
        {
            offsetZ = WallSignText - PlaqueText;
        }

        Entry? entry = this.Track(sign);
        if (entry is null || !Ready(sink, entry, text, () =>
        {
            TextureAtlasPosition? where = this.Writing(sign, tex, text);
            return where is null ? null : Quad(where, 1f, 1f, 0f, 0f);
        }))
        {
            return;
        }

        // Here rotY is treated as degrees and turned into radians. The offsets apply after the
        // rotation, so they move the quad in the sign's own frame.
        this.model
            .Identity()
            .Translate(pos.X - camera.X + translateX, pos.InternalY - camera.Y + translateY, pos.Z - camera.Z + translateZ)
            .RotateY(rotY * GameMath.DEG2RAD)
            .Translate(offsetX, offsetY, offsetZ)
            .Scale(0.5f * quadWidth, 0.5f * quadHeight, 0.5f * quadWidth);
        sink.Pose(entry.Id, this.model.Values, null, 0, Ink);
    }

    private bool IsWallPlaque(BlockPos pos)
    {
        Block block = this.api.World.BlockAccessor.GetBlock(pos);
        AssetLocation? code = block?.Code;
        return code is not null
            && code.Path.StartsWith("plaque-fancy-", StringComparison.Ordinal)
            && block!.Variant["attachment"] == "wall";
    }

    /// <summary>
    /// The sign's painted texture; when it has none yet, the sign is painted here, at most
    /// <see cref="MaxPaintedPerFrame"/> per frame, and the result is stored back on the renderer.
    /// </summary>
    private Vintagestory.API.Client.LoadedTexture? Painted(BlockEntitySignRenderer sign)
    {
        FieldInfo? slot = this.fields?.SignTexture;
        // A texture whose TextureId is zero or below counts as not painted yet.
        if (slot?.GetValue(sign) is Vintagestory.API.Client.LoadedTexture tex && tex.TextureId > 0)
        {
            return tex;
        }

        // Past the budget, or without the reflected method or field, the sign is simply skipped
        // this frame and tried again on a later frame.
        if (this.paintedThisFrame >= MaxPaintedPerFrame
            || this.fields?.SignRenderText is null
            || slot is null)
        {
            return null;
        }

        // Counted before the call, so a paint that returns nothing still uses up the budget.
        this.paintedThisFrame++;
        if (this.fields!.SignRenderText.Invoke(sign, null) is not Vintagestory.API.Client.LoadedTexture painted)
        {
            return null;
        }

        // Stored on the renderer, so the next frame finds it through the first check and does not
        // paint again.
        slot.SetValue(sign, painted);
        return painted;
    }

    /// <summary>
    /// One mesh for the whole post, with a pair of quads per arm that has text on it.
    /// </summary>
    private void SignPost(IPoseSink sink, Vec3d camera, BlockEntitySignPostRenderer post)
    {
        if (this.fields!.PostByCardinal?.GetValue(post) is not string[] arms
            || this.fields.PostPos?.GetValue(post) is not BlockPos pos
            || !Near(pos, camera, post.RenderRange)
            || this.fields.PostTexture?.GetValue(post) is not Vintagestory.API.Client.LoadedTexture tex)
        {
            return;
        }

        // Counts the arms that have text; each one gets its own band of the post texture and its
        // own pair of quads.
        int written = 0;
        foreach (string arm in arms)
        {
            if (arm.Length > 0)
            {
                written++;
            }
        }

        if (written == 0)
        {
            return;
        }

        // These are static fields, so they are read with a null target.
        float quadWidth = (this.fields.PostQuadWidth?.GetValue(null) as float?) ?? 0.7f;
        float quadHeight = (this.fields.PostQuadHeight?.GetValue(null) as float?) ?? 0.1f;
        // The separator keeps arm boundaries in the stamp. For example, ["ab", ""] and ["a", "b"]
        // give different stamps and so different meshes.
        string stamp = string.Join('\u0001', arms);
        Entry? entry = this.Track(post);
        if (entry is null || !Ready(sink, entry, stamp, () => this.Arms(post, tex, stamp, arms, written, quadWidth, quadHeight)))
        {
            return;
        }

        // The post mesh already holds every arm's placement, so the pose is only a camera-relative
        // translation.
        this.model.Identity().Translate(pos.X - camera.X, pos.Y - camera.Y, pos.Z - camera.Z);
        sink.Pose(entry.Id, this.model.Values, null, 0, Ink);
    }

    private MeshData? Arms(
        IRenderer owner,
        Vintagestory.API.Client.LoadedTexture tex,
        string stamp,
        string[] arms,
        int written,
        float quadWidth,
        float quadHeight)
    {
        TextureAtlasPosition? where = this.Writing(owner, tex, stamp);
        if (where is null)
        {
            return null;
        }

        // Sized for two quads per written arm: 4 vertices and 6 indices each, so 8 and 12.
        MeshData mesh = Empty(8 * written, 12 * written);
        int slot = 0;
        for (int i = 0; i < arms.Length; i++)
        {
            if (arms[i].Length == 0)
            {
                continue;
            }

            // The arms with text split the texture height evenly in arm order. For example, with 3
            // written arms the second band is v 1/3 to 2/3.
            float v0 = (float)slot / written;
            float v1 = (float)(slot + 1) / written;
            slot++;
            // Array index i gives the heading, falling by 45 degrees per index from 90, with any
            // index of 7 or more taking 135.
            float heading = i switch
            {
                0 => 90,
                1 => 45,
                2 => 0,
                3 => 315,
                4 => 270,
                5 => 225,
                6 => 180,
                _ => 135,
            };
            // The outer face has its u running backwards. The inner face below does not, so both
            // sides show the same band.
            Add(mesh, where, 1f, v1, 0f, v0, 1.6f, 0f, 0.375f, heading, quadWidth, quadHeight);
            Add(mesh, where, 0f, v1, 1f, v0, 1.6f, 0f, 0.635f, heading, quadWidth, quadHeight);
        }

        mesh.TextureIds = new[] { where.atlasTextureId };
        return mesh.VerticesCount > 0 ? mesh : null;
    }

    private static void Add(
        MeshData into,
        TextureAtlasPosition where,
        float u0,
        float v0,
        float u1,
        float v1,
        float x,
        float y,
        float z,
        float headingDegrees,
        float quadWidth,
        float quadHeight)
    {
        // Translate, then scale, then rotate. Because the scale comes after the translate, it
        // shrinks the offset too. With the default width 0.7, x 1.6 becomes 0.56 and z 0.375
        // becomes about 0.13.
        MeshData quad = Quad(where, u0, v0, u1, v1);
        quad.Translate(x, y, z);
        // The unit quad spans -1 to 1. With the default sizes this gives half extents of 0.35 wide
        // and 0.04 tall.
        quad.Scale(new Vec3f(0f, 0f, 0f), 0.5f * quadWidth, 0.4f * quadHeight, 0.5f * quadWidth);
        quad.Rotate(new Vec3f(0f, 0f, 0), 0f, headingDegrees * GameMath.DEG2RAD, 0f);
        // Lifts the finished arm to its height on the post after the rotation, so the lift is not
        // turned with it.
        quad.Translate(0f, 1.39f, 0f);
        into.AddMeshData(quad);
    }

    /// <summary>
    /// Copies a painted texture into the atlas, undoing the premultiplied alpha of its partly transparent pixels.
    /// </summary>
    private TextureAtlasPosition? Writing(IRenderer owner, Vintagestory.API.Client.LoadedTexture texture, string stamp)
    {
        if (texture is null || texture.TextureId <= 0 || texture.Width <= 0 || texture.Height <= 0)
        {
            return null;
        }

        // The key holds the renderer type, the texture size and the stamp. Two renderers showing
        // the same text at the same size therefore share one atlas key.
        string key = string.Create(
            CultureInfo.InvariantCulture,
            $"{owner.GetType().Name}/{texture.Width}x{texture.Height}/{stamp}");
        return this.atlas.Of(key, () =>
        {
            // Pixels are read as 4 bytes each in R, G, B, A order, row by row; the loops below
            // depend on that layout.
            byte[] pixels = RtxSeams.ReadTexturePixels(texture.TextureId, texture.Width, texture.Height);
            int[] argb = new int[texture.Width * texture.Height];
            for (int y = 0; y < texture.Height; y++)
            {
                int row = y * texture.Width * 4;
                int dst = y * texture.Width;
                for (int x = 0; x < texture.Width; x++)
                {
                    int offset = row + x * 4;
                    int alpha = pixels[offset + 3];
                    int red = pixels[offset];
                    int green = pixels[offset + 1];
                    int blue = pixels[offset + 2];

                    // Fully clear and fully opaque pixels are left as they are. For example, alpha
                    // 128 with red 64 gives 64 * 255 / 128 = 127, and the clamp stops channels
                    // larger than alpha from going past 255.
                    if (alpha > 0 && alpha < 255)
                    {
                        red = Math.Min(255, red * 255 / alpha);
                        green = Math.Min(255, green * 255 / alpha);
                        blue = Math.Min(255, blue * 255 / alpha);
                    }

                    // Packed as ARGB with alpha in the top byte.
                    argb[dst + x] = (alpha << 24) | (red << 16) | (green << 8) | blue;
                }
            }

            return new BakedBitmap
            {
                TexturePixels = argb,
                Width = texture.Width,
                Height = texture.Height,
            };
        });
    }

    private static MeshData Quad(TextureAtlasPosition where, float u0, float v0, float u1, float v1)
    {
        // Maps the quad's 0..1 texture coordinates onto this atlas rectangle. For example, u 0.5
        // lands halfway between x1 and x2.
        float x0 = where.x1 + (u0 * (where.x2 - where.x1));
        float x1 = where.x1 + (u1 * (where.x2 - where.x1));
        float y0 = where.y1 + (v0 * (where.y2 - where.y1));
        float y1 = where.y1 + (v1 * (where.y2 - where.y1));

        // A flat quad from -1 to 1 in x and y at z 0, with v0 at the bottom edge and v1 at the
        // top.
        MeshData quad = Empty(4, 6);
        quad.AddVertex(-1f, -1f, 0f, x0, y0, Rgba);
        quad.AddVertex(1f, -1f, 0f, x1, y0, Rgba);
        quad.AddVertex(1f, 1f, 0f, x1, y1, Rgba);
        quad.AddVertex(-1f, 1f, 0f, x0, y1, Rgba);
        // Two triangles, 0-1-2 and 0-2-3, that share the diagonal from vertex 0 to vertex 2.
        quad.AddIndex(0);
        quad.AddIndex(1);
        quad.AddIndex(2);
        quad.AddIndex(0);
        quad.AddIndex(2);
        quad.AddIndex(3);
        quad.TextureIds = new[] { where.atlasTextureId };
        return quad;
    }

    private static MeshData Empty(int vertices, int indices)
        => new(vertices, indices, false, true, true, true);

    /// <summary>
    /// All bits set, so every vertex colour channel is at full.
    /// </summary>
    private const int Rgba = -1;

    private Entry Track(object owner)
    {
        if (!this.entries.TryGetValue(owner, out Entry? entry))
        {
            // Ids count down from a fixed negative base, so each owner's id is distinct from every
            // id handed out before it.
            this.entries[owner] = entry = new Entry { Id = -10_995_116_277_760L - this.nextId++ };
        }
        else if (entry.Seen)
        {
            // A second meeting in the same frame returns null, and callers treat that as "skip".
            return null!;
        }

        entry.Seen = true;
        return entry;
    }

    /// <summary>
    /// Reuses the mesh already sent while the stamp is unchanged. A failed build or send is NOT recorded, so the
    /// next frame tries again.
    /// </summary>
    private static bool Ready(IPoseSink sink, Entry entry, string stamp, Func<MeshData?> build)
    {
        // The first call always builds, because Stamp starts out null.
        if (string.Equals(entry.Stamp, stamp, StringComparison.Ordinal))
        {
            return true;
        }

        MeshData? mesh = build();
        // Stamp is left unchanged on any failure, so the next frame calls build again.
        if (mesh is null || mesh.VerticesCount == 0 || mesh.IndicesCount == 0 || !sink.SendMesh(entry.Id, mesh))
        {
            return false;
        }

        // Set only after SendMesh succeeds, so a non-null Stamp means the sink holds this id's
        // mesh.
        entry.Stamp = stamp;
        return true;
    }

    private void Forget(IPoseSink sink)
    {
        // Owners are gathered first and removed in a second pass, so the dictionary is not changed
        // while it is being enumerated.
        this.gone.Clear();
        foreach ((object owner, Entry entry) in this.entries)
        {
            if (!entry.Seen)
            {
                this.gone.Add(owner);
            }
        }

        foreach (object owner in this.gone)
        {
            // Forget is called only for ids that reached the sink; entries that never sent a mesh
            // are just dropped.
            if (this.entries.Remove(owner, out Entry? entry) && entry.Stamp is not null)
            {
                sink.Forget(entry.Id);
            }
        }
    }

    /// <summary>
    /// Squared distance against a squared <c>RenderRange</c>.
    /// </summary>
    private static bool Near(BlockPos pos, Vec3d camera, int range)
    {
        double dx = pos.X - camera.X;
        double dy = pos.Y - camera.Y;
        double dz = pos.Z - camera.Z;
        // The range is squared in double, so a large RenderRange cannot overflow int. For example,
        // range 20 allows distances up to 20.
        return (dx * dx) + (dy * dy) + (dz * dz) <= (double)range * range;
    }

    /// <summary>
    /// Any field or method not found stays null, and every reader of it falls back to a default or
    /// skips the renderer.
    /// </summary>
    private static Reflected Resolve()
    {
        const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        Type sign = typeof(BlockEntitySignRenderer);
        Type post = typeof(BlockEntitySignPostRenderer);
        return new Reflected
        {
            SignTexture = sign.GetField("loadedTexture", Instance),
            SignPos = sign.GetField("pos", Instance),
            SignRotation = sign.GetField("rotY", Instance),
            SignText = sign.GetField("text", Instance),
            SignQuadWidth = sign.GetField("QuadWidth", Instance),
            SignQuadHeight = sign.GetField("QuadHeight", Instance),
            SignTranslateX = sign.GetField("translateX", Instance),
            SignTranslateY = sign.GetField("translateY", Instance),
            SignTranslateZ = sign.GetField("translateZ", Instance),
            SignOffsetX = sign.GetField("offsetX", Instance),
            SignOffsetY = sign.GetField("offsetY", Instance),
            SignOffsetZ = sign.GetField("offsetZ", Instance),
            SignRenderText = sign.GetMethod("RenderText", Instance, Type.EmptyTypes),
            PostTexture = post.GetField("loadedTexture", Instance),
            PostPos = post.GetField("pos", Instance),
            PostByCardinal = post.GetField("textByCardinal", Instance),
            PostQuadWidth = post.GetField("QuadWidth", Static),
            PostQuadHeight = post.GetField("QuadHeight", Static),
        };
    }

    /// <summary>
    /// Per-owner state: the mesh id, the stamp of the mesh last sent, and whether the owner was met
    /// this frame.
    /// </summary>
    private sealed class Entry
    {
        public long Id;

        public string? Stamp;

        public bool Seen;
    }

    /// <summary>
    /// Reflected members of the sign and sign-post renderers; each may be null if the game's type
    /// lacks it.
    /// </summary>
    private sealed class Reflected
    {
        public FieldInfo? SignTexture;

        public FieldInfo? SignPos;

        public FieldInfo? SignRotation;

        public FieldInfo? SignText;

        public FieldInfo? SignQuadWidth;

        public FieldInfo? SignQuadHeight;

        public FieldInfo? SignTranslateX;

        public FieldInfo? SignTranslateY;

        public FieldInfo? SignTranslateZ;

        public FieldInfo? SignOffsetX;

        public FieldInfo? SignOffsetY;

        public FieldInfo? SignOffsetZ;

        public MethodInfo? SignRenderText;

        public FieldInfo? PostTexture;

        public FieldInfo? PostPos;

        public FieldInfo? PostByCardinal;

        public FieldInfo? PostQuadWidth;

        public FieldInfo? PostQuadHeight;
    }
}
