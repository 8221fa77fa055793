using System;
using System.Linq;

namespace Brinelor.Desktop.Jobs;

/// <summary>本地历史记录。保存请求元数据与最后协议状态，不保存 Token。</summary>
public sealed record LocalPrintJobRecord(
    string JobId,
    string ArtifactId,
    string GCodePath,
    string ManifestPath,
    string GCodeSha256,
    string ModelName,
    string MachineType,
    LocalPrintJobState State,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    string TargetName = "",
    string Protocol = "",
    string RemoteName = "",
    string Message = "",
    string QueueArtifactDirectory = "",
    string TargetStableId = "")
{
    /// <summary>消息代码。</summary>
    public string MessageCode { get; init; }

    /// <summary>协议请求是否仍可能被设备接受。</summary>
    public bool IsActive => State is LocalPrintJobState.Queued or LocalPrintJobState.Submitting;

    /// <summary>供界面呈现的本地化状态。</summary>
    public string StateText => State switch
    {
        LocalPrintJobState.Queued => "等待发送",
        LocalPrintJobState.Submitting => "正在提交",
        LocalPrintJobState.Submitted => "协议已接收",
        LocalPrintJobState.Failed => "提交失败",
        LocalPrintJobState.Cancelled => "已取消",
        LocalPrintJobState.Completed => "打印结束",
        _ => State.ToString()
    };

    /// <summary>界面时间文本。</summary>
    public string UpdatedText => UpdatedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    /// <summary>目标设备、机型与协议摘要。</summary>
    public string TargetSummary => string.Join(" · ", new[] { MachineType, TargetName, Protocol }.Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>只取客户端文件名，并保留已删除本地副本的历史记录。</summary>
    public string GCodeFileName => !string.IsNullOrWhiteSpace(GCodePath)
        ? System.IO.Path.GetFileName(GCodePath)
        : !string.IsNullOrWhiteSpace(RemoteName)
            ? RemoteName
            : "本地文件已删除";


    /// <summary>该任务是否拥有并可以回收自己的后端快照。旧账本只保存路径，不能据此猜测并删除磁盘目录。</summary>
    public bool OwnsQueueArtifact => !string.IsNullOrWhiteSpace(QueueArtifactDirectory);
}
