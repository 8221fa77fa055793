/*
 * Enumerations for a fake AI CAD backend: the intent a request is classed as, and scenarios that
 * mostly mirror AiCadStage, plus variants such as a revised confirm, two review versions and a
 * stuck unknown.
 */
namespace PriraFen.Core.AiCad.Fake;

public enum AiCadFakeIntent
{
  Appearance = 0,
  Mixed = 1,
  Unsupported = 2,
  Route = 3,
  Stand = 4,
  Box = 5,
  Plate = 6,
  Generic = 7,
}

public enum AiCadScenario
{
  Analyzing = 0,
  NeedsInfo = 1,
  RouteQuestion = 2,
  Confirm = 3,
  ConfirmRevised = 4,
  AwaitingSource = 5,
  Building = 6,
  ReviewV1 = 7,
  ReviewV2 = 8,
  Applied = 9,
  SavedEdited = 10,
  RejectedAppearance = 11,
  RejectedMixed = 12,
  Unsupported = 13,
  Service = 14,
  Incomplete = 15,
  Cancelled = 16,
  CancelledLate = 17,
  Unknown = 18,
  UnknownStuck = 19,
}
