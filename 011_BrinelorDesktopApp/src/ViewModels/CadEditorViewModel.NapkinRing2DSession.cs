/*
 * Declares private nested types of the CAD editor view model: two records that bundle lists of 2D
 * point paths with a target, a session class that holds editing state, and a record that pairs a
 * 2D profile with an axis. The session's Items setter bumps a private version counter. Key uses
 * that counter to tell whether its cached crop key, computed by
 * NapkinRingParameterResolver.CropKey from the items, is still current. So Key only refreshes when
 * Items is assigned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.CookieCutter;
using PriraFen.Modeling;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Positional record: value equality and a deconstructor come from the compiler, and it holds
    /// no logic.
    /// </summary>
    private sealed record HandStamp2DDrag(string Target, int Path, int Node, IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Paths, CookieCutterInnerTransform Transform);
    private sealed record HandStamp2DTargetPaths(string Id, bool IsRing, int Index, CookieCutterItem Item, IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Paths, IReadOnlyList<bool> Closed);
    private sealed class NapkinRing2DSession
    {
        /// <summary>
        /// _key pairs the version it was computed at with the key string, and stays null until Key
        /// is first read.
        /// </summary>
        private IReadOnlyList<CookieCutterItem> _items = []; private int _version; private (int, string)? _key;
        public required long Ck { get; init; }
        public required Guid Sid { get; init; }
        public required long Sk { get; init; }
        public required (Guid Sid, long Sk) Owner { get; init; }
        /// <summary>
        /// Every assignment, even of the same list, increments _version, so the next Key read
        /// recomputes.
        /// </summary>
        public IReadOnlyList<CookieCutterItem> Items { get => _items; set { _items = value; _version++; } }
        public int Count0 { get; set; }
        public CookieCutterCanvasTool Tool { get; set; }
        public string Sel { get; set; }
        public CookieCutterNodeRef? Node { get; set; }
        public string Base { get; set; } = "";
        public IReadOnlyList<CookieCutterItem> SyncItems { get; set; } = [];
        /// <summary>
        /// These lists are get-only, so one instance of each lives with the session and is changed
        /// in place.
        /// </summary>
        public List<CookieCutterPoint> Pts { get; } = [];
        public List<NapkinRing2DSnapshot> Hist { get; } = [];
        public List<NapkinRing2DSnapshot> Fut { get; } = [];
        public int N { get; set; }
        public CookieCutterWorldRect? View { get; set; }
        public NapkinRing2DDrag Drag { get; set; }
        public NapkinRing2DGeo Geo { get; set; }
        public string Key {
            get
            {
                // Example: after two Items assignments _version is 2. A cached (2, key) is
                // returned, while a cached (1, key) falls through.
                if (_key is (int version, string key) && version == _version) return key;
                // The fresh pair is stored before its key is returned, so later reads hit the
                // cache until Items changes again.
                return (_key = (_version, NapkinRingParameterResolver.CropKey(_items))).Value.Item2;
            }
        }
    }
    /// <summary>
    /// Holds a 2D profile with an axis character, two doubles, a label and a tone, and has no
    /// behaviour of its own.
    /// </summary>
    private sealed record KnobPullPrism(IReadOnlyList<CadVector2> Profile, char Axis, double A0, double A1, string Label, string Tone);
}
