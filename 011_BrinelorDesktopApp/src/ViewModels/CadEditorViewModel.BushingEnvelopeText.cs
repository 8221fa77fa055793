using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.Bushing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // One over-limit axis of the product envelope ("{axis} 向 {value}"), in the form 016's
    // BushingOutput builds its bso.prod.over reason.
    private static string BushingEnvelopeText(EngineeringAxisExtent extent) =>
        BushingPhraseFormat("bso.prod.axis", [extent.AxisName, BushingParameterResolver.R(extent.Value, BushingOutput.OverDigits)]);
}
