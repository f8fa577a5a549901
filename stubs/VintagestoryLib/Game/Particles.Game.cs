/*
 * Stand-in for the game engine's in-world mouse and its particles, the game stand-in's part: the
 * block under the mouse is the player's selection each frame, a
 * left click in a world breaks the block picked under the clicked point (at once, as in creative mode),
 * and the break's particles, like every kind the world's SpawnParticles is given, go into the particle
 * pools (the first of each kind logged), whose patched steps hand their buffers on.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Client.NoObf;

/// <summary>The player's clicks in the world: a left click breaks the block picked under the mouse.</summary>
public partial class SystemMouseInWorldInteractions : ClientSystem
{
    /// <summary>How far the player reaches, in blocks.</summary>
    const float PickingRange = 5;

    public SystemMouseInWorldInteractions(ClientMain game) : base(game) => game.eventApi.RegisterMouse(click =>
    {
        if (click.Down && !click.Event.Handled && click.Event.Button == EnumMouseButton.Left && Pick(click.Event.X, click.Event.Y) is { } selection) Break(selection);
    });

    public override string Name => "miw";

    /// <summary>Each frame the block under the mouse is the one the player aims at, as the game keeps it for what reads the selection.</summary>
    public override void OnBeforeFrame(float dt)
        => game.BlockSelection = game.Platform is ClientPlatformWindows platform ? Pick((int) platform.window.MousePosition.X, (int) platform.window.MousePosition.Y) : null;

    /// <summary>
    /// The first block on the ray from the camera through a window point, within reach: the mouse is
    /// free in the stand-in, so it aims where it clicks. Yaw 0 and pitch π (level) look along +Z; the ray starts at the eyes.
    /// </summary>
    BlockSelection Pick(int x, int y)
    {
        Size2i size = game.Platform.WindowSize;
        double width = Math.Max(1, size.Width), height = Math.Max(1, size.Height), tan = Math.Tan(ClientSettings.FieldOfView * GameMath.DEG2RAD / 2);
        // The point at distance 1 on the view axis, right and up of it.
        double right = (2 * x / width - 1) * tan * width / height, up = (1 - 2 * y / height) * tan;
        double yaw = game.mouseYaw, pitch = Math.PI - game.mousePitch;
        double forward = Math.Cos(pitch) - up * Math.Sin(pitch), dy = Math.Sin(pitch) + up * Math.Cos(pitch);
        double dx = forward * Math.Sin(yaw) + right * Math.Cos(yaw), dz = forward * Math.Cos(yaw) - right * Math.Sin(yaw);
        double scale = PickingRange / Math.Sqrt(dx * dx + dy * dy + dz * dz);
        Vec3d from = game.CameraPos.Clone().Add(game.player?.Entity?.LocalEyePos ?? new Vec3d());
        BlockSelection selection = null;
        EntitySelection entity = null;
        game.RayTraceForSelection(from, new Vec3d(from.X + dx * scale, from.Y + dy * scale, from.Z + dz * scale), ref selection, ref entity);
        return selection;
    }

    /// <summary>
    /// Breaks the block, then bursts its break particles: cubes that fly out and fall, white, as the
    /// stand-in's atlas keeps no colours to sample.
    /// </summary>
    void Break(BlockSelection selection)
    {
        BlockPos pos = selection.Position;
        game.OnPlayerTryDestroyBlock(selection);
        game.SpawnParticles(new SimpleParticleProperties(8, 16, -1, new Vec3d(pos.X, pos.Y, pos.Z), new Vec3d(pos.X + 1, pos.Y + 1, pos.Z + 1),
            new Vec3f(-2, 0, -2), new Vec3f(2, 3, 2), 1.5f, 1, 0.1f, 0.25f, EnumParticleModel.Cube));
    }
}

public partial class SystemRenderParticles
{
    /// <summary>
    /// Spawns as many particles as the kind draws into the opaque pass's pool of its model; a fraction is the chance of one more, so
    /// a kind of 0.3 a spawn gives one about every third spawn.
    /// </summary>
    public void Spawn(IParticlePropertiesProvider kind)
    {
        ParticlePoolQuads pool = (kind.ParticleModel == EnumParticleModel.Cube ? cubePools : quadPools)[0];
        float quantity = kind.Quantity;
        for (int i = (int) quantity + (Random.Shared.NextSingle() < quantity % 1 ? 1 : 0); i > 0; i--)
        {
            var particle = new ParticleSimple(kind, game.api);
            pool.Spawn(particle);
            if (kindsSpawned.Add(kind.GetType())) game.Logger.Debug("First particle of kind {0} spawned at {1}", kind.GetType().Name, particle.Position);
        }
    }

    /// <summary>The classes of kind spawned so far: the first particle of each is logged, so the log tells what reached the pools, and where.</summary>
    readonly HashSet<Type> kindsSpawned = [];
}

/// <summary>One particle, its values drawn from its kind: it flies, falls by its share of gravity and writes itself as one instance.</summary>
public partial class ParticleSimple : ParticleBase
{
    /// <summary>Full gravity, in blocks per second squared.</summary>
    const float Gravity = 9.81f;
    readonly Vec3f velocity;
    readonly float gravityEffect, size;
    readonly int color;

    /// <summary>The colour is drawn first, as a kind may draw the rest by it.</summary>
    public ParticleSimple(IParticlePropertiesProvider kind, ICoreClientAPI capi)
    {
        color = kind.GetRgbaColor(capi);
        Position.Set(kind.Pos);
        velocity = kind.GetVelocity(Position);
        (gravityEffect, size, LifeLength) = (kind.GravityEffect, kind.Size, kind.LifeLength);
    }

    public override void TickFixedStep(float dt, IWorldAccessor world)
    {
        velocity.Y -= Gravity * gravityEffect * dt;
        (prevPosDeltaX, prevPosDeltaY, prevPosDeltaZ) = (velocity.X * dt, velocity.Y * dt, velocity.Z * dt);
        Position.Add(prevPosDeltaX, prevPosDeltaY, prevPosDeltaZ);
        SecondsAlive += dt;
    }

    /// <summary>Four floats (the position from the camera, the size), twelve bytes (the colour, then light and glow left dark) and a flag.</summary>
    public override void UpdateBuffers(MeshData buffer, Vec3d cameraPos, ref int posPosition, ref int rgbaPosition, ref int flagPosition)
    {
        float[] floats = Room(ref (buffer.CustomFloats ??= new()).Values, posPosition + 4);
        floats[posPosition++] = (float) (Position.X - cameraPos.X);
        floats[posPosition++] = (float) (Position.Y - cameraPos.Y);
        floats[posPosition++] = (float) (Position.Z - cameraPos.Z);
        floats[posPosition++] = size;
        byte[] bytes = Room(ref (buffer.CustomBytes ??= new()).Values, rgbaPosition + 12);
        BitConverter.TryWriteBytes(bytes.AsSpan(rgbaPosition, 4), color);
        Array.Clear(bytes, rgbaPosition + 4, 8);
        rgbaPosition += 12;
        Room(ref buffer.Flags, flagPosition + 1)[flagPosition++] = 0;
        buffer.CustomFloats.Count = posPosition;
        buffer.CustomBytes.Count = rgbaPosition;
    }

    /// <summary>The array, grown to hold at least <paramref name="length"/> values.</summary>
    static T[] Room<T>(ref T[] values, int length)
    {
        if (values == null || values.Length < length) Array.Resize(ref values, Math.Max(length, (values?.Length ?? 0) * 2));
        return values;
    }
}
