using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

/// <summary>
/// Runtime connector/pair leaf roles. Role plus runtime label participates in identity-snapshot equality;
/// session handles and strict per-kind counts never do. Axis/side pair roles encode a strict L/R
/// axial-side miss.
/// </summary>
public enum KnobPullEvidenceRole { Condition, Geometry, Excluded, Record }
