/*
 * Checks a split-collar source mesh against its frozen source condition and, if every gate passes,
 * measures the whole assembled product against the engineering size policy. Evaluate maps the mesh
 * into the source-local frame and confirms role and fingerprint before handing it to Scope. Scope
 * validates the ownership flags, structure, role and parameters, then builds boxes for the printed
 * part, a mirrored half, purchased hardware and the shaft, unions them and checks the extent.
 * Policy resolves which size policy applies, and ToLocal and ToWorld are the two directions of one
 * rigid transform built on Map.
 */
namespace TorviNia.Geometry.Templates.SplitCollar;

using System.Globalization;

using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;

using TorviNia.Geometry.Templates.HandStamp;
using Planter = TorviNia.Geometry.Templates.Planter.PlanterGeometry;

/// <summary>
/// Source provenance scope and printability size policy for split-collar parts.
/// </summary>
public static class SplitCollarSourceScope {
    /// <summary>
    /// Indexed by the axis number (0, 1, 2) that the size policy reports for each flagged axis.
    /// </summary>
    private static readonly string[] AxisNames = ["X", "Y", "Z"];
    /// <summary>
    /// Parameter keys whose range is checked only when the shaft is part of the product.
    /// </summary>
    private static readonly string[] ShaftKeys = ["shaft.diameter", "shaft.length", "shaft.startZ"];

    /// <summary>
    /// Name and version joined by '@', giving "EJ-100@1"; Policy splits identity tokens in this
    /// same format at the last '@'.
    /// </summary>
    public static string PolicyToken
        => "EJ-100@" + 1.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Transforms the item mesh with the pose's point and direction mappings before delegating; a
    /// null mesh stays null and is rejected by the world-mesh overload.
    /// </summary>
    public static SplitCollarSourceScopeResult Evaluate(
        CadMeshData? itemMesh,
        CadRigidPose sourceFrame,
        CadFrozenTemplateInfo? frozen) {
        // The pose is required even when there is no mesh to map.
        ArgumentNullException.ThrowIfNull(sourceFrame);
        return Evaluate(itemMesh is null
            ? null
            : Map(itemMesh, sourceFrame.Point, sourceFrame.Direction),
            frozen);
    }

    /// <summary>
    /// Runs a chain of gates, and each failure returns an Unknown result with its reason. The
    /// condition is read before the mesh is checked, so later rejections can carry it.
    /// </summary>
    public static SplitCollarSourceScopeResult Evaluate(
        CadMeshData? worldMesh,
        CadFrozenTemplateInfo? frozen) {
        if (frozen?.SourceConditions is null || frozen.SourceConditions.Count is 0)
            return Unknown(SplitCollarGeometryText.T("scs.noCondition"), null,
                SplitCollarSourceConditionStatus.Missing);
        var status = SplitCollarSourceCondition.Read(frozen.SourceConditions, out var cond);
        // An Ok status with a null condition is still reported as unreadable, because only the
        // Missing status selects the no-condition text.
        if (status is not SplitCollarSourceConditionStatus.Ok || cond is null) {
            var key = status is SplitCollarSourceConditionStatus.Missing
                ? "scs.noCondition"
                : "scs.unreadable";
            return Unknown(SplitCollarGeometryText.T(key), null, status);
        }

        // A mesh with vertices but no triangles counts as no mesh.
        if (worldMesh is null || worldMesh.Vertices.Length is 0
            || worldMesh.TriangleIndices.Length is 0)
            return Unknown(SplitCollarGeometryText.T("scs.noMesh"), cond, status);

        var role = cond.Identity.Role;
        // The frozen role must equal the role recorded in the condition's identity.
        if (frozen.Role != role)
            return Unknown(
                SplitCollarGeometryText.T("scs.roleMismatch", frozen.Role, role),
                cond, status);
        // Null here means the stored frame could not be parsed or its matrix failed the check.
        var local = ToLocal(worldMesh, cond.Identity.LocalFrame);
        if (local is null)
            return Unknown(SplitCollarGeometryText.T("scs.noFrame"), cond, status);
        // The local mesh's fingerprint must match the frozen fingerprint, and an identity
        // signature, if present, must match it too; either mismatch means the geometry changed.
        if (Planter.LocalFingerprint(local) != frozen.GeometryFingerprint
            || (cond.Identity.Signature is not null
                && cond.Identity.Signature != frozen.GeometryFingerprint))
            return Unknown(SplitCollarGeometryText.T("scs.changed"), cond, status);

        return Scope(cond, local);
    }

    /// <summary>Scope a source-local mesh using the frozen condition and its
    /// invariants; never reads UI or result values.</summary>
    public static SplitCollarSourceScopeResult Scope(
        SplitCollarSourceCondition cond, CadMeshData localMesh) {
        ArgumentNullException.ThrowIfNull(cond);
        ArgumentNullException.ThrowIfNull(localMesh);
        // Every result from here on reports an Ok condition status, since the caller supplies an
        // already-read condition.
        const SplitCollarSourceConditionStatus present =
            SplitCollarSourceConditionStatus.Ok;
        // Only vertices are checked here; unlike Evaluate, an empty triangle list does not reject.
        if (localMesh.Vertices.Length is 0)
            return Unknown(SplitCollarGeometryText.T("scs.noMesh"), cond, present);

        var input = cond.ChainInput();
        bool? enabled = input.ShaftEnabled;
        bool? inProduct = input.ShaftInProduct;
        // Both flags must be readable booleans. Each reason separates an absent key from one
        // present but not boolean, and the in-product reason is listed first.
        if (enabled is null || inProduct is null) {
            var missing = new List<string>();
            if (inProduct is null)
                missing.Add(SplitCollarGeometryText.T(
                    cond.Has("shaft.inProduct") ? "scs.own.prod.notBool" : "scs.own.prod.missing"));
            if (enabled is null)
                missing.Add(SplitCollarGeometryText.T(
                    cond.Has("shaft.enabled") ? "scs.own.on.notBool" : "scs.own.on.missing"));
            return Unknown(
                SplitCollarGeometryText.T("scs.own", string.Join("、", missing)),
                cond, present) with {
                MissingOwnership = true,
                LocalMesh = localMesh,
            };
        }

        // Shaft in product but disabled is the only combination rejected as a conflict; only the
        // text before the first "——" separator of the phrase is quoted.
        if (inProduct is true && enabled is false) {
            var what = SplitCollarParameterResolver.Phrase("struct.scopeConflict")
                .Split("——")[0];
            return Unknown(SplitCollarGeometryText.T("scs.conflict", what), cond, present) with {
                Conflict = true,
                LocalMesh = localMesh,
            };
        }

        // The structure text must exist and be a known structure, because its kind decides which
        // roles may be printed and which are purchased.
        var structure = cond.Text("structure");
        if (structure is null)
            return Unknown(SplitCollarGeometryText.T("scs.structure.missing"), cond, present) with {
                LocalMesh = localMesh,
            };
        if (!SplitCollarTemplateDefinition.IsStructure(structure))
            return Unknown(SplitCollarGeometryText.T("scs.structure.bad", structure), cond, present) with {
                LocalMesh = localMesh,
            };
        var kind = SplitCollarTemplateDefinition.StructureKind(structure);
        var role = cond.Identity.Role;
        if (!Enumerable.Contains(SplitCollarTemplateDefinition.PrintRoles(kind), role))
            return Unknown(
                SplitCollarGeometryText.T("scs.role", role, structure), cond, present) with {
                LocalMesh = localMesh,
            };
        // Rebuilds typed parameter values so the resolver can range-check the frozen values.
        var projected = Projected(cond);
        var fastKeys = SplitCollarTemplateDefinition.FastKeys
            .Select(k => k.Item2);
        // A fast key fails when the resolver reports a range error or its stored number is not
        // finite.
        var errors = fastKeys.Where(k =>
            SplitCollarParameterResolver.RangeError(projected, k) is not null ||
            !double.IsFinite(cond.Number(k))).ToList();
        var purchased = SplitCollarTemplateDefinition.PurchasedRoles(kind);
        // Fast-key errors only reject when the structure kind has purchased roles; with none, they
        // do not stop scoping.
        if (purchased.Count > 0 && errors.Count > 0)
            return Unknown(
                SplitCollarGeometryText.T(
                    "scs.fast", string.Join("、", errors.Select(SplitCollarTemplateDefinition.FieldLabel))),
                cond, present) with {
                LocalMesh = localMesh,
            };
        var mechanics = SplitCollarMechanics.Derive(input);
        if (inProduct is true) {
            // A non-finite shaft radius or Z1 rejects even when no key is out of range, in which
            // case the listed fields are empty.
            var errs = ShaftKeys.Where(k =>
                SplitCollarParameterResolver.RangeError(projected, k) is not null).ToList();
            if (errs.Count > 0 || !double.IsFinite(mechanics.Shaft.Radius)
                || !double.IsFinite(mechanics.Shaft.Z1))
                return Unknown(
                    SplitCollarGeometryText.T(
                        "scs.shaft", string.Join("、", errs.Select(SplitCollarTemplateDefinition.FieldLabel))),
                    cond, present) with {
                    LocalMesh = localMesh,
                };
        }

        // The printed part's envelope in source-local coordinates is the first part, so the union
        // below always has at least one box.
        var localEnvelope = SplitCollarEnvelope.Box(localMesh);
        var comp = new List<SplitCollarSourcePart> {
            new(role,
                SplitCollarGeometryText.T(
                    "scs.part.print", SplitCollarTemplateDefinition.RoleName(role)),
                localEnvelope),
        };
        // A half gets its partner's box by negating and swapping the Y bounds: Y from 2 to 10
        // becomes -10 to -2, while X and Z are kept.
        var isHalf = role is "halfPosY" or "halfNegY";
        if (isHalf) {
            const string mirror = "halfPosY";
            var other = role == mirror ? "halfNegY" : mirror;
            comp.Add(new SplitCollarSourcePart(
                other,
                SplitCollarGeometryText.T("scs.part.mirror", SplitCollarTemplateDefinition.RoleName(other)),
                new HandStampBox3(
                    localEnvelope.X0,
                    localEnvelope.X1,
                    -localEnvelope.Y1,
                    -localEnvelope.Y0,
                    localEnvelope.Z0,
                    localEnvelope.Z1)));
        }

        // Only hardware items whose role is purchased for this structure kind join the assembly.
        foreach (var item in SplitCollarHardwareLayout.Items(mechanics).Where(
                i => purchased.Contains(i.Role)))
            comp.Add(new SplitCollarSourcePart(item.Role,
                SplitCollarGeometryText.T(
                    "scs.part.purchased", SplitCollarTemplateDefinition.RoleName(item.Role)), SplitCollarHardwareLayout.BoxOf(item)));
        // The shaft box is square about the Z axis: radius 4 with Z from 0 to 30 gives X and Y
        // from -4 to 4 and Z from 0 to 30.
        if (inProduct is true) {
            var radius = mechanics.Shaft.Radius;
            comp.Add(new SplitCollarSourcePart("shaft",
                SplitCollarGeometryText.T("scs.part.shaft"),
                new HandStampBox3(-radius, radius, -radius, radius, mechanics.Shaft.Z0, mechanics.Shaft.Z1)));
        }
        // Union of every part box; it is non-null afterwards because the list always holds the
        // printed part.
        HandStampBox3? box = null;
        foreach (var item in comp)
            box = SplitCollarEnvelope.Union(box, item.Box);
        var extent = box!.Value.Size;
        // Both over-limit and non-positive axes are flagged, sorted by axis, and each names the
        // parts on that axis's outer faces.
        var r = EngineeringSizePolicy.Check(EngineeringSizeScope.Product, "source", extent);
        var over = r.Over.Concat(r.NonPositive).OrderBy(a => a.Axis).Select(a =>
            new SplitCollarSourceOver(a.Axis, a.Value, Who(comp, box.Value, a.Axis)))
            .ToList();
        // State is Over when any axis is flagged. The reason gives the full extent to four digits,
        // then each flagged axis with its value and the parts responsible.
        return new SplitCollarSourceScopeResult {
            State = over.Count > 0
                ? SplitCollarSourceScopeState.Over
                : SplitCollarSourceScopeState.Ok,
            Why = over.Count is 0 ? string.Empty
                : SplitCollarGeometryText.T(
                    "scs.over",
                    string.Join("×", extent.Select(v => SplitCollarGeometryText.Fmt(v, 4))),
                    string.Join("；", over.Select(o =>
                        SplitCollarGeometryText.T(
                            "scs.over.axis",
                            AxisNames[o.Axis],
                            SplitCollarGeometryText.Fmt(o.Value, 4),
                            string.Join("、", o.Who))))),
            Condition = cond,
            ConditionStatus = present,
            Box = box.Value,
            Parts = comp,
            Over = over,
            ShaftInProduct = inProduct is true,
            Purchased = purchased,
            LocalMesh = localMesh,
        };
    }

    /// <summary>
    /// Failures return no policy with a reason. The second flag is set only when the policy is
    /// inferred from the template id instead of an explicit token.
    /// </summary>
    public static SplitCollarSizePolicyResult Policy(CadFrozenTemplateInfo? frozen) {
        if (frozen is null)
            return new(false, false, null, null, SplitCollarGeometryText.T("scs.policy.none"));
        if (SplitCollarSourceCondition.Read(frozen.SourceConditions, out var cond)
            is not SplitCollarSourceConditionStatus.Ok || cond is null)
            return new(false, false, null, null, SplitCollarGeometryText.T("scs.policy.source"));
        var identity = cond.Identity;
        // An explicit token must be exactly "EJ-100@1". "EJ-100@2" is reported as "EJ-100 v2", and
        // a token without '@' is shown whole.
        if (!string.IsNullOrEmpty(identity.Policy)) {
            var cut = identity.Policy.LastIndexOf('@');
            var policy = cut < 0 ? identity.Policy : identity.Policy[..cut];
            var versionPart = cut < 0 ? "" : identity.Policy[(cut + 1)..];
            if (!string.Equals(policy, "EJ-100", StringComparison.Ordinal)
                || !string.Equals(
                    versionPart,
                    1.ToString(CultureInfo.InvariantCulture),
                    StringComparison.Ordinal))
                return new(false, false, null, null,
                    SplitCollarGeometryText.T(
                        "scs.policy.unknown",
                        cut < 0 ? identity.Policy : $"{policy} v{versionPart}"));
            return new(true, false,
                "EJ-100",
                1,
                string.Empty);
        }

        // With no token, this template id plus a non-empty source instance falls back to EJ-100
        // version 1.
        if (identity.TemplateId == "engineering-parts.split-collar"
            && !string.IsNullOrEmpty(identity.SourceInstance)) {
            return new(true, true,
                "EJ-100",
                1,
                string.Empty);
        }

        return new(false, false, null, null, SplitCollarGeometryText.T("scs.policy.source"));
    }

    /// <summary>
    /// Frame values 0 to 2 are the translation and values 3 to 11 the matrix. An unreadable frame
    /// yields null rather than an exception.
    /// </summary>
    public static CadMeshData? ToLocal(CadMeshData worldMesh, string frame) {
        ArgumentNullException.ThrowIfNull(worldMesh);
        if (!SplitCollarSourceCondition.TryParseFrame(frame, out var f)
            || !SplitCollarOutput.CheckMatrix(f[3..]).Ok)
            return null;
        var tx = f[0];
        var ty = f[1];
        var tz = f[2];
        CadVector3 Point(CadVector3 p)
        {
            var x = p.X - tx;
            var y = p.Y - ty;
            var z = p.Z - tz;
            // Subtracts the translation, then multiplies by the transpose of the matrix that
            // ToWorld applies, which undoes ToWorld when the matrix is orthonormal.
            return new(f[3] * x + f[6] * y + f[9] * z, f[4] * x + f[7] * y + f[10] * z,
                f[5] * x + f[8] * y + f[11] * z);
        }

        // Normals are only rotated, never translated.
        CadVector3 Normal(CadVector3 n)
            => new(f[3] * n.X + f[6] * n.Y + f[9] * n.Z, f[4] * n.X + f[7] * n.Y + f[10] * n.Z,
                f[5] * n.X + f[8] * n.Y + f[11] * n.Z);
        return Map(worldMesh, Point, Normal);
    }

    /// <summary>Transform a source-local mesh into the current world, using the
    /// frozen rotation columns and translation of the frame.</summary>
    public static CadMeshData ToWorld(CadMeshData localMesh, string frame) {
        ArgumentNullException.ThrowIfNull(localMesh);
        // Unlike ToLocal, a bad frame throws instead of returning null.
        if (!SplitCollarSourceCondition.TryParseFrame(frame, out var f)
            || !SplitCollarOutput.CheckMatrix(f[3..]).Ok)
            throw new ArgumentException("模板局部换算不可读或不是合法刚体旋转。", nameof(frame));
        CadVector3 Point(CadVector3 p, bool point)
        {
            var x = f[3] * p.X + f[4] * p.Y + f[5] * p.Z;
            var y = f[6] * p.X + f[7] * p.Y + f[8] * p.Z;
            var z = f[9] * p.X + f[10] * p.Y + f[11] * p.Z;
            // The flag adds the translation for positions; normals skip it.
            return point ? new(x + f[0], y + f[1], z + f[2]) : new(x, y, z);
        }

        return Map(localMesh, p => Point(p, true), n => Point(n, false));
    }

    /// <summary>
    /// Raw values prefixed "n:" become numbers, and "b:" values become booleans only when the flag
    /// parses. Anything else becomes text, with an unreadable text read as empty.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> Projected(SplitCollarSourceCondition cond) {
        var values = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        foreach (var (key, raw) in cond.Values) {
            values[key] = raw.StartsWith("n:", StringComparison.Ordinal)
                ? new TemplateNumberValue(cond.Number(key))
                : raw.StartsWith("b:", StringComparison.Ordinal) && cond.Flag(key) is { } flag
                    ? new TemplateBooleanValue(flag)
                    : new TemplateTextValue(cond.Text(key) ?? "");
        }
        return values;
    }

    /// <summary>
    /// Names the parts whose box reaches the overall box's low or high face on the axis within
    /// 1e-9. A screw flush with the low Y face is reported as protruding instead of by its part
    /// name.
    /// </summary>
    private static List<string> Who(
        IReadOnlyList<SplitCollarSourcePart> comp, HandStampBox3 pb, int axis) {
        var who = new List<string>();
        foreach (var part in comp) {
            var low = Math.Abs(SplitCollarEnvelope.Lo(part.Box, axis) - SplitCollarEnvelope.Lo(pb, axis)) < 1e-9;
            var high = Math.Abs(SplitCollarEnvelope.Hi(part.Box, axis) - SplitCollarEnvelope.Hi(pb, axis)) < 1e-9;
            if (!low && !high) continue;
            var protrude = SplitCollarTemplateDefinition.IsScrewRole(part.Key) && axis is 1 && Math.Abs(part.Box.Y0 - pb.Y0) < 1e-9;
            who.Add(protrude
                ? SplitCollarGeometryText.T("scs.part.protrude", SplitCollarTemplateDefinition.RoleName(part.Key))
                : part.Name);
        }
        return who;
    }

    /// <summary>
    /// Builds a bare Unknown result; callers attach the mesh or flags with a with expression.
    /// </summary>
    private static SplitCollarSourceScopeResult Unknown(
        string why, SplitCollarSourceCondition? cond,
        SplitCollarSourceConditionStatus status)
        => new() { State = SplitCollarSourceScopeState.Unknown, Why = why, Condition = cond, ConditionStatus = status };

    /// <summary>
    /// Builds a new vertex array with transformed positions and normals, copies the index array and
    /// carries every other mesh field over unchanged.
    /// </summary>
    private static CadMeshData Map(
        CadMeshData mesh,
        Func<CadVector3, CadVector3> point,
        Func<CadVector3, CadVector3> normal) {
        var vertices = new CadMeshVertex[mesh.Vertices.Length];
        for (var i = 0; i < vertices.Length; i++) {
            var v = mesh.Vertices[i];
            vertices[i] = v with {
                Position = point(v.Position),
                Normal = normal(v.Normal),
            };
        }

        return mesh with {
            Vertices = vertices,
            TriangleIndices = mesh.TriangleIndices.ToArray(),
        };
    }
}
