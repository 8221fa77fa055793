namespace Brinelor.Desktop.Resources;

public static class ResourceFailurePolicyClassification
{
    extension(ResourceFailurePolicy)
    {
        /// <summary>Classifies a failure of the given operation by the retry rule of <see cref="ResourceFailurePolicy.CanRetry"/>.</summary>
        public static ResourceFailureClassification Classify(Exception exception, ResourceOperation operation)
        {
            ArgumentNullException.ThrowIfNull(exception);
            return new ResourceFailureClassification(
                operation,
                ResourceFailurePolicy.FindResourceFailure(exception)?.Reason ?? ResourceFailureReason.None,
                ResourceFailurePolicy.CanRetry(exception));
        }
    }
}
