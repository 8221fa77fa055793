/*
 * Holds display state for a storage box cell map and a row type for its regions, plus a text
 * alignment option shown by its label. The view model's properties notify bound views when set,
 * and one derived flag is refreshed by hand from its source property.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Lights;
using System.Security.Cryptography;
using System.Text.Json;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.HostContracts;
using TorviNia.Importing;
using TorviNia.AiClient;
using Brinelor.Desktop.Content;
using PriraFen.Core;
using Brinelor.Desktop.Slicing;
using SkiaSharp;
using Avalonia.Controls.Primitives;


namespace Brinelor.Desktop.App.ViewModels;
	/// <summary>
	/// Each row carries its own Select command and a fixed IsSelected value, so a new selection
	/// needs a rebuilt row list.
	/// </summary>
	public sealed record StorageBoxRegionRow(
    string Id,
    string Size,
    string Tag,
    bool IsSelected,
    System.Windows.Input.ICommand Select,
    string AutomationId);
	public sealed partial class StorageBoxCellMapViewModel : ObservableObject
	{
	    /// <summary>
	    /// A plain auto-property with no change notification, so assigning it after a view has
	    /// bound to it will not update that view.
	    /// </summary>
	    public System.Windows.Input.ICommand? SelectCommand { get; set; }
	
	    /// <summary>
	    /// Computed from Diagnostic, so it is true for any non-empty text, even whitespace.
	    /// </summary>
	    public bool HasDiagnostic => Diagnostic.Length > 0;
	
	    [ObservableProperty]
	    private string _caption = "";
	
	    [ObservableProperty]
	    private IReadOnlyList<PpStorageBoxCell> _cells = Array.Empty<PpStorageBoxCell>();
	
	    [ObservableProperty]
	    private double _cavityWidth;
	
	    [ObservableProperty]
	    private double _cavityDepth;
	
	    [ObservableProperty]
	    private double _innerRadius;
	
	    [ObservableProperty]
	    private string? _selectedId;
	
	    [ObservableProperty]
	    private IReadOnlyList<StorageBoxRegionRow> _rows = Array.Empty<StorageBoxRegionRow>();
	
	    [ObservableProperty]
	    private string _footer = "";
	
	    [ObservableProperty]
	    private string _diagnostic = "";
	
	    /// <summary>
	    /// A computed property raises no notification of its own. For example, setting Diagnostic
	    /// from "" to "x" flips HasDiagnostic from false to true, and this call tells bindings to
	    /// re-read it.
	    /// </summary>
	    partial void OnDiagnosticChanged(string value)
	        => OnPropertyChanged(nameof(HasDiagnostic));
	}
	public sealed record SystemTextAlignOption(string Value, string Label)
{
    /// <summary>
    /// Returns only Label, so controls that show the option as text display its label rather than
    /// the record's default text listing both members.
    /// </summary>
    public override string ToString() => Label;
}
