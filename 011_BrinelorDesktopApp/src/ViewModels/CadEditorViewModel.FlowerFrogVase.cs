using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.FlowerFrog;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // The vase outline (inner or outer shape) as a closed ring at height z, for FlowerFrogReferenceStrokes (513).
    private static CadVector3[] VaseBottom(FlowerFrogShape shape, double z)
        => FlowerFrogShapes.Polygon(shape, false, 48).Select(p => new CadVector3(p.X, p.Y, z)).ToArray();
}
