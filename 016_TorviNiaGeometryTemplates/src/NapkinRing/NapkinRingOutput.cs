/*
 * Turns an evaluated napkin-ring body into output data: the rigid transform for a pose plus fine
 * rotation, the envelope measured under that transform, device-fit checks, per-pose support
 * advice, status sentences, registry entries and cleaned file names. Overloads that take an
 * evaluation fill a null pose or rotation from its spec's Output values, then pass through OutMat
 * and Envelope. Advice results are kept in a static concurrent cache keyed by mesh fingerprint and
 * shared across calls. All user-facing text is built through NapkinRingStatusText.T keys.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>
/// 輸出層：傳入身體 mesh 與輸出姿態，本層回 transform/包絡/限制/狀態句/入檔資訊。
/// 身體實體永遠是環、與姿態無關；姿態只影響輸出。
/// 限制／料基準／失敗一律取 <see cref="NapkinRingEvaluation"/>，不在此重算。
/// </summary>
public static partial class NapkinRingOutput
{
    /// <summary>輸出引用存登錄簿時的鍵（寫入端與比對端皆引用此處）。</summary>
    public const string OutputRecordKey = "f33.outputs";

    /// <summary>
    /// Advice walks this list in order, and the index of each pose is the final tie-break when
    /// picking the recommended pose.
    /// </summary>
    public static IReadOnlyList<string> Poses => NapkinRingTemplateDefinition.Poses;

    /// <summary>姿態 + 微調旋轉的剛體變換；旋轉角非有限值時以 0 計。</summary>
    public static CadRigidPose OutMat(string pose, double rotationDegrees) =>
        NapkinRingTemplateDefinition.PoseFrame(pose, double.IsFinite(rotationDegrees) ? rotationDegrees : 0);

    /// <summary>
    /// A null pose or rotation falls back to the spec's Output. A non-finite rotation is then
    /// turned into 0 by the other overload.
    /// </summary>
    public static CadRigidPose OutMat(NapkinRingEvaluation result, string? pose = null, double? rotationDegrees = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        return OutMat(pose ?? result.Spec.Output.Pose, rotationDegrees ?? result.Spec.Output.Rotation);
    }

    public static string PoseKey(string pose) => NapkinRingTemplateDefinition.PoseKey(pose);

    /// <summary>姿態 + 微調後的實測包絡（[X,Y,Z]）。</summary>
    public static IReadOnlyList<double> Envelope(CadMeshData mesh, string pose, double rotationDegrees)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // The pose frame, with any non-finite rotation already set to 0, is handed to
        // PlanterGeometry.RotatedSize, so the envelope reflects the output orientation and not the
        // body's local axes.
        return PlanterGeometry.RotatedSize(mesh, OutMat(pose, rotationDegrees));
    }

    public static IReadOnlyList<double> Envelope(NapkinRingEvaluation result, string? pose = null, double? rotationDegrees = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A missing mesh gives a three-element zero envelope rather than null, so callers can
        // still index [0..2].
        if (result.Mesh is null) return new[] { 0.0, 0, 0 };
        return Envelope(result.Mesh, pose ?? result.Spec.Output.Pose,
            rotationDegrees ?? result.Spec.Output.Rotation);
    }

    /// <summary>包絡是否在料內（匯出/ 切片的決定性檢查）。</summary>
    public static bool FitsDevice(NapkinRingEvaluation result, NapkinRingDevice? device = null, string? pose = null,
        double? rotationDegrees = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        // The mesh check runs first, so a missing mesh never counts as fitting through its zero
        // envelope. An explicit device overrides the evaluation's own device.
        return result.Mesh is not null && (device ?? result.Device).Fits(Envelope(result, pose, rotationDegrees));
    }

    /// <summary>
    /// 換印面建議（純資訊，絕不改姿態）：每個姿態的支撐估算懸垂面積近似／接床面積。
    /// 支撐量是估算（足夠比較優劣）。
    /// </summary>
    public static IReadOnlyList<NapkinRingPoseAdvice> Advice(CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // The key depends only on the mesh, which is correct because advice always uses rotation
        // 0.
        var key = PlanterGeometry.LocalFingerprint(mesh);
        if (AdviceCache.TryGetValue(key, out var cached)) return cached;
        // A face is treated as an overhang candidate only when its unit normal's Z is below -cos45
        // (about -0.707), that is, within 45 degrees of pointing straight down. Walls and
        // up-facing faces are skipped.
        var cos45 = Math.Cos(Math.PI / 4);
        var rows = new List<(string Pose, double Overhang, double Bed, double Deep, int Ord)>();
        for (var p = 0; p < Poses.Count; p++)
        {
            // 只看姿態本身（微調旋轉為 0）。
            var frame = OutMat(Poses[p], 0);
            var pts = mesh.Vertices.Select(v => frame.Direction(v.Position)).ToArray();
            // Heights below are measured from this lowest transformed vertex, which stands in for
            // the bed. An empty vertex list uses 0.
            var minZ = pts.Length == 0 ? 0.0 : pts.Min(q => q.Z);
            double overhang = 0, bed = 0, deep = 0;
            var t = mesh.TriangleIndices;
            // The `i + 2 < t.Length` bound drops a trailing incomplete index group instead of
            // reading past the array.
            for (var i = 0; i + 2 < t.Length; i += 3)
            {
                var a = pts[t[i]]; var b = pts[t[i + 1]]; var c = pts[t[i + 2]];
                double e1x=b.X-a.X, e1y=b.Y-a.Y, e1z=b.Z-a.Z, e2x=c.X-a.X, e2y=c.Y-a.Y, e2z=c.Z-a.Z;
                // Cross product of the two edges. Its length `len` is twice the triangle area, and
                // its sign follows the winding order.
                double cx=e1y*e2z-e1z*e2y, cy=e1z*e2x-e1x*e2z, cz=e1x*e2y-e1y*e2x;
                var len = Math.Sqrt(cx*cx+cy*cy+cz*cz);
                // Degenerate faces (area under 1e-12) are skipped. For example, a flat underside
                // with normal (0,0,-1) gives cz/len = -1 and is kept, while a vertical wall gives
                // 0 and is skipped.
                if (len / 2 < 1e-12 || cz / len >= -cos45) continue;
                var mx = Math.Max(a.Z, Math.Max(b.Z, c.Z));
                var mn = Math.Min(a.Z, Math.Min(b.Z, c.Z));
                // If even the highest vertex lies within 1e-6 of minZ, the face rests on the bed
                // and adds to contact area. Otherwise it needs support, and `deep` keeps the
                // largest height of such a face's lowest vertex above the bed.
                if (mx - minZ < 1e-6) bed += len / 2;
                else { overhang += len / 2; deep = Math.Max(deep, mn - minZ); }
            }
            rows.Add((Poses[p], overhang, bed, deep, p));
        }
        // Only poses with bed contact are eligible. They are ordered by least overhang, then most
        // bed area, then pose order, and differences within 1e-6 count as ties. With no eligible
        // pose, best is "" and the Recommended flag is set only for a pose literally named "".
        var best = rows.Where(r => r.Bed > 1e-6)
            .OrderBy(r => r, Comparer<(string, double o, double b, double d, int i)>.Create((x, y) =>
                Math.Abs(x.o - y.o) > 1e-6 ? x.o.CompareTo(y.o)
                : Math.Abs(x.b - y.b) > 1e-6 ? y.b.CompareTo(x.b)
                : x.i.CompareTo(y.i)))
            .Select(r => r.Pose).FirstOrDefault() ?? "";
        var result = rows.Select(x => new NapkinRingPoseAdvice(x.Pose, x.Overhang, x.Bed, x.Deep, x.Bed <= 1e-6, x.Pose == best))
            .ToArray();
        // The cache is cleared when it already holds more than 64 entries, before the new result
        // is stored.
        if (AdviceCache.Count > 64) AdviceCache.Clear();
        AdviceCache[key] = result;
        return result;
    }

    public static IReadOnlyList<NapkinRingPoseAdvice> Advice(NapkinRingEvaluation result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A missing mesh gives no rows, so AdviceText then yields "".
        return result.Mesh is null ? Array.Empty<NapkinRingPoseAdvice>() : Advice(result.Mesh);
    }

    /// <summary>印面建議一句話：只說推薦姿態。</summary>
    public static string AdviceText(IReadOnlyList<NapkinRingPoseAdvice> advice)
    {
        ArgumentNullException.ThrowIfNull(advice);
        // No recommended row means an empty sentence rather than a guess.
        var best = advice.FirstOrDefault(a => a.Recommended);
        return best is null ? "" : NapkinRingStatusText.T("nko.advice", ShortPose(best.Pose));
    }

    /// <summary>印面建議單列。</summary>
    public static string AdviceRow(NapkinRingPoseAdvice row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The flag slots receive "" when false, so the template always gets five arguments.
        return NapkinRingStatusText.T("nko.advice.row", ShortPose(row.Pose),
            NapkinRingParameterResolver.R(row.Overhang, 1),
            NapkinRingParameterResolver.R(row.Bed, 1),
            row.NoBed ? NapkinRingStatusText.T("nko.advice.noBed") : "",
            row.Recommended ? NapkinRingStatusText.T("nko.advice.rec") : "");
    }

    /// <summary>包絡列：旋後三維＋料內文字。無法繪製時給空字串。</summary>
    public static string EnvelopeLine(NapkinRingEvaluation result, NapkinRingDevice? device = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (!result.Drawable) return "";
        // Uses the spec's own pose and rotation. Only the device can be overridden here.
        var envelope = Envelope(result);
        return NapkinRingStatusText.T("nko.envelope", string.Join(" × ", envelope.Select(v => NapkinRingParameterResolver.R(v, 3))),
            NapkinRingStatusText.T(FitsDevice(result, device) ? "nko.envelope.fit" : "nko.envelope.out"));
    }

    /// <summary>
    /// 共用狀態句（顯示與匯出回答同一句）；失敗只給一句話的理由。
    /// 待定時回待定句；無效時回第一個錯誤的 head；否則料內／超限＋狀態＋預設 90 度標示。
    /// </summary>
    public static string Summary(NapkinRingEvaluation result, string? pose = null, double? rotationDegrees = null,
        NapkinRingDevice? device = null, bool slice = false)
    {
        ArgumentNullException.ThrowIfNull(result);
        // The order matters: pending wins over invalid, and invalid wins over any fit or limit
        // text. An invalid result with no errors falls back to the no-solid sentence.
        if (result.Pending) return NapkinRingStatusText.T("nko.pending", NapkinRingParameterResolver.StateWord("pend"));
        if (!result.IsValid)
        {
            var head = result.Errors.FirstOrDefault()?.Head ?? NapkinRingStatusText.T("nks.noSolid");
            return NapkinRingStatusText.T("nko.bad", head);
        }
        var dev = device ?? result.Device;
        var envelope = Envelope(result, pose, rotationDegrees);
        var size = NapkinRingParameterResolver.Size(envelope);
        // The limit branch reports envelope[2] (the height in the output frame) and the device
        // size joined by "×". The slice flag only picks the closing wording. The status line, the
        // optional default-90 mark and the real-size note are appended after either branch.
        return (dev.Fits(envelope)
                ? NapkinRingStatusText.T("nko.ok", NapkinRingStatusText.T("nko.lead"), size)
                : NapkinRingStatusText.T("nko.limit", size, NapkinRingParameterResolver.R(envelope[2], 2), string.Join("×", dev.Size.Select(v => NapkinRingParameterResolver.R(v, 2))),
                    NapkinRingStatusText.T(slice ? "nko.limit.slice" : "nko.limit.export"))) +
               NapkinRingStatusText.T("nko.status", result.Status.Line()) +
               (result.Default90 ? NapkinRingStatusText.T("nko.def90") : "") +
               NapkinRingStatusText.T("nko.real");
    }

    /// <summary>
    /// 建一筆登錄簿輸出引用；無簽章時回 null。
    /// pose/rotation 缺省取自規格 Output。
    /// </summary>
    public static NapkinRingOutputEntry? Entry(NapkinRingEvaluation result, Guid itemId, int instanceVersion,
        int memberVersion, string? pose = null, double? rotationDegrees = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        var signature = result.Signature;
        // Without a signature no entry can be built, and null tells the caller to skip
        // registration.
        if (signature is null) return null;
        // The normalized key, not the raw pose string, is stored and also used to compute the
        // envelope. A non-finite rotation is stored as 0, which matches what OutMat uses for the
        // envelope.
        var key = PoseKey(pose ?? result.Spec.Output.Pose);
        var rot = rotationDegrees ?? result.Spec.Output.Rotation;
        return new NapkinRingOutputEntry("body", itemId, instanceVersion, memberVersion, key,
            double.IsFinite(rot) ? rot : 0,
            Envelope(result, key, rot), signature, NapkinRingCheckRules.Current);
    }

    /// <summary>
    /// 檔名清理：系統不合法字元→底線（保留中文）、保留名→加底線、去尾點、80 字上限。
    /// </summary>
    public static string SafeName(string name)
    {
        // A null name becomes "". Path separators, reserved filename characters and control
        // characters 0x00–0x1F become "_".
        var n = UnsafeName().Replace(name ?? "", "_");
        // Whitespace runs collapse to one space, and trailing dots and spaces are stripped. If
        // nothing is left, a localized default name is used.
        n = Whitespace().Replace(n, " ").Trim().TrimEnd('.', ' ');
        if (n.Length == 0) n = NapkinRingStatusText.T("nko.fileName");
        // Only the part before the first dot is tested, case-insensitively, so "CON.txt" becomes
        // "_CON.txt" while "console" is left alone.
        if (ReservedName().IsMatch(n.Split('.')[0])) n = "_" + n;
        return n.Length > 80 ? n[..80] : n;
    }

    /// <summary>
    /// 同一批檔名的去重：逐一取 SafeName；重複的後者加 " (2)" 起算後綴。
    /// 呼叫端拿結果與項目一一對應。
    /// </summary>
    public static IReadOnlyList<string> SafeNames(IEnumerable<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        // Duplicates are detected case-insensitively, so names differing only in case still get
        // suffixes.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        foreach (var name in names)
        {
            var safe = SafeName(name);
            var assigned = safe;
            // Suffixes keep counting until the name is unseen. For example, the inputs "A", "a",
            // "A" give "A", "a (2)", "A (3)", because "A (2)" collides with "a (2)".
            var suffix = 2;
            while (!seen.Add(assigned)) assigned = $"{safe} ({suffix++.ToString(System.Globalization.CultureInfo.InvariantCulture)})";
            result.Add(assigned);
        }
        return result;
    }

    /// <summary>
    /// Keeps only the text before the first full-width opening parenthesis of the display name.
    /// </summary>
    private static string ShortPose(string pose) => NapkinRingTemplateDefinition.PoseName(pose).Split('（')[0];

    // 估算支撐結果快取（以 mesh 指紋為鍵，超過 64 筆即清空）
    private static readonly ConcurrentDictionary<string, IReadOnlyList<NapkinRingPoseAdvice>> AdviceCache = new(StringComparer.Ordinal);

    [GeneratedRegex(@"[\\/:*?""<>|\x00-\x1f]")] private static partial Regex UnsafeName();
    [GeneratedRegex(@"\s+")] private static partial Regex Whitespace();
    /// <summary>
    /// Anchored at both ends, so only a whole base name such as "nul" or "com3" matches.
    /// </summary>
    [GeneratedRegex(@"^(con|prn|aux|nul|com[1-9]|lpt[1-9])$", RegexOptions.IgnoreCase)]
        private static partial Regex ReservedName();
}
