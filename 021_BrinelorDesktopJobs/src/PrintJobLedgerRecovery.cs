using System;

namespace Brinelor.Desktop.Jobs;

/// <summary>账本损坏后的恢复提示；备份不含访问令牌。</summary>
public sealed record PrintJobLedgerRecovery(string BackupPath, DateTimeOffset RecoveredAtUtc);
