/*
 * Holds a comparison between two numeric expressions joined by one operator.
 */
namespace TorviNia.Core.Operations;

public sealed record CadCodeCondition(
    CadNumberExpression Left,
    CadComparisonOperator Operator,
    CadNumberExpression Right);
