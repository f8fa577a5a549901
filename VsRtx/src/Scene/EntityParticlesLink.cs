/*
 * Mirrors the game's entity particles (insects and fish) into the native live scene once a frame,
 * from a renderer registered at AfterFinalComposition. Each frame it reads three private fields of
 * EntityParticleSystem by reflection and takes the buffer at the read index. It repacks that
 * buffer into reused arrays and hands it to LiveNative.SetParticles along with the camera position
 * the buffer was filled for. When the game's own drawing for the system is replaced, it also
 * advances the system itself. A field-layout mismatch or any exception stops the link for good. An
 * empty buffer sends one empty batch and then nothing until particles return.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using VsRtx.Engine;

namespace VsRtx.Scene;

// The insects and fish of the game's entity particle system, in the ray traced
// picture. The game's own particle buffers are read at a render stage, and the
// packed particles go down to the live layer once a frame.
internal sealed unsafe class EntityParticlesLink : IRenderer, IDisposable
{
    const string LogPrefix = "[vspt] ";

    // The game's layout: ten floats and eight bytes a particle. What is sent:
    // four floats (the position and the mean of the three sizes) and twelve
    // bytes, the game's eight at the end.
    const int GameFloats = 10, GameBytes = 8;
    /// <summary>
    /// Repack never writes the first four bytes of each 12-byte sent record, so they keep the zero
    /// the allocation gave them.
    /// </summary>
    const int SentFloats = 4, SentBytes = 12;

    // EntityParticleSystem's own backing fields: the buffers it fills with the
    // particles, the index of the one to read, and the camera position each
    // buffer was filled for.
    static readonly FieldInfo BuffersField =
        typeof(EntityParticleSystem).GetField("updateBuffers",
            BindingFlags.Instance | BindingFlags.NonPublic)!;
    /// <summary>
    /// GetField returns null if a field is renamed. The null-forgiving operators only quiet the
    /// compiler, and the constructor tests all three before registering.
    /// </summary>
    static readonly FieldInfo ReadPositionField =
        typeof(EntityParticleSystem).GetField("readPosition",
            BindingFlags.Instance | BindingFlags.NonPublic)!;
    static readonly FieldInfo CameraField =
        typeof(EntityParticleSystem).GetField("cameraPos",
            BindingFlags.Instance | BindingFlags.NonPublic)!;

    readonly ICoreClientAPI api;
    readonly Func<nint> live;
    /// <summary>
    /// Stop sets this to null. Together with stopped, that makes every later OnRenderFrame return
    /// at once.
    /// </summary>
    EntityParticleSystem? system;
    /// <summary>
    /// sent records whether the native side holds a non-empty batch from this link, so Clear makes
    /// its empty call only once. The two logged flags limit each message to a single log entry.
    /// </summary>
    bool sent, stopped, firstLogged, fieldsMissingLogged;
    /// <summary>
    /// Tracing is on unless either environment variable is exactly "0". When it is off, particles
    /// are still advanced where needed, but nothing is sent.
    /// </summary>
    readonly bool trace = Environment.GetEnvironmentVariable("VS_RTX_LIVE_ENTITY_PARTICLES") != "0"
        && Environment.GetEnvironmentVariable("VS_RTX_LIVE_PARTICLES") != "0";

    // One packed frame, kept across frames: a steady fish school should not
    // be two fresh allocations a frame.
    float[] positionScale = Array.Empty<float>();
    byte[] bytes = Array.Empty<byte>();

    /// <summary>
    /// The name passed to RendererMode when asking how the game's own renderer for this system is
    /// handled.
    /// </summary>
    const string RendererName = "Opaque-reeps-op";

    public EntityParticlesLink(ICoreClientAPI api, Func<nint> live)
    {
        this.api = api;
        this.live = live;
        // A null ModLoader leaves system null, and the check below turns that into a stopped link.
        system = api.ModLoader?.GetModSystem<EntityParticleSystem>(true);

        if (system == null || BuffersField == null || ReadPositionField == null ||
            CameraField == null)
        {
            // No particle system, or its internals moved: no insects or fish
            // to trace.
            stopped = true;
            api.Logger.Notification(
                $"[vspt] No entity particle system of the shape this game version was expected to " +
                $"have, so insects and fish are not ray traced.");
            return;
        }

        // The renderer is registered only when everything was found. Stop unregisters it from this
        // same stage.
        api.Event.RegisterRenderer(this, EnumRenderStage.AfterFinalComposition, "vsrtx-entity-particles");
    }

    public double RenderOrder => 0.995;
    public int RenderRange => 0;

    // The particles sent last frame.
    public int Count { get; private set; }

    public void Stop()
    {
        // Repeated calls do nothing. A link stopped in the constructor was never registered, so
        // Stop never unregisters it.
        if (stopped)
        {
            return;
        }

        stopped = true;
        api.Event.UnregisterRenderer(this, EnumRenderStage.AfterFinalComposition);
        system = null;
    }

    public void Dispose() => Stop();

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (stopped || system == null)
        {
            return;
        }

        try
        {
            Frame(deltaTime);
        }
        catch (Exception exception)
        {
            // Any exception ends the link, rather than failing and logging on every frame.
            Stop();
            api.Logger.Warning(
                $"[vspt] No entity particles in the ray traced view from here on: {exception}");
        }
    }

    void Frame(float deltaTime)
    {
        EntityPlayer? player = api.World.Player?.Entity;
        if (player == null)
        {
            return;
        }

        // Where the game's own renderer for the system is replaced, the
        // particles are advanced here instead.
        Vec3d camera = player.CameraPos ?? player.Pos.XYZ;
        if (VanillaLeftOut())
        {
            // The system is advanced before the live and trace checks, so particles keep moving
            // even while nothing is sent.
            system.OnNewFrame(deltaTime, camera);
        }

        nint handle = live();
        if (handle == 0 || !trace)
        {
            return;
        }

        // The game's buffers, the index of the one to read, and the camera
        // positions; anything else means a changed layout.
        if (BuffersField.GetValue(system) is not MeshData[] buffers ||
            ReadPositionField.GetValue(system) is not int read ||
            CameraField.GetValue(system) is not Vec3d[] cameras ||
            (uint)read >= (uint)buffers.Length ||
            (uint)read >= (uint)cameras.Length)
        {
            if (!fieldsMissingLogged)
            {
                fieldsMissingLogged = true;
                api.Logger.Warning(
                    "[vspt] The entity particle system does not hold its buffers where this " +
                    "game version was expected to, so insects and fish are not ray traced.");
            }

            Stop();
            return;
        }

        MeshData data = buffers[read];
        int count = data.VerticesCount;
        float[]? floats = data.CustomFloats?.Values;
        byte[]? colours = data.CustomBytes?.Values;
        int[]? flags = data.Flags;
        // A buffer too short for count particles is handled like an empty one, with Clear rather
        // than an out-of-range read.
        if (count <= 0 || floats == null || colours == null || flags == null ||
            floats.Length < count * GameFloats || colours.Length < count * GameBytes ||
            flags.Length < count)
        {
            Clear(handle);
            return;
        }

        Repack(floats, colours, count);

        // The camera position the buffer was filled for, in doubles.
        Vec3d origin = cameras[read];
        // The three doubles live on the stack and are valid only during the SetParticles call.
        double* atCamera = stackalloc double[3];
        atCamera[0] = origin.X;
        atCamera[1] = origin.Y;
        atCamera[2] = origin.Z;
        // All three arrays are pinned only for the call. flags is the game's own array, passed
        // without copying.
        fixed (float* packedFloats = positionScale)
        fixed (byte* packedColour = bytes)
        fixed (int* packedFlags = flags)
        {
            LiveNative.SetParticles(handle, 7, 1, count,
                atCamera, packedFloats, packedColour, packedFlags, null, 0.0f);
        }

        sent = true;
        Count = count;
        if (!firstLogged)
        {
            firstLogged = true;
            api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
                $"{LogPrefix}Entity particles traced: {count} insects or fish in the first frame that had any."));
        }
    }

    // Whether the game's own renderer for the system is replaced.
    bool VanillaLeftOut() =>
        RtxWorldDraws.Skip && system != null &&
        RtxWorldDraws.RendererMode?.Invoke(system, RendererName,
            EnumRenderStage.Opaque) == RtxRendererMode.Replace;

    // Game layout to the sent one: the three sizes folded to their mean,
    // beside the game's own eight bytes.
    void Repack(float[] floats, byte[] colours, int count)
    {
        // The arrays only grow, and bytes always grows together with positionScale. For example,
        // 100 particles followed by 40 reuse the 400-float and 1200-byte arrays. Entries past
        // count keep whatever was there before.
        if (positionScale.Length < count * SentFloats)
        {
            positionScale = new float[count * SentFloats];
            bytes = new byte[count * SentBytes];
        }

        for (int i = 0; i < count; i++)
        {
            int from = i * GameFloats;
            int to = i * SentFloats;
            positionScale[to] = floats[from];
            positionScale[to + 1] = floats[from + 1];
            positionScale[to + 2] = floats[from + 2];
            // Sizes 0.3, 0.6 and 0.9 give a scale of 0.6.
            positionScale[to + 3] =
                (floats[from + 3] + floats[from + 4] + floats[from + 5]) * (1f / 3f);

            int colourFrom = i * GameBytes;
            // The offset of 4 places particle 2's eight bytes at 28 to 35 of the sent array.
            int colourTo = i * SentBytes + 4;
            for (int j = 0; j < GameBytes; j++)
            {
                bytes[colourTo + j] = colours[colourFrom + j];
            }
        }
    }

    void Clear(nint handle)
    {
        Count = 0;
        // Only a frame after one that sent particles needs an empty batch. A run of empty frames
        // makes no native calls.
        if (!sent)
        {
            return;
        }

        LiveNative.SetParticles(handle, 7, 1, 0, null, null, null, null, null, 0.0f);
        sent = false;
    }
}
