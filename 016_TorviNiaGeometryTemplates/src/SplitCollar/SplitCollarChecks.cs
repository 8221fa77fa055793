/*
 * Turns a split-collar chain of derived dimensions into geometry check rows, fit classifications
 * and issues. Analytic runs staged geometry checks and returns early at the first failing stage.
 * StopsBeforeGeometry combines that result with the spec's own block flag. ShaftFit, HoleFit,
 * LengthFit, SupportDomain and the bearing evaluation produce fit records, which ShaftIssues and
 * FastenerIssues turn into issues. Every issue built here, apart from those copied from the spec,
 * passes through Released. Released looks the code and variant up in the release table, so each
 * such code needs a registered row or the lookup throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SplitCollar;

public static class SplitCollarChecks
{
    /// <summary>
    /// Labels for the three support-domain conditions. SupportDomain appends them to its violation
    /// list, and FastenerIssues joins them into the supportDomain message.
    /// </summary>
    public const string SupportShankInHole = "ds≤h";
    public const string SupportHoleUnderHead = "h＜dk";
    public const string SupportHoleUnderNut = "h＜s";

    /// <summary>
    /// Release table keyed by code plus variant. Only specSrc and holeFit use variants; every other
    /// code has one row under the empty variant. No code and variant pair repeats, so a first-match
    /// lookup is unambiguous. Lazy builds the array once, on first access.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<SplitCollarReleaseRule>> LazyRelease = new(() => new[]
    {
        new SplitCollarReleaseRule("specSrc", "known", SplitCollarReleaseKind.Info, false, false),
        new SplitCollarReleaseRule("specSrc", "unknown", SplitCollarReleaseKind.SourceHint, false, false),
        new SplitCollarReleaseRule("specDiff", "", SplitCollarReleaseKind.Hint, false, false),
        new SplitCollarReleaseRule("specPair", "", SplitCollarReleaseKind.Hint, false, false),
        new SplitCollarReleaseRule("specThread", "", SplitCollarReleaseKind.Info, false, true),
        new SplitCollarReleaseRule("holeFit", "pen", SplitCollarReleaseKind.Necessary, false, false),
        new SplitCollarReleaseRule("holeFit", "touch", SplitCollarReleaseKind.Hint, false, false),
        new SplitCollarReleaseRule("holeFit", "near", SplitCollarReleaseKind.Hint, false, false),
        new SplitCollarReleaseRule("holeFit", "sep", SplitCollarReleaseKind.Info, false, false),
        new SplitCollarReleaseRule("supportDomain", "", SplitCollarReleaseKind.Necessary, false, false),
        new SplitCollarReleaseRule("lenShort", "", SplitCollarReleaseKind.Necessary, false, false),
        new SplitCollarReleaseRule("lenOk", "", SplitCollarReleaseKind.Info, false, false),
        new SplitCollarReleaseRule("bearOk", "", SplitCollarReleaseKind.Info, false, false),
        new SplitCollarReleaseRule("bearNone", "", SplitCollarReleaseKind.Necessary, false, false),
        new SplitCollarReleaseRule("bearPartial", "", SplitCollarReleaseKind.Necessary, false, false),
        new SplitCollarReleaseRule("relPen", "", SplitCollarReleaseKind.Necessary, false, false),
        new SplitCollarReleaseRule("relUnres", "", SplitCollarReleaseKind.Necessary, true, false),
        new SplitCollarReleaseRule("relTouch", "", SplitCollarReleaseKind.Hint, false, false),
        new SplitCollarReleaseRule("relNear", "", SplitCollarReleaseKind.Hint, false, false),
        new SplitCollarReleaseRule("planNoShaft", "", SplitCollarReleaseKind.InstallOnly, false, false),
        new SplitCollarReleaseRule("fitNA", "", SplitCollarReleaseKind.DesignOnly, false, true),
        new SplitCollarReleaseRule("shaftSrc", "", SplitCollarReleaseKind.Necessary, true, false),
        new SplitCollarReleaseRule("shaftCov", "", SplitCollarReleaseKind.Coverage, true, false),
        new SplitCollarReleaseRule("fitInterf", "", SplitCollarReleaseKind.Necessary, false, false),
        new SplitCollarReleaseRule("fitZero", "", SplitCollarReleaseKind.Hint, false, false),
        new SplitCollarReleaseRule("fitNear", "", SplitCollarReleaseKind.Hint, false, false),
        new SplitCollarReleaseRule("fitClear", "", SplitCollarReleaseKind.Info, false, false),
        new SplitCollarReleaseRule("halfGap", "", SplitCollarReleaseKind.Info, false, false),
        new SplitCollarReleaseRule("clampScope", "", SplitCollarReleaseKind.Info, false, true),
        new SplitCollarReleaseRule("pathOff", "", SplitCollarReleaseKind.Off, false, true),
        new SplitCollarReleaseRule("pathHit", "", SplitCollarReleaseKind.Necessary, false, false),
        new SplitCollarReleaseRule("pathUnres", "", SplitCollarReleaseKind.Necessary, true, false),
        new SplitCollarReleaseRule("pathNear", "", SplitCollarReleaseKind.Hint, false, false),
        new SplitCollarReleaseRule("pathTouch", "", SplitCollarReleaseKind.Hint, false, false),
        new SplitCollarReleaseRule("pathCov", "", SplitCollarReleaseKind.Coverage, false, false),
        new SplitCollarReleaseRule("installOk", "", SplitCollarReleaseKind.Info, false, false),
    });

    /// <summary>
    /// Reading this property is what triggers the one-time construction of the table.
    /// </summary>
    public static IReadOnlyList<SplitCollarReleaseRule> Release => LazyRelease.Value;

    public static SplitCollarReleaseRule ReleaseOf(string code, string variant = "")
    {
        // Code must not be null. A null variant is treated as the empty string, so passing null
        // finds the same row as passing "".
        ArgumentNullException.ThrowIfNull(code);
        // Linear scan using ordinal string equality. An unregistered pair throws ArgumentException
        // against the code parameter. A misspelled code or variant therefore fails on first use
        // instead of yielding an untagged issue.
        return Release.FirstOrDefault(r => r.Code == code && r.Variant == (variant ?? ""))
               ?? throw new ArgumentException($"问题码「{code}」（{variant}）没有登记放行合同。", nameof(code));
    }

    /// <summary>
    /// Make supplies the level and text. The with-expression then overrides Gate, Required, Unknown
    /// and NotEvaluated, all read from the same rule for the given install flag. This lets one code
    /// be tagged differently in install and design runs.
    /// </summary>
    public static SplitCollarIssue Released(string code, string variant, string message, string? field, string layer, bool install)
    {
        var r = ReleaseOf(code, variant);
        return SplitCollarIssueCodes.Make(r.Level(install), code, message, field, layer) with
        {
            Gate = r.Gate(install),
            Required = r.Required(install),
            Unknown = r.Unknown(install),
            NotEvaluated = r.NotEvaluatedFor(install),
        };
    }

    /// <summary>
    /// Maps each spec structure issue through FromStructure into a new list and returns a read-only
    /// view. A spec with none yields an empty list.
    /// </summary>
    public static IReadOnlyList<SplitCollarIssue> StructureIssues(SplitCollarSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var issues = new List<SplitCollarIssue>();
        issues.AddRange(spec.StructureIssues.Select(SplitCollarIssueCodes.FromStructure));
        return issues.AsReadOnly();
    }

    /// <summary>
    /// Same copy as StructureIssues, but over the spec's field issues using FromField.
    /// </summary>
    public static IReadOnlyList<SplitCollarIssue> FieldIssues(SplitCollarSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var issues = new List<SplitCollarIssue>();
        issues.AddRange(spec.FieldIssues.Select(SplitCollarIssueCodes.FromField));
        return issues.AsReadOnly();
    }

    /// <summary>
    /// Stops when the spec is flagged as geometry-blocked, when the geometry result is not OK, or
    /// when it carries the hard flag. Every early return from Analytic reports not-OK, so a failure
    /// at any stage lands here.
    /// </summary>
    public static bool StopsBeforeGeometry(SplitCollarSpec spec, SplitCollarGeometryChecks geometry)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(geometry);
        return spec.GeometryBlocked || !geometry.GeometryOk || geometry.Hard;
    }

    /// <summary>
    /// Requires that no fastener key's field name (the second tuple item) has a field error. An
    /// empty key list gives true.
    /// </summary>
    public static bool FastenersValid(SplitCollarSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        return SplitCollarTemplateDefinition.FastKeys.All(k => !spec.FieldErrors.ContainsKey(k.Item2));
    }

    /// <summary>
    /// All three shaft input fields must be free of errors and the chain's shaft radius must be
    /// finite; NaN or infinity fails.
    /// </summary>
    public static bool ShaftValid(SplitCollarSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        return !spec.FieldErrors.ContainsKey("shaft.diameter")
               && !spec.FieldErrors.ContainsKey("shaft.length")
               && !spec.FieldErrors.ContainsKey("shaft.startZ")
               && double.IsFinite(spec.Chain.Shaft.Radius);
    }

    public static SplitCollarShaftFit ShaftFit(SplitCollarChain c)
    {
        ArgumentNullException.ThrowIfNull(c);
        var s = c.Shaft;
        // A disabled shaft yields class Off with NaN clearances and gap, zero overlap and no
        // coverage. The same off text fills both the coverage and reason slots.
        if (!s.On)
        {
            var off = SplitCollarGeometryText.T("sck.fit.off");
            return new SplitCollarShaftFit(SplitCollarRelationClass.Off, double.NaN, double.NaN, 0, null,
                double.NaN, off, off);
        }
        // The condition is negated as a whole, so NaN or infinite diameter, length or start all
        // land here, as do a zero or negative diameter or length. The Unres result keeps the
        // chain's clearances but sets overlap to NaN.
        if (!(double.IsFinite(s.Ds) && double.IsFinite(s.Length) && double.IsFinite(s.Z0)
              && s.Ds > 0 && s.Length > 0))
        {
            var unres = SplitCollarGeometryText.T("sck.fit.unres");
            return new SplitCollarShaftFit(SplitCollarRelationClass.Unres, c.ShaftDiameterClearance,
                c.ShaftRadialClearance, double.NaN, null, double.NaN, unres, unres);
        }
        var overlap = c.ShaftOverlap;
        var z1 = s.Z1;
        var w = c.W;
        // Any overlap above 1e-6 sets fullWidth, even a partial one. Without overlap, gapEnd is
        // the larger of the two end distances. Example: w=10, Z0=12, Z1=20 gives max(2, -20)=2,
        // coverage None. With Z0=-8, Z1=0 it gives max(-18, 0)=0, coverage TouchEnd.
        var fullWidth = overlap > 1e-06;
        var gapEnd = fullWidth ? 0.0 : Math.Max(s.Z0 - w, -z1);
        var touchEnd = !fullWidth && Math.Abs(gapEnd) <= 1e-06;
        // Full is tested first and accepts overlap within 1e-6 of w. With w=10, an overlap of
        // 9.9999995 is Full and 6 is Partial.
        var cov = overlap >= w - 1e-06 ? SplitCollarShaftCoverage.Full
            : fullWidth ? SplitCollarShaftCoverage.Partial
            : touchEnd ? SplitCollarShaftCoverage.TouchEnd : SplitCollarShaftCoverage.None;
        string coverageText =
            cov == SplitCollarShaftCoverage.Full ? SplitCollarGeometryText.T("sck.cov.full", SplitCollarGeometryText.Fmt(s.Z0, 3), SplitCollarGeometryText.Fmt(z1, 3), SplitCollarGeometryText.Fmt(w, 3)) :
            cov == SplitCollarShaftCoverage.Partial ? SplitCollarGeometryText.T("sck.cov.partial", SplitCollarGeometryText.Fmt(overlap, 4), SplitCollarGeometryText.Fmt(w, 3)) :
            cov == SplitCollarShaftCoverage.TouchEnd ? SplitCollarGeometryText.T("sck.cov.touchEnd") :
            SplitCollarGeometryText.T("sck.cov.none", SplitCollarGeometryText.Fmt(gapEnd, 4));

        // Both clearances come from the chain. Only the radial clearance is classified, and it is
        // passed to Classify twice.
        var dDia = c.ShaftDiameterClearance;
        var dRad = c.ShaftRadialClearance;
        // With no overlap the class is forced to Unres whatever the clearances, and the noOverlap
        // reason is chosen.
        var cls = !fullWidth ? SplitCollarRelationClass.Unres : SplitCollarConvex.Classify(dRad, dRad);
        // Any class other than the four listed, including Unres from Classify, falls back to the
        // unres reason.
        var reasonKey = !fullWidth ? "sck.fit.why.noOverlap" : cls switch
        {
            SplitCollarRelationClass.Sep => "sck.fit.why.sep",
            SplitCollarRelationClass.Near => "sck.fit.why.near",
            SplitCollarRelationClass.Touch => "sck.fit.why.touch",
            SplitCollarRelationClass.Pen => "sck.fit.why.pen",
            _ => "sck.fit.why.unres",
        };
        // The reason text receives the coverage text, the diameter and radial clearances to four
        // places, and the constant 0.05 formatted through Js.
        var reason = SplitCollarGeometryText.T(reasonKey, coverageText,
            SplitCollarGeometryText.Fmt(dDia, 4), SplitCollarGeometryText.Fmt(dRad, 4),
            SplitCollarGeometryText.Js(0.05));
        return new SplitCollarShaftFit(cls, dDia, dRad, overlap, cov, gapEnd, coverageText, reason);
    }

    public static SplitCollarHoleFit HoleFit(SplitCollarChain c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // Radial clearance is half the diameter difference: hole 9 and shank 8 give 0.5, and a
        // shank wider than the hole gives a negative value.
        var dRad = (c.HoleDiameter - c.ShankDiameter) / 2.0;
        // The reason key comes from a direct diameter comparison with 1e-6 tolerance, separately
        // from the class Classify returns. The text and the class therefore follow two independent
        // rules.
        var reasonKey = c.ShankDiameter < c.HoleDiameter - 1e-06 ? "sck.hole.why"
            : Math.Abs(c.ShankDiameter - c.HoleDiameter) <= 1e-06 ? "sck.hole.why.touch"
            : "sck.hole.why.pen";
        return new SplitCollarHoleFit(dRad, SplitCollarConvex.Classify(dRad, dRad),
            SplitCollarGeometryText.T(reasonKey, SplitCollarGeometryText.Fmt(dRad, 4)));
    }

    public static SplitCollarLengthFit LengthFit(SplitCollarChain c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // m is the chain's shank protrusion. Any value at or above -1e-6 counts as full length.
        var m = c.ShankProtrusion;
        // span is the under-head length minus twice Q. Engagement is the nut thickness capped at
        // span and floored at zero. Example: length 30 and Q 6 give span 18, so a nut of 7 engages
        // 7; a span of -2 engages 0.
        var span = c.UnderHeadLength - 2.0 * c.Q;
        var wrenchEngage = Math.Max(0, Math.Min(c.NutThickness, span));
        var full = m >= -1e-06;
        var touch = Math.Abs(m) <= 1e-06;
        // Flush when |m| ≤ 1e-6, otherwise the cover message shows m. The short message shows
        // span, nut thickness, and the shortfall -m as a positive number.
        var why = full
            ? (touch ? SplitCollarGeometryText.T("sck.len.flush") : SplitCollarGeometryText.T("sck.len.cover", SplitCollarGeometryText.Fmt(m, 4)))
            : SplitCollarGeometryText.T("sck.len.short", SplitCollarGeometryText.Fmt(span, 4), SplitCollarGeometryText.Fmt(c.NutThickness, 3), SplitCollarGeometryText.Fmt(-m, 4));
        return new SplitCollarLengthFit(m, wrenchEngage, full, touch, why);
    }

    public static SplitCollarSupportDomain SupportDomain(SplitCollarChain c)
    {
        ArgumentNullException.ThrowIfNull(c);
        var violations = new List<string>();
        // Each condition is written as a negation, so a NaN dimension also counts as a violation.
        // The shank may exceed the hole by up to 1e-9. The hole must be smaller than the head
        // diameter and the nut across-flats by more than 1e-9.
        if (!(c.ShankDiameter <= c.HoleDiameter + 1e-09)) violations.Add(SupportShankInHole);
        if (!(c.HoleDiameter < c.HeadDiameter - 1e-09)) violations.Add(SupportHoleUnderHead);
        if (!(c.HoleDiameter < c.NutAcrossFlats - 1e-09)) violations.Add(SupportHoleUnderNut);
        return new SplitCollarSupportDomain(violations);
    }

    public static SplitCollarFastenerChecks Fasteners(SplitCollarChain c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // Runs the four fastener evaluations against the same chain and bundles them for
        // FastenerIssues.
        return new SplitCollarFastenerChecks(HoleFit(c), SupportDomain(c), LengthFit(c), SplitCollarBearing.EvaluateAll(c));
    }

    /// <summary>
    /// Always emits specSrc, in one of its two variants, and always ends with specThread. specDiff
    /// and specPair sit between them only when they apply. All of these use layer F and no field.
    /// </summary>
    public static IReadOnlyList<SplitCollarIssue> SpecIssues(SplitCollarSpecState state, bool install)
    {
        ArgumentNullException.ThrowIfNull(state);
        var issues = new List<SplitCollarIssue>();
        if (!state.Known)
            issues.Add(Released("specSrc", "unknown", SplitCollarGeometryText.T("sci.specSrc.unknown"), null, "F", install));
        else
            issues.Add(Released("specSrc", "known",
                SplitCollarGeometryText.T(state.Demo ? "sci.specSrc.demo" : "sci.specSrc.known", state.Name), null, "F", install));
        if (state.Differs)
            issues.Add(Released("specDiff", "", SplitCollarGeometryText.T("sci.specDiff", string.Join("、", state.Diff)), null, "F", install));
        if (!state.PairOk)
            issues.Add(Released("specPair", "", SplitCollarGeometryText.T("sci.specPair"), null, "F", install));
        var threadText = state.ThreadMissing
            ? SplitCollarGeometryText.T("sci.specThread.none")
            : SplitCollarGeometryText.T("sci.specThread.snap", state.Thread);
        issues.Add(Released("specThread", "", threadText, null, "F", install));
        return issues;
    }

    public static IReadOnlyList<SplitCollarIssue> FastenerIssues(SplitCollarChain c, SplitCollarFastenerChecks f)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(f);
        // The install flag comes from the chain's install target and controls every Released call
        // below.
        var install = c.InstallTarget;
        var issues = new List<SplitCollarIssue>();
        var hole = f.Hole;
        // Emits exactly one hole issue. Touch, Near and Pen map to their own variants. Sep and any
        // other class fall to the sep variant, which uses HoleFit's reason text as the whole
        // message.
        issues.Add(hole.Class switch
        {
            SplitCollarRelationClass.Touch => Released("holeFit", "touch", SplitCollarGeometryText.T("sci.holeFit.touch", SplitCollarGeometryText.Fmt(c.HoleDiameter, 3)), "fastener.clearanceDiameter", "F", install),
            SplitCollarRelationClass.Near => Released("holeFit", "near", SplitCollarGeometryText.T("sci.holeFit.near", hole.Why), "fastener.clearanceDiameter", "F", install),
            SplitCollarRelationClass.Pen => Released("holeFit", "pen", SplitCollarGeometryText.T("sci.holeFit.pen", SplitCollarGeometryText.Fmt(c.ShankDiameter, 3), SplitCollarGeometryText.Fmt(c.HoleDiameter, 3), hole.Why), "fastener.clearanceDiameter", "F", install),
            _ => Released("holeFit", "sep", hole.Why, "fastener.clearanceDiameter", "F", install),
        });
        // A support-domain violation is reported against the clearance-diameter field.
        if (!f.Support.Ok)
            issues.Add(Released("supportDomain", "",
                SplitCollarGeometryText.T("sci.supportDomain", string.Join("、", f.Support.Violations)),
                "fastener.clearanceDiameter", "F", install));
        // Emits exactly one length issue: lenOk, with the clamp span and the length reason, or
        // lenShort carrying the length reason alone.
        issues.Add(f.Length.Full
            ? Released("lenOk", "", SplitCollarGeometryText.T("sci.lenOk", SplitCollarGeometryText.Fmt(c.ClampSpan, 4), f.Length.Why), "fastener.underHeadLength", "F", install)
            : Released("lenShort", "", f.Length.Why, "fastener.underHeadLength", "F", install));
        // Each bearing result adds two issues, head then nut. Side > 0 is +X; zero or negative is
        // −X.
        foreach (var r in f.Bearing)
        {
            var side = r.Side > 0 ? "+X" : "−X";
            issues.Add(Bearing(side, r.Head, "head", "fastener.headDiameter", install));
            issues.Add(Bearing(side, r.Nut, "nut", "fastener.nutAcrossFlats", install));
        }
        return issues;
    }

    public static IReadOnlyList<SplitCollarIssue> ShaftIssues(SplitCollarChain c, SplitCollarShaftFit? fit)
    {
        ArgumentNullException.ThrowIfNull(c);
        var install = c.InstallTarget;
        var issues = new List<SplitCollarIssue>();
        // With the shaft disabled, install runs emit planNoShaft and design runs emit fitNA.
        // Nothing else is checked.
        if (!c.Shaft.On)
        {
            issues.Add(install
                ? Released("planNoShaft", "", SplitCollarGeometryText.T("sci.planNoShaft"), "shaft.enabled", "F", install)
                : Released("fitNA", "", SplitCollarGeometryText.T("sci.fitNA"), "shaft.enabled", "F", install));
            return issues;
        }
        // Without a fit record only the enabled-shaft path is left, so the list returns empty.
        if (fit == null) return issues;
        if (!SplitCollarTemplateDefinition.SourceKnown(c.Shaft.Source))
            issues.Add(Released("shaftSrc", "", SplitCollarGeometryText.T("sci.shaftSrc"), "shaft.diameter", "F", install));
        // A coverage issue is added whenever there is no overlap; its wording differs between
        // install and design runs.
        if (!fit.FullWidth)
        {
            var shaftCov = install ? SplitCollarGeometryText.T("sci.shaftCov.install", fit.CoverageText)
                : SplitCollarGeometryText.T("sci.shaftCov.design", fit.CoverageText);
            issues.Add(Released("shaftCov", "", shaftCov, "shaft.startZ", "F", install));
        }
        // Only evaluated fits produce a class issue, and classes outside the four cases add none.
        // fitClear is the only class issue attached to no field.
        if (fit.Evaluated)
        {
            var basic = SplitCollarGeometryText.T("sci.fit.base", fit.Why);
            switch (fit.Class)
            {
                case SplitCollarRelationClass.Pen:
                    issues.Add(Released("fitInterf", "", SplitCollarGeometryText.T("sci.fitInterf", basic), "bore.diameterDelta", "F", install));
                    break;
                case SplitCollarRelationClass.Touch:
                    issues.Add(Released("fitZero", "", basic, "bore.diameterDelta", "F", install));
                    break;
                case SplitCollarRelationClass.Near:
                    issues.Add(Released("fitNear", "", SplitCollarGeometryText.T("sci.fitNear", basic), "bore.diameterDelta", "F", install));
                    break;
                case SplitCollarRelationClass.Sep:
                    issues.Add(Released("fitClear", "", SplitCollarGeometryText.T("sci.fitClear", basic), null, "F", install));
                    break;
            }
        }
        return issues;
    }

    public static IReadOnlyList<SplitCollarIssue> ScopeIssues(SplitCollarChain c)
    {
        ArgumentNullException.ThrowIfNull(c);
        var install = c.InstallTarget;
        var issues = new List<SplitCollarIssue>();
        // The half-gap signal may be null. When present it is released under its own code, field
        // and layer, so that code must appear in the release table. clampScope is always added
        // last.
        var halfGap = SplitCollarPath.HalfGapSignal(c);
        if (halfGap != null) issues.Add(Released(halfGap.Code, "", halfGap.Message, halfGap.Field, halfGap.Layer, install));
        issues.Add(Released("clampScope", "", SplitCollarGeometryText.T("sci.clampScope"), null, "F", install));
        return issues;
    }

    private static SplitCollarIssue Bearing(string side, SplitCollarBearingPart p, string part, string field, bool inst)
    {
        var over = string.Join("、", p.Over);
        // Full is checked before InFace. A full seat gives bearOk, a seat in the face gives
        // bearNone, and anything else gives bearPartial.
        if (p.Full)
        {
            // The head message includes the pi factor next to the area; the nut message reports
            // only the area.
            var msg = part == "head"
                ? SplitCollarGeometryText.T("sci.bearOk.head", side, SplitCollarGeometryText.Fmt(p.Area, 4), SplitCollarGeometryText.Fmt(p.PiFactor, 4))
                : SplitCollarGeometryText.T("sci.bearOk.nut", side, SplitCollarGeometryText.Fmt(p.Area, 4));
            return Released("bearOk", "", msg, field, "F", inst);
        }
        if (p.InFace)
        {
            // Non-full issues record which part they belong to, and their text key is suffixed
            // with that part name.
            return Released("bearNone", "", SplitCollarGeometryText.T("sci.bearNone." + part, side, p.Why), field, "F", inst) with { Part = part };
        }
        // The partial message lists the overhanging items joined with an ideographic comma,
        // followed by the area.
        return Released("bearPartial", "", SplitCollarGeometryText.T("sci.bearPartial." + part, side, over, SplitCollarGeometryText.Fmt(p.Area, 4)), field, "F", inst) with { Part = part };
    }

    /// <summary>
    /// A new array is built on each access. A field error on any of these keys makes Analytic skip
    /// every geometry row.
    /// </summary>
    public static IReadOnlyList<string> GeometryKeys => new[]
    {
        "bore.nominalDiameter", "bore.diameterDelta", "body.outerDiameter",
        "body.width", "split.freeGap",
        "lug.rootInset", "lug.outerExtension",
        "lug.seatHalfSpan", "fastener.radialOffset",
        "fastener.clearanceDiameter",
    };

    public static SplitCollarGeometryChecks Analytic(SplitCollarSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // A foreign spec returns no rows with both flags false. Otherwise the chain is checked
        // against the ordinal set of field-error keys.
        if (IsForeign(spec)) return new SplitCollarGeometryChecks(Array.Empty<SplitCollarCheckRow>(), false, false);
        return Analytic(spec.Chain, spec.FieldErrors.Keys.ToHashSet(StringComparer.Ordinal));
    }

    public static bool IsForeign(SplitCollarSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Foreign only when a tpl value exists and resolves to something other than "E03"; a spec
        // without tpl is not foreign.
        return spec.Values.ContainsKey("tpl") && SplitCollarParameterResolver.T(spec.Values, "tpl") != "E03";
    }

    public static SplitCollarGeometryChecks Analytic(SplitCollarChain c, IReadOnlySet<string> invalidKeys)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(invalidKeys);
        // This is the only return whose third flag is true. It carries no rows, since the
        // dimensions they would read have invalid inputs.
        if (GeometryKeys.Any(invalidKeys.Contains))
            return new SplitCollarGeometryChecks(Array.Empty<SplitCollarCheckRow>(), false, true);

        var rows = new List<SplitCollarCheckRow>();
        var rb = c.BoreRadius;
        var ro = c.OuterRadius;
        var hg = c.HalfGap;

        // Stage one requires a positive Dh. On failure its row is hard and analysis stops with
        // that single row.
        var dhOk = c.Dh > 0;
        rows.Add(Row("g.dh", dhOk, "dhNonPos", dhOk ? SplitCollarGeometryText.T("sck.dh.ok", SplitCollarGeometryText.Fmt(c.Dh, 4)) : SplitCollarGeometryText.T("sck.dh.fail", SplitCollarGeometryText.Fmt(c.Dh, 4)), "bore.diameterDelta", c.Dh, 0, hard: !dhOk));
        if (!dhOk) return new SplitCollarGeometryChecks(rows, false, false);

        // Stage two runs four checks and adds every row before deciding, so all failing rows are
        // reported together. Outer radius must exceed bore radius, the gap must stay below Dh, Q
        // must lie strictly between the half gap and the outer radius, and X0 must sit outside the
        // bore. Each check uses a 1e-6 margin.
        var wallOk = ro > rb + 1e-06;
        rows.Add(Row("g.wall0", wallOk, "noWall", wallOk ? SplitCollarGeometryText.T("sck.wall0.ok") : SplitCollarGeometryText.T("sck.wall0.fail", SplitCollarGeometryText.Fmt(c.D, 3), SplitCollarGeometryText.Fmt(c.Dh, 3)), "body.outerDiameter", c.TRing, 0, hard: !wallOk));
        var gapBoreOk = c.Gap < c.Dh - 1e-06;
        rows.Add(Row("g.gapBore", gapBoreOk, "gapBore", gapBoreOk ? SplitCollarGeometryText.T("sck.gapBore.ok", SplitCollarGeometryText.Fmt(c.Gap, 3)) : SplitCollarGeometryText.T("sck.gapBore.fail", SplitCollarGeometryText.Fmt(c.Gap, 3), SplitCollarGeometryText.Fmt(c.Dh, 3)), "split.freeGap", c.Gap, c.Dh, hard: !gapBoreOk));
        var qOk = c.Q > hg + 1e-06 && c.Q < ro - 1e-06;
        rows.Add(Row("g.q", qOk, "qRange", qOk ? SplitCollarGeometryText.T("sck.q.ok") : SplitCollarGeometryText.T("sck.q.fail", SplitCollarGeometryText.Fmt(c.Q, 3), SplitCollarGeometryText.Fmt(hg, 3), SplitCollarGeometryText.Fmt(ro, 3)), "lug.seatHalfSpan", c.Q, ro, hard: !qOk));
        var lugInOk = c.X0 > rb + 1e-06;
        rows.Add(Row("g.lugIn", lugInOk, "lugInBore", lugInOk ? SplitCollarGeometryText.T("sck.lugIn.ok", SplitCollarGeometryText.Fmt(c.X0, 4)) : SplitCollarGeometryText.T("sck.lugIn.fail", SplitCollarGeometryText.Fmt(c.X0, 4), SplitCollarGeometryText.Fmt(rb, 4)), "lug.rootInset", c.X0, rb, hard: !lugInOk));

        if (!(wallOk && gapBoreOk && qOk && lugInOk))
            return new SplitCollarGeometryChecks(rows, false, false);

        // rootGap is the half-chord of the outer circle at X0: ro=20 and X0=16 give 12. Max keeps
        // the root real when X0 exceeds ro, giving 0, which counts as detached. The lug is
        // attached only when rootGap exceeds the half gap by more than 1e-6.
        var rootGap = Math.Sqrt(Math.Max(0.0, ro * ro - c.X0 * c.X0));
        var rootDetached = !(rootGap > hg + 1e-06);
        rows.Add(Row("g.rootConn", !rootDetached, "lugDetached", rootDetached ? SplitCollarGeometryText.T("sck.rootConn.fail", SplitCollarGeometryText.Fmt(c.X0, 4), SplitCollarGeometryText.Fmt(rootGap, 4)) : SplitCollarGeometryText.T("sck.rootConn.ok"), "lug.rootInset", rootGap, hg, hard: rootDetached));
        if (rootDetached) return new SplitCollarGeometryChecks(rows, false, false);

        // Stage four rows are never hard. Their failures mark rows Fail, but the result still
        // reports OK.
        var hbOk = c.HoleBridge > 1e-06;
        rows.Add(Row("g.hb", hbOk, "holeInRing", hbOk ? SplitCollarGeometryText.T("sck.hb.ok", SplitCollarGeometryText.Fmt(c.HoleBridge, 4)) : SplitCollarGeometryText.T("sck.hb.fail", SplitCollarGeometryText.Fmt(c.HoleBridge, 4)), "fastener.radialOffset", c.HoleBridge, 1e-06, false));
        // Minimum thicknesses are 1.2 for ring, root, end, inner and z, and 2.0 for the ear; each
        // is tested through MeetsThreshold.
        rows.Add(Material("g.ring", "ring", c.TRing, "ringThin", "body.outerDiameter", 1.2));
        rows.Add(Material("g.root", "root", c.TRoot, "rootThin", "lug.rootInset", 1.2));
        rows.Add(Material("g.end", "end", c.TEnd, "endThin", "lug.outerExtension", 1.2));
        rows.Add(Material("g.inner", "inner", c.TInner, "innerThin", "fastener.radialOffset", 1.2));
        rows.Add(Material("g.z", "z", c.TZ, "zThin", "body.width", 1.2));
        rows.Add(Material("g.ear", "ear", c.TEar, "earThin", "lug.seatHalfSpan", 2.0));

        return new SplitCollarGeometryChecks(rows, true, false);
    }

    /// <summary>
    /// Lets a value fall just short of the limit, by up to 1e-9: 1.2 minus 1e-9 still passes.
    /// </summary>
    public static bool MeetsThreshold(double value, double limit) => value >= limit - 1e-09;

    private static SplitCollarCheckRow Material(string id, string key, double v, string code, string field, double lim)
    {
        var ok = MeetsThreshold(v, lim);
        // Text keys are built from key, such as sck.ring.ok or sck.ring.fail. The fail text also
        // names the field's label.
        var msg = ok ? SplitCollarGeometryText.T($"sck.{key}.ok", SplitCollarGeometryText.Fmt(v, 4), SplitCollarGeometryText.Fmt(lim, 2))
            : SplitCollarGeometryText.T($"sck.{key}.fail", SplitCollarGeometryText.Fmt(v, 4), SplitCollarGeometryText.Fmt(lim, 2), SplitCollarTemplateDefinition.FieldLabel(field));
        return Row(id, ok, code, msg, field, v, lim);
    }

    /// <summary>
    /// A passing row gets "Ok" appended to its code, so noWall becomes noWallOk. Hard defaults to
    /// false.
    /// </summary>
    private static SplitCollarCheckRow Row(string id, bool ok, string code, string message, string field, double value, double limit, bool hard = false) =>
        new()
        {
            Id = id,
            State = ok ? SplitCollarCheckState.Ok : SplitCollarCheckState.Fail,
            Code = ok ? code + "Ok" : code,
            Message = message,
            Field = field,
            Hard = hard,
            Value = value,
            Limit = limit,
        };

    /// <summary>
    /// Shorthand that forwards to SplitCollarGeometryText.Fmt with the same digit count.
    /// </summary>
    private static string F(double v, int digits) => SplitCollarGeometryText.Fmt(v, digits);
}
