/*
 * Compliance types: blocks of a consent document, the consent flow's status, and a policy gating
 * sensitive capabilities that also hands out a cancellation token.
 */
using System.Threading;

namespace PriraFen.Core.Compliance;

public enum ConsentBlockKind
{
  Heading = 0,
  Paragraph = 1,
  ListItem = 2,
}

public enum ConsentStatus
{
  Checking = 0,
  Satisfied = 1,
  PendingConsent = 2,
  DocumentUnavailable = 3,
  Submitting = 4,
  VerificationPending = 5,
  Failed = 6,
  SessionChanged = 7,
}

public interface ISensitiveCapabilityPolicy
{
  bool IsAllowed { get; }

  CancellationToken CaptureToken();
}
