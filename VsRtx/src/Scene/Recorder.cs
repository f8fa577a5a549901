/*
 * Keeps a running picture of what the client sends to the GPU and turns it into poses for a
 * ray-traced scene, passing every call through unchanged. Once Install places a RecorderSink
 * wrapper in RtxRecorder.Sink, Renderer marks which renderer is drawing and starts a new frame
 * when the snapshot serial changes. Uniform, Uniforms and Texture keep each shader program's
 * latest values, and MeshData keeps copies of uploaded meshes, line meshes and instance matrices.
 * Draw tallies statistics and, when tracing, records wireframe segments or draws of atlas-textured
 * meshes. Collect, called after a frame's draws, sends those meshes and poses to an IPoseSink and
 * holds animated ones that went undrawn for a while. MaybeSummarise logs the tallies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;
using VsRtx.Engine;

namespace VsRtx.Scene;

/// <summary>
/// Mirrors what the client does to the GPU, as it happens.
///
/// It is a recorder, not a door. Nothing holds the client up, nothing asks it
/// anything, and it always passes each call through. That is what makes it safe to
/// be wrong about something: where it is wrong it is only missing information.
/// </summary>
internal sealed class Recorder(ICoreClientAPI api, FrameSnapshot snapshot, bool tracing)
    : IDrawTarget, IPoseSource, IDisposable
{
    private const string LogPrefix = "[vspt] ";

    /// <summary>
    /// Length of a statistics window; it is only checked when a new frame starts in Renderer, so a
    /// summary can come somewhat later than this.
    /// </summary>
    private const double SummarySeconds = 30;

    /// <summary>
    /// Floats per instanced-mesh slot in an instanced attribute array: the matrix
    /// starts four floats in.
    /// </summary>
    private const int InstanceFloatsEach = 20;

    /// <summary>
    /// Caps the instance poses one Collect call sends, counted across all instanced draws; further
    /// instances are skipped for that frame.
    /// </summary>
    private const int MaxInstancesPosed = 4096;

    /// <summary>How long an animation is presented when there is nothing to keep it.</summary>
    private const int HeldAtMostFrames = 180;

    /// <summary>Chunk meshes arrive per 32-block chunk.</summary>
    private const int ChunkSize = 32;

    /// <summary>How long a held entity stays once the chunk it stands in was remeshed.</summary>
    private const int HeldAfterChunkFrames = 30;

    /// <summary>
    /// Used by GlowOf: a plain emitter's gain is 1 + 7 × level/255, so level 255 gives 8 and level
    /// 51 gives 2.4.
    /// </summary>
    internal const float GlowGainAtFullLevel = 7f;

    /// <summary>
    /// The wrapper this recorder installed; Dispose clears the global sink only while it still
    /// points at this one.
    /// </summary>
    private object? sink;

    // Captured where a line mesh is uploaded before Install.
    private static EarlyLines? early;

    /// <summary>
    /// How many slots of the reused draws list this frame has filled; Renderer resets it when the
    /// frame serial changes.
    /// </summary>
    private int drawCount;
    /// <summary>
    /// Counts Collect calls; hold deadlines are measured in these, not in snapshot serials.
    /// </summary>
    private long collectFrame;
    /// <summary>
    /// Makes each new entry's id distinct; ids count down from a fixed base.
    /// </summary>
    private long nextId;

    /// <summary>
    /// Stage of the renderer now drawing, used as part of the tally key and to mark OIT draws as
    /// blended.
    /// </summary>
    private Vintagestory.API.Client.EnumRenderStage stage;

    /// <summary>
    /// Time spent in the recorder, in Stopwatch ticks, for the current summary window; reset along
    /// with uniformsSet and frames.
    /// </summary>
    private long ticks;
    private long uniformsSet;
    private long frames;
    /// <summary>
    /// The last frame serial counted into frames, so each frame is counted once however many
    /// renderers draw in it.
    /// </summary>
    private long lastFrameSerial;
    /// <summary>
    /// Only the first failure in the recorder's whole life is logged; later ones pass silently.
    /// </summary>
    private bool failureLogged;
    private bool reservoirLogged;
    private bool lanternLogged;

    /// <summary>
    /// Fired on the thread that drew, when an animated draw is drawn again after a
    /// frame without it, with the block its renderer is at.
    /// </summary>
    public Action<Vintagestory.API.MathTools.BlockPos>? AnimatableStarted { get; set; }

    /// <summary>True if draws of this renderer's type have been traced.</summary>
    public static bool Traces(object renderer) => tracedTypes.Contains(renderer.GetType());

    /// <summary>
    /// Keys are strong references and never removed, so every program ever drawn with keeps its
    /// state here.
    /// </summary>
    private readonly Dictionary<ShaderProgramBase, ProgramState> programs = [];
    /// <summary>
    /// Weakly keyed, so a mesh's info goes away with its MeshRef and uploads need no matching
    /// removal.
    /// </summary>
    private readonly ConditionalWeakTable<Vintagestory.API.Client.MeshRef, MeshInfo> meshes = new();

    /// <summary>
    /// Tallies for the current summary window only; MaybeSummarise clears it.
    /// </summary>
    private readonly Dictionary<(Vintagestory.API.Client.EnumRenderStage Stage, string Renderer, string Program), Tally> window = [];
    /// <summary>
    /// Unlike window, never cleared, so each stage, renderer and program combination is announced
    /// once per recorder.
    /// </summary>
    private readonly HashSet<(Vintagestory.API.Client.EnumRenderStage, string, string)> announced = [];
    /// <summary>
    /// Texture id to atlas kind, rebuilt only when the total page count differs from
    /// atlasPagesSeen; -1 forces the first build.
    /// </summary>
    private readonly Dictionary<int, string> atlasPages = [];
    private int atlasPagesSeen = -1;
    /// <summary>
    /// Pool of draw records reused frame after frame, grown only when a frame needs more than
    /// before.
    /// </summary>
    private readonly List<RecordedDraw> draws = [];
    private long drawsSerial = -1;

    /// Reference identity: renderers are counted as the objects they are.
    private readonly Dictionary<object, int> occurrences =
        new(ReferenceEqualityComparer.Instance);

    // One mesh drawn several times a frame by one renderer is told apart by the
    // order of its draws within that renderer.
    private readonly Dictionary<(object Renderer, Vintagestory.API.Client.MeshRef Mesh, int Texture, int Occurrence), Entry>
        entries = [];
    /// <summary>
    /// Scratch list of keys to drop, filled while iterating entries and emptied afterwards, since a
    /// dictionary cannot lose keys during its own enumeration.
    /// </summary>
    private readonly List<(object Renderer, Vintagestory.API.Client.MeshRef Mesh, int Texture, int Occurrence)> gone = [];

    // Reused across instanced draws on the one thread that collects.
    private readonly float[] instanceMatrix = new float[16];

    /// <summary>
    /// Segments recorded in the current frame, valid only while linesSerial equals the snapshot
    /// serial.
    /// </summary>
    private readonly List<LinesNative.Line> lines = [];
    private readonly HashSet<string> lineRenderers = new(StringComparer.Ordinal);
    private readonly HashSet<string> linesAnnounced = new(StringComparer.Ordinal);
    private readonly HashSet<Type> lineTypes = [];
    private long linesSerial = -1;
    /// <summary>
    /// Last width set through LineWidth; it applies to every mesh RecordLines handles afterwards,
    /// until set again.
    /// </summary>
    private float lineWidth = 1.6f;

    /// <summary>
    /// Inverse of the camera matrix, computed at most once per frame in RecordLines and read by
    /// ToCamera.
    /// </summary>
    private readonly float[] viewInverse = new float[16];
    private long viewSerial = -1;

    /// <summary>
    /// A placeholder so GetType works if a draw arrives before any Renderer call.
    /// </summary>
    private object currentRenderer = new();
    private string rendererName = "";
    private long windowStart = Stopwatch.GetTimestamp();

    /// <summary>
    /// Each mesh copy is checked for being a lantern once; later sends of the same copy skip the
    /// block lookups.
    /// </summary>
    private readonly ConditionalWeakTable<Vintagestory.API.Client.MeshData, object> lanternsJudged = new();

    /// <summary>
    /// Static, so shared by every recorder and never cleared.
    /// </summary>
    private static readonly HashSet<Type> tracedTypes = [];
    /// <summary>
    /// Null if the field is absent, in which case the started event, reservoir and lantern handling
    /// are all skipped.
    /// </summary>
    private static readonly FieldInfo? AnimatablePosition =
        typeof(Vintagestory.API.Common.AnimatableRenderer).GetField("pos", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly object Judged = new();
    private static readonly AssetLocation CandleTexture = new("game", "block/candle");

    /// <summary>
    /// The snapshot serial is the frame number that all per-frame state is compared against.
    /// </summary>
    private long frameSerial() => snapshot.Serial;

    /// <summary>The flags to pose a renderer's draws with, or null.</summary>
    public Func<object, int>? FlagsFor { get; set; }

    /// <summary>
    /// Starts taking line meshes uploaded before this recorder is installed, so
    /// that wireframes made early are still known once it is.
    /// </summary>
    public static void WatchEarly()
    {
        // Never replaces a sink that is already installed, and never starts a second early
        // watcher.
        if (early is not null || RtxRecorder.Sink is not null) return;
        early = new EarlyLines();
        early.Sink = RecorderSink.Create(early);
        RtxRecorder.Sink = (IRtxDrawRecorder)early.Sink;
    }

    /// <summary>Stops taking line meshes early.</summary>
    public static void StopWatchingEarly()
    {
        if (early is null) return;
        // Clears the global sink only if the early watcher still holds it, so a sink installed
        // since is left alone.
        if (RtxRecorder.Sink == early.Sink) RtxRecorder.Sink = null;
        early = null;
    }

    /// <summary>Attaches, taking over the line meshes watched early.</summary>
    public void Install()
    {
        // Early line meshes are taken over only when tracing; otherwise they are just dropped.
        if (early is not null)
        {
            if (tracing)
            {
                var taken = 0;
                foreach (var (uploaded, lineMesh) in early.Meshes)
                {
                    // A disposed mesh can no longer be drawn, so its lines are not carried over.
                    if (uploaded.Disposed) continue;
                    var info = meshes.GetValue(uploaded, _ => new MeshInfo());
                    info.Lines = lineMesh;
                    // Xyz holds three floats per point, so its length over three gives the vertex
                    // count.
                    info.Vertices = lineMesh.Xyz.Length / 3;
                    info.Indices = lineMesh.IndexCount;
                    taken++;
                }

                api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
                    $"{LogPrefix}Recorder: took over {taken} line meshes uploaded before it started (mods' wireframes, made at their own start)"));
            }
            // Stopped before the recorder's own sink is installed, so the two never compete for
            // RtxRecorder.Sink.
            StopWatchingEarly();
        }

        sink = (IRtxDrawRecorder)RecorderSink.Create(this);
        RtxRecorder.Sink = (IRtxDrawRecorder)sink;
        // Chunk meshes only matter for shortening holds, which only tracing produces.
        if (tracing) RtxSeams.ChunkMeshes += OnChunkMeshes;
    }

    public void Dispose()
    {
        RtxSeams.ChunkMeshes -= OnChunkMeshes;
        // Leaves the global alone if another sink has since replaced this one.
        if (sink is not null && RtxRecorder.Sink == sink) RtxRecorder.Sink = null;
    }

    public void Renderer(Vintagestory.API.Client.IRenderer renderer, string profilingName, Vintagestory.API.Client.EnumRenderStage stage)
    {
        // Called as each renderer begins, so every later draw, uniform and line is credited to
        // this renderer until the next call.
        currentRenderer = renderer;
        rendererName = string.IsNullOrEmpty(profilingName) ? renderer.GetType().Name : profilingName;
        this.stage = stage;

        var frame = frameSerial();
        // The first Renderer call of a new frame resets the draw pool, the line lists and the
        // frame count; each has its own serial so none depends on the others' order.
        if (frame != drawsSerial)
        {
            drawsSerial = frame;
            drawCount = 0;
        }
        if (frame != linesSerial)
        {
            linesSerial = frame;
            lines.Clear();
            lineRenderers.Clear();
            lineTypes.Clear();
        }
        if (frame != lastFrameSerial)
        {
            lastFrameSerial = frame;
            frames++;
            // Summaries happen only at a frame boundary, so a window never splits a frame.
            MaybeSummarise();
        }
    }

    /// <summary>
    /// Nothing to track: the program in use is read from ShaderProgramBase.CurrentShaderProgram at
    /// draw time.
    /// </summary>
    public void Use(ShaderProgramBase program) { }
    public void Stop(ShaderProgramBase program) { }

    /// <summary>
    /// Keeps only the latest value; a vec3 such as origin gets a three-float slot, and components
    /// beyond the count are not written.
    /// </summary>
    public void Uniform(ShaderProgramBase program, string name, float x, float y, float z, float w, int components)
    {
        var started = Stopwatch.GetTimestamp();
        var slot = Slot(program, name, components);
        slot[0] = x;
        if (components > 1) slot[1] = y;
        if (components > 2) slot[2] = z;
        if (components > 3) slot[3] = w;
        uniformsSet++;
        ticks += Stopwatch.GetTimestamp() - started;
    }

    public void Uniforms(ShaderProgramBase program, string name, float[] values, int floats)
    {
        var started = Stopwatch.GetTimestamp();
        // A null array still counts as a uniform set, but leaves the stored value as it was.
        if (values is not null)
        {
            // Copies no more than the array holds, so a short array stores only its own floats.
            var count = Math.Min(floats, values.Length);
            var slot = Slot(program, name, count);
            Array.Copy(values, slot, count);
        }
        uniformsSet++;
        ticks += Stopwatch.GetTimestamp() - started;
    }

    public void LineWidth(float width) => lineWidth = width;

    /// <summary>The lines of this frame's wireframes, in the render pack's own coordinates.</summary>
    public IReadOnlyList<LinesNative.Line> Lines => linesSerial == snapshot.Serial ? lines : [];

    /// <summary>
    /// True if lines were drawn this frame by a renderer whose profiling name is
    /// `name` or ends in `-name`.
    /// </summary>
    public bool DrewLines(string name)
    {
        // Lines from an earlier frame never count; for "foo" the names "foo" and "bar-foo" match
        // but "barfoo" does not.
        if (linesSerial != snapshot.Serial) return false;
        foreach (var rendered in lineRenderers)
            if (rendered == name || rendered.EndsWith('-' + name, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>True if lines were drawn this frame by a renderer of this type.</summary>
    public bool DrewLines(Type rendererType)
        => linesSerial == snapshot.Serial && lineTypes.Contains(rendererType);

    /// <summary>
    /// Kept per program and per unit; the sampler name is not used, and Record and DrawRecorded
    /// read only unit 0.
    /// </summary>
    public void Texture(ShaderProgramBase program, string sampler, int textureId, int unit)
        => State(program).TextureByUnit[unit] = textureId;

    public void Draw(Vintagestory.API.Client.MeshRef mesh, int instances, int[] starts, int[] sizes, int groups)
    {
        // Any exception is caught so a recording fault never reaches the client's draw call.
        try
        {
            DrawRecorded(mesh, instances);
        }
        catch (Exception e)
        {
            Failed("a draw", e);
        }
    }

    private void Failed(string what, Exception e)
    {
        // One warning, then silence, so a fault that recurs every frame cannot flood the log.
        if (failureLogged) return;
        failureLogged = true;
        api.Logger.Warning(string.Create(CultureInfo.InvariantCulture,
            $"{LogPrefix}Recorder: {what} could not be recorded; the game carries on, and what it drew may be missing from the view. {e}"));
    }

    private void DrawRecorded(Vintagestory.API.Client.MeshRef mesh, int instances)
    {
        var started = Stopwatch.GetTimestamp();
        // The program bound when the draw happens, or null; then only the counts that need no
        // program are kept.
        var program = ShaderProgramBase.CurrentShaderProgram;
        var programName = program?.PassName ?? "(none)";
        var key = (stage, rendererName, programName);
        if (!window.TryGetValue(key, out var tally)) window[key] = tally = new Tally();
        tally.Draws++;
        // A plain draw reports zero or one instance; both count as one.
        tally.Instances += Math.Max(1, instances);

        // Draws into a framebuffer of their own are counted but never traced.
        var offscreen = OffscreenPass.Is(api.Render.CurrentFrameBuffer, api.Render.FrameBuffers);
        if (offscreen) tally.Offscreen++;
        // Known means an upload with at least one vertex was seen for this MeshRef.
        if (mesh is not null && meshes.TryGetValue(mesh, out var known) && known.Vertices > 0) tally.MeshKnown++;

        if (program is not null)
        {
            var state = State(program);
            // A draw counts as instanced if it has more than one instance or its mesh carries
            // instanced custom floats.
            var instanced = instances > 1 || (mesh is not null && meshes.TryGetValue(mesh, out var info) && info.InstanceFloats > 0);
            if (state.Uniforms.ContainsKey("modelMatrix") || instanced) tally.WithMatrix++;
            if (state.Uniforms.ContainsKey("ubo:Animation")) tally.Joints++;

            // Classified by texture unit 0: nothing bound, a page of one of the three atlases, or
            // a texture of its own.
            if (!state.TextureByUnit.TryGetValue(0, out var texture) || texture == 0) tally.NoTexture++;
            else if (AtlasPage(texture) is not null) tally.InAtlas++;
            else tally.OtherTexture++;

            // Logged on the program's first draw, listing whatever uniforms it had been given up
            // to then.
            if (!state.NamesLogged)
            {
                state.NamesLogged = true;
                api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
                    $"{LogPrefix}Recorder: program '{programName}', first drawn by '{rendererName}' at {stage}, sets {string.Join(", ", state.Uniforms.Keys.Order(StringComparer.Ordinal))}"));
            }
        }

        if (tracing && !offscreen && program is not null && mesh is not null)
        {
            // Meshes uploaded as lines become overlay segments; everything else may become a posed
            // draw.
            if (meshes.TryGetValue(mesh, out var drawn) && drawn.Lines is { } lineMesh) RecordLines(program, lineMesh);
            else Record(program, programName, mesh, instances);
        }

        // The announcement reflects this window's tally including the current draw.
        if (announced.Add(key))
        {
            api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
                $"{LogPrefix}Recorder: first draw by '{rendererName}' at {stage} with '{programName}': mesh {(tally.MeshKnown > 0 ? "known" : "unknown")}, model matrix {(tally.WithMatrix > 0 ? "set" : "not set")}, texture {(tally.InAtlas > 0 ? "in an atlas" : tally.OtherTexture > 0 ? "of its own" : "none")}{(offscreen ? ", into a framebuffer of its own: not traced" : "")}"));
        }
        ticks += Stopwatch.GetTimestamp() - started;
    }

    public void MeshData(Vintagestory.API.Client.MeshRef mesh, Vintagestory.API.Client.MeshData data, bool update)
    {
        // Null arguments are ignored before the try, so they are neither recorded nor reported as
        // failures.
        if (mesh is null || data is null) return;
        try
        {
            Remember(mesh, data, update);
        }
        catch (Exception e)
        {
            Failed("a mesh upload", e);
        }
    }

    private void Remember(Vintagestory.API.Client.MeshRef mesh, Vintagestory.API.Client.MeshData data, bool update)
    {
        // Creates the info on the first upload of this MeshRef.
        var meshInfo = meshes.GetValue(mesh, _ => new MeshInfo());

        // A point count of zero: a partial re-upload, which leaves the geometry as it was.
        var empty = update && (data.xyz is null || data.xyz.Length <= 0);

        // Line meshes return early, so they never get a mesh copy or instance data.
        if (tracing && IsLines(data) && !empty)
        {
            // Kept as a copy taken at this upload, since the mesh data given here
            // can be changed by the time a frame is recorded.
            meshInfo.Lines = LinesOf(data);
            meshInfo.Vertices = data.VerticesCount;
            meshInfo.Indices = data.IndicesCount;
            return;
        }

        if (!empty)
        {
            meshInfo.Vertices = data.VerticesCount;
            meshInfo.Indices = data.IndicesCount;
            meshInfo.HasUv = data.Uv is { Length: > 0 };

            // The copy is replaced on each full upload, so Ensure sees a different object and
            // sends the mesh again.
            if (tracing) meshInfo.Copy = CopyOf(data);
        }

        var floats = data.CustomFloats;
        if (floats is not null && floats.Count > 0 && floats.Instanced)
        {
            meshInfo.InstanceFloats = floats.Count;

            // The instanced draw's per-instance matrices, kept where the upload is.
            if (tracing && floats.Values is not null)
            {
                // The array grows but never shrinks, so floats beyond the latest count can remain
                // from an earlier, larger upload.
                if (meshInfo.InstanceValues is null || meshInfo.InstanceValues.Length < floats.Count)
                    meshInfo.InstanceValues = new float[floats.Count];
                Array.Copy(floats.Values, meshInfo.InstanceValues, Math.Min(floats.Count, floats.Values.Length));
            }
        }
        // Counts updates, full or partial, for this MeshRef.
        if (update) meshInfo.Updates++;
    }

    /// <summary>A private copy of what the GPU holds for this mesh, made once at upload.</summary>
    private static Vintagestory.API.Client.MeshData? CopyOf(Vintagestory.API.Client.MeshData data)
    {
        var vertices = data.VerticesCount;
        var indices = data.IndicesCount;
        // Returns null unless positions, UVs and indices cover the stated counts; Record then
        // skips every draw of this mesh.
        if (vertices <= 0 || indices <= 0 || data.xyz is null || data.xyz.Length < vertices * 3
            || data.Uv is null || data.Uv.Length < vertices * 2 || data.Indices is null || data.Indices.Length < indices) return null;

        // The copy is sized to exactly the source's vertex and index counts, with colours only if
        // the source has them.
        var copy = new Vintagestory.API.Client.MeshData(vertices, indices, false, true, data.Rgba is not null, true)
        {
            VerticesCount = vertices,
            IndicesCount = indices
        };
        Array.Copy(data.xyz, copy.xyz, vertices * 3);
        Array.Copy(data.Uv, copy.Uv, vertices * 2);
        Array.Copy(data.Indices, copy.Indices, indices);
        // Colours and flags are copied only when the source arrays are long enough; otherwise the
        // copy keeps what it was allocated with.
        if (data.Rgba is not null && data.Rgba.Length >= vertices * 4) Array.Copy(data.Rgba, copy.Rgba, vertices * 4);
        if (data.Flags is not null && data.Flags.Length >= vertices) Array.Copy(data.Flags, copy.Flags, vertices);

        var ints = data.CustomInts;
        if (ints?.Values is not null && ints.Count > 0)
        {
            // The interleave layout is carried over, so the copied ints keep the meaning of their
            // stride and offsets.
            copy.CustomInts = new Vintagestory.API.Client.CustomMeshDataPartInt(ints.Count)
            {
                Count = ints.Count,
                InterleaveSizes = ints.InterleaveSizes,
                InterleaveStride = ints.InterleaveStride,
                InterleaveOffsets = ints.InterleaveOffsets
            };
            Array.Copy(ints.Values, copy.CustomInts.Values, ints.Count);
        }
        return copy;
    }

    private static bool IsLines(Vintagestory.API.Client.MeshData data) => data.mode is Vintagestory.API.Client.EnumDrawMode.Lines or Vintagestory.API.Client.EnumDrawMode.LineStrip;

    /// <summary>The line segments, taken now, as point pairs whether uploaded as lines or a strip.</summary>
    private static LineMesh? LinesOf(Vintagestory.API.Client.MeshData data)
    {
        var vertices = data.VerticesCount;
        var count = data.IndicesCount;
        // Returns null for fewer than two indices or arrays shorter than the stated counts.
        if (vertices <= 0 || count < 2 || data.xyz is null || data.xyz.Length < vertices * 3 || data.Indices is null || data.Indices.Length < count) return null;

        int[] pairs;
        if (data.mode == Vintagestory.API.Client.EnumDrawMode.LineStrip)
        {
            // A strip of n indices becomes n − 1 segments: indices [a, b, c] give pairs [a, b, b,
            // c].
            pairs = new int[(count - 1) * 2];
            for (var i = 0; i + 1 < count; i++)
            {
                pairs[i * 2] = data.Indices[i];
                pairs[i * 2 + 1] = data.Indices[i + 1];
            }
        }
        else
        {
            // Array ranges make new arrays, so the line mesh holds its own copies of indices,
            // positions and colours.
            pairs = data.Indices[..count];
        }

        var mesh = new LineMesh { Xyz = data.xyz[..(vertices * 3)], Indices = pairs, IndexCount = pairs.Length };
        if (data.Rgba is not null && data.Rgba.Length >= vertices * 4) mesh.Rgba = data.Rgba[..(vertices * 4)];
        return mesh;
    }

    /// <summary>
    /// Takes note of the lines a wireframe is drawn in, moved from the draw's own
    /// view into the frame's world coordinates.
    /// </summary>
    private void RecordLines(ShaderProgramBase program, LineMesh mesh)
    {
        var state = State(program);
        // Without a 16-float modelViewMatrix the mesh is not recorded at all.
        if (!state.Uniforms.TryGetValue("modelViewMatrix", out var modelView) || modelView.Length < 16) return;

        // The inverse of the camera's rotation-and-translation: the transposed
        // rotation, and the translation back through it.
        if (viewSerial != snapshot.Serial)
        {
            viewSerial = snapshot.Serial;
            var view = api.Render.CameraMatrixOriginf;
            if (view is null || view.Length != 16) return;
            for (var r = 0; r < 3; r++)
                for (var c = 0; c < 3; c++)
                    viewInverse[(c * 4) + r] = view[(r * 4) + c];
            for (var r = 0; r < 3; r++)
                viewInverse[12 + r] = -((viewInverse[r] * view[12]) + (viewInverse[4 + r] * view[13]) + (viewInverse[8 + r] * view[14]));
            viewInverse[3] = viewInverse[7] = viewInverse[11] = 0;
            viewInverse[15] = 1;
        }

        // An absent or short origin counts as zero, and an absent colour as opaque white.
        var origin =
            state.Uniforms.TryGetValue("origin", out var originArray) && originArray.Length >= 3
            ? originArray
            : [0f, 0f, 0f];
        var colour =
            state.Uniforms.TryGetValue("colorIn", out var colourArray) && colourArray.Length >= 4
            ? colourArray
            : [1f, 1f, 1f, 1f];
        // A colour with zero alpha drops every segment of this mesh.
        if (colour[3] <= 0) return;

        // Added to both ends of every segment, the offset from the snapshot's eye to its origin.
        var toEyeX = (float)(snapshot.Origin.X - snapshot.Eye.X);
        var toEyeY = (float)(snapshot.Origin.Y - snapshot.Eye.Y);
        var toEyeZ = (float)(snapshot.Origin.Z - snapshot.Eye.Z);

        // Scaled with frame height over 1080, never below the set width and never below one pixel:
        // 1.6 at 2160 rows gives 3.2, at 720 rows it stays 1.6.
        var pixels = Math.Max(1f, lineWidth * Math.Max(1f, api.Render.FrameHeight / 1080f));
        for (var i = 0; i + 1 < mesh.IndexCount; i += 2)
        {
            var from = mesh.Indices[i];
            var to = mesh.Indices[i + 1];
            // A segment pointing past the stored positions is skipped rather than failing the
            // draw.
            if (from * 3 + 2 >= mesh.Xyz.Length || to * 3 + 2 >= mesh.Xyz.Length) continue;

            var (fx, fy, fz) = ToCamera(modelView, mesh.Xyz, from, origin);
            var (tx, ty, tz) = ToCamera(modelView, mesh.Xyz, to, origin);

            float r = 1, g = 1, b = 1, a = 1;
            var rgba = mesh.Rgba;
            // A segment takes the colour of its first point, multiplied by colorIn.
            if (rgba is not null && from * 4 + 3 < rgba.Length)
            {
                r = rgba[from * 4] / 255f;
                g = rgba[from * 4 + 1] / 255f;
                b = rgba[from * 4 + 2] / 255f;
                a = rgba[from * 4 + 3] / 255f;
            }

            lines.Add(new LinesNative.Line
            {
                FromX = fx + toEyeX,
                FromY = fy + toEyeY,
                FromZ = fz + toEyeZ,
                ToX = tx + toEyeX,
                ToY = ty + toEyeY,
                ToZ = tz + toEyeZ,
                R = r * colour[0],
                G = g * colour[1],
                B = b * colour[2],
                A = a * colour[3],
                WidthPixels = pixels
            });
        }

        // Registered even when every segment was skipped, so DrewLines reports the renderer as
        // having drawn.
        lineRenderers.Add(rendererName);
        lineTypes.Add(currentRenderer.GetType());
        if (linesAnnounced.Add(rendererName))
        {
            api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
                $"{LogPrefix}Recorder: first lines from '{rendererName}' at {stage} with '{program.PassName}', {mesh.IndexCount / 2} segments, into the overlay"));
        }
    }

    /// <summary>
    /// Adds origin to the point, applies modelView as a column-major affine matrix with w = 1 and
    /// no perspective divide, then applies viewInverse.
    /// </summary>
    private (float X, float Y, float Z) ToCamera(float[] modelView, float[] xyz, int vertex, float[] origin)
    {
        var x = xyz[(vertex * 3)] + origin[0];
        var y = xyz[(vertex * 3) + 1] + origin[1];
        var z = xyz[(vertex * 3) + 2] + origin[2];

        var eyeX = (modelView[0] * x) + (modelView[4] * y) + (modelView[8] * z) + modelView[12];
        var eyeY = (modelView[1] * x) + (modelView[5] * y) + (modelView[9] * z) + modelView[13];
        var eyeZ = (modelView[2] * x) + (modelView[6] * y) + (modelView[10] * z) + modelView[14];

        var inverse = viewInverse;
        return (
            inverse[0] * eyeX + inverse[4] * eyeY + inverse[8] * eyeZ + inverse[12],
            inverse[1] * eyeX + inverse[5] * eyeY + inverse[9] * eyeZ + inverse[13],
            inverse[2] * eyeX + inverse[6] * eyeY + inverse[10] * eyeZ + inverse[14]);
    }

    /// <summary>
    /// Records one draw of a known mesh textured from an atlas: its model matrix
    /// (or, for the instanced program, the instances it keeps), its glow and its joints.
    /// </summary>
    private void Record(ShaderProgramBase program, string programName, Vintagestory.API.Client.MeshRef mesh, int instances)
    {
        // Only meshes with a full copy, drawn with an atlas page on unit 0, are recorded.
        if (!meshes.TryGetValue(mesh, out var info) || info.Copy is null) return;
        var state = State(program);
        if (!state.TextureByUnit.TryGetValue(0, out var texture) || AtlasPage(texture) is null) return;

        // Only the program named "instanced" reads per-instance matrices; every other draw needs a
        // modelMatrix of 16 floats.
        var instanced = programName == "instanced" && info.InstanceValues is not null;
        float[]? model = null;
        if (!instanced && (!state.Uniforms.TryGetValue("modelMatrix", out model) || model.Length < 16)) return;

        // A slot is added only when the pool is exhausted; later frames reuse it and overwrite
        // every field.
        if (drawCount == draws.Count) draws.Add(new RecordedDraw());
        var draw = draws[drawCount++];
        draw.Renderer = currentRenderer;
        draw.Mesh = mesh;
        draw.Info = info;
        draw.Texture = texture;
        draw.Instances = Math.Max(1, instances);
        draw.Instanced = instanced;
        draw.JointCount = 0;
        // Draws at the OIT stage are later given transparent render passes in Ensure.
        draw.Blended = stage == Vintagestory.API.Client.EnumRenderStage.OIT;
        if (model is not null) Array.Copy(model, draw.Model, 16);

        // Glow needs both a positive extraGlow and a four-float rgbaGlowIn; otherwise temperature
        // and gain are zero.
        var glowing = state.Uniforms.TryGetValue("extraGlow", out var glow) && glow[0] > 0;
        if (!glowing || !state.Uniforms.TryGetValue("rgbaGlowIn", out var rgbaGlow) || rgbaGlow.Length < 4)
        {
            draw.Temperature = 0;
            draw.EmissionGain = 0;
        }
        else
        {
            (draw.Temperature, draw.EmissionGain) = GlowOf(rgbaGlow, glow![0]);
        }

        // Sixteen floats per joint matrix, so 480 floats give 30 joints; the array grows but never
        // shrinks.
        if (state.Uniforms.TryGetValue("ubo:Animation", out var joints) && joints.Length >= 16)
        {
            if (draw.Joints.Length < joints.Length) draw.Joints = new float[joints.Length];
            Array.Copy(joints, draw.Joints, joints.Length);
            draw.JointCount = joints.Length / 16;
        }
    }

    /// <summary>
    /// Tells the backend where everything this frame drew is, and carries animated
    /// entries that were not drawn this frame at their last pose for a while.
    /// </summary>
    public void Collect(IPoseSink sink, Vintagestory.API.MathTools.Vec3d camera, float deltaTime)
    {
        // Cleared first, so after posing, any entry still unseen was not drawn this frame.
        foreach (var entry in entries.Values) entry.Seen = false;
        // If no Renderer call started this frame, the pool's contents belong to an earlier frame
        // and none are used.
        var count = drawsSerial == frameSerial() ? drawCount : 0;

        // Counts draws per renderer, so a renderer's nth qualifying draw keeps the same key from
        // frame to frame.
        occurrences.Clear();
        var instancesPosed = 0;
        for (var i = 0; i < count; i++)
        {
            var draw = draws[i];
            var copy = draw.Info.Copy;
            if (copy is null) continue;

            if (!draw.Instanced)
            {
                var occurrence = occurrences.GetValueOrDefault(draw.Renderer);
                occurrences[draw.Renderer] = occurrence + 1;
                // Null when the sink refused the mesh; that draw is then not posed.
                var entry = Ensure(sink, (draw.Renderer, draw.Mesh, draw.Texture, occurrence), copy, draw.Texture, draw.JointCount > 0, draw.Blended);
                if (entry is null) continue;
                sink.Pose(entry.Id, draw.Model, draw.JointCount > 0 ? draw.Joints : null, draw.JointCount,
                    FlagsFor?.Invoke(draw.Renderer) ?? 0, draw.Temperature, draw.EmissionGain);
                tracedTypes.Add(draw.Renderer.GetType());
                // Only draws with joints are kept for holding.
                if (draw.JointCount > 0) Remember(entry, draw, camera);
                continue;
            }

            var values = draw.Info.InstanceValues;
            // Each instance takes 20 floats with its matrix 4 floats in: instance 2 reads floats
            // 44 to 59 and needs at least 60 floats.
            for (var k = 0; values is not null && k < draw.Instances && (k + 1) * InstanceFloatsEach <= values.Length && instancesPosed < MaxInstancesPosed; k++)
            {
                var offset = k * InstanceFloatsEach + 4;
                // An instance whose matrix ends in zero is skipped.
                if (values[offset + 15] == 0) continue;
                // Instances are keyed by their slot index, so instance k keeps one entry across
                // frames.
                var entry = Ensure(sink, (draw.Renderer, draw.Mesh, draw.Texture, k), copy, draw.Texture, false, false);
                if (entry is null) continue;
                Array.Copy(values, offset, instanceMatrix, 0, 16);
                // Instances are posed without joints or flags, but with their draw's glow.
                sink.Pose(entry.Id, instanceMatrix, null, 0, 0, draw.Temperature, draw.EmissionGain);
                instancesPosed++;
                tracedTypes.Add(draw.Renderer.GetType());
            }
        }

        collectFrame++;

        gone.Clear();
        foreach (var (key, entry) in entries)
        {
            if (entry.Seen)
            {
                // Drawn again, so any hold ends and a later hold starts its countdown afresh.
                entry.Held = false;
                entry.ChunkSeen = false;
                continue;
            }
            // Marked undrawn so that the next draw of this entry fires AnimatableStarted.
            entry.Drawn = false;
            if (entry.LastJointCount > 0 && entry.Sent is not null)
            {
                // A hold starting at collect 100 lasts through collect 280 and the entry is
                // dropped at 281, unless a chunk remesh shortens it.
                if (!entry.Held)
                {
                    entry.Held = true;
                    entry.ChunkSeen = false;
                    entry.HeldUntil = collectFrame + HeldAtMostFrames;
                }
                if (collectFrame <= entry.HeldUntil)
                {
                    // Carried where it was, relative to this frame's camera.
                    entry.LastModel[12] = (float)(entry.WorldX - camera.X);
                    entry.LastModel[13] = (float)(entry.WorldY - camera.Y);
                    entry.LastModel[14] = (float)(entry.WorldZ - camera.Z);
                    sink.Pose(entry.Id, entry.LastModel, entry.LastJoints, entry.LastJointCount, 0, 0f, 0f);
                    continue;
                }
            }
            // Meshes without joints, never sent, or past their hold are dropped this frame.
            gone.Add(key);
        }
        foreach (var key in gone)
        {
            if (!entries.Remove(key, out var left)) continue;
            // The sink is told to forget only ids it was actually sent a mesh for.
            if (left.Sent is not null) sink.Forget(left.Id);
        }
    }

    /// <summary>
    /// The colour temperature and emission gain of a glow: a glow whose alpha is the
    /// level itself is a hot material, anything else a plain emitter.
    /// </summary>
    internal static (float Temperature, float Gain) GlowOf(float[] glow, float level)
    {
        // Level 255 gives 1; an alpha within 0.02 of the fraction marks a hot material, with
        // temperature and no gain.
        var fraction = Math.Clamp(level / 255f, 0f, 1f);
        if (MathF.Abs(glow[3] - fraction) < 0.02f) return (TemperatureOf(glow), 0f);
        return (0f, 1f + GlowGainAtFullLevel * fraction);
    }

    internal static float TemperatureOf(float[] glow)
    {
        // Checks blue, then green, then red: glow (1, 0.5, 0) gives 900 + 100 = 1000, red 0.5
        // alone gives 700, nothing positive gives 0.
        if (glow[2] > 0) return 1100f + 200f * Math.Min(1f, glow[2]);
        if (glow[1] > 0) return 900f + 200f * Math.Min(1f, glow[1]);
        // Written as a negated comparison so that NaN also yields zero.
        if (!(glow[0] > 0)) return 0f;
        return 500f + 400f * Math.Min(1f, glow[0]);
    }

    private static void Remember(Entry entry, RecordedDraw draw, Vintagestory.API.MathTools.Vec3d camera)
    {
        Array.Copy(draw.Model, entry.LastModel, 16);
        if (entry.LastJoints.Length < draw.JointCount * 16) entry.LastJoints = new float[draw.JointCount * 16];
        Array.Copy(draw.Joints, entry.LastJoints, draw.JointCount * 16);
        entry.LastJointCount = draw.JointCount;
        // The world position is the model translation plus the camera, and Collect subtracts the
        // next camera to carry the entity.
        entry.WorldX = draw.Model[12] + camera.X;
        entry.WorldY = draw.Model[13] + camera.Y;
        entry.WorldZ = draw.Model[14] + camera.Z;
        entry.Held = false;
    }

    // A chunk remeshed under a held entity shortens how long it is held.
    private void OnChunkMeshes(int originX, int originY, int originZ, int dimension, bool edge, ushort[] rainHeights, ReadOnlySpan<RtxChunkPart> parts)
    {
        // Only held entries not yet shortened are checked, so each hold is shortened at most once.
        foreach (var entry in entries.Values)
        {
            if (!entry.Held || entry.ChunkSeen) continue;
            // Nudged up before flooring, so 63.9995 counts as block 64 and falls in the chunk
            // starting at 64.
            var dx = Math.Floor(entry.WorldX + 0.001) - originX;
            if (dx < 0 || dx >= ChunkSize) continue;
            var dy = Math.Floor(entry.WorldY + 0.001) - originY;
            if (dy < 0 || dy >= ChunkSize) continue;
            var dz = Math.Floor(entry.WorldZ + 0.001) - originZ;
            if (dz < 0 || dz >= ChunkSize) continue;
            entry.ChunkSeen = true;
            // Never extends a hold; it only brings the end within 30 collects.
            entry.HeldUntil = Math.Min(entry.HeldUntil, collectFrame + HeldAfterChunkFrames);
        }
    }

    private Entry? Ensure(IPoseSink sink, (object Renderer, Vintagestory.API.Client.MeshRef Mesh, int Texture, int Occurrence) key,
        Vintagestory.API.Client.MeshData mesh, int texture, bool withJoints, bool blended = false)
    {
        // A new entry has no Sent mesh, so it is sent below on its first use.
        if (!entries.TryGetValue(key, out var entry))
            entries[key] = entry = new Entry { Id = -12094627905536L - nextId++ };

        // Fires on an entry's first draw and on every draw after a Collect in which it went
        // undrawn.
        if (!entry.Drawn
            && key.Renderer is Vintagestory.API.Common.AnimatableRenderer started
            && AnimatablePosition?.GetValue(started) is Vintagestory.API.MathTools.Vec3d startedAt)
        {
            var y = (int)Math.Floor(startedAt.Y);
            AnimatableStarted?.Invoke(new Vintagestory.API.MathTools.BlockPos((int)Math.Floor(startedAt.X), y % 32768, (int)Math.Floor(startedAt.Z), y / 32768));
        }
        entry.Drawn = true;
        entry.Seen = true;

        // The same copy already sent needs no resend; a re-upload makes a new copy, which is sent
        // again.
        if (entry.Sent == mesh) return entry;

        // The copy is edited in place and shared through MeshInfo, so these changes hold for every
        // entry that sends it.
        mesh.TextureIds = [texture];
        // One texture index per four vertices, at least one.
        if (mesh.TextureIndices is null || mesh.TextureIndices.Length < Math.Max(1, mesh.VerticesCount / 4))
            mesh.TextureIndices = new byte[Math.Max(1, mesh.VerticesCount / 4)];

        // Only a copy with no render passes yet is marked, so all its faces become transparent
        // once.
        if (blended && mesh.RenderPassCount == 0 && mesh.VerticesPerFace > 0)
        {
            var faces = mesh.VerticesCount / mesh.VerticesPerFace;
            mesh.RenderPassesAndExtraBits = new short[faces];
            Array.Fill(mesh.RenderPassesAndExtraBits, (short)Vintagestory.API.Client.EnumChunkRenderPass.Transparent);
            mesh.RenderPassCount = faces;
        }

        if (key.Renderer is Vintagestory.API.Common.AnimatableRenderer reservoirRenderer
            && AnimatablePosition?.GetValue(reservoirRenderer) is Vintagestory.API.MathTools.Vec3d reservoirAt)
        {
            var y = (int)Math.Floor(reservoirAt.Y);
            var block = new Vintagestory.API.MathTools.BlockPos((int)Math.Floor(reservoirAt.X), y % 32768, (int)Math.Floor(reservoirAt.Z), y / 32768);
            // The block's code path must be wanted by ReservoirLiquid and Apply, given the vertex
            // positions, must report more than zero; only the first such case is logged.
            if (ReservoirLiquid.Wanted(api.World.BlockAccessor.GetBlock(block)?.Code?.Path)
                && ReservoirLiquid.Apply(mesh.xyz, mesh.VerticesCount) > 0
                && !reservoirLogged)
            {
                reservoirLogged = true;
                api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
                    $"{LogPrefix}Reservoir: the mixer's liquid at {block.X},{block.Y},{block.Z} set 1/256 of a block behind its glass, where it no longer meets it."));
            }
        }

        if (key.Renderer is Vintagestory.API.Common.AnimatableRenderer lanternRenderer
            && AnimatablePosition?.GetValue(lanternRenderer) is Vintagestory.API.MathTools.Vec3d lanternAt
            && lanternsJudged.TryAdd(mesh, Judged))
        {
            var y = (int)Math.Floor(lanternAt.Y);
            var block = new Vintagestory.API.MathTools.BlockPos((int)Math.Floor(lanternAt.X), y % 32768, (int)Math.Floor(lanternAt.Z), y / 32768);
            if (api.World.BlockAccessor.GetBlock(block) is BlockLantern) TreatLantern(mesh, block, texture, blended);
        }

        // A refused mesh leaves Sent as it was, so the next draw tries to send it again.
        if (!sink.SendMesh(entry.Id, mesh, withJoints)) return null;
        entry.Sent = mesh;
        return entry;
    }

    /// <summary>
    /// A lantern a mod draws as an animated block: its glass and its flame are
    /// marked the way a placed lantern's are.
    /// </summary>
    private void TreatLantern(Vintagestory.API.Client.MeshData mesh, Vintagestory.API.MathTools.BlockPos block, int texture, bool blended)
    {
        (float X1, float Y1, float X2, float Y2)? glass = null;
        // Glass is looked for only in draws that are not blended.
        if (!blended)
        {
            // Uses the block entity's glass name when present, else quartz.
            var kind = api.World.BlockAccessor.GetBlockEntity(block) is BELantern { glass: { Length: > 0 } named } ? named : "quartz";
            var glassBlock = api.World.GetBlock(new AssetLocation("glass-" + kind));
            if (glassBlock is not null)
            {
                // The glass's material texture counts only if it is on the page this draw is
                // textured from.
                var position = OnPage(api.Tesselator.GetTextureSource(glassBlock, 0, false)["material"], texture);
                if (position is not null) glass = (position.x1, position.y1, position.x2, position.y2);
            }
        }

        // Keeps the candle texture's corner and a step of one thirty-second of its width and
        // height.
        var candlePosition = OnPage(api.BlockTextureAtlas[CandleTexture], texture);
        (float, float, float, float)? candle = candlePosition is null
            ? null
            : (candlePosition.x1, candlePosition.y1, (candlePosition.x2 - candlePosition.x1) / 32f, (candlePosition.y2 - candlePosition.y1) / 32f);

        // Returns per-face glass marks and the number of flame vertices, or null, in which case
        // nothing more is done or logged.
        var glassFaces = SwungLanterns.Apply(mesh.xyz, mesh.Uv, mesh.Flags, mesh.Indices, mesh.VerticesCount, mesh.IndicesCount,
            blended, glass, candle, out var flames);
        if (glassFaces is null) return;

        var glassCount = 0;
        // Glass faces become transparent and every other face keeps pass zero.
        var passes = new short[glassFaces.Length];
        for (var i = 0; i < glassFaces.Length; i++)
        {
            if (!glassFaces[i]) continue;
            passes[i] = (short)Vintagestory.API.Client.EnumChunkRenderPass.Transparent;
            glassCount++;
        }
        // Passes are replaced only for opaque draws with at least one glass face; blended ones
        // already carry theirs.
        if (!blended && glassCount > 0)
        {
            mesh.RenderPassesAndExtraBits = passes;
            mesh.RenderPassCount = passes.Length;
        }

        if (lanternLogged) return;
        lanternLogged = true;
        api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
            $"{LogPrefix}Lanterns: a lantern drawn as an animated block (a mod swings it) at {block.X},{block.Y},{block.Z}, traced as a placed one: {glassCount} faces of glass, {flames} flame vertices on the lantern texel."));
    }

    /// <summary>The position if it lies on the given block atlas page, else null.</summary>
    private Vintagestory.API.Client.TextureAtlasPosition? OnPage(Vintagestory.API.Client.TextureAtlasPosition? position, int texture)
    {
        var pages = api.BlockTextureAtlas.AtlasTextures;
        // Rejects null, empty or inverted rectangles (NaN included), an out-of-range page number,
        // or a page other than the draw's texture.
        if (position is null || !(position.x2 > position.x1) || !(position.y2 > position.y1)
            || position.atlasNumber < 0 || position.atlasNumber >= pages.Count
            || pages[position.atlasNumber].TextureId != texture) return null;
        return position;
    }

    public void Stop()
    {
        // Entries are dropped without Forget, and the draw pool is emptied.
        entries.Clear();
        drawCount = 0;
    }

    private ProgramState State(ShaderProgramBase program)
    {
        if (!programs.TryGetValue(program, out var state)) programs[program] = state = new ProgramState();
        return state;
    }

    private float[] Slot(ShaderProgramBase program, string name, int length)
    {
        var uniforms = State(program).Uniforms;
        // A new array replaces the slot whenever the length differs, so values of another length
        // are never mixed in.
        if (!uniforms.TryGetValue(name, out var slot) || slot.Length != length)
            uniforms[name] = slot = new float[Math.Max(1, length)];
        return slot;
    }

    /// <summary>The atlas a texture is a page of ("block", "entity" or "item"), or null.</summary>
    private string? AtlasPage(int textureId)
    {
        // Pages are recounted on every call, but the id map is rebuilt only when the total
        // changes.
        var count = api.BlockTextureAtlas.AtlasTextures.Count + api.EntityTextureAtlas.AtlasTextures.Count + api.ItemTextureAtlas.AtlasTextures.Count;
        if (count != atlasPagesSeen)
        {
            atlasPagesSeen = count;
            atlasPages.Clear();
            foreach (var (atlas, kind) in new (Vintagestory.API.Client.ITextureAtlasAPI, string)[]
                     {
                         (api.BlockTextureAtlas, "block"),
                         (api.EntityTextureAtlas, "entity"),
                         (api.ItemTextureAtlas, "item")
                     })
            {
                // Entity pages are added after block pages and item pages last, so if an id
                // repeats, the later atlas wins.
                foreach (var page in atlas.AtlasTextures) atlasPages[page.TextureId] = kind;
            }
        }
        return atlasPages.GetValueOrDefault(textureId);
    }

    private void MaybeSummarise()
    {
        var now = Stopwatch.GetTimestamp();
        var seconds = (double)(now - windowStart) / Stopwatch.Frequency;
        // Waits for a full window with at least one frame, which also keeps the divisions below
        // off zero.
        if (seconds < SummarySeconds || frames == 0) return;

        var summary = new StringBuilder();
        summary.Append(CultureInfo.InvariantCulture,
            $"{LogPrefix}Recorder, last {seconds:0} s: {frames} frames, {ticks * 1000d / Stopwatch.Frequency / frames:0.000} ms a frame recording, {(double)uniformsSet / frames:0} uniforms a frame. By stage, renderer, program: draws a frame (instances), mesh known, model matrix, texture atlas/own/none, joints, into a framebuffer of its own:");
        // Rows are sorted by draws, most first, with counts averaged over the window's frames.
        foreach (var ((rowStage, renderer, program), tally) in window.OrderByDescending(entry => entry.Value.Draws))
        {
            double frameCount = frames;
            summary.Append(CultureInfo.InvariantCulture,
                $" | {rowStage} {renderer} {program}: {tally.Draws / frameCount:0.##} ({tally.Instances / frameCount:0.##}), {Share(tally.MeshKnown, tally.Draws)}, {Share(tally.WithMatrix, tally.Draws)}, {Share(tally.InAtlas, tally.Draws)}/{Share(tally.OtherTexture, tally.Draws)}/{Share(tally.NoTexture, tally.Draws)}, {Share(tally.Joints, tally.Draws)}, {Share(tally.Offscreen, tally.Draws)}");
        }
        api.Logger.Notification(summary.ToString());

        // Every window statistic resets, but announced and the program name logs stay, so
        // first-draw notices are not repeated.
        window.Clear();
        frames = 0;
        ticks = 0;
        uniformsSet = 0;
        windowStart = now;
    }

    private static string Share(long part, long whole)
        => whole == 0 ? "-" : string.Create(CultureInfo.InvariantCulture, $"{100d * part / whole:0}%");

    // What each shader program was last given, by uniform name and texture unit.
    private sealed class ProgramState
    {
        /// <summary>
        /// Set once the program's uniform names have been logged.
        /// </summary>
        public bool NamesLogged;
        public readonly Dictionary<string, float[]> Uniforms = new(StringComparer.Ordinal);
        public readonly Dictionary<int, int> TextureByUnit = [];
    }

    /// <summary>A mesh uploaded as lines, as point pairs.</summary>
    private sealed class LineMesh
    {
        public byte[]? Rgba;
        /// <summary>
        /// Equal to the length of Indices as built by LinesOf; a pair takes two entries.
        /// </summary>
        public int IndexCount;
        public float[] Xyz = [];
        public int[] Indices = [];
    }

    /// <summary>Takes the line meshes uploaded before the recorder is installed.</summary>
    private sealed class EarlyLines : IDrawTarget
    {
        /// <summary>
        /// The wrapper that stands for this watcher in RtxRecorder.Sink, compared when stopping.
        /// </summary>
        public object? Sink;

        /// <summary>
        /// Weakly keyed, and a re-upload of the same MeshRef replaces its lines.
        /// </summary>
        public readonly ConditionalWeakTable<Vintagestory.API.Client.MeshRef, LineMesh> Meshes = new();

        public void MeshData(Vintagestory.API.Client.MeshRef mesh, Vintagestory.API.Client.MeshData data, bool update)
        {
            // Ignores anything but line uploads that carry points.
            if (mesh is null || data is null || !IsLines(data) || data.xyz is not { Length: > 0 }) return;
            try
            {
                var lineMesh = LinesOf(data);
                if (lineMesh is not null) Meshes.AddOrUpdate(mesh, lineMesh);
            }
            catch (Exception)
            {
                // Watching early never gets in the way of an upload.
            }
        }

        public void Renderer(Vintagestory.API.Client.IRenderer renderer, string profilingName, Vintagestory.API.Client.EnumRenderStage stage) { }
        public void Use(ShaderProgramBase program) { }
        public void Stop(ShaderProgramBase program) { }
        public void Uniform(ShaderProgramBase program, string name, float x, float y, float z, float w, int components) { }
        public void Uniforms(ShaderProgramBase program, string name, float[] values, int floats) { }
        public void Texture(ShaderProgramBase program, string sampler, int textureId, int unit) { }
        public void Draw(Vintagestory.API.Client.MeshRef mesh, int instances, int[] starts, int[] sizes, int groups) { }
        public void LineWidth(float width) { }
    }

    private sealed class MeshInfo
    {
        /// <summary>
        /// Null when not tracing or when the upload was incomplete; Record then skips draws of the
        /// mesh.
        /// </summary>
        public Vintagestory.API.Client.MeshData? Copy;
        public LineMesh? Lines;
        /// <summary>
        /// The per-instance floats as last uploaded, 20 per instance.
        /// </summary>
        public float[]? InstanceValues;
        public int Vertices;
        public int Indices;
        public bool HasUv;
        /// <summary>
        /// The instanced float count; nonzero marks the mesh as instanced in the tallies.
        /// </summary>
        public int InstanceFloats;
        public int Updates;
    }

    /// <summary>The running count of draws by stage, renderer and program, for the log.</summary>
    private sealed class Tally
    {
        public long Draws, Instances, MeshKnown, WithMatrix, InAtlas, OtherTexture, NoTexture, Joints;
        public long Offscreen;
    }

    /// <summary>
    /// Pooled: every field is written again when the slot is reused.
    /// </summary>
    private sealed class RecordedDraw
    {
        public object Renderer = null!;
        public Vintagestory.API.Client.MeshRef Mesh = null!;
        public MeshInfo Info = null!;
        public int Texture;
        public int JointCount;
        public int Instances;
        public bool Instanced;
        public float Temperature;
        public float EmissionGain;
        public bool Blended;
        /// <summary>
        /// Fixed at 16 floats and left untouched for instanced draws.
        /// </summary>
        public readonly float[] Model = new float[16];
        public float[] Joints = [];
    }

    /// <summary>
    /// Where one mesh sits, kept across the frames it is not drawn so that an
    /// animated one can be carried at the pose it was last drawn at.
    /// </summary>
    private sealed class Entry
    {
        /// <summary>
        /// The id the sink knows this entry by, in SendMesh, Pose and Forget.
        /// </summary>
        public long Id;
        /// <summary>
        /// The exact copy last sent, compared by reference to decide whether to send again.
        /// </summary>
        public Vintagestory.API.Client.MeshData? Sent;
        /// <summary>
        /// Seen is reset at each Collect and set by Ensure, while Drawn lasts into the next collect
        /// and drives AnimatableStarted.
        /// </summary>
        public bool Seen;
        public bool Drawn;
        public int LastJointCount;
        public double WorldX, WorldY, WorldZ;
        public bool Held;
        /// <summary>
        /// Set once a chunk remesh has shortened the current hold, so it is not shortened again.
        /// </summary>
        public bool ChunkSeen;
        /// <summary>
        /// The last collect at which a held entry is still posed.
        /// </summary>
        public long HeldUntil;
        public readonly float[] LastModel = new float[16];
        public float[] LastJoints = [];
    }
}
