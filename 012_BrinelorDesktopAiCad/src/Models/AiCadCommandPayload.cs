using System.Collections.Generic;

namespace Brinelor.Desktop.AiCad.Models;

/// <summary>
/// 명령 종류별 페이로드. 모든 명령이 페이로드를 요구하진 않으므로 전 속성을 nullable로 둔다.
/// 종류별 필수 필드 검증은 핸들러 몫이지 이 타입의 몫이 아니다.
/// </summary>
public sealed record AiCadCommandPayload(
    string? Text = null,
    string? QuestionId = null,
    string? Value = null,
    string? Label = null,
    int? PlanRev = null,
    int? CandidateVersion = null,
    string? ProjectId = null,
    string? ProjectName = null,
    string? FileName = null,
    string? Printer = null,
    AiCadStage? FromStage = null,
    AiCadModelSpec? Spec = null,
    IReadOnlyList<AiCadChange>? ManualEdits = null,
    string[]? DrawingAssets = null,
    string? DrawingPrevious = null,
    IReadOnlyDictionary<string, double>? DrawingAnswers = null);
