using System.Collections.Generic;
using TorviNia.Geometry.Templates.PlantLabel;

namespace Brinelor.Desktop.App.ViewModels;

// Moved unchanged from CadEditorViewModel.PlantQueueFields.Unused.cs: the text height the font-change dialog
// (CadEditorViewModel.PlantLabelFontIdentity.cs) shows (the decompiled call there named it pif).
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Reports the height of the first layout line only. With no layout or no lines it shows an em
    /// dash instead of a number.
    /// </summary>
    internal static string PlantLabelTextHeight(PlantLabelModel m)
    {
        PlantLabelTextLayout layout = m.Layout;
        IReadOnlyList<PlantLabelLine> lines;
        if (layout != null)
        {
            lines = layout.Lines;
            if (lines != null && lines.Count > 0)
            {
                return PlMm(layout.Lines[0].Height);
            }
        }

        return "—";
    }
}
