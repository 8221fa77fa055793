/*
 * Pairs one exported cloud file with its display text and its open and delete commands.
 */
using CommunityToolkit.Mvvm.Input;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>AI.CAD 导出文件行。</summary>
public sealed record AiCadCloudFileRow(
    TorviNia.AiServer.Contracts.CadCloudFile File,
    string Info,
    string Expires,
    IRelayCommand OpenCommand,
    IRelayCommand DeleteCommand)
{
    /// <summary>
    /// Embedding the file Id keeps each row's automation IDs distinct from every other row's.
    /// </summary>
    public string OpenAutomationId => $"AiCad.Files.Open.{File.Id:N}";

    public string DeleteAutomationId => $"AiCad.Files.Delete.{File.Id:N}";
}
