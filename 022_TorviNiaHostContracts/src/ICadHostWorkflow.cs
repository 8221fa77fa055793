namespace TorviNia.HostContracts;

/// <summary>
/// Represents automatic host workflow dispatch capabilities.
/// </summary>
public interface ICadHostWorkflow
{
    /// <summary>
    /// Gets a value indicating whether the host can save the model to personal space.
    /// </summary>
    bool SupportsPersonalSpace { get; }

    /// <summary>
    /// Gets a value indicating whether the host can open the print workflow.
    /// </summary>
    bool SupportsPrint { get; }

    /// <summary>
    /// Saves the destination-independent model to the user's private space.
    /// </summary>
    /// <param name="model">The model file to send to the private workspace.</param>
    /// <param name="cancellationToken">The cancellation token for the operation.</param>
    Task<CadHostOperationResult> SavePrivateAsync(CadModelFile model, CancellationToken cancellationToken = default);

    /// <summary>
    /// Opens the host print workflow for the provided model.
    /// </summary>
    /// <param name="model">The model file to process for printing.</param>
    /// <param name="cancellationToken">The cancellation token for the operation.</param>
    Task<CadHostOperationResult> OpenPrintWorkflowAsync(CadModelFile model, CancellationToken cancellationToken = default);
}
