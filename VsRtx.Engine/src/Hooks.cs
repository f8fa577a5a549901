/*
 * Declares the hooks through which the client passes data to the renderer: delegate types for
 * meshes, chunks, particles and mouse look, static holder classes whose fields wire those hooks,
 * and an interface that captures draw-related calls. Every holder field is static and starts as
 * null or false, so a hook stays unset until something assigns it, and one assignment applies to
 * the whole process.
 */
using System;
using System.Buffers;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace VsRtx.Engine;

public static class RtxHookVersion {
        /// <summary>Hook contract revision. Bump on any signature or semantic change.</summary>
        public const int Version = 12;
}

/// <summary>
/// Fires every time a multi-texture mesh is uploaded to the GL, together with the mesh data it was built from.
/// </summary>
public delegate void RtxMeshUploadedHandler(MultiTextureMeshRef meshRef, MeshData data);

/// <summary>Same payload as <see cref="RtxMeshUploadedHandler"/> but for single meshes.</summary>
public delegate void RtxSingleMeshUploadedHandler(MeshRef meshRef, MeshData data);

/// <summary>Particle buffer handed over by a particle pool before it is drawn.</summary>
public delegate void RtxParticlesHandler(object pool, bool cubes, MeshData buffer, Vec3d cameraPos,
        float[] moved, float advance);

/// <summary>
/// Fresh tesselator output for one chunk.
/// </summary>
public delegate void RtxChunkMeshesHandler(int originX, int originY, int originZ, int dimension, bool edge,
        ushort[] rainHeights, ReadOnlySpan<RtxChunkPart> parts);

/// <summary>
/// Each part pairs an atlas number and a render pass with four mesh slots, and a chunk update
/// passes a span of them.
/// </summary>
public struct RtxChunkPart {
        public int AtlasNumber;
        public EnumChunkRenderPass Pass;
        public MeshData Lod0;
        public MeshData Lod1;
        public MeshData Lod2Near;
        public MeshData Lod2Far;
}

/// <summary>
/// Takes the same origin and dimension arguments as the chunk mesh and stage handlers, so a removal
/// can be matched to the chunk it targets.
/// </summary>
public delegate void RtxChunkRemovedHandler(int originX, int originY, int originZ, int dimension);

/// <summary>
/// Staged variant of <see cref="RtxChunkMeshesHandler"/>. Returns a job id.
/// </summary>
public delegate long RtxChunkStageHandler(int originX, int originY, int originZ, int dimension, bool edge,
        ushort[] rainHeights, ReadOnlySpan<RtxChunkPart> parts);

/// <summary>
/// Injected mouse-look. False = unwired, fall through.
/// </summary>
public delegate bool RtxMouseLookHandler(bool grabbed, out float deltaX, out float deltaY);

/// <summary>
/// MouseLook is null until assigned, and the two flags default to false.
/// </summary>
public static class RtxInput {
        public static RtxMouseLookHandler MouseLook;
        public static bool OwnSmoothing;
        public static bool OwnsRawInput;
}

/// <summary>
/// Mouse row composer for the settings page. Null = keep the stock rows.
/// </summary>
public delegate GuiComposer RtxMouseRows(GuiComposer composer,
        ref ElementBounds text, ref ElementBounds control);

/// <summary>
/// All members start null. AddGraphicsElements takes the same composer and Action as AddElements,
/// plus a nullable int.
/// </summary>
public static class RtxSettingsTab {
        public static string Title;
        public static Action<GuiComposer, Action> AddElements;
        public static Action<GuiComposer> Composed;
        public static Func<bool> OwnsGraphics;
        public static Action<GuiComposer, Action, int?> AddGraphicsElements;
        public static Action<GuiComposer> GraphicsComposed;
        public static RtxMouseRows AddMouseRows;
        public static Action<GuiComposer> MouseComposed;
        public static Func<GuiComposer, ElementBounds, bool> AddBackground;
}

/// <summary>
/// A single Action slot, so assigning it replaces any earlier handler rather than adding to it.
/// </summary>
public static class RtxLoading {
        public static Action HandingOver;
}

public static class RtxPacing {
        public static Action FrameDone;
}

/// <summary>
/// Run is 0, so an unset field of this type reads as Run. Draws, LeftOut and Replace are the
/// add-on's names for the same three decisions.
/// </summary>
public enum RtxRendererMode {
        Run = 0,
        Silent = 1,
        Skip = 2,
        Draws = Run,
        LeftOut = Skip,
        Replace = Skip
}

public interface IRtxDrawRecorder {
        /// <summary>Capture one RenderFrame call.</summary>
        void Renderer(IRenderer renderer, string profilingName, EnumRenderStage stage);
        void Use(ShaderProgramBase program);
        void Stop(ShaderProgramBase program);
        /// <summary>
        /// One method serves every vector size: it always takes four scalar slots, along with a
        /// components count.
        /// </summary>
        void Uniform(ShaderProgramBase program, string name, float x, float y, float z, float w, int components);
        void Uniforms(ShaderProgramBase program, string name, float[] values, int floats);

        /// <summary>Capture one sampler-texture binding.</summary>
        void Texture(ShaderProgramBase program, string sampler, int textureId, int unit);

        /// <summary>Capture one indexed draw.</summary>
        void Draw(MeshRef mesh, int instances, int[] starts, int[] sizes, int groups);

        /// <summary>Capture a line width change.</summary>
        void LineWidth(float width);

        void MeshData(MeshRef mesh, MeshData data, bool update);
}
