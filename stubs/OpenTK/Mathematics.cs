/*
 * Stand-in for OpenTK 4's maths types (OpenTK.Mathematics): the vectors the window reports sizes and
 * positions in, and the matrix the shaders take. Plain value types, as in the library.
 */
namespace OpenTK.Mathematics;

public partial struct Vector2(float x, float y)
{
    public float X = x, Y = y;
    public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
    public override bool Equals(object obj) => obj is Vector2 v && v == this;
    public override int GetHashCode() => HashCode.Combine(X, Y);
}

public partial struct Vector2i(int x, int y)
{
    public int X = x, Y = y;
}

public partial struct Vector4(float x, float y, float z, float w)
{
    public float X = x, Y = y, Z = z, W = w;
}

/// <summary>Row-major 4x4 matrix, as GL receives it.</summary>
public partial struct Matrix4
{
    public Vector4 Row0, Row1, Row2, Row3;
    public static readonly Matrix4 Identity = new() { Row0 = new(1, 0, 0, 0), Row1 = new(0, 1, 0, 0), Row2 = new(0, 0, 1, 0), Row3 = new(0, 0, 0, 1) };
}
