/*
 * Immutable records that carry a filament operation's start and control commands and report its
 * state, linked by the shared OperationId.
 */
using System.Text.Json.Serialization;

namespace PriraFen.Core.Printers.Filament;

/// <summary>
/// 短材料 ID 与喷嘴温度的语义化启动命令。
/// </summary>
public sealed record SemanticFilamentStart(
    string DeviceId,
    FilamentOperationKind Operation,
    FilamentMaterial Material,
    int Temperature,
    uint OperationId);

/// <summary>用当前操作 ID 确认插入/停机、继续吐出或终止操作。</summary>
public sealed record SemanticFilamentControl(
    string DeviceId,
    uint OperationId,
    FilamentSessionControl Control);

/// <summary>
/// Reported state of one operation: its phase, whether it is active, which follow-up controls are
/// currently allowed, and an optional error.
/// </summary>
public sealed record FilamentOperationSnapshot(
    uint OperationId,
    FilamentOperationPhase Phase,
    bool IsActive,
    bool CanConfirm,
    bool CanPurgeMore,
    bool CanResume,
    string? Error);
