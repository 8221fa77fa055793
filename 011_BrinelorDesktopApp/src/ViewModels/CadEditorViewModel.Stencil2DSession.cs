/*
 * Holds the state of one 2D stencil editing session inside the view model. That state is five
 * geometry lists (items, rings, ids, bridges, holes) plus the selection, tool, counters, snapshot
 * lists and drag state. Replacing any of the five lists through its property increments a private
 * version counter. Key recomputes the crop key from those lists only when that version has changed
 * since it was last cached. Stencil2DSnapshot captures the same five lists with selection, From
 * and a label, and Stencil2DDrag describes one drag in progress.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SplitCollar;
using TorviNia.Geometry.Templates.Stencil;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.AiClient;
using TorviNia.Importing;
using PriraFen.Modeling;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Update.Contracts;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia;
using Avalonia.Input;
using Telrabex.SharpEngine.AvaloniaUI;

namespace Brinelor.Desktop.App.ViewModels {
  public sealed partial class CadEditorViewModel : ObservableObject {
    private sealed partial record SplitCollarPoseReadingValue(IReadOnlyDictionary<string, IReadOnlyList<SplitCollarPoseAdvice>> Advice, SplitCollarPrintLayout Layout);
    private sealed class Stencil2DSession {
      /// <summary>
      /// The five lists start empty rather than null, so Key can be computed before anything is
      /// assigned. _version counts replacements of these lists, not edits made to their contents.
      /// </summary>
      private IReadOnlyList<CookieCutterItem> _items = Array.Empty<CookieCutterItem>(); private IReadOnlyList<IReadOnlyList<CookieCutterPoint>> _rings = Array.Empty<IReadOnlyList<CookieCutterPoint>>(); private IReadOnlyList<string> _ids = Array.Empty<string>(); private IReadOnlyList<StencilBridge> _bridges = Array.Empty<StencilBridge>(); private IReadOnlyList<StencilHole> _holes = Array.Empty<StencilHole>(); private int _version;
      /// <summary>
      /// Caches the last computed key together with the version it was computed at. Null until Key
      /// is first read.
      /// </summary>
      private (int Version, string Value)? _key;
      public required long Ck { get; init; }
      public required Guid Sid { get; init; }
      public required long Sk { get; init; }
      public required Guid Gen { get; init; }
      public required string Mode { get; init; }
      /// <summary>
      /// Each of these five setters bumps _version, even when the same list is assigned again.
      /// Changing a list's contents in place does not bump it, so a new list must be assigned for
      /// Key to recompute.
      /// </summary>
      public IReadOnlyList<CookieCutterItem> Items { get => _items; set { _items=value; _version++; } }
      public IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Rings { get => _rings; set { _rings=value; _version++; } }
      public IReadOnlyList<string> Ids { get => _ids; set { _ids=value; _version++; } }
      public IReadOnlyList<StencilBridge> Bridges { get => _bridges; set { _bridges=value; _version++; } }
      public IReadOnlyList<StencilHole> Holes { get => _holes; set { _holes=value; _version++; } }
      public string? From { get; set; }
      public IReadOnlyList<IReadOnlyList<CookieCutterPoint>>? Ref { get; set; }
      public string? RefName { get; set; } = "";
      public string? RefFrom { get; set; }
      public int Count0 { get; set; }
      public CookieCutterCanvasTool Tool { get; set; }
      public string? Sel { get; set; }
      public CookieCutterNodeRef? Node { get; set; }
      public int N { get; set; }
      public int BridgeN { get; set; }
      public int HoleN { get; set; }
      public string? Base { get; set; } = "";
      public List<CookieCutterPoint> Pts { get; } = new();
      /// <summary>
      /// Hist and Fut are created once and never replaced, so callers work on these same instances.
      /// </summary>
      public List<Stencil2DSnapshot> Hist { get; } = new(); public List<Stencil2DSnapshot> Fut { get; } = new();
      public string? Reanchor { get; set; } public (string Id, StencilModel Model)? Preview { get; set; }
      public CookieCutterWorldRect? View { get; set; }
      /// <summary>
      /// Uses ordinal comparison, so keys match only when they are exactly equal, including case.
      /// </summary>
      public IReadOnlyDictionary<string, StencilBridgeState> Placed { get; set; } = new Dictionary<string, StencilBridgeState>(StringComparer.Ordinal);
      public IReadOnlyList<StencilBridge> SyncBridges { get; set; } = Array.Empty<StencilBridge>();
      public IReadOnlyList<StencilHole> SyncHoles { get; set; } = Array.Empty<StencilHole>();
      public IReadOnlyList<CookieCutterRingOverlap> Overlaps { get; set; } = Array.Empty<CookieCutterRingOverlap>();
      public Stencil2DDrag? Drag { get; set; }
      /// <summary>
      /// For example, if Items is set twice after a read, _version moves from 0 to 2. The cached
      /// entry then holds version 0, which no longer matches, so CropKey runs once and the result
      /// is stored with version 2.
      /// </summary>
      public string Key { get {
        if (_key is { } cached && cached.Version == _version) return cached.Value;
        _key = (_version, StencilParameterResolver.CropKey(_items, _rings, _ids, _bridges, _holes));
        return _key.Value.Value;
      }}
    }
    /// <summary>
    /// Captures only the five geometry lists, Sel and From. View, Tool, Ref and the counters are
    /// not captured.
    /// </summary>
    private sealed record Stencil2DSnapshot(IReadOnlyList<CookieCutterItem> Items, IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Rings, IReadOnlyList<string> Ids, IReadOnlyList<StencilBridge> Bridges, IReadOnlyList<StencilHole> Holes, string? Sel, string? From, string Label);
    /// <summary>
    /// Describes an active drag as the target, the path and node indexes, the path geometry and an
    /// inner transform.
    /// </summary>
    private sealed record Stencil2DDrag(string Target, int Path, int Node, IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Paths, CookieCutterInnerTransform Transform);
  }
}
