using System;

namespace Brinelor.Desktop.AiCad.Models;

/// <summary>
/// 실행할 명령 봉투. 명령 종류와 대상 디자인, 종류별 페이로드를 담는다.
/// </summary>
public sealed record AiCadCommand(
    string CommandId,
    AiCadCommandType Type,
    string DesignId,
    AiCadCommandPayload Payload,
    DateTimeOffset CreatedAt);
