using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Drip distances (near/far, catch near/far) are measured from the wall; the drip's Face is the
    // wall-to-centre distance of the rack, so a distance d lies at model Y = Face - d.
    private static double SpongeRackDripY(SpongeRackDrip drip, double distance) => drip.Face - distance;
}
