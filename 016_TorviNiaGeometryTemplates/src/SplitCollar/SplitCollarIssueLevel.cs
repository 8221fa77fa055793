/*
 * Gives the three lowercase severity strings attached to parameter-check issues, from error to
 * info.
 */
using System.Numerics;
using TorviNia.Core.Geometry;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>参数检查等级。</summary>
public static class SplitCollarIssueLevel
{
    public const string Error = "error";
    public const string Warn = "warn";
    public const string Info = "info";
}
