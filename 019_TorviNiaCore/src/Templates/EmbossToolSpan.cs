/*
 * Holds an immutable pair of double bounds, compared by value.
 */
namespace TorviNia.Core.Templates;

public readonly record struct EmbossToolSpan(double Lo, double Hi);
