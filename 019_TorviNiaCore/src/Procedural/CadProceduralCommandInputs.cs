/*
 * Binds the hand-entered sections and path of an advanced geometry operation to program input
 * assets, so each manual value gets a stable identity instead of living only inside the operation.
 * Retain stores a detached copy of each unbound section or path as a new input asset with revision
 * 1, then points the operation at that asset. Asset ids are hashed from the program id, node id
 * and input name, and each asset carries a hex SHA-256 fingerprint of its serialized copy.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Core.Procedural;

// 高级几何命令的手动截面和路径需要可绑定的输入身份。
// 这些身份由程序身份、节点标识和输入名确定，不生成随机身份。
internal static class CadProceduralCommandInputs
{
    internal static (CadOperation Operation, IReadOnlyList<CadProceduralInputAsset> Inputs) Retain(
        CadOperation operation,
        CadProceduralProgram program,
        string nodeId)
    {
        if (operation.AdvancedGeometry is not { } geometry)
        {
            // Operations without advanced geometry add no inputs, so the program's existing list
            // is handed back as is.
            return (operation, program.Inputs);
        }

        var inputs = program.Inputs.ToList();
        var sections = geometry.Sections.Select((section, index) =>
        {
            // Sections already bound to an asset are kept unchanged and get no new input.
            if (section.SourceAssetId is not null)
            {
                return section;
            }

            // The name comes from the position among all sections, bound ones included, so the
            // third section is "section3" even when the first two already have assets.
            var name = "section" + (index + 1);
            // The stored copy carries no source reference and gets fresh contour arrays, so the
            // asset does not share ring arrays with the operation.
            var copy = section with
            {
                SourceAssetId = null,
                SourceRevision = 0,
                Contours = section.Contours.Select(ring => ring.ToArray()).ToArray()
            };
            var id = Id(name);
            inputs.Add(new CadProceduralInputAsset(id, name, CadProceduralInputKind.Section, 1)
            {
                Section = copy,
                SourceSummary = "Manual numeric section",
                SourceFingerprint = Fingerprint(copy)
            });
            return section with { SourceAssetId = id, SourceRevision = 1 };
        }).ToArray();
        var path = geometry.Path;
        if (path is not null && path.SourceAssetId is null)
        {
            var normalized = path with { SourceAssetId = null, SourceRevision = 0, Points = path.Points.ToArray() };
            var assetId = Id("path");
            inputs.Add(new CadProceduralInputAsset(assetId, "path", CadProceduralInputKind.Path, 1)
            {
                Path = normalized,
                SourceSummary = "Manual numeric path",
                SourceFingerprint = Fingerprint(normalized)
            });
            path = path with { SourceAssetId = assetId, SourceRevision = 1 };
        }

        return (operation with { AdvancedGeometry = geometry with { Sections = sections, Path = path } }, inputs);

        Guid Id(string suffix)
        {
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"manual-input/v1/{program.Id:D}/{nodeId}/{suffix}"));
            // The first 16 of the 32 hash bytes form the Guid, so equal program, node and suffix
            // always give the same id.
            return new Guid(bytes[..16]);
        }
    }

    private static string Fingerprint<T>(T value) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
}
