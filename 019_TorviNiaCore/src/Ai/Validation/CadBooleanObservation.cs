/*
 * Immutable record of a boolean operation's kind, operands and optional result.
 */
namespace TorviNia.Core.Ai.Validation;

public sealed record CadBooleanObservation(
    TorviNia.Core.Models.BooleanOperationKind Kind,
    TorviNia.Core.Models.CadObject[] Operands,
    TorviNia.Core.Models.CadObject? Result = null);
