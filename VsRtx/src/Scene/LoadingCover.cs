/*
 * Holds the last picture of the loading screen at the world handover: CaptureWindow copies the
 * window's current picture into a texture of its own, and Draw puts it over whatever framebuffer
 * is bound, stretched to the size given, until Release. So the player keeps seeing the loading
 * screen, not a half-built world, while the traced view takes over. Both copies are framebuffer
 * blits between GL-oriented images, so nothing is flipped; the game's bindings are put back after.
 */
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;

namespace VsRtx.Scene;

/// <summary>A still of the window, held over the frame while the view hands over.</summary>
internal sealed class LoadingCover(ICoreClientAPI api) : IDisposable
{
    int texture, framebuffer, width, height;

    /// <summary>Whether a picture is held.</summary>
    public bool Held { get; private set; }

    /// <summary>Copies the window's picture as it stands; a window of no size holds nothing.</summary>
    public void CaptureWindow()
    {
        int w = api.Render.FrameWidth, h = api.Render.FrameHeight;
        if (w <= 0 || h <= 0) return;
        var read = GL.GetInteger(GetPName.ReadFramebufferBinding);
        var draw = GL.GetInteger(GetPName.DrawFramebufferBinding);
        var bound = GL.GetInteger(GetPName.TextureBinding2D);
        if (w != width || h != height) Release();
        if (texture == 0)
        {
            texture = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, texture);
            GL.TexStorage2D(TextureTarget2d.Texture2D, 1, SizedInternalFormat.Rgba8, w, h);
            framebuffer = GL.GenFramebuffer();
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffer);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, texture, 0);
            (width, height) = (w, h);
        }
        GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, 0);
        GL.BindFramebuffer(FramebufferTarget.DrawFramebuffer, framebuffer);
        GL.BlitFramebuffer(0, 0, w, h, 0, 0, w, h, ClearBufferMask.ColorBufferBit, BlitFramebufferFilter.Nearest);
        GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, read);
        GL.BindFramebuffer(FramebufferTarget.DrawFramebuffer, draw);
        GL.BindTexture(TextureTarget.Texture2D, bound);
        Held = GL.GetError() == ErrorCode.NoError;
        if (!Held) Release();
    }

    /// <summary>Draws the held picture over the bound framebuffer at this size.</summary>
    public void Draw(int targetWidth, int targetHeight)
    {
        if (!Held) return;
        var read = GL.GetInteger(GetPName.ReadFramebufferBinding);
        var scissor = GL.IsEnabled(EnableCap.ScissorTest);
        GL.Disable(EnableCap.ScissorTest);
        GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, framebuffer);
        GL.BlitFramebuffer(0, 0, width, height, 0, 0, targetWidth, targetHeight, ClearBufferMask.ColorBufferBit, BlitFramebufferFilter.Linear);
        GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, read);
        if (scissor) GL.Enable(EnableCap.ScissorTest);
    }

    /// <summary>Lets the picture go.</summary>
    public void Release()
    {
        Held = false;
        if (texture != 0) GL.DeleteTexture(texture);
        if (framebuffer != 0) GL.DeleteFramebuffer(framebuffer);
        texture = framebuffer = width = height = 0;
    }

    public void Dispose() => Release();
}
