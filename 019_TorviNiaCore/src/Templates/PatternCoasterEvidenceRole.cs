using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

/// <summary>Runtime-only roundel evidence. Role pair and label multiset are generator identity; count is not.</summary>
public enum PatternCoasterEvidenceRole { Condition, Geometry, Excluded, Record }
