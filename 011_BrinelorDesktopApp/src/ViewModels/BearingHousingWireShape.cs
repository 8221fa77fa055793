using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad.WorkflowSlice;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Ai.Contracts;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Core.Algorithms;
using TorviNia.Core.Models;
using TorviNia.Core.Commands;
using TorviNia.Core.Models.Document;
using TorviNia.Core.Storage.Designs;
using TorviNia.Core.Storage.Files;
using TorviNia.Geometry;
using System.Net.Http;
using System.Numerics;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using PriraFen.Modeling.Geometry.Boxes;
using PriraFen.Modeling.Geometry.Rays;
using ModelBox = PriraFen.Modeling.Geometry.Boxes.Box3;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// One outline in the bearing-housing wire view; Closed means the last point joins back to the
/// first.
/// </summary>
internal sealed record BearingHousingWireShape(
    string Key,
    string Part,
    Vector3[] Points,
    bool Closed,
    string Label,
    string Tone);
