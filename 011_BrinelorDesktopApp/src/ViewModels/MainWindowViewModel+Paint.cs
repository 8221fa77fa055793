/*
 * Immutable records carry split-collar paint data: wire shapes as point lists, a frozen pairing of
 * size policy with source scope, and a prepared fit outcome.
 */
using System.Numerics;

namespace Brinelor.Desktop.App.ViewModels;

internal sealed record SplitCollarWireShape(
    string Key,
    Vector3[] Points,
    bool Closed,
    string Label,
    string Tone);

internal sealed record SplitCollarFrozenScope(
    TorviNia.Geometry.Templates.SplitCollar.SplitCollarSizePolicyResult Policy,
    TorviNia.Geometry.Templates.SplitCollar.SplitCollarSourceScopeResult Scope)
{
    /// <summary>
    /// True only when both the size policy and the source scope report success.
    /// </summary>
    public bool Ok => Policy.Ok && Scope.IsOk;
}

internal sealed record SplitCollarPreparedFit(
    string Name,
    IReadOnlyList<double> Size,
    bool Fits,
    bool SizeOk);
