using System;
using System.Collections.Concurrent;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Clipper2Lib;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Resources;
using TorviNia.Brep;
using Brinelor.Desktop.Update.Contracts;
using TorviNia.Core;
using TorviNia.Ai.Contracts;
using TorviNia.AiClient;
using TorviNia.Core.Math;
using TorviNia.Core.Scene;
using TorviNia.Geometry;
using TorviNia.HostContracts.Parameters;
using TorviNia.Importing;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using TorviNia.Importing.Features;
using TorviNia.Importing.Features.Analysis;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Workspace;
using Point = Avalonia.Point;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
}
