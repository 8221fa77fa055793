/*
 * Immutable positional record grouping state text, a session id, capability flags and optional
 * nozzle readings, compared by value.
 */
using System.Net.Sockets;

namespace Brinelor.Desktop.Devices;

/// <summary>
/// Nozzle values are nullable, so a missing reading stays distinct from zero.
/// </summary>
public sealed record WpcpFilamentActivity(
    string State,
    string Phase,
    string Action,
    uint SessionId,
    bool IsActive,
    bool CanCancel,
    bool CanConfirm,
    bool CanPurgeMore,
    bool CanResume,
    double? NozzleCurrent,
    double? NozzleTarget,
    string ErrorCode);
