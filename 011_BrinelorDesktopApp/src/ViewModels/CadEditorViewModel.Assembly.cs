/*
 * Holds the assembly editor's state for this view model as private backing fields. For each one,
 * the CommunityToolkit [ObservableProperty] attribute makes the source generator emit a public
 * property, named without the underscore and with a capital first letter, that raises change
 * notifications when its value changes. The fields cover the explosion animation, step timing and
 * text, image export, camera view, pair inspection, part distance measurement, section plane,
 * batch choice, parent and child anchors, and panel open flags.
 */
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Geometry;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    #region Explosion animation, batch setup, camera view, and section state.

    [ObservableProperty]
    private double _assemblyExplosionTime;

    [ObservableProperty]
    private string _assemblyStepDescription = string.Empty;

    [ObservableProperty]
    private bool _assemblyIncludeDescendants;

    /// <summary>
    /// The generated setter applies no range check, so this default and any value bound to it reach
    /// consumers unchanged.
    /// </summary>
    [ObservableProperty]
    private double _assemblyStepDuration = 850;

    [ObservableProperty]
    private bool _isAssemblyImageExporting;

    [ObservableProperty]
    private string _assemblyImageDetails = string.Empty;

    /// <summary>
    /// This nullable choice starts as null, meaning nothing is selected until a view is picked.
    /// </summary>
    [ObservableProperty]
    private CadAssemblyView? _selectedAssemblyView;

    [ObservableProperty]
    private AssemblyPairRow? _assemblyInspectionSelection;

    [ObservableProperty]
    private bool _isAssemblyInspecting;

    [ObservableProperty]
    private AssemblyPartChoice? _assemblyMeasureTarget;

    /// <summary>
    /// Starts as null, so anything bound to it must handle the case where no distance report
    /// exists.
    /// </summary>
    [ObservableProperty]
    private AssemblyPartDistanceReport? _assemblyPartDistance;

    [ObservableProperty]
    private double _assemblySectionMinimum;

    [ObservableProperty]
    private bool _assemblySectionEnabled;

    [ObservableProperty]
    private double _assemblySectionHeight = 35;

    [ObservableProperty]
    private AssemblyBatchChoice? _selectedAssemblyBatch;

    [ObservableProperty]
    private bool _assemblyViewActive;

    [ObservableProperty]
    private AssemblyPartChoice? _assemblyParent;

    [ObservableProperty]
    private AssemblyActionChoice? _assemblyAction;

    /// <summary>
    /// Starts as an empty list rather than null, so a bound list control always has a sequence to
    /// enumerate.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<AssemblyAnchorChoice> _assemblyAnchorChoices = [];
    #endregion Explosion animation, batch setup, camera view, and section state.

    [ObservableProperty]
    private AssemblyAnchorChoice? _assemblyParentAnchor;

    [ObservableProperty]
    private AssemblyAnchorChoice? _assemblyChildAnchor;

    [ObservableProperty]
    private bool _isAssemblyPoseResetOpen;

    [ObservableProperty]
    private bool _assemblyRegistrationExpanded;

    [ObservableProperty]
    private bool _assemblyAdvancedOpen;

    [ObservableProperty]
    private bool _assemblyStepParametersOpen;

    [ObservableProperty]
    private PpTabItem? _assemblySection;
}
