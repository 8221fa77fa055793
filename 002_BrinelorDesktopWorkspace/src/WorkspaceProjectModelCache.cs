/*
 * Copies the model entry of a recorded project file into another zip archive, but only when both
 * the scene and the file still match what was recorded. Record stores the file's SHA-256 hash and
 * full path, each item's id, name, transform and a weak reference to its mesh, and the active
 * plate's item ids in order. TryWriteModel compares the current plates with that state, rehashes
 * the file, and on a full match streams "3D/3dmodel.model" into the target. Until Record has run,
 * TryWriteModel returns false.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

internal sealed class WorkspaceProjectModelCache
{
    private string? _path;
    private byte[]? _hash;
    private ItemIdentity[] _items = Array.Empty<ItemIdentity>();
    private Guid[] _activeIds = Array.Empty<Guid>();

    internal void Record(
        string path,
        IReadOnlyList<WorkspacePlate> plates,
        Guid activePlate)
    {
        using var stream = File.OpenRead(path);
        _hash = SHA256.HashData(stream);
        _path = Path.GetFullPath(path);
        _items = plates.SelectMany(plate => plate.Items).Select(item =>
            new ItemIdentity(item.Id, item.Name, new WeakReference<CadMeshData>(item.Mesh), item.Transform)).ToArray();
        // Single throws if no plate, or more than one, has the active plate id.
        _activeIds = plates.Single(plate => plate.Id == activePlate).Items.Select(item => item.Id).ToArray();
    }

    internal bool TryWriteModel(
        ZipArchive target,
        IReadOnlyList<WorkspacePlate> plates,
        Guid activePlate,
        CancellationToken token)
    {
        var items = plates.SelectMany(plate => plate.Items).ToArray();
        // Items are paired by index, so a reorder, insertion or removal fails the match; the mesh
        // must be the very same object and still alive, so a collected mesh counts as a change.
        if (_path is null || _hash is null || !File.Exists(_path) || items.Length != _items.Length ||
            _items.Where((key, index) => key.Id != items[index].Id ||
                key.Name != items[index].Name || key.Transform != items[index].Transform ||
                !key.Mesh.TryGetTarget(out var mesh) || !ReferenceEquals(mesh, items[index].Mesh)).Any() ||
            !_activeIds.SequenceEqual(plates.Single(plate => plate.Id == activePlate).Items.Select(item => item.Id)))
        {
            return false;
        }
        using var source = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read);
        token.ThrowIfCancellationRequested();
        // Rehashing catches a file changed on disk since Record; hashing reads to the end, so the
        // position is reset before the zip is opened.
        if (!SHA256.HashData(source).AsSpan().SequenceEqual(_hash)) return false;
        source.Position = 0;
        using var archive = new ZipArchive(source, ZipArchiveMode.Read);
        var entry = archive.GetEntry("3D/3dmodel.model");
        if (entry is null) return false;
        using var read = entry.Open();
        // The entry keeps the source entry's name and is written with Fastest compression;
        // cancellation is checked between 64 KiB chunks.
        using var write = target.CreateEntry(entry.FullName, CompressionLevel.Fastest).Open();
        var buffer = new byte[64 * 1024];
        int count;
        while ((count = read.Read(buffer)) > 0)
        {
            token.ThrowIfCancellationRequested();
            write.Write(buffer, 0, count);
        }
        return true;
    }

    private sealed record ItemIdentity(
        Guid Id,
        string Name,
        WeakReference<CadMeshData> Mesh,
        ModelTransformState Transform);
}
