using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PhotoPlaque;

namespace TorviNia.Geometry.Templates.Tests;

public class PhotoPlaquePanelMeshTests
{
    [Fact]
    public void PanelWhoseImageEdgeSitsAtFrameThicknessIsClosed()
    {
        // The image value that reaches the frame thickness folds the rim onto the relief grid.
        var model = PhotoPlaqueModel.Create(PhotoPlaqueTemplateDefinition.CreateDefaults());
        var edge = new[] { 0f, 1f }.First(value => model.Thickness(model.Signal(value)) == model.Tm);
        var field = new PhotoPlaqueSignalField(4, 4, model.Wi, model.Hi, Enumerable.Repeat(edge, 25).ToArray());

        var check = PhotoPlaqueMeshCheck.Check(PhotoPlaquePanelMesh.Build(model, field).Mesh);

        Assert.True(check.Valid, string.Join("; ", check.Bad));
    }
}
