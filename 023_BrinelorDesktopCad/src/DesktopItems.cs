/*
 * Compiles or accepts printed item meshes, can recenter them on the build plate, and writes them
 * as one merged STL or as one STL per item. Both write paths re-run the eligibility preflight and
 * check that the prepared meshes match the item ids in order. They then call stillCurrent before
 * export, after export and before publishing, so any source change aborts the output. A merged
 * write goes to a temporary sibling file that replaces the target. Separate files go into a hidden
 * staging directory and are moved into the destination only after every file is written and
 * hashed.
 */
using System.Security.Cryptography;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// Describes one published per-item file. Sha256 is the uppercase hex digest of the exact STL bytes
/// written, and TriangleCount comes from the exporter.
/// </summary>
public sealed record DesktopItemOutputFile(Guid ItemId, string Name, string FileName, int TriangleCount, string Sha256)
{
    /// <summary>
    /// The three accent properties stay null unless an accent entry exists for the item.
    /// AccentTriangles and AccentEngraved are set only when the accent has a non-empty triangle
    /// list, and AccentEngravedTriangles only when its engraved list is non-empty.
    /// </summary>
    public IReadOnlyList<int>? AccentTriangles { get; init; }
    public bool? AccentEngraved { get; init; }
    public IReadOnlyList<int>? AccentEngravedTriangles { get; init; }
}

public static class DesktopMultiItemOutput
{
    /// <summary>
    /// Returns the input list itself when centering is off or the list is empty. With separate set,
    /// each mesh gets its own center-and-drop pose; otherwise one pose is computed from the
    /// combined vertices, so relative layout is kept.
    /// </summary>
    public static IReadOnlyList<DesktopDesignItemMesh> ProjectPlacement(
        IReadOnlyList<DesktopDesignItemMesh> prepared,
        bool separate,
        bool centerAndDrop)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        if (!centerAndDrop || prepared.Count == 0) return prepared;
        if (separate)
            return [.. prepared.Select(item => item with { Mesh = DesktopAssemblyGeometry.Transform(
                item.Mesh, DesktopAssemblyGeometry.CenterAndDrop(item.Mesh, CadRigidPose.Identity)) })];
        var vertices = prepared.SelectMany(item => item.Mesh.Vertices).Select(x => x.Position).ToArray();
        // The pose origin is the negated X and Y midpoints and the negated minimum Z. For example,
        // X spanning 10..30, Y spanning -4..6 and a lowest Z of 2 give an origin of (-20, -1, -2).
        var common = CadRigidPose.Identity with
        {
            Origin = new CadVector3(
                -(vertices.Min(x => x.X) + vertices.Max(x => x.X)) / 2,
                -(vertices.Min(x => x.Y) + vertices.Max(x => x.Y)) / 2,
                -vertices.Min(x => x.Z))
        };
        // Every item gets the same common pose, so gaps between items are unchanged.
        return [.. prepared.Select(item => item with
        { Mesh = DesktopAssemblyGeometry.Transform(item.Mesh, common) })];
    }

    /// <summary>
    /// Compiles each selected item one at a time in the order given, then hands the meshes to
    /// WriteMergedPreparedAsync, which repeats the preflight and staleness checks.
    /// </summary>
    public static async Task<StlExportResult> WriteMergedAsync(
        DesktopCadMeshCompiler compiler,
        CadDocument document,
        IReadOnlyList<Guid> itemIds,
        string path,
        bool centerAndDrop,
        Func<bool> stillCurrent,
        CancellationToken cancellationToken = default,
        DesktopItemPoseSource poseSource = DesktopItemPoseSource.Edit)
    {
        ArgumentNullException.ThrowIfNull(compiler);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(itemIds);
        ArgumentNullException.ThrowIfNull(stillCurrent);
        // Rejects an empty or repeated selection. For example, [a, b, a] has a count of 3 but only
        // 2 distinct ids, so it throws.
        if (itemIds.Count == 0 || itemIds.Count != itemIds.Distinct().Count())
            throw new ArgumentException("请选择不重复的物品集合。", nameof(itemIds));
        DesktopItemOutputEligibility.Preflight(document, itemIds, poseSource, DesktopItemOutputUse.Manufacturing, null);
        var meshes = new List<CadMeshData>(itemIds.Count);
        foreach (var id in itemIds)
        {
            // Cancellation is checked between item compilations, not only inside them.
            cancellationToken.ThrowIfCancellationRequested();
            meshes.Add((await compiler.CompileItemAsync(document, id, cancellationToken, poseSource).ConfigureAwait(false)).Mesh);
        }
        // meshes[index] lines up with itemIds by position. Single throws unless exactly one
        // document item has that id, and every mesh is tagged Printed so ValidatePrepared accepts
        // it.
        return await WriteMergedPreparedAsync(document, itemIds,
            [.. itemIds.Select((id, index) => new DesktopDesignItemMesh(id, document.Items.Single(x => x.Id == id).Name, meshes[index], CadPartPurpose.Printed))],
            path, centerAndDrop, stillCurrent, cancellationToken, poseSource).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes already compiled meshes as one STL, checking stillCurrent after preflight, after
    /// export and after staging. Any change throws rather than leaving a stale file at the path.
    /// </summary>
    public static async Task<StlExportResult> WriteMergedPreparedAsync(
        CadDocument document,
        IReadOnlyList<Guid> itemIds,
        IReadOnlyList<DesktopDesignItemMesh> prepared,
        string path,
        bool centerAndDrop,
        Func<bool> stillCurrent,
        CancellationToken cancellationToken = default,
        DesktopItemPoseSource poseSource = DesktopItemPoseSource.Edit)
    {
        ArgumentNullException.ThrowIfNull(stillCurrent);
        DesktopItemOutputEligibility.Preflight(document, itemIds, poseSource, DesktopItemOutputUse.Manufacturing, null);
        ValidatePrepared(itemIds, prepared);
        if (!stillCurrent()) throw new InvalidOperationException("预检后物品源已改变，请重新确认。");
        // Passing false for separate makes centering use one shared pose for the whole merged set.
        var meshes = ProjectPlacement(prepared, false, centerAndDrop).Select(x => x.Mesh).ToArray();
        // The Task.Run token only stops the export from starting, so cancellation is checked again
        // after it finishes.
        var result = await Task.Run(
            () => StlMeshExporter.ExportIndependentItems(meshes), cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // Export compilation can yield for seconds. Recheck the exact source
        // snapshot again immediately before the staged atomic replace so a user
        // edit can never become a stale but schema-valid final file.
        if (!stillCurrent()) throw new InvalidOperationException("输出期间相关工程源已改变，请重新确认。");
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)
            ?? throw new ArgumentException("STL 路径缺少目录。", nameof(path)));
        // The stage file sits next to the target with a random suffix, so the final move stays in
        // the same directory.
        var stage = fullPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            await File.WriteAllBytesAsync(stage, result.Data, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (!stillCurrent())
                throw new InvalidOperationException("写盘期间相关工程源已改变，请重新确认。");
            // Overwrite replaces an existing file at the path in a single move, after the last
            // staleness check.
            File.Move(stage, fullPath, overwrite: true);
            return result;
        }
        finally
        {
            // Runs on success and failure alike. After a successful move the stage no longer
            // exists, so this deletes only a leftover partial file.
            if (File.Exists(stage)) File.Delete(stage);
        }
    }

    /// <summary>
    /// Compiles every item before any file is written, then publishes with keepRelativeLayout
    /// false. When centering is on, each file is therefore centered on its own, with no accents and
    /// no manifest.
    /// </summary>
    public static async Task<IReadOnlyList<DesktopItemOutputFile>> WriteSeparateAsync(
        DesktopCadMeshCompiler compiler,
        CadDocument document,
        IReadOnlyList<Guid> itemIds,
        string destinationDirectory,
        bool centerAndDrop,
        Func<bool> stillCurrent,
        CancellationToken cancellationToken = default,
        DesktopItemPoseSource poseSource = DesktopItemPoseSource.Edit)
    {
        ArgumentNullException.ThrowIfNull(compiler);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(itemIds);
        ArgumentNullException.ThrowIfNull(stillCurrent);
        if (itemIds.Count == 0 || itemIds.Count != itemIds.Distinct().Count())
            throw new ArgumentException("请选择不重复的物品集合。", nameof(itemIds));
        DesktopItemOutputEligibility.Preflight(document, itemIds, poseSource, DesktopItemOutputUse.Manufacturing, null);
        // Compile every item before the first write.
        var prepared = new List<DesktopDesignItemMesh>(itemIds.Count);
        foreach (var id in itemIds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            prepared.Add(await compiler.CompileItemAsync(document, id, cancellationToken, poseSource).ConfigureAwait(false));
        }
        return await WriteSeparatePreparedAsync(document, itemIds, prepared, destinationDirectory,
            centerAndDrop, stillCurrent, cancellationToken, poseSource, false, null, null, false).ConfigureAwait(false);
    }

    /// <summary>
    /// Public entry that supplies WriteNewStagedFileAsync as the staged writer for the core
    /// routine.
    /// </summary>
    public static Task<IReadOnlyList<DesktopItemOutputFile>> WriteSeparatePreparedAsync(
        CadDocument document,
        IReadOnlyList<Guid> itemIds,
        IReadOnlyList<DesktopDesignItemMesh> prepared,
        string destinationDirectory,
        bool centerAndDrop,
        Func<bool> stillCurrent,
        CancellationToken cancellationToken = default,
        DesktopItemPoseSource poseSource = DesktopItemPoseSource.Edit,
        bool keepRelativeLayout = false,
        IReadOnlyCollection<Guid>? recommendedPoseItems = null,
        IReadOnlyDictionary<Guid, DesktopAccentFaces>? accents = null,
        bool includeManifest = false) =>
        WriteSeparatePreparedCoreAsync(document, itemIds, prepared, destinationDirectory,
            centerAndDrop, stillCurrent, WriteNewStagedFileAsync, cancellationToken, poseSource,
            keepRelativeLayout, recommendedPoseItems, accents, includeManifest);

    /// <summary>
    /// CreateNew throws if a file already exists at the stage path, and FileShare.None blocks other
    /// access while the file is written.
    /// </summary>
    internal static async Task WriteNewStagedFileAsync(
        string path,
        byte[] data,
        CancellationToken cancellationToken)
    {
        await using var file = new FileStream(
            path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous);
        await file.WriteAsync(data, cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<IReadOnlyList<DesktopItemOutputFile>> WriteSeparatePreparedCoreAsync(
        CadDocument document,
        IReadOnlyList<Guid> itemIds,
        IReadOnlyList<DesktopDesignItemMesh> prepared,
        string destinationDirectory,
        bool centerAndDrop,
        Func<bool> stillCurrent,
        Func<string, byte[], CancellationToken, Task> writeStagedFileAsync,
        CancellationToken cancellationToken = default,
        DesktopItemPoseSource poseSource = DesktopItemPoseSource.Edit,
        bool keepRelativeLayout = false,
        IReadOnlyCollection<Guid>? recommendedPoseItems = null,
        IReadOnlyDictionary<Guid, DesktopAccentFaces>? accents = null,
        bool includeManifest = false)
    {
        ArgumentNullException.ThrowIfNull(stillCurrent);
        ArgumentNullException.ThrowIfNull(writeStagedFileAsync);
        DesktopItemOutputEligibility.Preflight(document, itemIds, poseSource, DesktopItemOutputUse.Manufacturing, null);
        ValidatePrepared(itemIds, prepared);
        if (!stillCurrent()) throw new InvalidOperationException("预检后物品源已改变，请重新确认。");
        var fullDestination = Path.GetFullPath(destinationDirectory);
        Directory.CreateDirectory(fullDestination);
        // A hidden staging directory with a random name is created inside the destination, so the
        // final moves stay on the same volume.
        var stage = Path.Combine(fullDestination, "." + Guid.NewGuid().ToString("N") + ".partial");
        Directory.CreateDirectory(stage);
        try
        {
            var outputs = new List<DesktopItemOutputFile>(itemIds.Count);
            var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Without keepRelativeLayout, each item is centered separately.
            foreach (var item in ProjectPlacement(prepared, !keepRelativeLayout, centerAndDrop))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var stl = await Task.Run(() => StlMeshExporter.Export(item.Mesh), cancellationToken).ConfigureAwait(false);
                // The mesh written is checked with the exporter's own geometry check.
                StlMeshValidator.Validate(item.Mesh);
                // The suffix adds the first 8 hex digits of the item id, so items with the same
                // name still get different file names.
                var fileName = SafeFileName(item.Name, "-" + item.ItemId.ToString("N")[..8] + ".stl");
                // Case-insensitive names remain unique on macOS/Windows too.
                if (!seenFiles.Add(fileName)) throw new InvalidOperationException("输出文件名发生不可接受的碰撞。");
                await writeStagedFileAsync(Path.Combine(stage, fileName), stl.Data, cancellationToken).ConfigureAwait(false);
                // Null when no accent map is given or the map has no entry for this item.
                var accent = accents?.GetValueOrDefault(item.ItemId);
                outputs.Add(new DesktopItemOutputFile(item.ItemId, item.Name, fileName,
                    stl.TriangleCount, Convert.ToHexString(SHA256.HashData(stl.Data)))
                {
                    AccentTriangles = accent?.Triangles is { Length: > 0 } ? accent.Triangles : null,
                    AccentEngraved = accent?.Triangles is { Length: > 0 } ? accent.Engraved : null,
                    AccentEngravedTriangles = accent?.EngravedTriangles is { Length: > 0 }
                        ? accent.EngravedTriangles : null
                });
                cancellationToken.ThrowIfCancellationRequested();
                // Re-checked after each staged file, so a change part-way through stops before the
                // next item.
                if (!stillCurrent()) throw new InvalidOperationException("写盘期间相关工程源已改变，请重新确认。");
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!stillCurrent()) throw new InvalidOperationException("开始整体发布前相关工程源已改变，请重新确认。");
            // File.Move without overwrite throws if the destination already holds that name, which
            // sends control to the catch block.
            foreach (var output in outputs)
                File.Move(Path.Combine(stage, output.FileName), Path.Combine(fullDestination, output.FileName));
            // A non-recursive delete works here because every staged file has just been moved out.
            Directory.Delete(stage);
            return outputs;
        }
        catch
        {
            // Cleanup errors of type IOException are swallowed so the original exception is what
            // gets rethrown.
            try
            {
                if (Directory.Exists(stage)) Directory.Delete(stage, recursive: true);
            }
            catch (IOException) { }
            throw;
        }
    }

    /// <summary>
    /// Requires a non-empty, duplicate-free id list and a prepared list of the same length. Each
    /// prepared entry must have the same id at the same position and be Printed. For example, ids
    /// [a, b] with prepared [b, a] throw.
    /// </summary>
    private static void ValidatePrepared(IReadOnlyList<Guid> itemIds, IReadOnlyList<DesktopDesignItemMesh> prepared)
    {
        if (itemIds.Count == 0 || itemIds.Count != itemIds.Distinct().Count()
            || prepared.Count != itemIds.Count
            || prepared.Where((item, index) => item.ItemId != itemIds[index]
                || item.Purpose != CadPartPurpose.Printed).Any())
            throw new InvalidDataException("预检网格和冻结的打印物品集合不一致。");
        // Each mesh is also run through the STL validator before anything is exported.
        foreach (var item in prepared) StlMeshValidator.Validate(item.Mesh);
    }

    /// <summary>
    /// Passes "item" and 80 as the other arguments to the shared stem helper.
    /// </summary>
    public static string SafeFileStem(string name) =>
        Brinelor.Desktop.Shared.PortableFileName.Stem(name, "item", 80);

    /// <summary>Return one portable file name containing the stem and suffix.</summary>
    public static string SafeFileName(string name, string suffix) =>
        Brinelor.Desktop.Shared.PortableFileName.FileName(name, suffix, "item");

    /// <summary>Return one safe component no larger than <paramref name="maximumBytes"/>.</summary>
    public static string SafeFileComponent(string name, int maximumBytes)
    {
        // maximumBytes must lie between 4 and 240 inclusive, otherwise ArgumentOutOfRangeException
        // is thrown.
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumBytes, 4);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maximumBytes, 240);
        // The name is first reduced to a portable stem, then limited to maximumBytes of UTF-8.
        return Brinelor.Desktop.Shared.PortableFileName.LimitUtf8(SafeFileStem(name), maximumBytes);
    }
}
