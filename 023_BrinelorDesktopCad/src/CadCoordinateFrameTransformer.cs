using TorviNia.Core.Models;

namespace Brinelor.Desktop.Cad;

public static class CadCoordinateFrameTransformer
{
    public static CadDocument Transform(
        CadDocument document,
        CadCoordinateFrame source,
        CadCoordinateFrame target,
        CadReferenceWorkspaceSnapshot referenceWorkspace)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(referenceWorkspace);
        if (!Enum.IsDefined(source) || !Enum.IsDefined(target))
        {
            throw new ArgumentOutOfRangeException(nameof(source));
        }

        if (source == CadCoordinateFrame.UnspecifiedLegacyV1 || target == CadCoordinateFrame.UnspecifiedLegacyV1)
        {
            throw new InvalidOperationException("旧项目坐标尚未由用户确认，不能执行坐标转换。");
        }

        // Equal frames return the same instance before the bed check, so an unbounded bed is
        // accepted when nothing moves.
        if (source == target)
        {
            return document;
        }

        if (!referenceWorkspace.IsBounded)
        {
            throw new InvalidOperationException("坐标转换需要先选择具有有限宽度和深度的参考平台。");
        }

        // Only two confirmed frames reach here. The zero-based frame's origin is the bed's
        // front-left corner, so centred to zero-based shifts by plus half the bed, any other pair
        // by minus half. A 200 x 180 bed gives (+100, +90, 0) or (-100, -90, 0).
        double xSign = source == CadCoordinateFrame.CenteredBuildPlateV1 &&
                       target == CadCoordinateFrame.LegacyPositiveXYV1
            ? 1
            : -1;
        var translateToTarget = new CadVector3(
            xSign * referenceWorkspace.Width!.Value / 2,
            xSign * referenceWorkspace.Depth!.Value / 2,
            0);
        // Only Position changes. Height and the rest of each object's transform are kept.
        return document.ReplaceObjects(document.Objects.Select(item => item with
        {
            Transform = item.Transform with
            {
                Position = item.Position + translateToTarget,
            },
        }));
    }
}
