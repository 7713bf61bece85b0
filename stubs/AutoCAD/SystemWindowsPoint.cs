// Stand-in for WPF's System.Windows.Point (WindowsBase), which cannot load here: the screen
// position that Editor.PointToWorld takes.
namespace System.Windows;

public readonly record struct Point(double X, double Y);
