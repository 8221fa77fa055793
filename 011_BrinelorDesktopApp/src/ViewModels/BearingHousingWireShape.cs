/*
 * Declares an immutable record that holds 3D points, a closed flag, and key, part, label and tone
 * strings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Geometry;
using System.Net.Http;
using System.Numerics;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Record equality compares the Points array by reference, so separate arrays with equal contents
/// make the records unequal.
/// </summary>
internal sealed record BearingHousingWireShape(
    string Key,
    string Part,
    Vector3[] Points,
    bool Closed,
    string Label,
    string Tone);
