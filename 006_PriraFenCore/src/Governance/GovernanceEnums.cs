namespace PriraFen.Core.Governance;

public enum CopyrightComplaintValidationError
{
  None = 0,
  MissingTarget = 1,
  RightsHolderRequired = 2,
  EmailRequired = 3,
  EmailInvalid = 4,
  PhoneRequired = 5,
  PhoneInvalid = 6,
  WorkDescriptionRequired = 7,
  SignatureRequired = 8,
  DeclarationRequired = 9,
}

public enum GovernanceAuditRecordType
{
  Report = 0,
  Copyright = 1,
  Appeal = 2,
}

public enum UnifiedAuditStatus
{
  Unaudited = 0,
  UnderReview = 1,
  Approved = 2,
  Rejected = 3,
  Cancelled = 4,
}
