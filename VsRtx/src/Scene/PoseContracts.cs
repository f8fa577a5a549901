/*
 * The contracts between the live view's geometry sources and the entity link that hands their
 * meshes and poses to the native core, and the add-on's copy of the engine's draw recorder
 * interface. IDrawTarget repeats IRtxDrawRecorder member for member because RecorderSink looks the
 * engine interface up by name at run time and forwards each call to the method of the same name
 * and parameter types here.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace VsRtx.Scene;

/// <summary>
/// Takes meshes and their poses for the native core's entity scene. Ids are chosen by each source;
/// a mesh stays in the core until it is forgotten.
/// </summary>
internal interface IPoseSink
{
    /// <summary>Sends (or replaces) the mesh under an id; false where the core cannot take it.</summary>
    bool SendMesh(long id, MeshData mesh, bool animated = false);

    /// <summary>
    /// Places the mesh of an id for this frame: a column-major model matrix relative to the camera,
    /// optional joint matrices, flags, a glow temperature in °C (0 = none) and an emission gain.
    /// </summary>
    void Pose(long id, float[] model, float[]? joints = null, int jointCount = 0, int flags = 0, float temperature = 0f, float emissionGain = 0f);

    /// <summary>Drops the mesh of an id from the core.</summary>
    void Forget(long id);
}

/// <summary>
/// A source of extra geometry that the entity link asks for its poses once a frame.
/// </summary>
internal interface IPoseSource
{
    /// <summary>Sends new meshes and poses everything this source shows this frame.</summary>
    void Collect(IPoseSink sink, Vec3d camera, float deltaTime);

    /// <summary>Forgets what was sent; the next Collect starts afresh.</summary>
    void Stop();
}

/// <summary>
/// What the engine's draw recorder (VsRtx.Engine.IRtxDrawRecorder) is told, with the same names and
/// parameter types, so <see cref="RecorderSink"/> can forward to it.
/// </summary>
public interface IDrawTarget
{
    void Renderer(IRenderer renderer, string profilingName, EnumRenderStage stage);
    void Use(ShaderProgramBase program);
    void Stop(ShaderProgramBase program);
    void Uniform(ShaderProgramBase program, string name, float x, float y, float z, float w, int components);
    void Uniforms(ShaderProgramBase program, string name, float[] values, int floats);
    void Texture(ShaderProgramBase program, string sampler, int textureId, int unit);
    void Draw(MeshRef mesh, int instances, int[] starts, int[] sizes, int groups);
    void LineWidth(float width);
    void MeshData(MeshRef mesh, MeshData data, bool update);
}
