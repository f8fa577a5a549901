/* Stand-in for the game's API maths (Vintagestory.API.MathTools): the helpers, matrices, random
 * distributions and colour conversions the add-on calls, doing the plain arithmetic their names say.
 * Matrices are float[16] or double[16], column-major as GL takes them. */
namespace Vintagestory.API.MathTools;

public static partial class GameMath
{
    public const float PI = MathF.PI, TWOPI = 2 * MathF.PI, PIHALF = MathF.PI / 2, DEG2RAD = MathF.PI / 180;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    /// <summary>The remainder that keeps the sign of the divisor.</summary>
    public static float Mod(float value, float modulus) => ((value % modulus) + modulus) % modulus;
    public static double Mod(double value, double modulus) => ((value % modulus) + modulus) % modulus;
    public static int Mod(int value, int modulus) => ((value % modulus) + modulus) % modulus;
    public static float Lerp(float v0, float v1, float t) => v0 + (v1 - v0) * t;
    public static double Lerp(double v0, double v1, double t) => v0 + (v1 - v0) * t;
    public static double BiLerp(double topLeft, double topRight, double botLeft, double botRight, double x, double z)
        => Lerp(Lerp(topLeft, topRight, x), Lerp(botLeft, botRight, x), z);
    public static double Smootherstep(double x) { x = Clamp(x, 0, 1); return x * x * x * (x * (x * 6 - 15) + 10); }
    /// <summary>A well mixed hash of three integers (MurmurHash3's finaliser over each).</summary>
    public static int MurmurHash3(int x, int y, int z)
    {
        uint h = 0x9747B28C;
        foreach (int v in (ReadOnlySpan<int>)[x, y, z])
        {
            uint k = (uint)v * 0xCC9E2D51;
            k = (k << 15 | k >> 17) * 0x1B873593;
            h ^= k;
            h = (h << 13 | h >> 19) * 5 + 0xE6546B64;
        }
        h ^= h >> 16; h *= 0x85EBCA6B; h ^= h >> 13; h *= 0xC2B2AE35; h ^= h >> 16;
        return (int)h;
    }
}

public static partial class ColorUtil
{
    /// <summary>Steps of hue and saturation in the game's packed light colours.</summary>
    public static readonly int HueQuantities = 64, SatQuantities = 8;
    public static readonly double[] BlackArgbDouble = [0, 0, 0, 1];
    /// <summary>RGBA bytes (red lowest) to 0..1 floats.</summary>
    public static Vec4f ToRGBAVec4f(int rgba) => new((rgba & 255) / 255f, (rgba >> 8 & 255) / 255f, (rgba >> 16 & 255) / 255f, (rgba >> 24 & 255) / 255f);
    /// <summary>Hue, saturation and value, each 0..255.</summary>
    public static int[] RgbToHsvInts(int r, int g, int b)
    {
        int max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), delta = max - min;
        if (delta == 0) return [0, 0, max];
        double h = max == r ? (g - b) / (double)delta : max == g ? 2 + (b - r) / (double)delta : 4 + (r - g) / (double)delta;
        return [(int)(GameMath.Mod(h / 6, 1) * 255), 255 * delta / max, max];
    }
    public static int[] Hsv2RgbInts(int h, int s, int v)
    {
        if (s == 0) return [v, v, v];
        double sector = h / 256.0 * 6, f = sector - Math.Floor(sector);
        int p = v * (255 - s) / 255, q = (int)(v * (255 - s * f) / 255), t = (int)(v * (255 - s * (1 - f)) / 255);
        return ((int)sector % 6) switch { 0 => [v, t, p], 1 => [q, v, p], 2 => [p, v, t], 3 => [p, q, v], 4 => [t, p, v], _ => [v, p, q] };
    }
}

/// <summary>4x4 float matrices as float[16].</summary>
public static partial class Mat4f
{
    public static float[] Create() => Identity(new float[16]);
    public static float[] Identity(float[] output)
    {
        Array.Clear(output);
        output[0] = output[5] = output[10] = output[15] = 1;
        return output;
    }
    public static float[] Multiply(float[] output, float[] a, float[] b)
    {
        Span<float> r = stackalloc float[16];
        for (int col = 0; col < 4; col++)
            for (int row = 0; row < 4; row++)
                r[col * 4 + row] = a[row] * b[col * 4] + a[4 + row] * b[col * 4 + 1] + a[8 + row] * b[col * 4 + 2] + a[12 + row] * b[col * 4 + 3];
        r.CopyTo(output);
        return output;
    }
    public static float[] Mul(float[] output, float[] a, float[] b) => Multiply(output, a, b);
    public static float[] Translate(float[] output, float[] input, float x, float y, float z)
        => Multiply(output, input, [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, y, z, 1]);
    public static float[] Scale(float[] output, float[] input, float x, float y, float z)
        => Multiply(output, input, [x, 0, 0, 0, 0, y, 0, 0, 0, 0, z, 0, 0, 0, 0, 1]);
    public static float[] Scale(float[] output, float[] input, float[] xyz) => Scale(output, input, xyz[0], xyz[1], xyz[2]);
    public static float[] RotateX(float[] output, float[] input, float rad)
    { float c = MathF.Cos(rad), s = MathF.Sin(rad); return Multiply(output, input, [1, 0, 0, 0, 0, c, s, 0, 0, -s, c, 0, 0, 0, 0, 1]); }
    public static float[] RotateY(float[] output, float[] input, float rad)
    { float c = MathF.Cos(rad), s = MathF.Sin(rad); return Multiply(output, input, [c, 0, -s, 0, 0, 1, 0, 0, s, 0, c, 0, 0, 0, 0, 1]); }
    public static float[] RotateZ(float[] output, float[] input, float rad)
    { float c = MathF.Cos(rad), s = MathF.Sin(rad); return Multiply(output, input, [c, s, 0, 0, -s, c, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1]); }
    /// <summary>Transforms a point (w = 1) into output[0..2].</summary>
    public static void MulWithVec3_Position(float[] matrix, float x, float y, float z, Vec3f output)
    {
        output.X = matrix[0] * x + matrix[4] * y + matrix[8] * z + matrix[12];
        output.Y = matrix[1] * x + matrix[5] * y + matrix[9] * z + matrix[13];
        output.Z = matrix[2] * x + matrix[6] * y + matrix[10] * z + matrix[14];
    }
}

/// <summary>4x4 double matrices as double[16].</summary>
public static partial class Mat4d
{
    public static double[] Multiply(double[] output, double[] a, double[] b)
    {
        Span<double> r = stackalloc double[16];
        for (int col = 0; col < 4; col++)
            for (int row = 0; row < 4; row++)
                r[col * 4 + row] = a[row] * b[col * 4] + a[4 + row] * b[col * 4 + 1] + a[8 + row] * b[col * 4 + 2] + a[12 + row] * b[col * 4 + 3];
        r.CopyTo(output);
        return output;
    }
    public static double[] Multiply(double[] output, float[] a, double[] b) => Multiply(output, Array.ConvertAll(a, v => (double)v), b);
    /// <summary>The inverse by cofactors; null when the matrix is singular.</summary>
    public static double[] Invert(double[] output, double[] m)
    {
        var inv = new double[16];
        Span<double> sub = stackalloc double[9];
        for (int i = 0; i < 16; i++)
        {
            int row = i % 4, col = i / 4;
            // The 3x3 minor without this entry's column (as row of the result) and row.
            int n = 0;
            for (int c = 0; c < 4; c++) if (c != row) for (int r = 0; r < 4; r++) if (r != col) sub[n++] = m[c * 4 + r];
            double minor = sub[0] * (sub[4] * sub[8] - sub[5] * sub[7]) - sub[3] * (sub[1] * sub[8] - sub[2] * sub[7]) + sub[6] * (sub[1] * sub[5] - sub[2] * sub[4]);
            inv[i] = ((row + col) % 2 == 0 ? 1 : -1) * minor;
        }
        double det = m[0] * inv[0] + m[1] * inv[4] + m[2] * inv[8] + m[3] * inv[12];
        if (det == 0) return null;
        for (int i = 0; i < 16; i++) output[i] = inv[i] / det;
        return output;
    }
}

/// <summary>A random value around avg, spread by var: uniform between avg - var and avg + var.</summary>
public partial class NatFloat
{
    public float avg, var;
    public NatFloat(float averagevalue, float variance) { avg = averagevalue; var = variance; }
    public static NatFloat createUniform(float averagevalue, float variance) => new(averagevalue, variance);
    public float nextFloat() => avg + var * (2 * Random.Shared.NextSingle() - 1);
}

/// <summary>A value that changes over a particle's life by a function of its age.</summary>
public partial class EvolvingNatFloat
{
    public EnumTransformFunction transfrom;
    public float factor;
    public static EvolvingNatFloat create(EnumTransformFunction transform, float factor) => new() { transfrom = transform, factor = factor };
    /// <summary>The change at a life fraction from 0 to 1.</summary>
    public float nextFloat(float firstvalue, float sequence) => transfrom switch
    {
        EnumTransformFunction.LINEAR => firstvalue + factor * sequence,
        EnumTransformFunction.QUADRATIC => firstvalue + factor * sequence * sequence,
        EnumTransformFunction.CLAMPEDPOSITIVESINUS => firstvalue + factor * Math.Max(0, MathF.Sin(sequence * MathF.PI)),
        _ => firstvalue,
    };
}

public enum EnumTransformFunction { IDENTICAL, LINEAR, QUADRATIC, CLAMPEDPOSITIVESINUS }
