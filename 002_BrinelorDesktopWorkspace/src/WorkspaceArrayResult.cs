using System;
using System.Collections.Generic;

namespace Brinelor.Desktop.Workspace
{
    /// <summary>복제·패턴 명령 한 번의 결과입니다.</summary>
    public sealed record WorkspaceArrayResult(
        WorkspaceArrayKind Kind,
        int SourceObjectCount,
        int InstanceCount,
        IReadOnlyList<Guid> CreatedObjectIds)
    {
        /// <summary>명령이 실제로 만든 새 물체 개수입니다.</summary>
        public int CreatedObjectCount => CreatedObjectIds.Count;
    }
}
