/*
 * Builds a row of fit coupon items from the supplied mesh pieces, places them side by side in
 * front of the source part set and commits them all in one step. Each mesh is stored normalized to
 * a unit box around its center, and its real size is carried by the object's transform scale. When
 * the document has a procedural program, the coupons are appended to its base document and the
 * program is re-evaluated before the commit. Otherwise they are appended to the document directly.
 */
using System.Text.Json;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Content;
using TorviNia.Geometry.Templates.DeskPlate;
using Telrabex.SharpEngine.Common;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    public async Task<IReadOnlyList<Guid>> CreateFitCouponBatchAsync(CadPartSetTemplateInstance source, string fitFingerprint, IReadOnlyList<(string ComponentName, string FaceId, CadMeshData Geometry, string PieceRole, IReadOnlyDictionary<string, double> FitValues)> pieces, CancellationToken token)
    {
        EnsureWritable();
        EnsureNoCommandCandidate(true);
        EnsurePartSetReady(source.InstanceId);
        var before = Document;
        if (pieces.Count == 0) throw new InvalidOperationException("当前结构没有配合试配片。");
        // Rejects the call unless some current part set still matches both the instance id and the
        // result version of source.
        if (PartSets.All(item => !(item.Instance.InstanceId == source.InstanceId && item.Instance.ResultVersion == source.ResultVersion))) throw new InvalidOperationException("来源套件已变化，请在当前有效结果上重新生成试配片。");
        // The row sits in negative Y from the source origin, by half the envelope Y extent plus
        // 30. With no "envelope.y" measurement the default of 20 gives -40.
        var origin = source.Origin + new CadVector3(0, -(source.Measurements.GetValueOrDefault("envelope.y", 20) / 2 + 30), 0);
        var created = new List<(CadDesignItem Item, CadObject Object)>();
        // The start X is minus half the total row width, counting each piece width plus an 8 gap.
        // Widths 10 and 20 give -(18+28)/2 = -23, which centers the row.
        var offset = -pieces.Sum(p =>
        {
            var (min, max) = DeskPlateGeometryKit.Bounds(p.Geometry);
            return max.X - min.X + 8;
        }) / 2;
        foreach (var piece in pieces)
        {
            var fit = piece.FitValues;
            // Missing keys read as 0, so the fallback keys below take over when t or c is absent
            // or not positive.
            double Value(string key) => fit.GetValueOrDefault(key);
            var (min, max) = DeskPlateGeometryKit.Bounds(piece.Geometry);
            var size = max - min;
            var center = new CadVector3((max.X + min.X) / 2, (max.Y + min.Y) / 2, (max.Z + min.Z) / 2);
            // Centers each vertex and divides it by the extent on each axis, so a piece spanning
            // 0..10 in X maps to -0.5..0.5.
            var normalized = new CadMeshData(piece.Geometry.Vertices.Select(v => v with { Position = new CadVector3((v.Position.X - center.X) / size.X, (v.Position.Y - center.Y) / size.Y, (v.Position.Z - center.Z) / size.Z) }).ToArray(), piece.Geometry.TriangleIndices);
            var auxiliary = new CadAuxiliaryItemInfo("fit-coupon", piece.ComponentName, source.InstanceId, source.SuiteName, source.ResultVersion, fitFingerprint, Value("t") > 0 ? Value("t") : Value("media"), Value("c") > 0 ? Value("c") : Value("cl"), Value("dep"), 0, piece.PieceRole) { SourceTemplateId = source.TemplateId, FitValues = new Dictionary<string, double>(fit, StringComparer.Ordinal) };
            var name = _documentNames().CreateFitCouponName(source.SuiteName, source.ResultVersion, piece.ComponentName, piece.FaceId);
            var item = new CadDesignItem(Guid.NewGuid(), name, CadPartPurpose.Printed, CadRigidPose.Identity) { Auxiliary = auxiliary };
            // The scale restores the real size. The position puts the piece's left edge at the
            // running offset and its bottom at the origin's Z.
            var obj = CadObject.Create(CadShapeKind.Combined, name) with { Id = Guid.NewGuid(), ItemId = item.Id, MeshData = normalized, PrimitiveParameters = null, Transform = new CadTransform(origin + new CadVector3(offset + size.X / 2, 0, size.Z / 2), CadVector3.Zero, size) };
            // Advances by the width plus the same 8 gap used in the total.
            offset += size.X + 8; created.Add((item, obj));
        }
        token.ThrowIfCancellationRequested();
        var procedural = before.Procedural;
        if (procedural is not null)
        {
            var target = procedural.BaseDocument with
            {
                Items = [.. procedural.BaseDocument.Items, .. created.Select(x => x.Item)],
                Objects = [.. procedural.BaseDocument.Objects, .. created.Select(x => x.Object)]
            };
            CadDocument evaluationTarget = target; DesktopCadGeometryWorker.EvaluationScope? scope = new DesktopCadGeometryWorker.EvaluationScope(null, null); Exception? error = null;
            try
            {
                var executors = scope.Executors;
                var evaluation = await CadProceduralEvaluator.EvaluateAsync(evaluationTarget, procedural.Program, procedural, executors.Boolean is null ? null : new CadOperationBooleanExecutor((editor, operation, ids) => executors.Boolean(editor, operation, ids, token)), executors.Profile is null ? null : new CadOperationProfileExecutor((profile, name, role, transform) => executors.Profile(profile, name, role, transform, token)), procedural.EnvironmentFingerprint, executors.Advanced, cancellationToken: token);
                // Compares the snapshot taken before the await by reference, so any change
                // committed during evaluation aborts the commit.
                if (!ReferenceEquals(before, Document)) throw new InvalidOperationException("生成期间工程已变化，试配片未提交。");
                EnsurePartSetReady(source.InstanceId);
                // Keeps the snapshot's design data and assembly, not those of the evaluated base
                // document.
                Commit(evaluation.Document with { DesignData = before.DesignData, Assembly = before.Assembly }, null, "human", null, null);
            }
            catch (Exception caught) { error = caught; }
            finally { if (scope is not null) await scope.DisposeAsync(); }
            // Rethrows only after the scope is disposed, and keeps the original stack trace.
            if (error is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }
        else
        {
            Commit(before with { Items = [.. before.Items, .. created.Select(x => x.Item)], Objects = [.. before.Objects, .. created.Select(x => x.Object)] }, null, "human", null, null);
        }
        // Ids follow the input piece order.
        return created.Select(x => x.Item.Id).ToArray();
    }
}
