/*
 * Declares the gateway for remote modeling tasks: CreateAsync submits settings and upload parts
 * for a region with a bearer token, and GetAsync fetches a task contract by id.
 */
using System.Text.Json;
using PriraFen.Modeling.Http;

namespace Brinelor.Desktop.Content.Modeling;

public interface IModelingTaskGateway
{
    Task<ModelingTaskCreated> CreateAsync(
        string region,
        object settings,
        IReadOnlyList<ModelingUploadPart> uploads,
        string bearerToken,
        CancellationToken cancellationToken);

    Task<PriraFen.Modeling.Contracts.ModelingTaskContract> GetAsync(
        string region,
        string taskId,
        string bearerToken,
        CancellationToken cancellationToken);
}
