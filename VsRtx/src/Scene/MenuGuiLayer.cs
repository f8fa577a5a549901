/*
 * Lets the game draw its menu GUI into one of three shared images each frame, passes finished
 * images to the native menu renderer, and can copy an image onto the window. Begin fetches the
 * native target, imports the images again whenever its generation changes, picks a free image and
 * redirects drawing into it. End fences that work and returns the index. The next Begin polls the
 * fences and announces the newest finished image to the native side. A failed import or shader
 * build sets Failed for good, after which Begin always returns false.
 */
using System;
using Vintagestory.API.Common;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using VsRtx.Engine;

namespace VsRtx.Scene;

/// <summary>
/// The game's menu GUI drawn into OpenGL textures that share memory with the native menu renderer.
///
/// Three images are imported once through EXT_external_objects. The GUI is drawn into one that is
/// neither the latest image nor busy on the native side, a fence is set after it, and once that
/// fence has signalled the image is handed over as the latest one, so readers and writers never
/// share the same buffer.
/// </summary>
internal sealed class MenuGuiLayer : IDisposable
{
    private const string LogPrefix = "[vspt] ";
    /// <summary>
    /// With three images, one can be written, one can stay the announced latest, and one can be
    /// held by the native side, all at the same time.
    /// </summary>
    private const int ImageCount = 3;

    private readonly ILogger logger;
    private readonly IntPtr menu;
    private readonly int[] memoryObjects = new int[ImageCount];
    private readonly int[] textures = new int[ImageCount];
    private readonly int[] framebuffers = new int[ImageCount];
    private readonly IntPtr[] fences = new IntPtr[ImageCount];
    /// <summary>
    /// Stamps taken from the increasing order counter, so that when several fences signal in one
    /// poll, the most recently ended image wins.
    /// </summary>
    private readonly long[] fenceOrder = new long[ImageCount];
    private readonly int[] viewport = new int[4];
    private int depthBuffer;
    /// <summary>
    /// The native target's generation that the current images were imported for. A different value
    /// from GetGuiTarget means the images must be imported again.
    /// </summary>
    private uint generation;
    private long order;
    private int program;
    private int vertexArray;
    private int writing = -1;

    /// <summary>
    /// Index of the newest image whose fence has signalled, or -1 until one has signalled in the
    /// current generation.
    /// </summary>
    public int Latest { get; private set; } = -1;

    public MenuGuiLayer(ILogger logger, IntPtr menu)
    {
        this.logger = logger;
        this.menu = menu;
    }

    public bool Failed { get; private set; }

    /// <summary>
    /// On true, the caller draws the GUI and then calls End. On false, nothing was redirected,
    /// writing stays -1, and End returns -1.
    /// </summary>
    public bool Begin(int width, int height)
    {
        if (Failed)
        {
            return false;
        }
        unsafe
        {
            LiveNative.GuiTarget target;
            if (MenuNative.GetGuiTarget(menu, width, height, &target) != 1)
            {
                return false;
            }
            if (target.Generation != generation && !Import(target))
            {
                return false;
            }
        }
        // Fences are polled before choosing, so an image whose fence has just signalled becomes
        // Latest and is freed for reuse within the same call.
        PollFences();
        uint busy = MenuNative.GetGuiBusy(menu);
        int index = -1;
        // An image is free when it is not Latest, has no pending fence, and its bit is clear in
        // the native busy mask. Example: Latest 0, no fences and busy 0b010 give index 2. Latest
        // 0, a fence on 1 and busy 0b100 leave no image, and the frame is skipped.
        for (int i = 0; i < ImageCount; i++)
        {
            if (i != Latest && fences[i] == 0 && (busy & (1u << i)) == 0)
            {
                index = i;
                break;
            }
        }
        if (index < 0)
        {
            return false;
        }
        writing = index;

        RtxSeams.DefaultFramebuffer = framebuffers[index];
        RtxSeams.GuiLayerBlend = true;
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffers[index]);
        // Colour blends by source alpha while alpha accumulates coverage. Over the transparent
        // clear, the image therefore holds colour already multiplied by alpha, which is what
        // DrawOverWindow's One, OneMinusSrcAlpha blend expects.
        GL.BlendFuncSeparate(
            BlendingFactorSrc.SrcAlpha,
            BlendingFactorDest.OneMinusSrcAlpha,
            BlendingFactorSrc.One,
            BlendingFactorDest.OneMinusSrcAlpha);
        bool scissor = GL.IsEnabled(EnableCap.ScissorTest);
        bool depthWrite = GL.GetBoolean(GetPName.DepthWritemask);
        // Clears obey the scissor test and the depth write mask, so both are lifted for the clear
        // and then put back to what they were.
        GL.Disable(EnableCap.ScissorTest);
        GL.DepthMask(true);
        GL.ClearColor(0, 0, 0, 0);
        GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
        float far = 20000f;
        GL.ClearBuffer(ClearBuffer.Depth, 0, ref far);
        GL.DepthMask(depthWrite);
        if (scissor)
        {
            GL.Enable(EnableCap.ScissorTest);
        }
        return true;
    }

    /// <summary>
    /// Returns the index just written, or -1 when no Begin was open. The image reaches the native
    /// side only when a later Begin finds its fence signalled.
    /// </summary>
    public int End()
    {
        int index = writing;
        if (index < 0)
        {
            return -1;
        }
        RtxSeams.DefaultFramebuffer = 0;
        RtxSeams.GuiLayerBlend = false;
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        fences[index] = GL.FenceSync(SyncCondition.SyncGpuCommandsComplete, WaitSyncFlags.None);
        fenceOrder[index] = ++order;
        // The flush sends the fence to the GPU. PollFences waits without a flush flag, so a fence
        // that was never flushed might never signal.
        GL.Flush();
        writing = -1;
        return index;
    }

    /// <summary>
    /// Composites image index over the currently bound framebuffer at width by height, building the
    /// shader on first use. Most of the state it changes is restored, but blending is left at
    /// SrcAlpha, OneMinusSrcAlpha and the active texture unit stays at 0.
    /// </summary>
    public void DrawOverWindow(int index, int width, int height)
    {
        // An index of -1 from End, or an image that was never imported, draws nothing.
        if (index < 0 || textures[index] == 0 ||
            (program == 0 && !Build()))
        {
            return;
        }
        int oldProgram = GL.GetInteger(GetPName.CurrentProgram);
        int oldArray = GL.GetInteger(GetPName.VertexArrayBinding);
        int oldTexture = GL.GetInteger(GetPName.TextureBinding2D);
        GL.GetInteger(GetPName.Viewport, viewport);
        bool oldBlend = GL.IsEnabled(EnableCap.Blend);
        bool oldDepth = GL.IsEnabled(EnableCap.DepthTest);
        bool oldWrite = GL.GetBoolean(GetPName.DepthWritemask);
        GL.Viewport(0, 0, width, height);
        GL.Disable(EnableCap.DepthTest);
        GL.DepthMask(false);
        GL.Enable(EnableCap.Blend);
        GL.BlendFunc(BlendingFactor.One, BlendingFactor.OneMinusSrcAlpha);
        GL.UseProgram(program);
        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindTexture(TextureTarget.Texture2D, textures[index]);
        GL.BindVertexArray(vertexArray);
        // Three vertices with no buffers: the vertex shader derives each position from the vertex
        // index.
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
        GL.BindVertexArray(oldArray);
        GL.BindTexture(TextureTarget.Texture2D, oldTexture);
        GL.UseProgram(oldProgram);
        GL.Viewport(viewport[0], viewport[1], viewport[2], viewport[3]);
        GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        GL.DepthMask(oldWrite);
        if (!oldBlend)
        {
            GL.Disable(EnableCap.Blend);
        }
        if (oldDepth)
        {
            GL.Enable(EnableCap.DepthTest);
        }
    }

    /// <summary>
    /// Checks each pending fence without waiting (timeout 0), deletes every signalled one, and
    /// announces the newest of them by fence order. Example: fences on 1 (order 7) and 2 (order 8),
    /// both signalled, make 2 Latest and free both images.
    /// </summary>
    private void PollFences()
    {
        int newest = -1;
        for (int i = 0; i < ImageCount; i++)
        {
            if (fences[i] == 0)
            {
                continue;
            }
            WaitSyncStatus status = GL.ClientWaitSync(fences[i], 0, 0);
            if (status == WaitSyncStatus.AlreadySignaled || status == WaitSyncStatus.ConditionSatisfied)
            {
                GL.DeleteSync(fences[i]);
                fences[i] = IntPtr.Zero;
                if (newest < 0 || fenceOrder[i] > fenceOrder[newest])
                {
                    newest = i;
                }
            }
        }
        // When nothing has signalled, Latest and the native side's image keep their previous
        // values.
        if (newest >= 0)
        {
            Latest = newest;
            MenuNative.SetGuiImage(menu, generation, Latest);
        }
    }

    /// <summary>
    /// Rebuilds all three images on the target's current memory. It creates one depth-stencil
    /// renderbuffer that the three framebuffers share, since only one is drawn at a time. Each
    /// memory handle is then imported as a dedicated memory object, with an RGBA8 texture and a
    /// framebuffer placed on it.
    /// </summary>
    private bool Import(LiveNative.GuiTarget target)
    {
        DeleteGlObjects();
        int oldTexture = GL.GetInteger(GetPName.TextureBinding2D);
        int oldFramebuffer = GL.GetInteger(GetPName.FramebufferBinding);
        int oldRenderbuffer = GL.GetInteger(GetPName.RenderbufferBinding);
        // Clears errors left by earlier GL calls, so the single GetError after the loop reports
        // only this import.
        while (GL.GetError() != ErrorCode.NoError)
        {
        }
        depthBuffer = GL.GenRenderbuffer();
        GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, depthBuffer);
        GL.RenderbufferStorage(
            RenderbufferTarget.Renderbuffer,
            RenderbufferStorage.Depth24Stencil8,
            target.Width,
            target.Height);
        bool complete = true;
        for (int i = 0; i < ImageCount; i++)
        {
            GL.Ext.CreateMemoryObjects(1, ref memoryObjects[i]);
            // The dedicated flag is set before the import, because EXT_external_objects lets
            // memory object parameters change only before memory is imported into them.
            int dedicated = 1;
            GL.Ext.MemoryObjectParameter(
                memoryObjects[i],
                MemoryObjectParameterName.DedicatedMemoryObjectExt,
                ref dedicated);
            SharedMemory.Import(
                memoryObjects[i],
                target.MemorySize(i),
                target.MemoryHandle(i));
            textures[i] = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, textures[i]);
            GL.Ext.TexStorageMem2D(
                TextureTarget.Texture2D,
                1,
                SizedInternalFormat.Rgba8,
                target.Width,
                target.Height,
                memoryObjects[i],
                0);
            GL.TexParameter(
                TextureTarget.Texture2D,
                TextureParameterName.TextureMinFilter,
                (int)TextureMinFilter.Nearest);
            GL.TexParameter(
                TextureTarget.Texture2D,
                TextureParameterName.TextureMagFilter,
                (int)TextureMagFilter.Nearest);
            framebuffers[i] = GL.GenFramebuffer();
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffers[i]);
            GL.FramebufferTexture2D(
                FramebufferTarget.Framebuffer,
                FramebufferAttachment.ColorAttachment0,
                TextureTarget.Texture2D,
                textures[i],
                0);
            GL.FramebufferRenderbuffer(
                FramebufferTarget.Framebuffer,
                FramebufferAttachment.DepthStencilAttachment,
                RenderbufferTarget.Renderbuffer,
                depthBuffer);
            complete &= GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer) ==
                FramebufferErrorCode.FramebufferComplete;
        }
        // Bindings are restored before the error check, so the caller's state is back whether or
        // not the import worked.
        GL.BindTexture(TextureTarget.Texture2D, oldTexture);
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, oldFramebuffer);
        GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, oldRenderbuffer);
        ErrorCode error = GL.GetError();
        if (error != ErrorCode.NoError || !complete)
        {
            Failed = true;
            DeleteGlObjects();
            logger.Warning(LogPrefix + "Importing the HDR menu's GUI layer into OpenGL failed (" +
                error + (complete ? "" : ", framebuffer incomplete") + "). The menu stays as it is.");
            return false;
        }
        generation = target.Generation;
        // No image of the new generation has finished yet, so the native side is told -1 until a
        // fence signals.
        Latest = -1;
        MenuNative.SetGuiImage(menu, generation, -1);
        return true;
    }

    /// <summary>
    /// Leaves every handle at 0, so the method can run again from Import, a failed import or
    /// Dispose without deleting anything twice. The program and vertex array are left alone.
    /// </summary>
    private void DeleteGlObjects()
    {
        for (int i = 0; i < ImageCount; i++)
        {
            if (fences[i] != 0)
            {
                GL.DeleteSync(fences[i]);
                fences[i] = 0;
            }
            if (framebuffers[i] != 0)
            {
                GL.DeleteFramebuffer(framebuffers[i]);
                framebuffers[i] = 0;
            }
            if (textures[i] != 0)
            {
                GL.DeleteTexture(textures[i]);
                textures[i] = 0;
            }
            if (memoryObjects[i] != 0)
            {
                GL.Ext.DeleteMemoryObject(memoryObjects[i]);
                memoryObjects[i] = 0;
            }
        }
        if (depthBuffer != 0)
        {
            GL.DeleteRenderbuffer(depthBuffer);
            depthBuffer = 0;
        }
        Latest = -1;
        writing = -1;
    }

    /// <summary>
    /// The vertex shader turns vertex IDs 0, 1 and 2 into corners (0,0), (2,0) and (0,2), that is
    /// clip positions (-1,-1), (3,-1) and (-1,3). This gives one triangle covering the screen,
    /// whose uv runs from 0 to 1 over the visible part.
    /// </summary>
    private bool Build()
    {
        const string vertex = @"#version 330 core
out vec2 uv;
void main()
{
    vec2 corner = vec2((gl_VertexID << 1) & 2, gl_VertexID & 2);
    uv = corner;
    gl_Position = vec4(corner * 2.0 - 1.0, 0.0, 1.0);
}";
        const string fragment = @"#version 330 core
in vec2 uv;
uniform sampler2D layer;
out vec4 colour;
void main()
{
    colour = texture(layer, uv);
}";
        int vertexShader = Compile(ShaderType.VertexShader, vertex);
        int fragmentShader = Compile(ShaderType.FragmentShader, fragment);
        int shaderProgram = 0;
        if (vertexShader != 0 && fragmentShader != 0)
        {
            shaderProgram = GL.CreateProgram();
            GL.AttachShader(shaderProgram, vertexShader);
            GL.AttachShader(shaderProgram, fragmentShader);
            GL.LinkProgram(shaderProgram);
            GL.GetProgram(shaderProgram, GetProgramParameterName.LinkStatus, out int linked);
            if (linked == 0)
            {
                logger.Warning(LogPrefix + "The HDR menu's window copy would not link: " +
                    GL.GetProgramInfoLog(shaderProgram));
                GL.DeleteProgram(shaderProgram);
                shaderProgram = 0;
            }
        }
        if (vertexShader != 0)
        {
            GL.DeleteShader(vertexShader);
        }
        if (fragmentShader != 0)
        {
            GL.DeleteShader(fragmentShader);
        }
        // A compile or link failure sets Failed, which also stops Begin from drawing into the
        // images.
        if (shaderProgram == 0)
        {
            Failed = true;
            return false;
        }
        program = shaderProgram;
        int oldProgram = GL.GetInteger(GetPName.CurrentProgram);
        GL.UseProgram(program);
        // The sampler reads texture unit 0, which is where DrawOverWindow binds the image.
        GL.Uniform1(GL.GetUniformLocation(program, "layer"), 0);
        GL.UseProgram(oldProgram);
        // An empty vertex array is bound when drawing, because the core profile needs one even
        // when there are no attributes.
        vertexArray = GL.GenVertexArray();
        return true;
    }

    /// <summary>
    /// Returns the shader handle, or 0 after logging the compiler's message and deleting the
    /// shader.
    /// </summary>
    private int Compile(ShaderType type, string source)
    {
        int shader = GL.CreateShader(type);
        GL.ShaderSource(shader, source);
        GL.CompileShader(shader);
        GL.GetShader(shader, ShaderParameter.CompileStatus, out int compiled);
        if (compiled != 0)
        {
            return shader;
        }
        logger.Warning(LogPrefix + "The HDR menu's window copy would not compile: " +
            GL.GetShaderInfoLog(shader));
        GL.DeleteShader(shader);
        return 0;
    }

    public void Dispose()
    {
        // Any open Begin is closed first, so RtxSeams and the framebuffer binding point back at
        // the window before the objects are deleted.
        if (writing >= 0)
        {
            End();
        }
        DeleteGlObjects();
        if (vertexArray != 0)
        {
            GL.DeleteVertexArray(vertexArray);
            vertexArray = 0;
        }
        if (program != 0)
        {
            GL.DeleteProgram(program);
            program = 0;
        }
    }
}
