/*
 * The shader and mesh-upload sites. While RtxWorldDraws.Silent holds, the patched uniform setters,
 * ShaderProgramBase.Use/Stop, UBO.Update and BindTexture2d hand their values here instead of to
 * GL, and each is passed on to RtxRecorder.Sink; the program bookkeeping the skipped GL calls
 * would have done is repeated, because the recorder reads the current program at draw time. The
 * upload sites report every mesh the client uploads, silent or not.
 */
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;

namespace VsRtx.Engine;

/// <summary>
/// Hooks the patched shader and render API methods call. Each name is bound once, so none is
/// overloaded.
/// </summary>
internal static class RtxShaderSites
{
    /// <summary>One matrix at a time; the recorder copies what it is given.</summary>
    static readonly float[] matrix = new float[16];

    /// <summary>
    /// The uniform's location, or -1, which GL ignores, for a name the program does not have.
    /// </summary>
    internal static int Location(ShaderProgramBase program, string name)
        => program.uniformLocations.TryGetValue(name, out int location) ? location : -1;

    /// <summary>Every scalar and vector setter, padded to four floats with their count.</summary>
    internal static void Uniform(ShaderProgramBase program, string name, float x, float y, float z, float w, int components)
        => RtxRecorder.Sink?.Uniform(program, name, x, y, z, w, components);

    /// <summary>The array and matrix setters, with the number of floats they set.</summary>
    internal static void Uniforms(ShaderProgramBase program, string name, float[] values, int floats)
        => RtxRecorder.Sink?.Uniforms(program, name, values, floats);

    /// <summary>A matrix passed by reference, flattened in the order GL receives it, row by row.</summary>
    internal static void UniformMatrix(ShaderProgramBase program, string name, ref Matrix4 value)
    {
        if (RtxRecorder.Sink is not { } sink) return;
        Row(value.Row0, 0);
        Row(value.Row1, 4);
        Row(value.Row2, 8);
        Row(value.Row3, 12);
        sink.Uniforms(program, name, matrix, 16);

        static void Row(Vector4 row, int at) => (matrix[at], matrix[at + 1], matrix[at + 2], matrix[at + 3]) = (row.X, row.Y, row.Z, row.W);
    }

    internal static void Texture(ShaderProgramBase program, string sampler, int textureId, int unit)
        => RtxRecorder.Sink?.Texture(program, sampler, textureId, unit);

    /// <summary>The program becomes current as UseProgram would have made it.</summary>
    internal static void Use(ShaderProgramBase program)
    {
        ShaderProgramBase.CurrentShaderProgram = program;
        RtxRecorder.Sink?.Use(program);
    }

    internal static void Stop(ShaderProgramBase program)
    {
        ShaderProgramBase.CurrentShaderProgram = null;
        RtxRecorder.Sink?.Stop(program);
    }

    /// <summary>
    /// A uniform block update, taken as the current program's joint matrices: the first size
    /// bytes of the data, which the block would have taken at offset. The recorder counts floats.
    /// </summary>
    internal static void UpdateJoints(object data, int offset, int size)
    {
        if (data is not float[] floats || ShaderProgramBase.CurrentShaderProgram is not { } program
            || RtxRecorder.Sink is not { } sink) return;
        sink.Uniforms(program, "ubo:Animation", floats, size / 4);
    }

    /// <summary>A plain texture bind counts as unit 0 of the current program.</summary>
    internal static void BindTexture(int textureId)
    {
        if (ShaderProgramBase.CurrentShaderProgram is { } program)
            RtxRecorder.Sink?.Texture(program, string.Empty, textureId, 0);
    }

    internal static void AfterUploadMesh(MeshRef meshRef, MeshData data)
    {
        if (RtxMeshUploads.Wanted) RtxMeshUploads.RaiseUploaded(meshRef, data);
        RtxRecorder.Sink?.MeshData(meshRef, data, false);
    }

    /// <summary>Each texture's part of a multi-texture mesh; draws name the parts, so the recorder learns each.</summary>
    internal static void AfterUploadPart(MeshRef partRef, MeshData part)
        => RtxRecorder.Sink?.MeshData(partRef, part, false);

    internal static void AfterUploadMultiTextureMesh(MultiTextureMeshRef meshRef, MeshData data)
        => RtxSeams.RaiseMeshUploaded(meshRef, data);

    internal static void AfterUpdateMesh(MeshRef meshRef, MeshData data)
        => RtxRecorder.Sink?.MeshData(meshRef, data, true);
}
