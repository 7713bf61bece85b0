// Stand-in for AutoCAD's colours (Autodesk.AutoCAD.Colors): an ACI colour index.
namespace Autodesk.AutoCAD.Colors;

/// <summary>
/// Only ByAci here; AutoCAD also defines ByLayer, ByBlock and ByColor.
/// </summary>
public enum ColorMethod { ByAci = 195 }

public sealed class Color
{
    private Color(ColorMethod method, short index)
    {
        ColorMethod = method;
        ColorIndex = index;
    }

    public ColorMethod ColorMethod { get; }

    public short ColorIndex { get; }

    public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) => new(colorMethod, colorIndex);

    public override string ToString() => ColorIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
