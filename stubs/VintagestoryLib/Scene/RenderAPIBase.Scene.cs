/* Stand-in for the game's engine (VintagestoryLib): the members of the render API that the add-on
 * reads beyond RenderAPIBase in Client.cs. The frame size is the platform's window size; the
 * camera and projection matrices are what the render loop last set. */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace Vintagestory.Client;

public partial class RenderAPIBase
{
    public int FrameWidth => platform.WindowSize.Width;
    public int FrameHeight => platform.WindowSize.Height;
    public DefaultShaderUniforms ShaderUniforms { get; } = new();
    public double[] CameraMatrixOrigin { get; set; } = Array.ConvertAll(Mat4f.Create(), v => (double)v);
    public float[] CameraMatrixOriginf => Array.ConvertAll(CameraMatrixOrigin, v => (float)v);
    public double[] PerspectiveProjectionMat { get; set; } = Array.ConvertAll(Mat4f.Create(), v => (double)v);
    public double[] PerspectiveViewMat { get; set; } = Array.ConvertAll(Mat4f.Create(), v => (double)v);
    public float[] CurrentProjectionMatrix { get; set; } = Mat4f.Create();
    public bool CameraStuck { get; set; }
    public FrameBufferRef CurrentFrameBuffer => platform.CurrentFrameBuffer;
    public List<FrameBufferRef> FrameBuffers { get; } = new();
    /// <summary>Items draw with their default mesh, placed by the plain transform: no move, turn or scale of their own here.</summary>
    public ItemRenderInfo GetItemStackRenderInfo(ItemSlot inSlot, EnumItemRenderTarget ground, float dt) => new() { dt = dt, Transform = new() };
    public void Render2DTexturePremultipliedAlpha(int textureid, float posX, float posY, float width, float height, float z = 50, Vec4f color = null)
        => Render2DTexture(textureid, posX, posY, width, height, z, color);
    public void RenderMesh(MeshRef meshRef) => platform.RenderMesh(meshRef);
}
