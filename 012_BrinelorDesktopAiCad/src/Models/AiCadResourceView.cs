namespace Brinelor.Desktop.AiCad.Models;

/// <summary>
/// UIが表示する外部守備範囲の判定。
/// </summary>
public sealed record AiCadVerdict(
    AiCadVerdictType Type,
    string? Note,
    IReadOnlyList<string> Missing,
    IReadOnlyList<string> Expressible,
    string? Alternative);

/// <summary>
/// 遅れて届いた結果（モデル資産URL、仕様、サムネイル）。
/// </summary>
public sealed record AiCadLateResult(
    DateTimeOffset At,
    string? ModelAssetUrl,
    AiCadModelSpec Spec,
    string? ThumbnailUrl);

/// <summary>
/// verdict=unknown の再確認の試行回数と最終確認時刻。
/// </summary>
public sealed record AiCadUnknownCheck(int Attempts, DateTimeOffset LastCheckedAt);

/// <summary>
/// 同期の問題の観測情報。
/// </summary>
public sealed record AiCadSyncIssue(
    string Kind,
    string? Code,
    int? HttpStatus,
    string? Phase,
    DateTimeOffset ObservedAt,
    DateTimeOffset? LastSucceededAt,
    string Message);
