// Moved unchanged from CadEditorViewModel.PhotoPlaqueOutputsSummary.cs: PhotoPlaquePathActions in this form holds image-source ranks (orig/decoding/saved/demo/fldMissing/bad), not path steps; its readers (296/297/299) step the path progress. CadEditorViewModel.PhotoPlaqueOutputsSummary.cs now builds the step list from 016 PhotoPlaqueProcess.DeltaAtProgress
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using TorviNia;
using TorviNia.AiClient;
using TorviNia.Geometry;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.PhotoPlaque;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Order ranks the image source kinds used in the resource line: original, decoding, saved
    /// field, demo, missing field, bad.
    /// </summary>
    internal static IReadOnlyList<(string Action, int Order)> PhotoPlaquePathActions { get; } =
    [
        ("orig", 0), ("decoding", 1), ("saved", 2), ("demo", 3), ("fldMissing", 4), ("bad", 5),
    ];
}
