/*
 * Stand-in for the game's API maths types (Vintagestory.API.MathTools): plain vectors with public
 * fields, block positions and the index helper the chunk maps key on.
 */
namespace Vintagestory.API.MathTools;

public partial class Vec2f(float x, float y) { public float X = x, Y = y; public Vec2f() : this(0, 0) { } }
public partial class Vec2i(int x, int y) { public int X = x, Y = y; public Vec2i() : this(0, 0) { } }
public partial class Vec3f(float x, float y, float z) { public float X = x, Y = y, Z = z; public Vec3f() : this(0, 0, 0) { } }
public partial class Vec4f(float x, float y, float z, float w) { public float X = x, Y = y, Z = z, W = w; public Vec4f() : this(0, 0, 0, 0) { } }
public partial class Vec3d(double x, double y, double z) { public double X = x, Y = y, Z = z; public Vec3d() : this(0, 0, 0) { } }

public partial class Vec3i(int x, int y, int z)
{
    public int X = x, Y = y, Z = z;
    public Vec3i() : this(0, 0, 0) { }
}

public partial class BlockPos(int x, int y, int z)
{
    public int X = x, Y = y, Z = z;
    public BlockPos() : this(0, 0, 0) { }
}

public partial class Size2i(int width, int height) { public int Width = width, Height = height; }

public static partial class MapUtil
{
    /// <summary>One long per chunk position, x fastest, then z, then y.</summary>
    public static long Index3dL(int x, int y, int z, long sizeX, long sizeZ) => (y * sizeZ + z) * sizeX + x;

    /// <summary>The position an Index3dL index stands for, written into pos.</summary>
    public static void PosInt3d(long index, long sizeX, long sizeZ, Vec3i pos)
    {
        pos.X = (int) (index % sizeX);
        pos.Z = (int) (index / sizeX % sizeZ);
        pos.Y = (int) (index / sizeX / sizeZ);
    }
}
