/*
 * Displays frames from the external renderer by importing four shared GPU images into OpenGL as
 * textures with framebuffers, then blitting one of them, flipped and scaled, onto the window at
 * the AfterBlit stage. Each frame, OnRenderFrame asks the native side for the frame target and
 * imports again when its generation changes. It then polls the fences into a bitmask of images the
 * GPU may still be reading and passes that mask to TakeFrame, which picks the image to draw. A
 * fence is placed after each blit, and the index is kept so the last image can be drawn again.
 * Import and DeleteGlObjects share the per-image arrays, where zero means no object, and a failed
 * import sets Failed, which stops all later work.
 */
using System.Globalization;
using System.Text;
using OpenTK.Graphics.OpenGL;
using VintagestoryApi = Vintagestory.API;
using ClientApi = Vintagestory.API.Client;
using GLH = OpenTK.Graphics.OpenGL.GL;

namespace VsRtx.Scene;

/// <summary>
/// Puts the ray traced frames into the screen. The engine renders there, into 
/// memory we allocated and handed over, and OpenGL reads the same memory
/// through GL_EXT_memory_object_win32: no copy of the image, the blit below
/// scales it to the game's backbuffer. Fences tell which frame is finished.
/// </summary>
internal sealed class FramePresenter : ClientApi.IRenderer, IDisposable
{
    private const string LogPrefix = "[vspt] ";
    /// <summary>
    /// The per-image arrays are indexed by this count, and the notFinished mask gives one bit to
    /// each image, so it must stay at 32 or below.
    /// </summary>
    private const int ImageCount = 4;

    private readonly ClientApi.ICoreClientAPI api;
    /// <summary>
    /// Called every frame rather than cached, and a zero handle makes the frame do nothing.
    /// </summary>
    private readonly Func<nint> liveHandle;

    // What is in GL and what it was made from. A new allocation in the engine
    // changes both, and then the textures are imported again.
    private uint generation;
    private int width;
    private int height;
    /// <summary>
    /// Time of the last probe, in api.ElapsedMilliseconds.
    /// </summary>
    private long probedAt;

    private readonly int[] memoryObjects = new int[ImageCount];
    private readonly int[] textures = new int[ImageCount];
    private readonly int[] framebuffers = new int[ImageCount];
    /// <summary>
    /// One sync object per image, set after a blit has read that image and zero when none is
    /// pending.
    /// </summary>
    private readonly IntPtr[] fences = new IntPtr[ImageCount];
    /// <summary>
    /// Index of the image blitted last, or -1 after an import or deletion, so no image from an old
    /// allocation is drawn again.
    /// </summary>
    private int shown = -1;

    /// <summary>
    /// Read once, at construction.
    /// </summary>
    private readonly bool probe = Environment.GetEnvironmentVariable("VS_RTX_FRAME_PROBE") == "1";

    public FramePresenter(ClientApi.ICoreClientAPI api, Func<nint> liveHandle)
    {
        this.api = api;
        this.liveHandle = liveHandle;
        // Registered at AfterBlit, so the frame is drawn over the game's finished output.
        api.Event.RegisterRenderer(this, ClientApi.EnumRenderStage.AfterBlit, "vsrtx-frame");
    }

    /// <summary>Show the traced image, instead of the voxels it replaces.</summary>
    public bool Showing { get; set; }

    /// <summary>Set when OpenGL cannot read the images. Then we stop and say so.</summary>
    public bool Failed { get; private set; }

    public double RenderOrder => 0d;
    public int RenderRange => 0;

    public unsafe void OnRenderFrame(float deltaTime, ClientApi.EnumRenderStage stage)
    {
        IntPtr live = liveHandle();
        if (Failed || live == 0)
        {
            return;
        }

        LiveNative.FrameTarget target;
        // Any result other than 1 skips the frame entirely, including the fence bookkeeping.
        if (LiveNative.GetFrameTarget(live, &target) != 1)
        {
            return;
        }

        // A new image buffer, the engine allocated.
        if (target.Generation != generation && !Import(target))
        {
            return;
        }

        // Fences that are signalled say the frame is done. The engine writes
        // the next image from now one, so ones that are not are kept.
        uint notFinished = 0;
        for (int i = 0; i < ImageCount; i++)
        {
            if (fences[i] != 0)
            {
                // A timeout of zero only polls the fence and never blocks the game's render
                // thread.
                WaitSyncStatus status = GLH.ClientWaitSync(fences[i], 0, 0);
                if (status == WaitSyncStatus.AlreadySignaled || status == WaitSyncStatus.ConditionSatisfied)
                {
                    GLH.DeleteSync(fences[i]);
                    fences[i] = 0;
                }
                else
                {
                    // Example: pending fences on images 0 and 2 give the mask 0b101, which is 5.
                    notFinished |= 1u << i;
                }
            }
        }

        // The index is -1 when no frame is ready yet, shown is then the last
        // one, so a frame that is too slow drops and the old one stays up.
        int taken = LiveNative.TakeFrame(live, generation, notFinished);
        // TakeFrame still runs while hidden, so frames keep being consumed even when nothing is
        // drawn.
        if (!Showing)
        {
            return;
        }

        // Example: taken -1 with shown 2 draws image 2 again, while both at -1, right after an
        // import, draw nothing.
        int index = taken >= 0 ? taken : shown;
        if (index < 0)
        {
            return;
        }

        // The game clips what it draws, and our frame has its own clear colour,
        // so a clip rectangle left over from something else means the frame is
        // drawn in the middle of the screen, in just that colour.
        bool clipping = GLH.IsEnabled(EnableCap.ScissorTest);
        GLH.Disable(EnableCap.ScissorTest);

        // The frame is upside down, our buffer has the origin top left and
        // OpenGL's bottom left. Flipping in the blit keeps the frame buffer and
        // everything that reads the engine's rendering untouched.
        GLH.BindFramebuffer(FramebufferTarget.ReadFramebuffer, framebuffers[index]);
        GLH.BindFramebuffer(FramebufferTarget.DrawFramebuffer, 0);
        // The source is width by height and is scaled to the window with linear filtering, and
        // giving the destination y range from FrameHeight down to 0 reverses the rows.
        GLH.BlitFramebuffer(0, 0, width, height, 0, api.Render.FrameHeight,
            api.Render.FrameWidth, 0, ClearBufferMask.ColorBufferBit, BlitFramebufferFilter.Linear);
        // Resets both the read and draw bindings to the default framebuffer.
        GLH.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        if (clipping)
        {
            GLH.Enable(EnableCap.ScissorTest);
        }

        if (fences[index] != 0)
        {
            // The previous fence on this image is deleted first, otherwise its sync object would
            // be lost when the slot is overwritten.
            GLH.DeleteSync(fences[index]);
        }
        fences[index] = GLH.FenceSync(SyncCondition.SyncGpuCommandsComplete, 0);
        shown = index;

        // Logs at most once every 5000 ms.
        if (probe && api.ElapsedMilliseconds - probedAt >= 5000)
        {
            probedAt = api.ElapsedMilliseconds;
            Probe();
        }
    }

    /// <summary>Five colours from the window, to tell if it is the engine's or the fallback.</summary>
    private unsafe void Probe()
    {
        int w = api.Render.FrameWidth;
        int h = api.Render.FrameHeight;
        var sb = new StringBuilder(LogPrefix + "Frame probe, window RGB at the centre and the four quarter points:");
        // Holds one RGBA pixel, and only the first three bytes are logged.
        Span<byte> pixel = stackalloc byte[4];
        foreach ((int x, int y) in new[] { (w / 2, h / 2), (w / 4, h / 4), (3 * w / 4, h / 4), (w / 4, 3 * h / 4), (3 * w / 4, 3 * h / 4) })
        {
            fixed (byte* p = &pixel.GetPinnableReference())
            {
                GLH.ReadPixels(x, y, 1, 1, PixelFormat.Rgba, PixelType.UnsignedByte, (IntPtr)p);
            }
            sb.Append(CultureInfo.InvariantCulture, $" ({pixel[0]},{pixel[1]},{pixel[2]})");
        }
        api.Logger.Notification(sb.ToString());
    }

    /// <summary>
    /// Deletes the old GL objects and takes the new images into OpenGL. False
    /// when that fails, then this view gives up rather than drawing out of
    /// imaginary textures.
    /// </summary>
    private unsafe bool Import(LiveNative.FrameTarget target)
    {
        // Clears every slot, fences included, so a failure part way through leaves no objects from
        // the previous allocation.
        DeleteGlObjects();

        int previousTexture = GLH.GetInteger(GetPName.TextureBinding2D);
        int previousFramebuffer = GLH.GetInteger(GetPName.FramebufferBinding);
        // Drains earlier errors, so the GetError after the loop reports only what this import
        // caused.
        while (GLH.GetError() != ErrorCode.NoError)
        {
        }

        bool complete = true;
        for (int i = 0; i < ImageCount; i++)
        {
            GLH.Ext.CreateMemoryObjects(1, ref memoryObjects[i]);
            int glTrue = 1;
            // The dedicated flag is set before the memory is imported, because the extension does
            // not allow a memory object's parameters to change after import.
            GLH.Ext.MemoryObjectParameter(memoryObjects[i], MemoryObjectParameterName.DedicatedMemoryObjectExt, ref glTrue);
            SharedMemory.Import(memoryObjects[i], (long)target.MemorySize(i), target.MemoryHandle(i));

            textures[i] = GLH.GenTexture();
            GLH.BindTexture(TextureTarget.Texture2D, textures[i]);
            // A single mip level in RGBA8, placed at offset 0 in the image's memory object.
            GLH.Ext.TexStorageMem2D(TextureTarget.Texture2D, 1, SizedInternalFormat.Rgba8,
                target.Width, target.Height, memoryObjects[i], 0);

            framebuffers[i] = GLH.GenFramebuffer();
            GLH.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffers[i]);
            GLH.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
                TextureTarget.Texture2D, textures[i], 0);
            // Accumulated over all four images, so a single incomplete framebuffer fails the whole
            // import.
            complete &= GLH.CheckFramebufferStatus(FramebufferTarget.Framebuffer) == FramebufferErrorCode.FramebufferComplete;
        }

        // Restores the bindings the game had, so its own rendering is not affected by the import.
        GLH.BindTexture(TextureTarget.Texture2D, previousTexture);
        GLH.BindFramebuffer(FramebufferTarget.Framebuffer, previousFramebuffer);
        ErrorCode error = GLH.GetError();

        if (error != ErrorCode.NoError || !complete)
        {
            // Generation stays unchanged here, but Failed stops every later frame before it is
            // compared again.
            Failed = true;
            DeleteGlObjects();
            api.Logger.Warning(LogPrefix + "Importing the traced frames into OpenGL failed (" + error + (complete ? "" : ", framebuffer incomplete") + "). The ray traced view is off.");
            return false;
        }

        // The size and generation are recorded only after a successful import, so the blit never
        // uses the dimensions of objects that do not exist.
        generation = target.Generation;
        width = target.Width;
        height = target.Height;
        shown = -1;
        // A frame that was already waiting belongs to the old images, so it
        // is taken and dropped.
        LiveNative.TakeFrame(liveHandle(), generation, 0);

        api.Logger.Notification(LogPrefix + $"Traced frames {target.Width}x{target.Height} shared with the game, which shows them.");
        return true;
    }

    /// <summary>
    /// Deletes per slot in dependency order: fences, then framebuffers, then the textures they
    /// attach, then the memory objects backing those textures.
    /// </summary>
    private void DeleteGlObjects()
    {
        for (int i = 0; i < ImageCount; i++)
        {
            if (fences[i] != 0)
            {
                GLH.DeleteSync(fences[i]);
                fences[i] = 0;
            }
            if (framebuffers[i] != 0)
            {
                GLH.DeleteFramebuffer(framebuffers[i]);
                framebuffers[i] = 0;
            }
            if (textures[i] != 0)
            {
                GLH.DeleteTexture(textures[i]);
                textures[i] = 0;
            }
            if (memoryObjects[i] != 0)
            {
                GLH.Ext.DeleteMemoryObject(memoryObjects[i]);
                memoryObjects[i] = 0;
            }
        }
        shown = -1;
        width = 0;
        height = 0;
    }

    public void Dispose()
    {
        // Unregisters from the same stage used in the constructor before releasing the GL objects.
        api.Event.UnregisterRenderer(this, ClientApi.EnumRenderStage.AfterBlit);
        DeleteGlObjects();
    }
}
