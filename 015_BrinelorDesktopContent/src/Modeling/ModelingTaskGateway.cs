using PriraFen.Modeling.Contracts;
using PriraFen.Modeling.Http;

namespace Brinelor.Desktop.Content.Modeling;

/// <summary>
/// Thrown after the server has created a task but the local recovery record
/// could not be saved.
/// </summary>
public sealed class ModelingTaskPersistenceException(
    string taskId,
    Exception innerException) : IOException(
        $"在线建模任务 {taskId} 已由服务器创建，但本机恢复记录保存失败。" +
        "请保留任务 ID 并稍后重试恢复。", innerException)
{
    /// <summary>Server-created task identifier that requires manual recovery.</summary>
    public string TaskId { get; } = taskId;
}

/// <summary>
/// Concrete Online Modeling task gateway backed by region-specific task clients.
/// </summary>
public sealed class ModelingTaskGateway(DesktopModelingRegionClients clients) : IModelingTaskGateway
{
    /// <summary>
    /// Creates an online task through the selected region client.
    /// </summary>
    public Task<ModelingTaskCreated> CreateAsync(
        string region,
        object settings,
        IReadOnlyList<ModelingUploadPart> uploads,
        string bearerToken,
        CancellationToken cancellationToken) =>
        clients.GetTaskClient(region).CreateAsync(
            settings, uploads, bearerToken, cancellationToken);

    /// <summary>
    /// Gets current online task state through the selected region client.
    /// </summary>
    public Task<ModelingTaskContract> GetAsync(
        string region,
        string taskId,
        string bearerToken,
        CancellationToken cancellationToken) =>
        clients.GetTaskClient(region).GetAsync(
            taskId, bearerToken, cancellationToken);
}
