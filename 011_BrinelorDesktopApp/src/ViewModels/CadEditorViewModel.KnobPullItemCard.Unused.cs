// Moved unchanged from CadEditorViewModel.KnobPullItemCard.cs: KnobPullReferences: written against a stick-out reference model (KnobPullModel.StickOutPortal/StickOutClearance/StickOutPath, view modes Portal/Clearance) no part has; CadEditorViewModel.KnobPullItemCard.cs now builds the same references through CadEditorViewModel.KnobPullBoxLines.cs KpContextLines (the built form over the real 019 model)
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>显示模式下按进度给出的参考包络线。</summary>
    internal static IEnumerable<(TorviNia.Core.Models.CadVector3[] Points, bool Closed,
        string? Label, string Tone, bool SegmentAccents)> KnobPullReferences(
        KnobPullModel model, string viewMode, int progress,
        TorviNia.Core.Templates.KnobPullSectionPlane? cut = null)
    {
        // Progress is a percentage, so 50 becomes 0.5 for the StickOut calls. Any view mode not
        // listed falls back to the path outlines.
        IEnumerable<KnobPullPrism> prisms = viewMode switch
        {
            KnobPullViewModes.Portal => model.StickOutPortal(progress / 100.0),
            KnobPullViewModes.Clearance => model.StickOutClearance(progress / 100.0),
            _ => model.StickOutPath(progress / 100.0)
        };
        foreach (KnobPullPrism prism in prisms)
        {
            // Prisms with zero or negative length along the axis are skipped before any lines are
            // built.
            if (prism.A1 <= prism.A0) continue;
            foreach ((TorviNia.Core.Models.CadVector3[] points, bool closed, string? label,
                string tone, bool accents) in KpPrismLines(prism, cut))
                yield return (points, closed, label, tone, accents);
        }
    }
}
