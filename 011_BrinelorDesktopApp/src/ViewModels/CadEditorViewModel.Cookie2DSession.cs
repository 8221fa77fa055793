/*
 * Holds the state of one 2D cookie-cutter editing session inside CadEditorViewModel, along with
 * immutable records for saved states, drags and resolved target paths. Items, Rings and Ids sit
 * behind setters that each raise a version counter. This lets the crop key from
 * CookieCutterParameterResolver.CropKey be rebuilt only after one of those three is reassigned.
 * Snapshot records hold the same three collections plus selection, source and label, matching the
 * element type of the Hist and Fut lists.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bushing;
using TorviNia.Geometry.Templates.CookieCutter;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private sealed class Cookie2DSession
    {
        private IReadOnlyList<CookieCutterItem> _items = [];
        private IReadOnlyList<IReadOnlyList<CookieCutterPoint>> _rings = [];
        private IReadOnlyList<string> _ids = [];
        /// <summary>
        /// Raised by each assignment to Items, Rings or Ids; Key compares its cache against this to
        /// detect staleness.
        /// </summary>
        private int _version;
        /// <summary>
        /// Null until Key is first read; afterwards pairs the last computed key with the version it
        /// was computed at.
        /// </summary>
        private (int Version, string Key)? _key;

        public required long Ck { get; init; }
        public required Guid Sid { get; init; }
        public required long Sk { get; init; }
        public required Guid Gen { get; init; }
        public required string Mode { get; init; }
        public string RefName { get; set; } = "";
        public string Base { get; set; } = "";
        public string? From { get; set; }
        public IReadOnlyList<IReadOnlyList<CookieCutterPoint>>? Ref { get; set; }
        public string? RefFrom { get; set; }
        public List<CookieCutterPoint> Pts { get; } = [];
        public List<Cookie2DSnapshot> Hist { get; } = [];
        public List<Cookie2DSnapshot> Fut { get; } = [];
        public int Count0 { get; set; }
        public CookieCutterCanvasTool Tool { get; set; }
        public string? Sel { get; set; }
        public CookieCutterNodeRef? Node { get; set; }
        public int N { get; set; }
        public CookieCutterWorldRect? View { get; set; }
        public Cookie2DDrag? Drag { get; set; }
        public IReadOnlyList<CookieCutterRingOverlap> Overlaps { get; set; } = [];

        public IReadOnlyList<CookieCutterItem> Items
        {
            get => _items;
            set
            {
                _items = value;
                _version++;
            }
        }

        public IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Rings
        {
            get => _rings;
            set
            {
                _rings = value;
                _version++;
            }
        }

        public IReadOnlyList<string> Ids
        {
            get => _ids;
            set
            {
                _ids = value;
                _version++;
            }
        }

        /// <summary>
        /// Setting Items then Rings takes the version from 0 to 2. The first read computes and
        /// stores (2, key), and later reads reuse it until another assignment. Pts, Sel and other
        /// members never affect it.
        /// </summary>
        public string Key => _key is { } cached && cached.Version == _version
            ? cached.Key
            : (_key = (_version, CookieCutterParameterResolver.CropKey(_items, _rings, _ids))).Value.Key;
    }

    private sealed record Cookie2DSnapshot(
        IReadOnlyList<CookieCutterItem> Items,
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Rings,
        IReadOnlyList<string> Ids,
        string? Sel,
        string? From,
        string Label);

    private sealed record Cookie2DDrag(
        string Target,
        int Path,
        int Node,
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Paths,
        CookieCutterInnerTransform Transform);

    /// <summary>
    /// Bundles a target's id, ring flag, index and item with its paths and a parallel list of
    /// closed flags.
    /// </summary>
    private sealed record Cookie2DTargetPaths(
        string Id,
        bool IsRing,
        int Index,
        CookieCutterItem Item,
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Paths,
        IReadOnlyList<bool> Closed);
}
