using System.Collections.Generic;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Geometry;

/// <summary>
/// 같은 타입 선택 목표 후보를 기하 경계와 함께 전달한다.
/// </summary>
public sealed record CadTopologySelectionCandidate(
    CadTopologySelectionBinding Binding,
    IReadOnlyList<CadVector3> Boundary);
