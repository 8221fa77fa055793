using System;
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

// Domain plans of the generic-stencil slice (ADR-0028 §7.7): the switch's
// diff as data. The same instance-level ambiguity previewers act on is a
// response-owned apply; this slice performs none in ALL passes.
//
// Amended by nh7: identity lives in accepted instance parameters, not in
// placed ids — Generic Stencil Members stays value-derived, so a switch
// plans no placement effect.
/// <summary>
/// The switch's planned graph changes, instance diff. The same data the
/// instance-previewers act on — but acting is the response's apply job;
/// the request performs none. Amended by nh7: identity lives in the
/// instance parameters — switching nh7 plans NO placement effect, because
/// Generic Stencil Members is value-derived, not placement-derived.
/// </summary>
public sealed record StencilVersionPlan(
    int InstanceFrom,
    int InstanceTo,
    IReadOnlyDictionary<string, (int From, int To, bool IdentityOnly)> Members,
    bool IdentityOnly);

/// <summary>
/// The switch's planned carry-forwards — the STENCIL_MIGRATION value
/// parameter's content (ADR-0037): one record per switch, built here for
/// every default switch, identity and migrated alike. NEVER minted from
/// RuleApplications, which is CREATES_RULE-scoped and rule-bound.
/// </summary>
public sealed record StencilMigration(
    string At,
    string How,
    int? RuleFrom,
    int RuleTo,
    int InstanceFrom,
    int InstanceTo,
    IReadOnlyDictionary<string, (
        string Action, string Reason, bool IdentityOnly,
        int InstanceFrom, int InstanceTo)> Members);
