/*
 * Declares a private immutable record, nested in the view model, that groups a 2D stencil target's
 * identifier, ring flag, index, optional item, lists of point paths and a list of closed flags,
 * with an optional bridge and hole that default to null.
 */
using Telrabex.SharpEngine.SceneNodes;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Importing;
using SkiaSharp;
using System.Buffers;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Numerics;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Color = System.Drawing.Color;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    #region class Stencil2DTargetPaths
    /// <summary>
    /// As a record, two instances compare equal member by member; Paths and Closed use their own
    /// Equals, which for ordinary lists and arrays compares references rather than contents.
    /// </summary>
    private sealed record Stencil2DTargetPaths(
        string Id,
        bool IsRing,
        int Index,
        CookieCutterItem? Item,
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Paths,
        IReadOnlyList<bool> Closed,
        StencilBridge? Bridge = null,
        StencilHole? Hole = null);
    #endregion
}
