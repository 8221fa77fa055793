namespace PriraFen.Core.Governance;

public sealed record CopyrightComplaintDraft(
    string TargetId,
    string RightsHolderName,
    string ContactEmail,
    string ContactPhone,
    string OriginalWorkDescription,
    string SignatureText,
    bool DeclarationSigned);
