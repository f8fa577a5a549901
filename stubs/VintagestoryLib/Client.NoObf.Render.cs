/*
 * Stand-in for the game engine's client rendering helpers (Vintagestory.Client.NoObf): particle
 * pools, shader programs with their uniform setters, the joint UBO, the OIT layers, the texture
 * atlases and the item renderer. Patch.cs edits the pools, setters and item renderer, so those
 * keep the shapes it checks.
 */
using OpenTK.Graphics.OpenGL;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Client.NoObf;

/// <summary>A pool of quad or cube particles, stepped each frame into one instanced mesh.</summary>
public partial class ParticlePoolQuads
{
    readonly ClientMain game;
    readonly List<ParticleBase> particles = new();
    int poolSize;
    ParticlePhysics partPhysics = new();
    EnumParticleModel ModelType;
    internal MeshData updateBuffer = new();
    internal MeshData[] updateBuffers = [new(), new()];
    internal float[][] offThreadVelocities = new float[2][];
    internal int readPosition;
    internal float offThreadUpdateTime, uploadedStep;
    internal float[] uploadedVelocities;
    internal float currentGamespeed = 1;
    public MeshRef modelRef;
    public int QuantityAlive;

    public ParticlePoolQuads(ClientMain game, int poolSize, EnumParticleModel model)
    {
        this.game = game;
        this.poolSize = poolSize;
        ModelType = model;
        modelRef = game.Platform.UploadMesh(updateBuffer);
    }

    public void Spawn(ParticleBase particle)
    {
        if (particles.Count < poolSize) particles.Add(particle);
    }

    /// <summary>Steps every live particle, writes their vertex data and uploads it; returns how many live.</summary>
    public int OnNewFrame(float dt, Vec3d cameraPos)
    {
        dt *= currentGamespeed;
        int posPosition = 0, rgbaPosition = 0, flagPosition = 0;
        particles.RemoveAll(p => p.SecondsAlive >= p.LifeLength);
        updateBuffer.xyz = new float[particles.Count * 4];
        for (int i = 0; i < particles.Count; i++)
        {
            ParticleBase particle = particles[i];
            particle.TickFixedStep(dt, null);
            particle.UpdateBuffers(updateBuffer, cameraPos, ref posPosition, ref rgbaPosition, ref flagPosition);
        }
        updateBuffer.VerticesCount = QuantityAlive = particles.Count;
        game.Platform.UpdateMesh(modelRef, updateBuffer);
        return QuantityAlive;
    }

    /// <summary>Uploads the buffer the particle thread finished last, with its velocities and step.</summary>
    public void ProcessParticlesFromOffThread(float dt, Vec3d cameraPos)
    {
        float updateTime = offThreadUpdateTime;
        MeshData buffer = updateBuffers[readPosition];
        float[] velocities = offThreadVelocities[readPosition];
        QuantityAlive = buffer.VerticesCount;
        game.Platform.UpdateMesh(modelRef, buffer);
        uploadedVelocities = velocities;
        uploadedStep = updateTime + dt;
    }
}

/// <summary>Steps the particle pools and draws them instanced.</summary>
public partial class SystemRenderParticles : ClientSystem
{
    internal readonly ParticlePoolQuads[] quadPools, cubePools;

    public SystemRenderParticles(ClientMain game) : base(game)
    {
        quadPools = [new(game, 5000, EnumParticleModel.Quad), new(game, 5000, EnumParticleModel.Quad)];
        cubePools = [new(game, 5000, EnumParticleModel.Cube), new(game, 5000, EnumParticleModel.Cube)];
        game.eventManager.RegisterRenderer(dt => { Step(0, dt); Render(0, dt); }, EnumRenderStage.Opaque, "particles-opaque", 0.5);
        game.eventManager.RegisterRenderer(dt => { Step(1, dt); Render(1, dt); }, EnumRenderStage.OIT, "particles-oit", 0.5);
    }

    public override string Name => "rep";

    void Step(int pass, float dt)
    {
        quadPools[pass].OnNewFrame(dt, game.CameraPos);
        cubePools[pass].OnNewFrame(dt, game.CameraPos);
    }

    public void Render(int pass, float dt)
    {
        ParticlePoolQuads quads = quadPools[pass], cubes = cubePools[pass];
        game.Platform.RenderMeshInstanced(quads.modelRef, quads.QuantityAlive);
        game.Platform.RenderMeshInstanced(cubes.modelRef, cubes.QuantityAlive);
    }
}

/// <summary>A linked shader program and its uniform locations by name.</summary>
public partial class ShaderProgramBase
{
    public static ShaderProgramBase CurrentShaderProgram;
    public int ProgramId;
    public string PassName;
    public Dictionary<string, int> uniformLocations = new();

    public void Use()
    {
        CurrentShaderProgram?.Stop();
        GL.UseProgram(ProgramId);
        CurrentShaderProgram = this;
    }

    public void Stop()
    {
        GL.UseProgram(0);
        CurrentShaderProgram = null;
    }

    public void Uniform(string uniformName, float value) => GL.Uniform1(uniformLocations[uniformName], value);
    public void Uniform(string uniformName, int value) => GL.Uniform1(uniformLocations[uniformName], value);
    public void Uniform(string uniformName, int count, float[] value) => GL.Uniform1(uniformLocations[uniformName], count, value);
    public void Uniform(string uniformName, Vec2f value) => GL.Uniform2(uniformLocations[uniformName], value.X, value.Y);
    public void Uniform(string uniformName, Vec2i value) => GL.Uniform2(uniformLocations[uniformName], value.X, value.Y);
    public void Uniform(string uniformName, float x, float y) => GL.Uniform2(uniformLocations[uniformName], x, y);
    public void Uniform(string uniformName, Vec3f value) => GL.Uniform3(uniformLocations[uniformName], value.X, value.Y, value.Z);
    public void Uniform(string uniformName, Vec3i value) => GL.Uniform3(uniformLocations[uniformName], value.X, value.Y, value.Z);
    public void Uniform(string uniformName, float x, float y, float z) => GL.Uniform3(uniformLocations[uniformName], x, y, z);
    public void Uniform(string uniformName, Vec4f value) => GL.Uniform4(uniformLocations[uniformName], value.X, value.Y, value.Z, value.W);
    public void Uniform(string uniformName, float x, float y, float z, float w) => GL.Uniform4(uniformLocations[uniformName], x, y, z, w);
    public void Uniforms2(string uniformName, int count, float[] values) => GL.Uniform2(uniformLocations[uniformName], count, values);
    public void Uniforms3(string uniformName, int count, float[] values) => GL.Uniform3(uniformLocations[uniformName], count, values);
    public void Uniforms4(string uniformName, int count, float[] values) => GL.Uniform4(uniformLocations[uniformName], count, values);
    public void UniformMatrix(string uniformName, float[] matrix) => GL.UniformMatrix4(uniformLocations[uniformName], 1, false, matrix);
    public void UniformMatrix(string uniformName, ref Matrix4 matrix) => GL.UniformMatrix4(uniformLocations[uniformName], false, ref matrix);
    public void UniformMatrices4x3(string uniformName, int count, float[] matrix) => GL.UniformMatrix4x3(uniformLocations[uniformName], count, false, matrix);
    public void UniformMatrices(string uniformName, int count, float[] matrix) => GL.UniformMatrix4(uniformLocations[uniformName], count, false, matrix);

    public void BindTexture2D(string samplerName, int textureId, int textureNumber)
    {
        GL.ActiveTexture(TextureUnit.Texture0 + textureNumber);
        GL.BindTexture(TextureTarget.Texture2D, textureId);
        GL.Uniform1(uniformLocations[samplerName], textureNumber);
    }

    public void BindTextureCube(string samplerName, int textureId, int textureNumber)
    {
        GL.ActiveTexture(TextureUnit.Texture0 + textureNumber);
        GL.BindTexture(TextureTarget.TextureCubeMap, textureId);
        GL.Uniform1(uniformLocations[samplerName], textureNumber);
    }
}

/// <summary>A uniform buffer, here the animation joints, kept as bytes.</summary>
public partial class UBO(int size)
{
    public readonly byte[] Data = new byte[size];

    public void Update(object data, int offset, int size)
    {
        // Only a float array is copied, into Data at the given byte offset; any other data is
        // ignored and nothing reaches a GPU buffer, unlike the engine's uniform buffer, which
        // uploads it.
        if (data is float[] floats) Buffer.BlockCopy(floats, 0, Data, offset, size);
    }
}

/// <summary>The order-independent transparency layers.</summary>
public partial class SystemRenderOITLayers(ClientMain game) : ClientSystem(game)
{
    static int accumTextureId = 1, revealTextureId = 2;
    public override string Name => "oit";
    public int[] LayerTextureIds => [accumTextureId, revealTextureId];
}

/// <summary>A texture atlas: its textures by name and where each sits.</summary>
public partial class TextureAtlasManager
{
    internal Dictionary<string, int> textureNamesDict = new();
    public readonly List<TextureAtlasPosition> Positions = new();
    public int AtlasTextureId = 1;

    public TextureAtlasPosition Get(string name) => textureNamesDict.TryGetValue(name, out var i) ? Positions[i] : null;

    public void Add(string name, TextureAtlasPosition position)
    {
        textureNamesDict[name] = Positions.Count;
        Positions.Add(position);
    }
}

/// <summary>An item stack to be drawn into an atlas slot.</summary>
public partial class AtlasRenderTask
{
    public ItemStack Stack;
    public TextureAtlasPosition TexPos;
    public int Size;
}

/// <summary>Draws item stacks into atlas slots through a framebuffer.</summary>
public partial class InventoryItemRenderer(ClientMain game)
{
    public void RenderItemStackToFrameBuffer(Size2i atlasSize, AtlasRenderTask task, DummySlot slot)
    {
        slot.Itemstack = task.Stack;
        TextureAtlasPosition pos = task.TexPos;
        float x1 = pos.x1 * atlasSize.Width;
        float y1 = pos.y1 * atlasSize.Height;
        int size = task.Size;
        FrameBufferRef fb = game.Platform.CreateFramebuffer(new LoadedTexture { TextureId = task.TexPos.atlasTextureId, Width = atlasSize.Width, Height = atlasSize.Height });
        game.Platform.CurrentFrameBuffer = fb;
        GL.Viewport((int) x1, (int) y1, size, size);
        // Nothing is drawn between binding and unbinding, so the atlas slot keeps its old content;
        // the engine renders the item stack into the slot at this point.
        game.Platform.CurrentFrameBuffer = null;
        game.Platform.DestroyFrameBuffer(fb);
    }
}
