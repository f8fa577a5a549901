/* Stand-in for the game's content (Vintagestory.GameContent.Mechanics): the mechanical network's
 * renderer and its per-kind block renderers, which draw their blocks as instances. Each instance is
 * its light, then its 4x4 transform (translation at 12..14, scale 1 at 15), in a float buffer that
 * UpdateCustomFloatBuffer fills from the blocks the renderer holds. */
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent.Mechanics;

/// <summary>Draws one kind of mechanical block as instances of one mesh.</summary>
public partial class MechBlockRenderer
{
    /// <summary>Floats per instance: four of light, sixteen of transform.</summary>
    public const int FloatsPerInstance = 20;
    protected int quantityBlocks;
    protected CustomMeshDataPartFloat floatsPerVertex = new(FloatsPerInstance * 16) { Instanced = true, InterleaveStride = FloatsPerInstance * 4 };
    public readonly List<(Vec3d Pos, float Angle)> Blocks = new();

    /// <summary>Writes each held block's instance into the buffer.</summary>
    protected virtual void UpdateCustomFloatBuffer()
    {
        quantityBlocks = Blocks.Count;
        if (floatsPerVertex.Values.Length < quantityBlocks * FloatsPerInstance) floatsPerVertex.Values = new float[quantityBlocks * FloatsPerInstance];
        for (int i = 0; i < quantityBlocks; i++)
        {
            float[] matrix = Mat4f.Create();
            Mat4f.Translate(matrix, matrix, (float)Blocks[i].Pos.X, (float)Blocks[i].Pos.Y, (float)Blocks[i].Pos.Z);
            Mat4f.RotateY(matrix, matrix, Blocks[i].Angle);
            int at = i * FloatsPerInstance;
            floatsPerVertex.Values[at] = floatsPerVertex.Values[at + 1] = floatsPerVertex.Values[at + 2] = floatsPerVertex.Values[at + 3] = 1;
            Array.Copy(matrix, 0, floatsPerVertex.Values, at + 4, 16);
        }
        floatsPerVertex.Count = quantityBlocks * FloatsPerInstance;
    }
}

/// <summary>The mechanical network's renderer: one block renderer per kind.</summary>
public partial class MechNetworkRenderer : IRenderer
{
    protected List<MechBlockRenderer> MechBlockRenderer = new();
    public double RenderOrder => 0.5;
    public int RenderRange => 100;
    public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
    public void Dispose() { }
}
