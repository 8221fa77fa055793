using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>对格式的结果；不对格式是合法状态、得出一条道理，文档一字不动。</summary>
public sealed record SplitCollarSizePolicyResult(
    bool Ok,
    bool Legacy,
    string? PolicyId,
    int? PolicyVersion,
    string Why);
