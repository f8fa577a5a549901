/* Stand-in for the game's API vectors, block positions and matrix builder (Vintagestory.API.MathTools):
 * the arithmetic the add-on calls on them, beside the fields of MathTools.cs. */
using System.Text.Json;

namespace Vintagestory.API.MathTools
{
    public partial class Vec3d
    {
        public Vec3d Set(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
        public Vec3d Set(Vec3d other) => Set(other.X, other.Y, other.Z);
        public Vec3d Add(double x, double y, double z) { X += x; Y += y; Z += z; return this; }
        public Vec3d Add(Vec3d other) => Add(other.X, other.Y, other.Z);
        public Vec3d Add(Vec3f other) => Add(other.X, other.Y, other.Z);
        public Vec3d Scale(double factor) { X *= factor; Y *= factor; Z *= factor; return this; }
        public Vec3d Clone() => new(X, Y, Z);
        public Vec3d SubCopy(Vec3d other) => new(X - other.X, Y - other.Y, Z - other.Z);
        public double SquareDistanceTo(double x, double y, double z) => (X - x) * (X - x) + (Y - y) * (Y - y) + (Z - z) * (Z - z);
        public double SquareDistanceTo(Vec3d other) => SquareDistanceTo(other.X, other.Y, other.Z);
        public double DistanceTo(Vec3d other) => Math.Sqrt(SquareDistanceTo(other));
        public double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public BlockPos AsBlockPos => new((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));
        public override string ToString() => $"x={X}, y={Y}, z={Z}";
    }

    public partial class Vec3f
    {
        public Vec3f Set(float x, float y, float z) { X = x; Y = y; Z = z; return this; }
        public Vec3f Add(float x, float y, float z) { X += x; Y += y; Z += z; return this; }
        public Vec3f Mul(float factor) { X *= factor; Y *= factor; Z *= factor; return this; }
        public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
        public Vec3f Normalize() { float length = Length(); return length == 0 ? this : Mul(1 / length); }
        public Vec3f Clone() => new(X, Y, Z);
    }

    public partial class Vec2f
    {
        public Vec2f(Size2i size) : this(size.Width, size.Height) { }
    }

    public partial class Vec4f
    {
        public float R { get => X; set => X = value; }
        public float G { get => Y; set => Y = value; }
        public float B { get => Z; set => Z = value; }
        public float A { get => W; set => W = value; }
    }

    /// <summary>A block position; dimensions other than 0 are stacked above the world at DimensionBoundary.</summary>
    public partial class BlockPos : IEquatable<BlockPos>
    {
        public const int DimensionBoundary = 32768;
        public int dimension;
        public BlockPos(int dim) : this(0, 0, 0) => dimension = dim;
        public BlockPos(int x, int y, int z, int dim) : this(x, y, z) => dimension = dim;
        public int InternalY => Y + dimension * DimensionBoundary;
        public BlockPos Set(int x, int y, int z) { X = x; Y = y; Z = z; return this; }
        public BlockPos SetDimension(int dim) { dimension = dim; return this; }
        /// <summary>Sets from an internal y, splitting off the dimension.</summary>
        public BlockPos SetAndCorrectDimension(int x, int y, int z) { X = x; Y = y % DimensionBoundary; Z = z; dimension = y / DimensionBoundary; return this; }
        public BlockPos Up(int dy = 1) { Y += dy; return this; }
        public BlockPos Copy() => new(X, Y, Z, dimension);
        public BlockPos AddCopy(int dx, int dy, int dz) => new(X + dx, Y + dy, Z + dz, dimension);
        public BlockPos DownCopy(int dy = 1) => AddCopy(0, -dy, 0);
        /// <summary>The distance from the block's centre to a point.</summary>
        public double DistanceTo(Vec3d pos) => Math.Sqrt((X + 0.5 - pos.X) * (X + 0.5 - pos.X) + (Y + 0.5 - pos.Y) * (Y + 0.5 - pos.Y) + (Z + 0.5 - pos.Z) * (Z + 0.5 - pos.Z));
        public bool Equals(BlockPos other) => other is not null && X == other.X && Y == other.Y && Z == other.Z && dimension == other.dimension;
        public override bool Equals(object obj) => obj is BlockPos other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
        public override string ToString() => $"{X}, {Y}, {Z}" + (dimension == 0 ? "" : $" : {dimension}");
    }

    /// <summary>A 4x4 float matrix built up by chained calls, each applied on the right.</summary>
    public partial class Matrixf
    {
        public float[] Values = Mat4f.Create();
        public Matrixf Identity() { Mat4f.Identity(Values); return this; }
        public Matrixf Set(float[] values) { Array.Copy(values, Values, 16); return this; }
        public Matrixf Mul(float[] matrix) { Mat4f.Mul(Values, Values, matrix); return this; }
        public Matrixf Mul(Matrixf matrix) => Mul(matrix.Values);
        public Matrixf Translate(float x, float y, float z) { Mat4f.Translate(Values, Values, x, y, z); return this; }
        public Matrixf Translate(double x, double y, double z) => Translate((float)x, (float)y, (float)z);
        public Matrixf Scale(float x, float y, float z) { Mat4f.Scale(Values, Values, x, y, z); return this; }
        public Matrixf RotateX(float rad) { Mat4f.RotateX(Values, Values, rad); return this; }
        public Matrixf RotateY(float rad) { Mat4f.RotateY(Values, Values, rad); return this; }
        public Matrixf RotateZ(float rad) { Mat4f.RotateZ(Values, Values, rad); return this; }
        public Matrixf RotateYDeg(float deg) => RotateY(deg * GameMath.DEG2RAD);
        public Matrixf Rotate(float radX, float radY, float radZ) => RotateX(radX).RotateY(radY).RotateZ(radZ);
        public Matrixf Rotate(Vec3f rad) => Rotate(rad.X, rad.Y, rad.Z);
    }

    public static partial class Mat4f
    {
        /// <summary>The inverse into output; null when the matrix is singular.</summary>
        public static float[] Invert(float[] output, float[] matrix)
        {
            // Inverts in double precision through Mat4d and casts back, whereas the game's Mat4f
            // works in float, so results can differ from the game's in the last bits.
            double[] inverse = Mat4d.Invert(new double[16], Array.ConvertAll(matrix, v => (double)v));
            if (inverse is null) return null;
            for (int i = 0; i < 16; i++) output[i] = (float)inverse[i];
            return output;
        }
    }
}

namespace Vintagestory.API.Common
{
    /// <summary>JSON reading of the game's asset files: fields and properties, case-insensitive, comments and trailing commas allowed.</summary>
    public static partial class JsonUtil
    {
        static readonly JsonSerializerOptions Options = new()
        {
            IncludeFields = true, PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
        };
        /// <summary>
        /// Reads with System.Text.Json, while the game's JsonUtil goes through Newtonsoft.Json, so
        /// Newtonsoft attributes and converters on the target type have no effect here.
        /// </summary>
        public static T FromBytes<T>(byte[] data) => JsonSerializer.Deserialize<T>(data, Options);
    }
}
