/*
 * Declares the B-rep sketch, sew and diagnostic selection state of the CAD editor view model as
 * private fields that CommunityToolkit.Mvvm turns into observable properties; most choices start
 * empty, a few start with preset values.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// The attribute makes the toolkit generate a public property named without the underscore,
    /// here SelectedBrepPatternMember, that raises change notifications when assigned.
    /// </summary>
    [ObservableProperty]
    private NativeChoice<Guid> _selectedBrepPatternMember = NativeChoices.Empty<Guid>();

    /// <summary>
    /// Starts as a custom choice rather than empty, so a region value exists before any pick.
    /// </summary>
    [ObservableProperty]
    private NativeChoice<string> _selectedBrepProjectionRegion = NativeChoices.Custom("wire-1.edge-1");

    [ObservableProperty]
    private NativeChoice<int> _selectedBrepSketchPoint = NativeChoices.Empty<int>();

    [ObservableProperty]
    private NativeChoice<Guid> _selectedBrepSketchConstraint = NativeChoices.Empty<Guid>();

    [ObservableProperty]
    private string _brepSketchStatus = "No sketch";

    [ObservableProperty]
    private NativeChoice<string> _selectedBrepSketchKind = NativeChoices.Custom("point");

    [ObservableProperty]
    private NativeChoice<int> _selectedBrepSketchSecondPoint = NativeChoices.Empty<int>();

    [ObservableProperty]
    private NativeChoice<int> _selectedBrepSketchAxis = NativeChoices.Empty<int>();

    [ObservableProperty]
    private NativeChoice<Guid> _selectedBrepSketchSegment = NativeChoices.Empty<Guid>();

    /// <summary>
    /// Starts as the true value labelled Start.
    /// </summary>
    [ObservableProperty]
    private NativeChoice<bool> _selectedBrepSketchEnd = new(true, "Start");

    [ObservableProperty]
    private NativeChoice<DesktopCadBrepSketchCornerChoice> _selectedBrepSketchCorner =
        NativeChoices.Empty<DesktopCadBrepSketchCornerChoice>();

    [ObservableProperty]
    private NativeChoice<string> _selectedBrepSewInput = NativeChoices.Empty<string>();

    [ObservableProperty]
    private NativeChoice<string> _selectedBrepSewCandidate = NativeChoices.Empty<string>();

    [ObservableProperty]
    private NativeChoice<DesktopCadBrepFaceReference> _selectedBrepDiagnosticFace =
        NativeChoices.Empty<DesktopCadBrepFaceReference>();

    /// <summary>
    /// A plain bool, so it starts false.
    /// </summary>
    [ObservableProperty]
    private bool _showBrepSurfaceZebra;

    [ObservableProperty]
    private double _brepEdgeAngle = 15;

    [ObservableProperty]
    private double _brepVariableRadius1 = 1.5;
}
