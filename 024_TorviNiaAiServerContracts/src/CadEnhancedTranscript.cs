/*
 * Immutable records for a CAD job, a candidate's visual review and a receipt; only the review
 * holds logic, checking itself against a candidate.
 */
namespace TorviNia.AiServer.Contracts;

public sealed record CadCandidateVisualReview(
    string CandidateId,
    Guid AttemptId,
    string Model,
    string Status,
    string Summary,
    string[] Issues,
    string[] HumanChecks,
    Dictionary<string, string> ImageHashes)
{
    /// <summary>
    /// True only for a passing, issue-free review from the named model with a real attempt id, the
    /// same candidate id, a non-blank summary, and one matching hash per image name; a null or
    /// empty image list fails, and invalid Base64 throws instead of returning false.
    /// </summary>
    public bool Matches(CadEnhancedCandidate candidate) =>
        Status == "pass"
        && Issues.Length == 0
        && AttemptId != Guid.Empty
        && Model == "deepseek-v4.1-flash"
        && CandidateId == candidate.CandidateId
        && !string.IsNullOrWhiteSpace(Summary)
        && candidate.Images is { Length: >0 }
        && ImageHashes.Count == candidate.Images.Length
        && candidate.Images.All(image => ImageHashes.TryGetValue(image.Name, out var hash)
            && hash == CadEnhancedProtocol.Hash(Convert.FromBase64String(image.Base64)));
}

/// <summary>
/// ActualYuan is nullable, so a job may carry no cost figure.
/// </summary>
public sealed record CadEnhancedJob(
    string JobId,
    Guid RequestId,
    long Revision,
    string State,
    CadEnhancedBinding Binding,
    CadEnhancedBaseline Baseline,
    string ContextHash,
    CadEnhancedCandidate? Candidate,
    string ErrorCode,
    int ModelCalls,
    int ServerBuilds,
    int Repairs,
    string DispatchStatus,
    decimal? ActualYuan);

public sealed record CadEnhancedReceipt(
    Guid ReceiptId,
    string JobId,
    string CandidateId,
    string PayloadHash,
    CadEnhancedBinding Binding,
    string Kind,
    string Status,
    long LocalSequence,
    string ResultContentHash,
    string ErrorCode);
