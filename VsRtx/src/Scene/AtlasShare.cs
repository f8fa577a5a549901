/*
 * Imports the texture array published by the tracer into OpenGL, then copies atlas regions into it
 * on the card. Follow asks EntityNative for the current target on every call and imports only when
 * the generation changes, releasing the previous import first. CopyRegion writes into layers from
 * FirstAuxPage upward. Any GL error during import or copy sets failed; from then on Ready is
 * false, Follow returns false and every copy is refused for the life of the object.
 */
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VsRtx.Scene;

/// <summary>
/// One texture array for both programs to look at, instead of a copy of it in each.
///
/// The tracer publishes the memory of its atlas array; this opens that memory
/// in OpenGL as an EXT_memory_object, gives a texture array storage in it, and
/// from then on copies filled atlas pages into it on the card, so atlas pixels
/// no longer cross the bus. On any failure it stops, and the pixels are copied
/// across as before.
/// </summary>
internal sealed class AtlasShare
{
    private const string LogPrefix = "[vspt] ";
    private readonly ICoreClientAPI api;
    /// <summary>
    /// The OpenGL names of the imported memory and of the texture made in it; each is 0 when there
    /// is none.
    /// </summary>
    private int memoryObject;
    private int texture;
    /// <summary>
    /// The generation last imported; 0 means none, and a target with generation 0 is never
    /// imported.
    /// </summary>
    private uint generation;
    private int firstAuxPage;
    /// <summary>
    /// Dimensions of the imported array, which are the bounds CopyRegion checks against.
    /// </summary>
    private int layers;
    private int width;
    private int height;
    private bool failed;
    /// <summary>
    /// Test switch: with VS_RTX_TEST_GL_ERROR set to 2, CopyRegion binds vertex array int.MaxValue
    /// - 1 after each copy and before the error check, so any error that raises counts as the
    /// copy's failure.
    /// </summary>
    private readonly bool copyRefusalWanted = Environment.GetEnvironmentVariable("VS_RTX_TEST_GL_ERROR") == "2";

    /// <summary>
    /// A copy found an error left on the context by another caller: the error
    /// is cleared and the copy judged by its own outcome, and this names it the
    /// once it says anything at all.
    /// </summary>
    private bool foreignErrorLogged;

    public AtlasShare(ICoreClientAPI api) => this.api = api;

    /// <summary>
    /// The array already handed over, so block pages are copied into it rather
    /// than composed over again.
    /// </summary>
    public bool Ready => texture != 0 && !failed;

    /// <summary>
    /// The first page a copy may write to; zero before anything is shared.
    /// </summary>
    public int FirstAuxPage => firstAuxPage;

    /// <summary>
    /// When the tracer has published an array, imports it and gives it storage,
    /// so pages can be copied in from now on. The fill itself is left to the
    /// caller, which has the pages; this only makes the array real.
    /// </summary>
    public unsafe bool Follow(nint live)
    {
        if (failed) return false;
        if (live == nint.Zero) return false;
        EntityNative.AtlasTarget target;
        if (EntityNative.GetAtlasTarget(live, &target) != 1 || target.Generation == 0) return false;
        // Recorded before the generation test, so this value follows the tracer even when nothing
        // is imported again.
        firstAuxPage = target.FirstAuxPage;
        // The generation is unchanged, so it is already imported, and false means nothing new was
        // made.
        if (target.Generation == generation) return false;

        // The previous import is freed before the new one; if any step below fails, Ready stays
        // false from then on.
        Release();
        try
        {
            // Errors left by others are cleared first, so each Check below sees only the error
            // from the call just before it.
            Drain();

            // The imported memory is a dedicated allocation.
            GL.Ext.CreateMemoryObjects(1, ref memoryObject);
            Check("glCreateMemoryObjectsEXT");
            var dedicated = 1;
            GL.Ext.MemoryObjectParameter(memoryObject, MemoryObjectParameterName.DedicatedMemoryObjectExt, ref dedicated);
            Check("glMemoryObjectParameterivEXT(DEDICATED)");

            SharedMemory.Import(memoryObject, (long)target.MemorySize, target.MemoryHandle);

            // A handle that does not describe the memory on this device fails
            // here, before any texture is made of it.
            Check(SharedMemory.ImportCall + $"({target.MemorySize} bytes)");

            texture = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2DArray, texture);
            Check("glBindTexture(TEXTURE_2D_ARRAY)");
            // One mip level in SRGB8_ALPHA8, sized and layered as the tracer reports, at offset 0
            // of the imported memory.
            GL.Ext.TexStorageMem3D(TextureTarget.Texture2DArray, 1, SizedInternalFormat.Srgb8Alpha8,
                target.Width, target.Height, target.Layers, memoryObject, 0);
            Check("glTexStorageMem3DEXT(SRGB8_ALPHA8, " + target.Width + "x" + target.Height + "x" + target.Layers + ")");
            GL.BindTexture(TextureTarget.Texture2DArray, 0);

            // Recorded only after every step has passed, so a failed import leaves generation at
            // 0.
            generation = target.Generation;
            layers = target.Layers;
            width = target.Width;
            height = target.Height;
            // The tracer is told which generation is now in use; its answer is not checked.
            _ = EntityNative.AcknowledgeAtlas(live, generation);
            api.Logger.Notification(LogPrefix +
                $"Atlas array shared with the tracer: {target.Width}x{target.Height} x {target.Layers} layers, generation {target.Generation}. Atlas pixels no longer cross the bus.");
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or EntryPointNotFoundException or DllNotFoundException)
        {
            failed = true;
            Release();
            api.Logger.Warning(LogPrefix + "The atlas array could not be shared with OpenGL, so its pixels are copied across as before. " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// The error left on this context, which is not ours to leave there.
    /// </summary>
    private static ErrorCode Drain()
    {
        var drained = GL.GetError();
        // A bound, so a context that keeps reporting errors does not hold this up.
        for (var i = 0; i < 16 && GL.GetError() != ErrorCode.NoError; i++) { }
        // Only the first error is returned, for the caller to report.
        return drained;
    }

    private static void Check(string what)
    {
        var error = GL.GetError();
        // Throws the exception type that Follow catches, which turns any failed step into the
        // fallback.
        if (error != ErrorCode.NoError) throw new InvalidOperationException(what + " gave " + error);
    }

    /// <summary>
    /// Copies a filled atlas, still on the card as a client texture, into the
    /// shared block pages at one layer: no download and no mipmap generation.
    /// Returns false on anything unexpected, after which atlas pixels cross as
    /// before.
    /// </summary>
    public bool CopyRegion(int sourceTextureId, int layer, int x, int y, int width, int height)
    {
        if (!Ready) return false;
        // Pages below FirstAuxPage are refused, and so are layers past the end of the array.
        if (layer < firstAuxPage || layer >= layers) return false;
        if (width <= 0 || height <= 0) return false;
        // The rectangle must lie inside a page: on a 4096-wide array, x 4000 with width 200 ends
        // at 4200 and is refused. These refusals return false without setting failed.
        if (x < 0 || y < 0 || x + width > this.width || y + height > this.height) return false;

        // An error already on the context belongs to whoever left it; it is
        // cleared, so the copy is checked by its own GL.GetError afterwards.
        var leftOver = Drain();
        if (leftOver != ErrorCode.NoError && !foreignErrorLogged)
        {
            foreignErrorLogged = true;
            api.Logger.Notification(LogPrefix + $"OpenGL had an error left on it ({leftOver}) before an atlas copy, by the game or another mod; cleared, and the copy checked on its own. Said once.");
        }

        // Uses the same x and y in source and destination, mip level 0 of both, and a depth of one
        // layer.
        GL.CopyImageSubData(sourceTextureId, ImageTarget.Texture2D, 0, x, y, 0, texture, ImageTarget.Texture2DArray, 0, x, y, layer, width, height, 1);
        if (copyRefusalWanted) GL.BindVertexArray(int.MaxValue - 1);
        var error = GL.GetError();
        if (error == ErrorCode.NoError) return true;

        // Any error after the copy ends sharing for good, and Ready becomes false.
        failed = true;
        api.Logger.Warning(LogPrefix + $"Copying an atlas rectangle into the shared array failed ({error}); atlas pixels cross as a copy from now on.");
        return false;
    }

    public void Release()
    {
        if (texture != 0) GL.DeleteTexture(texture);
        if (memoryObject != 0) GL.Ext.DeleteMemoryObject(memoryObject);
        texture = 0;
        memoryObject = 0;
        // The generation is zeroed so that a later Follow imports again even a generation it has
        // seen; failed and firstAuxPage are kept.
        generation = 0;
        layers = 0;
        width = 0;
        height = 0;
    }
}
