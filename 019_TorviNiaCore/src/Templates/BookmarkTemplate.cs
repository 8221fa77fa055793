/*
 * Declares bookmark template types: evidence roles, a relation classification, and three style
 * variants. It also declares a delegate that takes read-only parameter values plus a graphic key
 * and returns a mutable parameter dictionary.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

/// <summary>Runtime-only reverse-bookmark evidence roles. The graphic key is deliberately excluded.</summary>
public enum BookmarkEvidenceRole { Condition, Geometry, Excluded, Record }

public delegate Dictionary<string, TemplateParameterValue> BookmarkGraphicAdopter(IReadOnlyDictionary<string, TemplateParameterValue> values, string graphicKey);

public enum BookmarkRelationClass { Sep, Touch, PossTouch, Unconf, Pen, Unk, Off, Idle, Out }

public enum BookmarkStyle
{
    S01,
    S02,
    S03
}
