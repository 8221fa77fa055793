namespace Brinelor.Desktop.Jobs;

/// <summary>保存队列的输入对象。</summary>
public sealed record PrintJobDraft(
    string ArtifactId,
    string GCodePath,
    string ManifestPath,
    string GCodeSha256,
    string ModelName,
    string MachineType);
