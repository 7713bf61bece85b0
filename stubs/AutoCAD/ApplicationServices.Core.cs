// Stand-in for AutoCAD's core application object (Autodesk.AutoCAD.ApplicationServices.Core): the
// one document manager, shared with ApplicationServices.Application.
namespace Autodesk.AutoCAD.ApplicationServices.Core;

public static class Application
{
    public static DocumentCollection DocumentManager { get; } = new();
}
