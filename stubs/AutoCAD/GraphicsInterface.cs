// Stand-in for AutoCAD's graphics interface (Autodesk.AutoCAD.GraphicsInterface): what a jig draws
// is recorded, not shown (the stand-in has no screen).
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface;

public sealed class WorldDraw
{
    internal WorldDraw() { }

    public WorldGeometry Geometry { get; } = new();
}

public sealed class WorldGeometry
{
    internal WorldGeometry() { }

    internal List<Point3d[]> Drawn { get; } = new();

    public bool WorldLine(Point3d startPoint, Point3d endPoint) => Record(new[] { startPoint, endPoint });

    public bool Polyline(Point3dCollection points, Vector3d normal, IntPtr subEntityMarker) => Record(points.ToArray());

    public bool Polygon(Point3dCollection points) => Record(points.Append(points.FirstOrDefault()).ToArray());

    private bool Record(Point3d[] stroke)
    {
        Drawn.Add(stroke);
        return true;
    }
}
