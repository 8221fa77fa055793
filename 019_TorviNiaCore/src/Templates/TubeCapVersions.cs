/*
 * Declares the records that describe forward version steps for Tube-cap instances and bodies, plus
 * a named section plane.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// Explicit forward versions for Tube-cap.
/// </summary>
public sealed record TubeCapVersionPlan(
    int InstanceFrom, int InstanceTo,
    int BodyFrom, int BodyTo,
    bool IdentityOnly);

/// <summary>
/// Pairs a from/to step for rule, geometry, instance and body; RuleFrom is nullable, unlike the
/// other from values.
/// </summary>
public sealed record TubeCapMigration(
    string At,
    string How,
    int? RuleFrom, int RuleTo,
    string GeometryFrom, string GeometryTo,
    bool SameSignature,
    int InstanceFrom, int InstanceTo,
    int BodyFrom, int BodyTo);

/// <summary>
/// A named plane given by a CadVector3 normal and a scalar D.
/// </summary>
public sealed record TubeCapSectionPlane(string Id, CadVector3 Normal, double D);
