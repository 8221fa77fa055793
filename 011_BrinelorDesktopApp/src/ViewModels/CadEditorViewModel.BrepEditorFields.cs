/*
 * Holds UI state for an assembly source picker and a B-rep editing panel as bare backing fields.
 * The CommunityToolkit source generator turns each [ObservableProperty] field into a public
 * property (underscore dropped, first letter capitalized) that raises change notifications, so
 * bindings see every assignment.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    [ObservableProperty] private AssemblySourceChoice? _selectedAssemblySource;
    [ObservableProperty] private bool _assemblyIneligibleExpanded;

    [ObservableProperty] private bool _isBrepEditorOpen;
    /// <summary>
    /// Kept apart from the open flag, so the panel can stay open while an operation is running.
    /// </summary>
    [ObservableProperty] private bool _brepBusy;
    [ObservableProperty] private string _brepStatus = "Open Advanced B-rep Editor to apply bounded Components, Faces, Curves, Control Points and Datum Points.";
    /// <summary>
    /// Each selection is nullable, so null means nothing is picked yet.
    /// </summary>
    [ObservableProperty] private NativeChoice<string>? _selectedBrepNode;
    [ObservableProperty] private NativeChoice<DesktopCadBrepPatchPoint>? _selectedBrepPatchPoint;
    [ObservableProperty] private NativeChoice<DesktopCadBrepFaceReference>? _selectedBrepShellFace;
    [ObservableProperty] private NativeChoice<DesktopCadBrepControlPoint>? _selectedBrepControlPoint;
    [ObservableProperty] private string _brepDatumName = "Datum 001";
    [ObservableProperty] private NativeChoice<string>? _selectedBrepDatumReference;
    [ObservableProperty] private bool _brepFlipReference;
    [ObservableProperty] private string _brepEdgeCoverage = "All edges";
    [ObservableProperty] private NativeChoice<DesktopCadBrepFaceReference>? _selectedBrepEngineeringFace;
    [ObservableProperty] private double _brepMinimumThickness = 0.8;
    [ObservableProperty] private double _brepSectionOffset;
    [ObservableProperty] private string _brepThicknessDirection = "Automatic";
    /// <summary>
    /// The first, middle and last faces are three independent selections, so any of them can be
    /// null while the others are set.
    /// </summary>
    [ObservableProperty] private NativeChoice<DesktopCadBrepFaceReference>? _selectedBrepRoundFirst;
    [ObservableProperty] private NativeChoice<DesktopCadBrepFaceReference>? _selectedBrepRoundMiddle;
    [ObservableProperty] private NativeChoice<DesktopCadBrepFaceReference>? _selectedBrepRoundLast;
    [ObservableProperty] private bool _brepLocalTrimAuthorized;
    [ObservableProperty] private NativeChoice<string>? _selectedBrepLoftSection;
    /// <summary>
    /// The axis is stored as an integer index, with 2 as the default.
    /// </summary>
    [ObservableProperty] private int _brepMirrorAxisIndex = 2;
    [ObservableProperty] private double _brepMirrorOffset;
}
