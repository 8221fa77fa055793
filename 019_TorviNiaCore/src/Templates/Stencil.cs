namespace TorviNia.Core.Templates;

/// <summary>A single form-driven stencil parameter.</summary>
public sealed record StencilFieldSpec(
    string Key, string Label, string Unit, double Default, double Min, double Max,
    string Tab, string Group, string Source = "用户设计值", double Step = 1, string StepWhy = "", bool? Optional = null);

/// <summary>Which palette element a UI field belongs to.</summary>
public sealed record StencilElementKey(string Group, string Id, string Field, string? Pattern);

/// <summary>A value computed from other stencil fields instead of being typed.</summary>
public sealed record StencilDerivedSpec(string Key, string Label, string Unit, string Rule, string From);

/// <summary>A form shape: <c>keys</c> lists this shape's parameter names, and
/// <c>IsCircle</c> marks the circle shape.</summary>
public sealed record StencilParamShape(string Key, string Name, IReadOnlyList<string> Keys)
{
    /// <summary>
    /// Exact, case-sensitive match on the key "circle": only a shape whose key is spelled exactly
    /// that way counts as the circle, so "Circle" or a padded key yields false, and a renamed key
    /// silently loses circle handling.
    /// </summary>
    public bool IsCircle => Key == "circle";
}

/// <summary>A suggested starting route with a short description.</summary>
public sealed record StencilQuickFlow(string Id, string Name, string Summary);
