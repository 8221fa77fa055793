/*
 * Replaces one procedural input asset under an optimistic revision check and moves feature
 * references to it onto the new revision. The replacement is validated in place of the stored
 * asset, its geometry is copied and fingerprinted, and each node's code blocks are rebuilt. Any
 * stale reference aborts the whole edit.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Core.Procedural;

public static class CadProceduralInputEditor
{
    public static CadProceduralProgram Replace(CadProceduralProgram program, CadProceduralInputAsset replacement, long expectedRevision)
    {
        ArgumentNullException.ThrowIfNull(program);
        ArgumentNullException.ThrowIfNull(replacement);
        CadProceduralGraph.Order(program);
        CadProceduralInputAsset current = program.Inputs.SingleOrDefault(asset => asset.Id == replacement.Id)
            ?? throw new InvalidDataException("输入资产不存在。");
        // Both the stored asset and the replacement must carry expectedRevision and the same kind.
        // long.MaxValue is refused so that expectedRevision + 1 cannot overflow.
        if (current.Revision != expectedRevision || replacement.Revision != expectedRevision ||
            current.Kind != replacement.Kind || expectedRevision == long.MaxValue)
            throw new InvalidDataException("输入资产版本或类型已变化，请重新打开编辑。");
        // Validation sees the replacement as submitted, so it must already hold a well-formed
        // 64-hex fingerprint, even though the fingerprint is overwritten below.
        CadProceduralInputs.Validate(program with { Inputs = program.Inputs.Select(asset => asset.Id == replacement.Id ? replacement : asset).ToArray() });
        // Rings and points are copied into fresh arrays, so the stored asset shares no array with
        // the caller's replacement.
        var section = replacement.Section is null ? null : replacement.Section with
        {
            Contours = replacement.Section.Contours.Select(ring => ring.ToArray()).ToArray()
        };
        var path = replacement.Path is null ? null : replacement.Path with
        {
            Points = replacement.Path.Points.ToArray()
        };
        CadProceduralInputAsset updated = replacement with
        {
            Revision = expectedRevision + 1,
            Section = section,
            Path = path,
            SourceFingerprint = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { section, path })))
        };
        var edited = program with
        {
            Inputs = program.Inputs.Select(asset => asset.Id == updated.Id ? updated : asset).ToArray(),
            Nodes = program.Nodes.Select(node => node with { Blocks = Reference(node.Blocks) }).ToArray()
        };
        CadProceduralGraph.Order(edited);
        return edited;

        // For example, with expectedRevision 4 the asset becomes revision 5. A section or path
        // reference to it at revision 4 moves to 5, one at revision 3 throws, and references to
        // other assets are untouched. Repeat bodies and both If branches are walked recursively.
        IReadOnlyList<CadCodeBlock> Reference(IReadOnlyList<CadCodeBlock> blocks) => blocks.Select(block => block switch
        {
            CadCodeOperationBlock operation when operation.Template.AdvancedGeometry is { } geometry => operation with
            {
                Template = operation.Template with
                {
                    AdvancedGeometry = geometry with
                    {
                        Sections = geometry.Sections.Select(reference =>
                            reference.SourceAssetId != updated.Id ? reference
                            : reference.SourceRevision != expectedRevision ? throw new InvalidDataException("截面引用已失配，必须先重新绑定。")
                            : reference with { SourceRevision = updated.Revision }).ToArray(),
                        Path = geometry.Path is { SourceAssetId: { } pid } path && pid == updated.Id
                            ? path.SourceRevision == expectedRevision ? path with { SourceRevision = updated.Revision }
                                : throw new InvalidDataException("路径引用已失配，必须先重新绑定。")
                            : geometry.Path
                    }
                }
            },
            CadCodeRepeatBlock repeat => repeat with { Body = Reference(repeat.Body) },
            CadCodeIfBlock conditional => conditional with { Then = Reference(conditional.Then), Else = Reference(conditional.Else) },
            _ => block
        }).ToArray();
    }
}
