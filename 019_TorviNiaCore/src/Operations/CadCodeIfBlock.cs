/*
 * Models a conditional code block: a condition plus nested Then and Else block lists.
 */
namespace TorviNia.Core.Operations;

public sealed record CadCodeIfBlock(
    CadCodeCondition Condition,
    IReadOnlyList<CadCodeBlock> Then,
    IReadOnlyList<CadCodeBlock> Else)
    : CadCodeBlock;
