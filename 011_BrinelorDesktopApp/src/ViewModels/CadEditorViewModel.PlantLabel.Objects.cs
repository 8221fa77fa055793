/*
 * Turns a plant-label model's envelope into XZ-plane reference rectangles for soil and pot levels,
 * plus edges for soil and insert obstacles, each flagged danger from the model's gap and path
 * results.
 */
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.PlantLabel;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    public IEnumerable<(CadVector3[] Points, bool Loop, string? Label, string? State)> PlantLabelObjects(
        PlantLabelModel model)
    {
        // Every rectangle takes its extent from the envelope, so without one nothing is drawn.
        if (model.Envelope is not (var lo, var hi))
            yield break;
        // Margins of 8 in X and 6 in Z per side: envelope X 0..20 gives -8..28.
        var (x0, x1, z0, z1) = (lo.X - 8, hi.X + 8, lo.Z - 6, hi.Z + 6);

        CadVector3[] XZoy(double y) => new[]
        {
            new CadVector3(x0, y, z0), new CadVector3(x1, y, z0),
            new CadVector3(x1, y, z1), new CadVector3(x0, y, z1)
        };

        if (model.Soil is { } soil)
        {
            yield return (XZoy(soil.SoilY), true, UiTexts["PlantLabel.Ref.Soil"], null);
            if (soil.Pot is { } pt)
            {
                // Pot plane lies pot depth below soil level; danger when the bottom gap is
                // negative.
                yield return (XZoy(soil.SoilY - pt), true,
                    UiTexts["PlantLabel.Ref.Pot"], soil.BottomGap is < 0 ? "danger" : null);
            }

            if (soil.Obstacle is { } ob)
            {
                foreach (var obj in PlantLabelBoxEdges(ob, model.SoilPath?.Blocked == true ? "danger" : null,
                             UiTexts["PlantLabel.Ref.SoilObstacle"]))
                    yield return obj;
            }
        }

        if (model.InsertObstacle is { } iob)
        {
            foreach (var obj in PlantLabelBoxEdges(iob,
                         model.InsertPath?.Intervals.Any(h => h.External) == true ? "danger" : null,
                         UiTexts["PlantLabel.Ref.InsertObstacle"]))
                yield return obj;
        }
    }
}
