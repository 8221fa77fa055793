/*
 * Collects print issues for a CAD document and can lower floating parts. Check first judges each
 * attached source (CadQuery, operations graph, procedural result). It asks whether the source
 * validates and whether every object's transform still equals the one recorded when it was built.
 * It then walks the visible objects for holes that cut nothing, unsupported parts and parts
 * outside a build volume centered on the origin. DropFloatingObjects reruns Check and returns a
 * new document in which the unlocked floating objects are moved down.
 */
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Printing;

public sealed class PrintCheckService
{
    /// <summary>
    /// Shared 0.01 mm slack: how high a bottom may sit and still count as on the platform, how far
    /// below zero it may go, the most a part may hover over its support, and the least overlap that
    /// counts.
    /// </summary>
    private const double PlatformToleranceMm = 0.01;
    private readonly BuildVolume _buildVolume;
    private readonly double _platformToleranceMm;

    public PrintCheckService(BuildVolume buildVolume)
    {
        _buildVolume = buildVolume;
        _platformToleranceMm = PlatformToleranceMm;
    }

    public PrintCheckResult Check(CadDocument document, CadDesignPrinter? printer = null, bool checkBuildVolume = true)
    {
        var issues = new List<PrintIssue>();
        var cadQuerySource = document.CadQuery;
        if (cadQuerySource is not null)
        {
            var cadQueryAccepted = false;
            // Kept when validation throws or the source is not native with a manifest, so the
            // issue still explains why printing is blocked.
            var message = "来源或当前几何尚未核实，不能准备打印。";
            try
            {
                cadQuerySource.Validate(document);
                if (cadQuerySource.IsNative
                    && cadQuerySource.ArtifactManifest is { } decisionManifest)
                {
                    var cadQueryDecision = CadPythonQualification.Evaluate(cadQuerySource.ToNativeSource(), decisionManifest, printer);
                    // The message is chosen before acceptance is known. A changed object count or
                    // any moved object takes priority over the qualification's own message,
                    // because a stored decision must not vouch for geometry that has since
                    // changed.
                    message = document.Objects.Count != cadQuerySource.NativeBindings.Count
                        || cadQuerySource.NativeBindings.Any(binding =>
                            binding.BuiltTransform is null || document.GetRequiredObject(binding.ObjectId).Transform != binding.BuiltTransform)
                        ? "当前对象或摆放已改变，请重新检查；已有采用记录不能覆盖新几何。"
                        : cadQueryDecision.Message;
                }
                // Accepted only when the native source qualifies for this printer and the object
                // count and every transform match the bindings exactly; a binding with no recorded
                // transform fails.
                cadQueryAccepted = cadQuerySource.IsNative
                    && cadQuerySource.ArtifactManifest is { } nativeManifest
                    && CadPythonQualification.CanPreparePrint(cadQuerySource.ToNativeSource(), nativeManifest, printer)
                    && document.Objects.Count == cadQuerySource.NativeBindings.Count
                    && cadQuerySource.NativeBindings.All(binding =>
                        binding.BuiltTransform is not null
                        && document.GetRequiredObject(binding.ObjectId).Transform == binding.BuiltTransform);
            }
            catch (InvalidDataException)
            {
                // A source that fails validation is treated like one that did not qualify, and an
                // issue is still added below.
                cadQueryAccepted = false;
            }
            if (!cadQueryAccepted)
            {
                issues.Add(new PrintIssue(
                    PrintIssueKind.ProceduralNotValidated,
                    Guid.Empty,
                    message,
                    false));
            }
        }
        var operationsSource = document.OperationsSource;
        if (operationsSource is not null)
        {
            var operationsAccepted = false;
            try
            {
                operationsSource.Validate(document);
                operationsAccepted = CadDraftPolicy.CanPreparePrint(
                    operationsSource.Graph,
                    operationsSource.ArtifactManifest,
                    printer)
                    && document.Objects.Count == operationsSource.Bindings.Count
                    && operationsSource.Bindings.All(binding =>
                        binding.BuiltTransform is not null
                        && document.GetRequiredObject(binding.ObjectId).Transform == binding.BuiltTransform);
            }
            catch (InvalidDataException)
            {
                operationsAccepted = false;
            }
            if (!operationsAccepted)
            {
                issues.Add(new PrintIssue(
                    PrintIssueKind.ProceduralNotValidated,
                    Guid.Empty,
                    "AI设计草稿尚未完成必要检查、图片初审或当前设备适配，可保存和修改，暂不能准备打印。",
                    false));
            }
            // Extra limits apply only to operations-graph documents on printers with an approved
            // safety rule. Solids must fit half the allowed X and Y dimension each side of the
            // origin, stay no lower than -0.01 and reach no higher than the allowed Z.
            if (checkBuildVolume && printer?.HasApprovedSafetyRule == true)
            {
                foreach (var item in document.Objects.Where(x => x.IsVisible && x.Role == CadObjectRole.Solid))
                {
                    if (item.Transform.MinimumX < -printer.AllowedDimension("x") / 2
                        || item.Transform.MaximumX > printer.AllowedDimension("x") / 2
                        || item.Transform.MinimumY < -printer.AllowedDimension("y") / 2
                        || item.Transform.MaximumY > printer.AllowedDimension("y") / 2
                        || item.Transform.MinimumZ < -0.01
                        || item.Transform.MaximumZ > printer.AllowedDimension("z"))
                    {
                        issues.Add(new PrintIssue(PrintIssueKind.OutOfBuildVolume, item.Id,
                            "超过当前设备的AI允许范围，草稿可保存，不能准备打印。", false));
                    }
                }
            }
        }
        var procedural = document.Procedural;
        // A procedural result is stale when the document's current fingerprint differs from the
        // stored one, for example after an edit.
        if (procedural is not null
            && (procedural.ReadOnlyReason is not null
                || procedural.ResultFingerprint != CadProceduralEvaluator.DocumentFingerprint(document)))
        {
            issues.Add(new PrintIssue(
                PrintIssueKind.ProceduralNotValidated,
                Guid.Empty,
                "生成工程版本不支持或模型待重新验证，不能直接进入切片。",
                false));
        }
        var platformHalfWidth = _buildVolume.Width / 2;
        var platformHalfDepth = _buildVolume.Depth / 2;
        // Only visible solids count as supports for other parts or as targets that holes cut into.
        var solids = document.Objects.Where(item => item.IsVisible && item.Role is CadObjectRole.Solid).ToArray();

        foreach (var item in document.Objects)
        {
            if (!item.IsVisible)
            {
                continue;
            }

            if (item.Role is CadObjectRole.Hole)
            {
                // A hole must overlap some visible solid by more than the tolerance on all three
                // axes; touching faces do not count.
                if (!solids.Any(solid => BoundsIntersect(item.Transform, solid.Transform)))
                {
                    issues.Add(new PrintIssue(
                        PrintIssueKind.UnresolvedHole,
                        item.Id,
                        $"“{item.Name}”未与任何可见实体相交，打印时会被忽略。",
                        false));
                }

                continue;
            }

            // Any non-hole role is checked. It is supported when its bottom is within 0.01 mm of Z
            // = 0, or below it, or when it rests on another visible solid.
            var supported = item.Transform.MinimumZ <= _platformToleranceMm ||
                            solids.Any(support => support.Id != item.Id && IsSupportedBy(item.Transform, support.Transform));

            if (!supported)
            {
                issues.Add(new PrintIssue(
                    PrintIssueKind.FloatingObject,
                    item.Id,
                    $"“{item.Name}”悬空 {item.Transform.MinimumZ:F1} mm。",
                    !item.IsLocked));
            }

            // With a 150 mm width, X must stay within [-75, 75], so a part with MaximumX 75.5 is
            // out of range.
            var outsideBuildVolume = item.Transform.MinimumX < -platformHalfWidth ||
                                     item.Transform.MaximumX > platformHalfWidth ||
                                     item.Transform.MinimumY < -platformHalfDepth ||
                                     item.Transform.MaximumY > platformHalfDepth ||
                                     item.Transform.MinimumZ < -_platformToleranceMm ||
                                     item.Transform.MaximumZ > _buildVolume.Height;

            if (checkBuildVolume && outsideBuildVolume)
            {
                issues.Add(new PrintIssue(
                    PrintIssueKind.OutOfBuildVolume,
                    item.Id,
                    $"“{item.Name}”超出 {_buildVolume.Width:F0} × {_buildVolume.Depth:F0} × {_buildVolume.Height:F0} mm 打印范围。",
                    false));
            }
        }

        if (checkBuildVolume)
        {
            // When anything is out of range, every source issue's message is replaced so that the
            // user resizes or moves parts before rechecking the source.
            if (issues.Any(issue => issue.Kind == PrintIssueKind.OutOfBuildVolume))
            {
                for (var index = 0; index < issues.Count; index++)
                {
                    if (issues[index].Kind == PrintIssueKind.ProceduralNotValidated)
                    {
                        issues[index] = issues[index] with
                        {
                            Message = "当前模型超出打印范围，请先调整尺寸或摆放，再重新检查来源与采用状态。",
                        };
                    }
                }
            }
        }

        return new PrintCheckResult(issues);
    }

    /// <summary>
    /// The part must overlap the support by more than 0.01 mm in X and Y. The support must start
    /// lower, and the part's bottom may be at most 0.01 mm above the support's top. Example: a part
    /// with MinimumZ 20 over a support spanning 0 to 20.005 gives a distance of -0.005 and counts
    /// as supported; a support top of 19.5 gives 0.5 and does not.
    /// </summary>
    private bool IsSupportedBy(CadTransform item, CadTransform support)
    {
        var xOverlap = OverlapsWithPositiveArea(
            item.MinimumX,
            item.MaximumX,
            support.MinimumX,
            support.MaximumX);

        var yOverlap = OverlapsWithPositiveArea(
            item.MinimumY,
            item.MaximumY,
            support.MinimumY,
            support.MaximumY);

        var supportSurfaceDistance = item.MinimumZ - support.MaximumZ;

        return xOverlap
            && yOverlap
            && support.MinimumZ < item.MinimumZ - _platformToleranceMm
            && supportSurfaceDistance <= _platformToleranceMm;
    }

    private bool BoundsIntersect(CadTransform first, CadTransform second)
    {
        return OverlapsWithPositiveArea(first.MinimumX, first.MaximumX, second.MinimumX, second.MaximumX)
               && OverlapsWithPositiveArea(first.MinimumY, first.MaximumY, second.MinimumY, second.MaximumY)
               && OverlapsWithPositiveArea(first.MinimumZ, first.MaximumZ, second.MinimumZ, second.MaximumZ);
    }

    private bool OverlapsWithPositiveArea(double firstMinimum, double firstMaximum, double secondMinimum, double secondMaximum)
    {
        // Example: [0, 10] against [10, 20] gives 0, so touching ranges fail, while [0, 10]
        // against [9.5, 20] gives 0.5 and passes.
        var overlap = Math.Min(firstMaximum, secondMaximum) - Math.Max(firstMinimum, secondMinimum);

        return overlap > _platformToleranceMm;
    }

    public CadDocument DropFloatingObjects(CadDocument document)
    {
        // Check runs with no printer and with build-volume checks on. Only floating issues marked
        // as auto-fixable are used, so locked objects are never moved.
        var floatingObjectIds = Check(document)
            .Issues
            .Where(issue => issue.Kind is PrintIssueKind.FloatingObject && issue.CanAutoFix)
            .Select(issue => issue.ObjectId)
            .ToHashSet();

        var objects = document.Objects.Select(item =>
        {
            if (!floatingObjectIds.Contains(item.Id))
            {
                return item;
            }

            var copy = item with { };
            var transform = item.Transform with { };
            var position = item.Position;

            // Position.Z is lowered by the current bottom height; for example, Z 25 with MinimumZ
            // 5 becomes 20.
            position = position with { Z = position.Z - item.Transform.MinimumZ };
            transform = transform with { Position = position };
            copy = copy with { Transform = transform };

            return copy;
        }).ToArray();

        return document with
        {
            Objects = objects,
            SelectedObjectIds = new HashSet<Guid>(document.SelectedObjectIds),
        };
    }
}
