/*
 * Writes selected design-item meshes to an export file. After checking the extension, it can shift
 * the geometry so its lowest point sits at Z zero, first rejecting geometry wider, deeper or
 * taller than the build volume. It then does one of two things. It can hand the per-item meshes to
 * the 3MF writer, splitting each into main and accent parts when accent names are given. Otherwise
 * it runs the visual meshes through the OBJ or GLB exporter and writes each produced file via a
 * temporary file.
 */
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using System.Security.Cryptography;
using System.Text;

namespace Brinelor.Desktop.Cad;

public static class DesktopItemExchangeOutput
{
    public static async Task<string> WriteAsync(
        CadDocument document,
        DesktopItemOutputScope scope,
        IReadOnlyList<DesktopDesignItemMesh> prepared,
        IReadOnlyList<CadExchangeMesh> visual,
        string destination,
        string format,
        string projectName,
        BuildVolume volume,
        bool centerAndDrop,
        Func<bool> stillCurrent,
        CancellationToken cancellationToken = default,
        (string main, string accent)? accentParts = null)
    {
        string full = Path.GetFullPath(destination);
        // The comparison ignores case, so "part.GLB" passes for format "glb". The format is given
        // without a leading dot.
        if (!string.Equals(Path.GetExtension(full), "." + format, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Export path does not match required extension.");
        // Without centring the meshes keep their place (the identity pose).
        TorviNia.Core.Models.CadRigidPose? translation = TorviNia.Core.Models.CadRigidPose.Identity;
        if (centerAndDrop)
        {
            // This needs at least one vertex, since Max and Min throw on an empty sequence.
            CadVector3[] points = [.. prepared.SelectMany(x => x.Mesh.Vertices).Select(v => v.Position)];
            // Each axis extent is checked against its own volume size: X against Width, Y against
            // Depth, Z against Height. For example, Z from 2 to 52 gives 50, which fails a volume
            // 40 high.
            if (points.Max(p => p.X) - points.Min(p => p.X) > volume.Width || points.Max(p => p.Y) - points.Min(p => p.Y) > volume.Depth || points.Max(p => p.Z) - points.Min(p => p.Z) > volume.Height)
                throw new InvalidOperationException("物品超出打印空间。");
            // Only Z moves. A lowest point at Z = 3 gives origin (0, 0, -3), so X and Y keep their
            // place.
            translation = TorviNia.Core.Models.CadRigidPose.Identity with { Origin = new(0, 0, -points.Min(p => p.Z)) };
            visual = visual.Select(x => x with { Mesh = DesktopAssemblyGeometry.Transform(x.Mesh, translation) }).ToArray();
        }
        if (!(format == "gltf" && visual.Count > 1) && format != "obj" && format != "glb")
        {
            IReadOnlyList<(Guid Id, string Name, CadMeshData Mesh)> submitted = prepared.SelectMany(x =>
            {
                // When accent names are supplied, an item may split into main and accent meshes. A
                // null split keeps the item whole.
                DesktopAccentSplit? split = accentParts is null ? null : DesktopTemplateAccentOutput.Split(document, x.ItemId, x.Mesh, out string _, cancellationToken);
                // Split parts get the item name plus the main or accent suffix. The accent part
                // gets its own id, derived from the item id.
                return split is null
                    ? [(x.ItemId, x.Name, DesktopAssemblyGeometry.Transform(x.Mesh, translation))]
                    : new[]
                    {
                        (x.ItemId, x.Name + " · " + accentParts!.Value.main, DesktopAssemblyGeometry.Transform(split.Main, translation)),
                        (AccentPartId(x.ItemId), x.Name + " · " + accentParts.Value.accent, DesktopAssemblyGeometry.Transform(split.Accent, translation))
                    };
            }).ToArray();
            await WorkspaceMeshExporter.Export3mfAsync(submitted, full, Guid.NewGuid(), projectName, volume, cancellationToken);
            // If stillCurrent reports false once writing ends, the file is deleted, but the path
            // is still returned.
            if (!stillCurrent()) File.Delete(destination);
            return destination;
        }
        // OBJ can yield several files through AllFiles, while GLB yields exactly one. Both are
        // named after the destination's base name.
        IReadOnlyList<CadExportFile> files = await Task.Run(() => format == "obj"
            ? CadObjExporter.Export(visual, Path.GetFileNameWithoutExtension(full)).AllFiles
            : new[] { CadGlbExporter.Export(visual, Path.GetFileNameWithoutExtension(full)) }, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        foreach (CadExportFile file in files)
        {
            // Write each file to a unique temp and atomically replace it.
            string temporaryFile = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllBytesAsync(temporaryFile, file.Data, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // The first file takes the destination path. Any further files land beside it
                // under their own names, overwriting existing ones.
                File.Move(temporaryFile, file == files[0] ? full : Path.Combine(Path.GetDirectoryName(full)!, file.FileName), true);
                cancellationToken.ThrowIfCancellationRequested();
            }
            catch
            {
                // On any failure, including cancellation, the partial temporary file is removed
                // before rethrowing. Files already moved stay in place.
                File.Delete(temporaryFile);
                throw;
            }
        }
        return destination;
    }

    /// <summary>
    /// Takes the first 16 bytes of SHA-256 over the id text plus ":accent", so an item gets the
    /// same accent id in every export.
    /// </summary>
    private static Guid AccentPartId(Guid itemId) => new(SHA256.HashData(Encoding.UTF8.GetBytes(itemId.ToString("N") + ":accent"))[..16]);
}
