using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TorviNia.AiServer.Contracts
{
    /// <summary>A single structured block. Field presence depends on <see cref="Block"/>:
    /// "design" (Op + Bindings), "set" (Name + Value), "repeat" (IterationVariable + Count
    /// + Body), "if" (Condition + Then + Else), "group" (Children).</summary>
    public sealed record AiBlockDto(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("block")] string Block,
        [property: JsonPropertyName("op")] AiOperationDto? Op = null,
        [property: JsonPropertyName("bindings")] IReadOnlyDictionary<string, AiExpressionDto>? Bindings = null,
        [property: JsonPropertyName("name")] string? Name = null,
        [property: JsonPropertyName("value")] AiExpressionDto? Value = null,
        [property: JsonPropertyName("iteration_variable")] string? IterationVariable = null,
        [property: JsonPropertyName("count")] AiExpressionDto? Count = null,
        [property: JsonPropertyName("body")] IReadOnlyList<AiBlockDto>? Body = null,
        [property: JsonPropertyName("condition")] AiConditionDto? Condition = null,
        [property: JsonPropertyName("then")] IReadOnlyList<AiBlockDto>? Then = null,
        [property: JsonPropertyName("else")] IReadOnlyList<AiBlockDto>? Else = null,
        [property: JsonPropertyName("children")] IReadOnlyList<AiBlockDto>? Children = null);

    /// <summary>Human-readable plan step bound to specific block ids.</summary>
    public sealed record AiPlanStepDto(
        [property: JsonPropertyName("title")] string Title,
        [property: JsonPropertyName("explain")] string Explain,
        [property: JsonPropertyName("item_ids")] IReadOnlyList<string> ItemIds);

    /// <summary>One per-item machine check.</summary>
    public sealed record AiReviewCheckDto(
        [property: JsonPropertyName("code")] string Code,
        [property: JsonPropertyName("severity")] string Severity,
        [property: JsonPropertyName("object_refs")] IReadOnlyList<string> ObjectRefs,
        [property: JsonPropertyName("measurements")] IReadOnlyDictionary<string, double>? Measurements = null);

    /// <summary>Machine check results.</summary>
    public sealed record AiReviewChecksDto(
        [property: JsonPropertyName("items")] IReadOnlyList<AiReviewCheckDto> Items);

    /// <summary>Soft review finding.</summary>
    public sealed record AiReviewFindingDto(
        [property: JsonPropertyName("severity")] string Severity,
        [property: JsonPropertyName("object_refs")] IReadOnlyList<string> ObjectRefs,
        [property: JsonPropertyName("explanation")] string Explanation,
        [property: JsonPropertyName("suggestion")] string Suggestion);
}
