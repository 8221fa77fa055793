/*
 * Declares the private helper types and the accessibility peer for the GPU workspace preview
 * control. FacePaintBatch gets an explicit five-value deconstruction. The peer presents the
 * control to automation clients as a read-only value whose text comes from the control's gizmo
 * coordinates. The records bundle per-mesh render state, material overrides, surface hits and
 * feature-edge line state.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Lights;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using TorviNia.Core.Models;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;
using SharpMesh = Telrabex.SharpEngine.Meshes.StandardMesh;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;
using WorkspacePoint3 = Brinelor.Desktop.Workspace.WorkspacePoint3;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuModelWorkspacePreviewControl : UserControl
{
    private sealed partial record FacePaintBatch
    {
        /// <summary>
        /// Lets callers unpack a batch with tuple syntax, as in var (source, paints, section, root,
        /// meshes) = batch; the order of the out parameters fixes the order of the tuple elements.
        /// </summary>
        public void Deconstruct(
            out WorkspaceRenderMesh Source,
            out WorkspaceFacePaint[] Paints,
            out double Section,
            out GroupNode Root,
            out List<SharpMesh> Meshes)
        {
            Source = this.Source;
            Paints = this.Paints;
            Section = this.Section;
            Root = this.Root;
            Meshes = this.Meshes;
        }
    }

    private sealed class GpuModelWorkspacePreviewAutomationPeer : ControlAutomationPeer, IValueProvider
    {
        private readonly GpuModelWorkspacePreviewControl _control;

        public GpuModelWorkspacePreviewAutomationPeer(GpuModelWorkspacePreviewControl control)
            : base(control)
        {
            _control = control;
        }

        /// <summary>
        /// Tells clients the value cannot be edited; SetValue throws regardless.
        /// </summary>
        bool IValueProvider.IsReadOnly => true;

        /// <summary>
        /// Calls the control on every read, so clients see the coordinates as they are when
        /// queried, not a cached copy.
        /// </summary>
        string? IValueProvider.Value => _control.GetAutomationGizmoCoordinates();

        void IValueProvider.SetValue(string? value)
        {
            // Rejects every write, including a null value, with InvalidOperationException.
            throw new InvalidOperationException("CAD GPU 预览的自动化坐标只读。");
        }

        protected override AutomationControlType GetAutomationControlTypeCore()
        {
            return AutomationControlType.Custom;
        }

        protected override string? GetNameCore()
        {
            var explicitName = base.GetNameCore();
            // Uses the localized default name only when no explicit name is set, that is when it
            // is null, empty or whitespace.
            return string.IsNullOrWhiteSpace(explicitName)
                ? _control._language.Texts["Cad.Viewport.Automation.GpuPreview"]
                : explicitName;
        }
    }

    private sealed record RenderEntry(
        CadMeshData SourceMesh,
        SharpMesh Mesh,
        MeshModelNode Node,
        int[] SourceTriangleIndices,
        string StyleKey,
        StandardMaterial OwnedMaterial,
        float BaseOpacity,
        GeometryKey GeometryKey);

    /// <summary>
    /// Keeps the node's original material next to a separate preview material, so both stay
    /// reachable from one entry.
    /// </summary>
    private sealed record WorkspaceErrorMaterialOverride(
        MeshModelNode Node,
        Material OriginalMaterial,
        StandardMaterial OwnedPreviewMaterial);

    /// <summary>
    /// A readonly record struct gives value equality and needs no heap allocation per hit; Normal
    /// is nullable, so a hit can carry no normal.
    /// </summary>
    private readonly record struct SurfaceHit(
        Guid ObjectId,
        WorkspacePoint3 Position,
        WorkspacePoint3? Normal,
        int TriangleIndex);

    /// <summary>
    /// Each edge entry holds its own CancellationTokenSource, so its pending work can be cancelled
    /// without touching other entries.
    /// </summary>
    private sealed record FeatureEdgeEntry(
        SharpMesh Mesh,
        ScreenSpaceLineNode Node,
        LineMaterial Material,
        CancellationTokenSource Pending);

    private sealed partial record GeometryKey(
        CadMeshData Mesh,
        Matrix4x4 Transform,
        ModelBounds? Bounds,
        double Section,
        int Target);
}
