using System.Collections.Generic;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// Предложенный мост для изолированного острова шаблона.
/// </summary>
public sealed record StencilBridgeProposal(StencilBridge Bridge, string Island, string IslandName, bool ToRoot,
    double Gap, double DepthIsland, double DepthTarget, double Width, double Occlusion, string Why);

/// <summary>Нерешённый остров с причиной.</summary>
public sealed record StencilBridgeUnresolved(string Island, string Name, string Reason);

/// <summary>Результат подбора мостов: предложения, счётчик и нерешённые острова.</summary>
public sealed record StencilBridgeSuggestion(IReadOnlyList<StencilBridgeProposal> Items, int Counter,
    IReadOnlyList<StencilBridgeUnresolved> Unresolved);
