// Stand-in for AutoCAD's geometry types (Autodesk.AutoCAD.Geometry): points, vectors, scales and
// 4x4 transforms, with the members the DORVARIX plug-in calls.
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry;

public readonly record struct Point2d(double X, double Y)
{
    public double GetDistanceTo(Point2d other) => Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X},{Y})");
}

public readonly record struct Point3d(double X, double Y, double Z)
{
    public static Point3d Origin => new(0, 0, 0);
    public double DistanceTo(Point3d other) => GetVectorTo(other).Length;
    public Vector3d GetVectorTo(Point3d other) => new(other.X - X, other.Y - Y, other.Z - Z);
    public Point3d TransformBy(Matrix3d matrix) => matrix.Apply(this);
    public static Point3d operator +(Point3d point, Vector3d vector) => new(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);
    public static Point3d operator -(Point3d point, Vector3d vector) => new(point.X - vector.X, point.Y - vector.Y, point.Z - vector.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X},{Y},{Z})");
}

public readonly record struct Vector3d(double X, double Y, double Z)
{
    internal static Vector3d XAxis => new(1, 0, 0);
    internal static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public double DotProduct(Vector3d other) => X * other.X + Y * other.Y + Z * other.Z;
    internal Vector3d CrossProduct(Vector3d o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
    public Vector3d GetNormal() => Length == 0 ? this : this / Length;
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3d operator *(Vector3d a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vector3d operator *(double s, Vector3d a) => a * s;
    public static Vector3d operator /(Vector3d a, double s) => new(a.X / s, a.Y / s, a.Z / s);
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X},{Y},{Z})");
}

public readonly record struct Scale3d(double X, double Y, double Z)
{
    public Scale3d(double factor) : this(factor, factor, factor) { }
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X},{Y},{Z})");
}

/// <summary>A 4x4 affine transform, row-major: point' = M · (x, y, z, 1).</summary>
public readonly struct Matrix3d : IEquatable<Matrix3d>
{
    private readonly double[]? m;

    private Matrix3d(double[] values) => m = values;

    private double this[int row, int column] => m is null ? (row == column ? 1 : 0) : m[row * 4 + column];

    public static Matrix3d Identity => new(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

    public static Matrix3d Displacement(Vector3d vector) =>
        new(new double[] { 1, 0, 0, vector.X, 0, 1, 0, vector.Y, 0, 0, 1, vector.Z, 0, 0, 0, 1 });

    internal static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
    {
        var a = axis.GetNormal();
        double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
        var r = new Matrix3d(new double[]
        {
            t * a.X * a.X + c, t * a.X * a.Y - s * a.Z, t * a.X * a.Z + s * a.Y, 0,
            t * a.X * a.Y + s * a.Z, t * a.Y * a.Y + c, t * a.Y * a.Z - s * a.X, 0,
            t * a.X * a.Z - s * a.Y, t * a.Y * a.Z + s * a.X, t * a.Z * a.Z + c, 0,
            0, 0, 0, 1,
        });
        var toOrigin = Point3d.Origin.GetVectorTo(center);
        return Displacement(toOrigin) * r * Displacement(-toOrigin);
    }

    /// <summary>
    /// This stub takes a Scale3d, so each axis can get its own factor, unlike AutoCAD's
    /// Matrix3d.Scaling, which takes one factor for all three axes.
    /// </summary>
    internal static Matrix3d Scaling(Scale3d scale, Point3d center)
    {
        var toOrigin = Point3d.Origin.GetVectorTo(center);
        var s = new Matrix3d(new double[] { scale.X, 0, 0, 0, 0, scale.Y, 0, 0, 0, 0, scale.Z, 0, 0, 0, 0, 1 });
        return Displacement(toOrigin) * s * Displacement(-toOrigin);
    }

    /// <summary>The transform whose columns are the given axes and origin (plane to world).</summary>
    internal static Matrix3d FromAxes(Point3d origin, Vector3d x, Vector3d y, Vector3d z) =>
        new(new double[] { x.X, y.X, z.X, origin.X, x.Y, y.Y, z.Y, origin.Y, x.Z, y.Z, z.Z, origin.Z, 0, 0, 0, 1 });

    public static Matrix3d operator *(Matrix3d a, Matrix3d b)
    {
        var r = new double[16];
        for (var i = 0; i < 4; i++)
        for (var j = 0; j < 4; j++)
        {
            double sum = 0;
            for (var k = 0; k < 4; k++) sum += a[i, k] * b[k, j];
            r[i * 4 + j] = sum;
        }
        return new Matrix3d(r);
    }

    public Matrix3d Inverse()
    {
        var a = new double[4, 8];
        for (var i = 0; i < 4; i++)
        {
            for (var j = 0; j < 4; j++) a[i, j] = this[i, j];
            a[i, 4 + i] = 1;
        }
        for (var col = 0; col < 4; col++)
        {
            var pivot = col;
            for (var row = col + 1; row < 4; row++) if (Math.Abs(a[row, col]) > Math.Abs(a[pivot, col])) pivot = row;
            if (Math.Abs(a[pivot, col]) < 1e-300) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "singular matrix");
            for (var j = 0; j < 8; j++) (a[col, j], a[pivot, j]) = (a[pivot, j], a[col, j]);
            var p = a[col, col];
            for (var j = 0; j < 8; j++) a[col, j] /= p;
            for (var row = 0; row < 4; row++)
            {
                if (row == col || a[row, col] == 0) continue;
                var f = a[row, col];
                for (var j = 0; j < 8; j++) a[row, j] -= f * a[col, j];
            }
        }
        var r = new double[16];
        for (var i = 0; i < 4; i++) for (var j = 0; j < 4; j++) r[i * 4 + j] = a[i, 4 + j];
        return new Matrix3d(r);
    }

    internal Point3d Apply(Point3d p) => new(
        this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z + this[0, 3],
        this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z + this[1, 3],
        this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z + this[2, 3]);

    internal Vector3d Apply(Vector3d v) => new(
        this[0, 0] * v.X + this[0, 1] * v.Y + this[0, 2] * v.Z,
        this[1, 0] * v.X + this[1, 1] * v.Y + this[1, 2] * v.Z,
        this[2, 0] * v.X + this[2, 1] * v.Y + this[2, 2] * v.Z);

    /// <summary>The factor a length in the XY plane is multiplied by (uniform transforms).</summary>
    internal double PlanarScale => Math.Sqrt(Math.Abs(this[0, 0] * this[1, 1] - this[0, 1] * this[1, 0]));

    internal bool IsMirroring => this[0, 0] * this[1, 1] - this[0, 1] * this[1, 0] < 0;

    public bool Equals(Matrix3d other)
    {
        for (var i = 0; i < 4; i++) for (var j = 0; j < 4; j++) if (this[i, j] != other[i, j]) return false;
        return true;
    }

    public override bool Equals(object? obj) => obj is Matrix3d other && Equals(other);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        for (var i = 0; i < 4; i++) for (var j = 0; j < 4; j++) hash.Add(this[i, j]);
        return hash.ToHashCode();
    }

    public static bool operator ==(Matrix3d a, Matrix3d b) => a.Equals(b);
    public static bool operator !=(Matrix3d a, Matrix3d b) => !a.Equals(b);
}

/// <summary>
/// Derives from List&lt;Point3d&gt;, unlike AutoCAD's Point3dCollection, which is a disposable
/// wrapper rather than a List.
/// </summary>
public sealed class Point3dCollection : List<Point3d>
{
    public Point3dCollection() { }
    public Point3dCollection(Point3d[] points) : base(points) { }
}
