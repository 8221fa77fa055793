using Brinelor.Desktop.App.ViewModels;
using TorviNia.Geometry.Templates.BearingHousing;

namespace Brinelor.Desktop.App.Tests;

/// <summary>The bearing housing's check messages as its settings panel renders them.</summary>
public sealed class BearingHousingTextTests(HeadlessApp app)
{
    [Fact]
    public void CheckMessage_ThreeArguments_KeepsEachArgumentInItsPlace() => app.Run(() =>
    {
        var message = BearingHousingGeometryText.T("bhk.holeBore", "H1", "3.5", "40");

        Assert.Equal(message, CadEditorViewModel.BearingHousingArgumentText(message));
    });
}
