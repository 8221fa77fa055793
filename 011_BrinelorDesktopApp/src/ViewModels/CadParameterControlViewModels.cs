/*
 * Pairs an operation id or a binding target with its display label.
 */
using TorviNia.Core.Procedural;
namespace Brinelor.Desktop.App.ViewModels;
public sealed record CadParameterOperationChoice(string Id, string Label);
public sealed record CadParameterTargetChoice(CadParameterBindingTarget Target, string Label);
