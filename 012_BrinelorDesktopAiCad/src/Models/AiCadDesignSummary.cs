using System;

namespace Brinelor.Desktop.AiCad.Models;

/// <summary>
/// 생성이력(대화 목록)에 쓰는 설계 한 건의 요약.
/// </summary>
public sealed record AiCadDesignSummary(
    string DesignId,
    string Title,
    AiCadStage Stage,
    DateTimeOffset UpdatedAt,
    string ThumbnailUrl,
    string ProjectId,
    AiCadModelSpec Spec);
