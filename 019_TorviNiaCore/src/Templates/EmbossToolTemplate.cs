using System.Collections.Generic;
using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

/// <summary>
/// Runtime-only relation-pair evidence roles. The same role + label multiset can resolve either host.
/// </summary>
public enum EmbossToolEvidenceRole { Condition, Geometry, Excluded, Record }

/// <summary>
/// Same shape as the other graphic adopters: read-only values in, a new mutable dictionary out.
/// </summary>
public delegate Dictionary<string, TemplateParameterValue> EmbossToolGraphicAdopter(IReadOnlyDictionary<string, TemplateParameterValue> values, string graphicKey);

/// <summary>
/// Extends the shared relation set with press, flush and background classes and hold-state
/// outcomes.
/// </summary>
public enum EmbossToolRelationClass { Sep, Touch, PossTouch, Unconf, Pen, Unk, Off, Idle, Free, Press, Flush, Bg, Out, NoHold, Held, HeldPart }

/// <summary>
/// Off means scope does not apply, which is different from Unknown.
/// </summary>
public enum EmbossToolScope { Off, Unknown, Known }
