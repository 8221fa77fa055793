/*
 * Supplies the nested types behind the view model's 2D hand-stamp editing: records for path
 * targets, drags, geometry and snapshots, a session object, and a small memo in front of a mesh
 * boolean kernel. HandStampUnionMemo.For hands out a copy of the inner kernel whose Union goes
 * through a shared cache. That cache is keyed by a SHA-256 of mesh content, holds at most two
 * results in least-recently-used order, and skips storing results whose generation has been
 * overtaken. HandStamp2DSession bumps a version on each assignment of Items, Rings or Ids, so its
 * Key is recomputed only after such a change.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.EmbossTool;
using TorviNia.Geometry.Templates.DeskPlate;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    private sealed record EmbossTool2DTargetPaths(
        string Id,
        bool IsRing,
        int Index,
        CookieCutterItem Item,
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Paths,
        IReadOnlyList<bool> Closed);

    private sealed record EmbossTool2DDrag(
        string Target,
        int Path,
        int Node,
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Paths,
        CookieCutterInnerTransform Transform);

    private sealed record EmbossTool2DGeo(
        EmbossToolFaceResult Face,
        double Period,
        CookieCutterInnerTransform Transform,
        IReadOnlyList<(double U, double V)> Copies,
        double Shift,
        string Key);

    private sealed class HandStampUnionMemo
    {
        private DeskPlateBooleanKernel _inner;
        /// <summary>
        /// Only two union results are kept; index 0 is the least recently used and is evicted
        /// first.
        /// </summary>
        private const int Capacity = 2;
        private readonly object _gate = new();
        private readonly List<(string Key, CadMeshData Mesh)> _entries = [];
        /// <summary>
        /// Highest generation passed to For so far; a union computed for a lower generation is
        /// returned but not cached.
        /// </summary>
        private long _generation;
        private int _hits;
        private int _misses;

        public (int Hits, int Misses, int Entries) Stats
        {
            get
            {
                lock (_gate) return (_hits, _misses, _entries.Count);
            }
        }

        public HandStampUnionMemo(DeskPlateBooleanKernel inner)
        {
            _inner = inner;
        }

        /// <summary>
        /// The record `with` keeps every other kernel member and swaps only Union for a closure
        /// that captures this generation.
        /// </summary>
        public DeskPlateBooleanKernel For(long generation)
        {
            lock (_gate) if (generation > _generation) _generation = generation;
            return _inner with
            {
                Union = (meshes, token) =>
                {
                    return Union(meshes, generation, token);
                }
            };
        }

        public void Clear()
        {
            lock (_gate)
            {
                _entries.Clear();
                _hits = 0;
                _misses = 0;
            }
        }

        /// <summary>
        /// The lock is released while the inner union runs, so concurrent calls are not serialized
        /// behind a slow boolean operation.
        /// </summary>
        private CadMeshData Union(IReadOnlyList<CadMeshData> meshes, long generation, System.Threading.CancellationToken token)
        {
            var key = Key(meshes);
            lock (_gate)
            {
                var index = _entries.FindIndex(e => e.Key == key);
                if (index >= 0)
                {
                    var item = _entries[index];
                    _entries.RemoveAt(index);
                    _entries.Add(item);
                    _hits++;
                    return Copy(item.Mesh);
                }
                _misses++;
            }
            var result = _inner.Union(meshes, token);
            lock (_gate)
            {
                // The key is checked again because another call may have stored the same key while
                // the lock was released. If For(5) and then For(6) happen before the generation-5
                // union finishes, 5 >= 6 fails and that result is not stored.
                if (generation >= _generation && _entries.TrueForAll(e => e.Key != key))
                {
                    // A copy is stored because the same result object is also handed back to the
                    // caller.
                    _entries.Add((key, Copy(result)));
                    while (_entries.Count > Capacity) _entries.RemoveAt(0);
                }
            }
            return result;
        }

        /// <summary>
        /// Mesh order matters to the key, and an empty list hashes no data at all.
        /// </summary>
        private static string Key(IReadOnlyList<CadMeshData> meshes)
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            Span<byte> scratch = stackalloc byte[8];
            foreach (var mesh in meshes)
            {
                // Prefixing each mesh with its vertex count makes two meshes of 3 and 5 vertices
                // hash differently from 4 and 4 built from the same vertex sequence.
                BinaryPrimitives.WriteInt64LittleEndian(scratch, mesh.Vertices.Length);
                hash.AppendData(scratch);
                foreach (var vertex in mesh.Vertices)
                {
                    ReadOnlySpan<double> values =
                    [
                        vertex.Position.X,
                        vertex.Position.Y,
                        vertex.Position.Z,
                        vertex.Normal.X,
                        vertex.Normal.Y,
                        vertex.Normal.Z
                    ];
                    foreach (var value in values)
                    {
                        BinaryPrimitives.WriteDoubleLittleEndian(scratch, value);
                        hash.AppendData(scratch);
                    }
                }
                // Triangle indices are hashed as raw bytes in the machine's native order, unlike
                // the explicitly little-endian doubles above.
                hash.AppendData(MemoryMarshal.AsBytes(mesh.TriangleIndices.AsSpan()));
            }
            // A SHA-256 digest is 32 bytes, giving a 64-character lowercase hex key.
            return Convert.ToHexStringLower(hash.GetHashAndReset());
        }

        /// <summary>
        /// Fresh arrays are created, so later changes to either array do not reach the other.
        /// </summary>
        private static CadMeshData Copy(CadMeshData mesh) => new(mesh.Vertices.ToArray(), (int[])mesh.TriangleIndices.Clone());
    }

    private sealed class HandStamp2DSession
    {
        /// <summary>
        /// Only assigning through the Items, Rings or Ids setters bumps this; changing the contents
        /// of an existing list leaves Key stale.
        /// </summary>
        private int _version;
        private IReadOnlyList<CookieCutterItem> _items = Array.Empty<CookieCutterItem>();
        private IReadOnlyList<IReadOnlyList<CookieCutterPoint>> _rings = Array.Empty<IReadOnlyList<CookieCutterPoint>>();
        private IReadOnlyList<string> _ids = Array.Empty<string>();
        private (int Version, string Key)? _key;
        public required long Ck { get; init; }
        public required Guid Sid { get; init; }
        public required long Sk { get; init; }
        public required Guid Gen { get; init; }
        public required string Mode { get; init; }
        public IReadOnlyList<CookieCutterItem> Items { get => _items; set { _items = value; _version++; } }
        public IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Rings { get => _rings; set { _rings = value; _version++; } }
        public IReadOnlyList<string> Ids { get => _ids; set { _ids = value; _version++; } }
        public string RefName { get; set; } = "";
        public string? From { get; set; }
        public string Base { get; set; } = "";
        public IReadOnlyList<IReadOnlyList<CookieCutterPoint>>? Ref { get; set; }
        public string? RefFrom { get; set; }
        public int Count0 { get; set; }
        public CookieCutterCanvasTool Tool { get; set; }
        public string? Sel { get; set; }
        public CookieCutterNodeRef? Node { get; set; }
        public List<CookieCutterPoint> Pts { get; } = [];
        public int N { get; set; }
        public CookieCutterWorldRect? View { get; set; }
        public List<HandStamp2DSnapshot> Hist { get; } = [];
        public List<HandStamp2DSnapshot> Fut { get; } = [];
        public HandStamp2DDrag? Drag { get; set; }
        public IReadOnlyList<CookieCutterRingOverlap> Overlaps { get; set; } = Array.Empty<CookieCutterRingOverlap>();
        /// <summary>
        /// The cached key is reused while its version matches. After two Items assignments the
        /// version is 2 against a cached 0, so CropKey runs once and the result is stored under
        /// version 2.
        /// </summary>
        public string Key => _key is { } key && key.Version == _version
            ? key.Key
            : (_key = (_version, HandStampParameterResolver.CropKey(_items, _rings, _ids))).Value.Key;
    }

    /// <summary>
    /// Captures the editable lists together with Sel, From and a label, so a whole session state
    /// can be held in Hist or Fut.
    /// </summary>
    private sealed record HandStamp2DSnapshot(
        IReadOnlyList<CookieCutterItem> Items,
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Rings,
        IReadOnlyList<string> Ids,
        string? Sel,
        string? From,
        string Label);
}
