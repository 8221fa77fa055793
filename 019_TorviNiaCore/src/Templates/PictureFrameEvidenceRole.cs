using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

/// <summary>
/// Runtime-only standard role evidence. Role identifiers are generator-identity; discount values and
/// session-only import labels never become identity.
/// </summary>
public enum PictureFrameEvidenceRole { Condition, Geometry, Excluded, Record }
