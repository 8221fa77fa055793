using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core;

namespace Brinelor.Desktop.Workspace
{
    /// <summary>한 번의 3D 명령에 대응하는 불변 작업 화면 표시 상태입니다.</summary>
    public sealed record ModelWorkspaceSnapshot(
        BuildVolume BuildVolume,
        IReadOnlyList<ModelWorkspaceObject> Objects,
        Guid? SelectedObjectId,
        IReadOnlyList<WorkspacePreviewTriangle> PreviewTriangles,
        bool PreviewTruncated,
        WorkspaceValidation Validation,
        IReadOnlyList<WorkspacePlateSummary> Plates,
        Guid ActivePlateId,
        IReadOnlyList<WorkspaceModifierSnapshot> Modifiers,
        IReadOnlyList<WorkspaceSeamAnchor> SeamAnchors,
        IReadOnlyList<WorkspaceSurfaceMark> SurfaceMarks,
        IReadOnlyList<WorkspaceFacePaint> FacePaints,
        IReadOnlyList<WorkspaceRenderMesh> RenderMeshes,
        IReadOnlyList<Guid> SelectedObjectIds,
        IReadOnlyList<WorkspaceObjectGroup> Groups)
    {
        /// <summary>현재 장면과 결과를 묶는 발행 토큰입니다.</summary>
        public Guid PresentationId { get; init; }

        /// <summary>현재 결과의 검사 상태입니다.</summary>
        public WorkspaceCheckStatus CheckStatus { get; init; } = WorkspaceCheckStatus.Passed;

        /// <summary>현재 표시 검사 결과가 무효화되지 않은 통과 상태인지 나타냅니다.</summary>
        public bool HasCurrentValidation => CheckStatus == WorkspaceCheckStatus.Passed && Validation.Fits;

        /// <summary>모델 비교와 축 판단에 사용하는 공통 배치 좌표계입니다.</summary>
        public WorkspaceCoordinateOriginMode CoordinateOriginMode { get; init; }

        /// <summary>먼저 찾은 물체 겹침들입니다.</summary>
        public IReadOnlyList<WorkspaceObjectOverlap> ObjectOverlaps { get; init; } = Array.Empty<WorkspaceObjectOverlap>();

        /// <summary>먼저 찾은 인쇄 가능 영역 위반들입니다.</summary>
        public IReadOnlyList<WorkspaceBuildVolumeViolation> BuildVolumeViolations { get; init; } = Array.Empty<WorkspaceBuildVolumeViolation>();

        /// <summary>상호작용 중의 미리보기 결과인지 나타냅니다.</summary>
        public bool IsInteractionPreview { get; init; }

        /// <summary>재질 칠하기 미리보기 결과인지 나타냅니다.</summary>
        public bool IsMaterialPaintPreview { get; init; }

        /// <summary>시각화할 수 있는 물체 겹침이 있는지 나타냅니다.</summary>
        public bool HasObjectOverlaps => ObjectOverlaps.Count > 0;

        /// <summary>시각화할 수 있는 인쇄 가능 영역 위반이 있는지 나타냅니다.</summary>
        public bool HasBuildVolumeViolations => BuildVolumeViolations.Count > 0;

        /// <summary>물체 또는 위치 문제 시각화가 필요한 결과인지 나타냅니다.</summary>
        public bool HasVisualizedWorkspaceErrors => HasObjectOverlaps || HasBuildVolumeViolations;

        /// <summary>현재 선택 물체입니다.</summary>
        public ModelWorkspaceObject? SelectedObject => Objects.FirstOrDefault(item => item.Id == SelectedObjectId);
    }
}
