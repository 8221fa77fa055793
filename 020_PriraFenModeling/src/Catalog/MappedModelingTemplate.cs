using PriraFen.Modeling.Contracts;

namespace PriraFen.Modeling.Catalog;

/// <summary>
/// A template kept by V3ModelingTemplateMapper with its category node, route and display order.
/// </summary>
public sealed record MappedModelingTemplate(
    ModelingTemplateContract Template,
    string CategoryNode,
    string CanonicalType,
    ModelingExecutionFamily Family,
    int DisplayOrder);
