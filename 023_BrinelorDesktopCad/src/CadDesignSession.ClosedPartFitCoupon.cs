/*
 * Builds a pair of fit-test coupons, a tongue and a slot, from two supplied meshes for an existing
 * part set and adds them to the session document. Each mesh is recentred and scaled into a unit
 * box, while its real size moves into the object transform. Each coupon is tagged with auxiliary
 * data copied from the part set's measurements. When the document carries a procedural program,
 * the coupons are appended to its base document and the program is re-evaluated in a worker scope
 * before commit; otherwise they are appended to the current document directly.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Importing;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    /// <summary>
    /// Requires a writable session, no pending command candidate, and a ready part set whose
    /// instance is still listed in PartSets; otherwise it throws before anything is built.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> GenerateClosedPartFitCouponAsync(
        CadPartSetTemplateInstance source,
        CadMeshData tongue,
        CadMeshData slot,
        string fitFingerprint,
        CancellationToken token = default)
    {
        EnsureWritable();
        EnsureNoCommandCandidate(true);
        EnsurePartSetReady(source.InstanceId);
        // Reference snapshot of the document, compared again after the awaited evaluation to
        // detect a replaced project.
        var current = Document;
        if (PartSets.All(x => x.Instance.InstanceId != source.InstanceId))
        {
            throw new InvalidOperationException("来源套件已变化，请在当前有效结果上重新生成试配片。");
        }

        // Places the coupons below the part set along -Y by half the envelope depth (default 40)
        // plus 30; for example, envelope.y 60 gives an offset of -(30 + 30) = -60.
        var origin = source.Origin + new CadVector3(0, -(source.Measurements.GetValueOrDefault("envelope.y", 40) / 2 + 30), 0);
        var additions = new List<(CadDesignItem Item, CadObject Object)>();
        // The tongue sits 18 to the left and the slot 18 to the right of the origin on X, and each
        // gets its own orientation tag.
        foreach (var (role, source3, normalizedHeight, orientation) in new[]
        {
            ("tongue", tongue, -18.0, "flat"),
            ("slot", slot, 18.0, "base-down")
        })
        {
            var (min0, max0) = DeskPlateGeometryKit.Bounds(source3);
            var size0 = max0 - min0;
            var center0 = new CadVector3((max0.X + min0.X) / 2, (max0.Y + min0.Y) / 2, (max0.Z + min0.Z) / 2);

            // Each axis is shifted by the bounds centre and divided by the bounds size, so the
            // mesh spans -0.5 to 0.5; X bounds of 10 to 30 give centre 20 and size 20, so a vertex
            // at 30 maps to 0.5.
            var normalized = new CadMeshData(
                [.. source3.Vertices.Select(v => v with
                {
                    Position = new CadVector3(
                        (v.Position.X - center0.X) / size0.X,
                        (v.Position.Y - center0.Y) / size0.Y,
                        (v.Position.Z - center0.Z) / size0.Z)
                })],
                source3.TriangleIndices);
            var auxiliary = new CadAuxiliaryItemInfo(
                "fit-coupon",
                role,
                source.InstanceId,
                source.SuiteName,
                source.ResultVersion,
                fitFingerprint,
                source.Measurements.GetValueOrDefault("thickness"),
                source.Measurements.GetValueOrDefault("clearance"),
                source.Measurements.GetValueOrDefault("insertDepth"),
                source.Measurements.GetValueOrDefault("angle"),
                orientation);
            var name = _documentNames().CreateFitCouponName(
                source.SuiteName,
                source.ResultVersion,
                role,
                role);
            var item = new CadDesignItem(Guid.NewGuid(), name, CadPartPurpose.Printed, CadRigidPose.Identity) { Auxiliary = auxiliary };
            // Scaling by size0 restores the original dimensions, and the extra size0.Z / 2 lifts
            // the box so its bottom rests at the origin's Z.
            var obj = CadObject.Create(CadShapeKind.Combined, name) with
            {
                Id = Guid.NewGuid(),
                ItemId = item.Id,
                MeshData = normalized,
                PrimitiveParameters = null,
                Transform = new CadTransform(
                    origin + new CadVector3(normalizedHeight, 0, size0.Z / 2),
                    CadVector3.Zero,
                    size0)
            };
            additions.Add((item, obj));
        }

        // 错误和取消路径都不碰当前文档；生成工作线程只使用独立只读快照。
        token.ThrowIfCancellationRequested();
        if (current.Procedural is { } procedural)
        {
            // Additions go into the procedural base document so that the re-run program produces
            // them in its output.
            var baseDocument = procedural.BaseDocument with
            {
                Items = [.. procedural.BaseDocument.Items, .. additions.Select(x => x.Item)],
                Objects = [.. procedural.BaseDocument.Objects, .. additions.Select(x => x.Object)]
            };
            var geometryScope = new DesktopCadGeometryWorker.EvaluationScope(null, null);
            // Holds any exception so the worker scope is disposed first; it is then rethrown with
            // its original stack trace.
            object? failed = null;
            try
            {
                var executors = geometryScope.Executors;
                var advanced = executors.Advanced;
                // Each executor is built only when the worker scope supplies that kind; both honour
                // cancellation through the token.
                var boolean = executors.Boolean is null ? null : new CadOperationBooleanExecutor((editor, operation, ids) => executors.Boolean(editor, operation, ids, token));
                var profile = executors.Profile is null ? null : new CadOperationProfileExecutor((profile, name, role, transform) => executors.Profile(profile, name, role, transform, token));
                var evaluation = await CadProceduralEvaluator.EvaluateAsync(
                    baseDocument,
                    procedural.Program,
                    procedural,
                    boolean,
                    profile,
                    procedural.EnvironmentFingerprint,
                    advanced,
                    cancellationToken: token);
                // 评估完成后再次校验，防止后台生成把旧正式结果提交到已替换工程。
                if (!ReferenceEquals(current, Document))
                {
                    throw new InvalidOperationException("生成期间工程已变化，试配片未提交。");
                }
                // Readiness is checked again because the part set may have changed during the
                // await.
                EnsurePartSetReady(source.InstanceId);
                // The evaluated document is committed, but it keeps the current design data and
                // assembly.
                Commit(evaluation.Document with
                {
                    DesignData = current.DesignData,
                    Assembly = current.Assembly
                });
            }
            catch (Exception ex)
            {
                failed = ex;
            }
            finally
            {
                await geometryScope.DisposeAsync();
            }
            if (failed is Exception exception)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
            }
        }
        else
        {
            Commit(current with
            {
                Items = [.. current.Items, .. additions.Select(x => x.Item)],
                Objects = [.. current.Objects, .. additions.Select(x => x.Object)]
            });
        }
        // Ids are returned in generation order, tongue first and then slot.
        return additions.Select(x => x.Item.Id).ToArray();
    }
}
