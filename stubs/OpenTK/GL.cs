/*
 * Stand-in for OpenTK 4's OpenGL bindings (OpenTK.Graphics.OpenGL). There is no GPU here: each call
 * keeps the state a later call or a read-back would see (bound framebuffer, program, viewport,
 * blend) and draws nothing.
 */
using OpenTK.Mathematics;

namespace OpenTK.Graphics.OpenGL;

public enum FramebufferTarget { Framebuffer = 0x8D40, ReadFramebuffer = 0x8CA8, DrawFramebuffer = 0x8CA9 }
public enum BlendingFactor { Zero = 0, One = 1, SrcAlpha = 0x0302, OneMinusSrcAlpha = 0x0303 }
public enum TextureUnit { Texture0 = 0x84C0 }
public enum TextureTarget { Texture2D = 0x0DE1, TextureCubeMap = 0x8513, Texture2DArray = 0x8C1A }

public static partial class GL
{
    public static int Framebuffer, Program, BoundTexture, ActiveUnit;
    public static (int X, int Y, int Width, int Height) ViewportRect;
    public static (BlendingFactor Source, BlendingFactor Destination) Blend;
    public static float LineWidthValue = 1;

    public static void BindFramebuffer(FramebufferTarget target, int framebuffer) => Framebuffer = framebuffer;
    public static void UseProgram(int program) => Program = program;
    public static void Viewport(int x, int y, int width, int height) => ViewportRect = (x, y, width, height);
    public static void BlendFunc(BlendingFactor source, BlendingFactor destination) => Blend = (source, destination);
    public static void BlendFunc(int buffer, BlendingFactor source, BlendingFactor destination) { if (buffer == 0) Blend = (source, destination); }
    public static void LineWidth(float width) => LineWidthValue = width;
    public static void ActiveTexture(TextureUnit unit) => ActiveUnit = unit - TextureUnit.Texture0;
    public static void BindTexture(TextureTarget target, int texture) => BoundTexture = texture;

    /// <summary>Keeps the pixels last written into each texture, so a read-back returns them.</summary>
    public static readonly Dictionary<int, int[]> TexturePixels = new();
    public static void TexSubImage2D(TextureTarget target, int level, int x, int y, int width, int height, int[] pixels) { if (level == 0) TexturePixels[BoundTexture] = pixels; }

    // Uniforms go to the bound program, which a GPU would hold; nothing reads them back here.
    public static void Uniform1(int location, float x) { }
    public static void Uniform1(int location, int x) { }
    public static void Uniform2(int location, float x, float y) { }
    public static void Uniform2(int location, int x, int y) { }
    public static void Uniform3(int location, float x, float y, float z) { }
    public static void Uniform3(int location, int x, int y, int z) { }
    public static void Uniform4(int location, float x, float y, float z, float w) { }
    public static void Uniform1(int location, int count, float[] values) { }
    public static void Uniform2(int location, int count, float[] values) { }
    public static void Uniform3(int location, int count, float[] values) { }
    public static void Uniform4(int location, int count, float[] values) { }
    public static void UniformMatrix4(int location, bool transpose, ref Matrix4 matrix) { }
    public static void UniformMatrix4(int location, int count, bool transpose, float[] values) { }
    public static void UniformMatrix4x3(int location, int count, bool transpose, float[] values) { }
}
