/*
 * Records the scope a workpiece brings with it. Each entry carries its own purpose and an included
 * flag. The views below are recomputed from Entries on every access. BasisMissing flags a mount
 * that is declared without a non-blank basis.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates.Engineering;

/// <summary>包絡スコープの一エントリ（キー・名称・用途・採否・根拠）。</summary>
public sealed record EngineeringEnvelopeEntry(
    string Key,
    string Name,
    CadPartPurpose Purpose,
    bool Included,
    string Basis);

/// <summary>被加工物と共に持ち込む包絡スコープ。
/// Entries は各エントリ自身の purpose 付きで列挙する。</summary>
public sealed record EngineeringEnvelopeScope(
    string TemplateId,
    IReadOnlyList<EngineeringEnvelopeEntry> Entries,
    bool MountWithWorkpiece,
    string MountBasis,
    bool ShaftDeclared)
{
    // MountWithWorkpiece が宣言されているのに MountBasis が空なら根拠欠落とする。
    public bool BasisMissing => MountWithWorkpiece && string.IsNullOrWhiteSpace(MountBasis);

    /// <summary>
    /// Each access builds a new list that keeps the entry order.
    /// </summary>
    public IReadOnlyList<EngineeringEnvelopeEntry> Included =>
        [.. Entries.Where(e => e.Included)];

    /// <summary>
    /// This is the complement of Included, so the two lists split Entries between them.
    /// </summary>
    public IReadOnlyList<EngineeringEnvelopeEntry> Excluded =>
        [.. Entries.Where(e => !e.Included)];

    // スコープに含まれる Purchased 用途エントリのキーのみを列挙する。
    public IReadOnlyList<string> IncludedPurchasedKeys =>
        [.. Entries
            .Where(e => e.Included && e.Purpose == CadPartPurpose.Purchased)
            .Select(e => e.Key)];
}
