using Avalonia;
using Avalonia.Input;

using CommunityToolkit.Mvvm.ComponentModel;

using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;

using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PatternCoaster;

using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Observation of a Pattern Coaster while its panel is open (CAD-MODEL-SETTINGS §9.5): the six views
/// (use, path, section, plane, flat, print), the reference level, the translucent toggle, the process
/// progress, the section, and the region picked in the panel or the viewport.
/// </summary>
public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>The published views, in the order the panel lists them.</summary>
    public static IReadOnlyList<string> PatternCoasterViewModes { get; } = ["use", "path", "section", "plane", "flat", "print"];

    /// <summary>
    /// With no edit open, every view getter reports the fresh-start state (Use, reference level 2,
    /// reference shown, not translucent, no region), whatever the fields still hold.
    /// </summary>
    public string PatternCoasterViewMode => _pcoEdit is null ? "use" : _pcoViewMode;
    public int PatternCoasterProgress => _pcoProgress;
    /// <summary>
    /// Level 2 is the faint reference, 1 the strong one, 0 hidden; the cycle and the chip labels
    /// both rely on this numbering.
    /// </summary>
    public int PatternCoasterReferenceLevel => _pcoEdit is null ? 2 : _pcoReference;
    public bool IsPatternCoasterReferenceShown => _pcoEdit is null || _pcoReference > 0;
    public bool IsPatternCoasterTranslucent => _pcoEdit is not null && _pcoTranslucent;
    public string PatternCoasterSection => _pcoSection;
    public string? PatternCoasterRegion => _pcoEdit is null ? null : _pcoRegion;

    /// <summary>
    /// The instance being observed: the one the document holds under the edited instance's id, else
    /// the last preview result; none while no edit is open.
    /// </summary>
    private CadPartSetTemplateInstance? PatternCoasterObservedInstance(CadDocument document)
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _pcoEdit;
        if (edit is null)
        {
            return null;
        }

        // The document's copy wins over the preview result, so a committed instance shadows a
        // stale _pcoResult with the same id.
        CadPartSetLocation? found = CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId);
        return found?.Instance ?? _pcoResult;
    }

    /// <summary>The model the observation is of: the diagnostic model while there is one, else <paramref name="instance"/>'s saved one.</summary>
    private PatternCoasterModel? PatternCoasterDisplayedModel(CadPartSetTemplateInstance? instance) =>
        (_pcoDiagnostic is { } diagnostic ? diagnostic.Model : null) ?? (instance is null ? null : PatternCoasterSavedModel(instance));
}
