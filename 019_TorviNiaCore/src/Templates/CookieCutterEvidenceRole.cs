using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

/// <summary>
/// Runtime custom-shape evidence. Approved contours and their identity are one difference record;
/// absent graphics are a live miss, expiring graphics are bounded live but expired, and no graphic
/// value or path participates in deterministic generator identity.
/// </summary>
public enum CookieCutterEvidenceRole { Condition, Geometry, Excluded, Record }
