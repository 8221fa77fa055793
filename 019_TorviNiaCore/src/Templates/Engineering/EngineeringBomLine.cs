using TorviNia.Core.Models;

namespace TorviNia.Core.Templates.Engineering;

/// <summary>BOM 明細の一行（用途軸 Purpose・名称・規格出典・数量・位置キー・製品内フラグ・出典注記）。</summary>
public sealed record EngineeringBomLine(
    CadPartPurpose Purpose,
    string Name,
    string SpecSource,
    int Quantity,
    string PositionKey,
    bool InProduct,
    string SourceNote)
{
    /// <summary>PositionKey の `:` 手前の部分（族名）を group 見出しとする。
    /// `:` を持たない単独品は PositionKey そのものを group とする。</summary>
    public string Group => PositionKey.Contains(':') ? PositionKey[..PositionKey.IndexOf(':')] : PositionKey;
}
