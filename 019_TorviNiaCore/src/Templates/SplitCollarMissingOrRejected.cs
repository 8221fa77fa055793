using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>
/// 쪽조각 기록에서 찾은 값의 표지 키. 이 값이 없으면 종류에서 찾지 못한 것과 종류는 맞지만 버전이
/// 다른 값을 나누어 보이지 않습니다.
/// </summary>
public sealed record SplitCollarRecordFacts(
    IReadOnlyDictionary<string, string>? Signatures,
    bool Valid)
{
    /// <summary>값을 반환하지 못한 검증. 데이터가 정확히 관측할 수 없는 유일한 상황을 나타냅니다.</summary>
    public static SplitCollarRecordFacts None { get; } = new(null, false);
}

/// <summary>쪽조각 기록의 한 항목만 다른 변경. 포인터가 보이지 않으면 이름·종류·변경 주체가 없습니다.</summary>
public sealed record SplitCollarEvidenceChange(
    string Key,
    string Name,
    string Group,
    string From,
    string To,
    string Detail);

/// <summary>원 법규로 존재를 관측할 수 있지만 기록에서 값을 읽지 못한 조건. 실행만 참조하는 입력과 분리합니다.</summary>
public sealed record SplitCollarEvidenceMissing(
    string Key,
    string Name,
    string Group,
    string Why,
    bool Ambiguous);
