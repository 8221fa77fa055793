/*
 * Enumerations for the AI CAD flow: commands sent to it, design kind, message authors, shape
 * kinds, lifecycle stages, display tones, user actions, verdict categories and day buckets for
 * timestamps.
 */
namespace PriraFen.Core.AiCad;

public enum AiCadCommandType
{
  Create = 0,
  Answer = 1,
  Revise = 2,
  Replace = 3,
  Confirm = 4,
  ResumeUpload = 5,
  Cancel = 6,
  Accept = 7,
  RejectCandidate = 8,
  AppliedReceipt = 9,
  SavedReceipt = 10,
  RetryService = 11,
  QueryUnknown = 12,
  Rerun = 13,
  Readapt = 14,
}

public enum AiCadDesignKind
{
  New = 0,
  ModifyProject = 1,
}

public enum AiCadMessageRole
{
  User = 0,
  Ai = 1,
  System = 2,
}

public enum AiCadShapeType
{
  Empty = 0,
  Stand = 1,
  Box = 2,
  Plate = 3,
  Frustum = 4,
}

/// <summary>
/// Stages run from analysis, clarification, confirmation and building to review, then to outcomes
/// such as applied, saved, rejected, cancelled or ended.
/// </summary>
public enum AiCadStage
{
  Analyzing = 0,
  NeedsInfo = 1,
  Confirm = 2,
  AwaitingSource = 3,
  Building = 4,
  Review = 5,
  Applied = 6,
  Saved = 7,
  Rejected = 8,
  Unsupported = 9,
  Service = 10,
  Incomplete = 11,
  Cancelled = 12,
  Unknown = 13,
  Restoring = 14,
  SourceUnavailable = 15,
  Ended = 16,
}

public enum AiCadTone
{
  Blue = 0,
  Amber = 1,
  Green = 2,
  Gray = 3,
  Rose = 4,
}

/// <summary>
/// Numbered apart from AiCadCommandType, so equal names need not share values: RetryService is 11
/// as a command but 15 here.
/// </summary>
public enum AiCadUiAction
{
  LeaveForLater = 0,
  SendAnswer = 1,
  Resend = 2,
  ConfirmPlan = 3,
  OpenRevise = 4,
  ResumeUpload = 5,
  OpenCancelSheet = 6,
  Accept = 7,
  AcceptToNewProject = 8,
  Readapt = 9,
  LaterReview = 10,
  ViewCurrentCandidate = 11,
  OpenRejectCandidate = 12,
  OpenEditRequirement = 13,
  OpenConvertStructure = 14,
  RetryService = 15,
  RefreshUnknown = 16,
  ContactSupport = 17,
  OpenRerunSheet = 18,
  ViewLateResult = 19,
  OpenProjectToSave = 20,
  OpenProject = 21,
  ContinueModify = 22,
}

public enum AiCadVerdictType
{
  Appearance = 0,
  Mixed = 1,
  Unsupported = 2,
  Service = 3,
}

public enum AiCadWhenKind
{
  Today = 0,
  Yesterday = 1,
  Earlier = 2,
}
