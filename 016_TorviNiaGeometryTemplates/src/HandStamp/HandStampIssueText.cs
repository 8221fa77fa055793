/*
 * Turns geometry diagnostics and paper/obstacle relation results into issue records whose wording
 * is all assembled from phrase keys and positional arguments through HandStampParameterResolver,
 * with numbers formatted by its G, GI and R helpers. FromDiagnostic and FromRelation each switch
 * on an issue code to build the argument list (and sometimes a variant phrase key), create the
 * issue, then set extra fields with a with expression. The smaller public helpers compose reusable
 * fragments such as part names, material sentences, gap text and joint evidence, which the two
 * builders embed as arguments.
 */
using System.Globalization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>
/// 文稿組句：諸 diag 件轉之文。
/// </summary>
public static class HandStampIssueText
{
    public static string PartName(HandStampPart part)
    {
        ArgumentNullException.ThrowIfNull(part);
        // A part with a layer is named from that layer's key, with Step clamped to zero or above
        // (a Step of -1 becomes 0); a part without a layer is named as a joint built from the
        // names of each of its joint kinds at step 0, all sharing the part's Negative flag.
        return part.Layer is { } l
            ? HandStampParameterResolver.PartName(HandStampLayers.PartKey(l), Math.Max(0, part.Step), part.Negative)
            : HandStampParameterResolver.JointName(part.JointKinds.Select(j => HandStampParameterResolver.PartName(HandStampLayers.PartKey(j), 0, part.Negative)));
    }

    public static string MeshFaults(HandStampSolidResult solid)
    {
        ArgumentNullException.ThrowIfNull(solid);
        // Each known mesh fault code maps to its meshInvalid phrase key and every other code falls
        // back to meshInvalid.export; Distinct runs after translation with ordinal comparison, so
        // faults that yield the same text count once, in first-seen order.
        var phrases = solid.Faults.Select(f => HandStampParameterResolver.Phrase(f switch
        {
            "mesh.touch" => "meshInvalid.touch",
            "mesh.self" => "meshInvalid.self",
            "mesh.cross" => "meshInvalid.cross",
            "mesh.triangulate" => "meshInvalid.triangulate",
            "mesh.open" => "meshInvalid.open",
            "mesh.nonManifold" => "meshInvalid.nonManifold",
            "mesh.duplicate" => "meshInvalid.duplicate",
            "mesh.winding" => "meshInvalid.winding",
            "mesh.degenerate" => "meshInvalid.degenerate",
            "mesh.volume" => "meshInvalid.volume",
            _ => "meshInvalid.export",
        })).Distinct(StringComparer.Ordinal).ToList();
        // An empty fault list still produces the export phrase, so the result is never empty text.
        if (phrases.Count == 0) phrases.Add(HandStampParameterResolver.Phrase("meshInvalid.export"));
        // Up to three phrases are joined with a full-width semicolon; with more, only the first
        // three go into meshInvalid.more together with the total, e.g. five distinct phrases show
        // three and pass "5".
        return phrases.Count <= 3 ? string.Join("；", phrases) : HandStampParameterResolver.Phrase("meshInvalid.more", string.Join("；", phrases.Take(3)), phrases.Count.ToString(CultureInfo.InvariantCulture));
    }

    public static string PartNames(IEnumerable<HandStampPart> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        // Names are deduplicated by ordinal text, so parts resolving to the same name appear once,
        // in first-occurrence order.
        var names = parts.Select(PartName).Distinct(StringComparer.Ordinal).ToArray();
        // With no parts the body phrase stands in, so callers never embed an empty list.
        return names.Length == 0 ? HandStampParameterResolver.Phrase("part.body") : string.Join("、", names);
    }

    public static string PaperMaterial(HandStampPaperRelation pp)
    {
        ArgumentNullException.ThrowIfNull(pp);
        // Only a Known reference scope yields a material sentence; any other state returns an
        // empty string, which callers embed unchanged.
        if (pp.State != HandStampReferenceScope.Known) return "";
        var who = PartNames(pp.MaterialWho);
        // Separated with a measured gap names the lowest part (or the body when none) and the gap,
        // adding an error clause only when ErrorZ is positive, and uses the no-XY phrase when no
        // gap exists; Penetrating shows depth as the negated gap, so a gap of -0.4 is reported as
        // 0.4; every class not listed takes the touch phrase.
        return pp.Material switch
        {
            HandStampGapClass.Separated => pp.MaterialGap is double p ? HandStampParameterResolver.Phrase("paper.mat.sep", pp.MaterialLow is { } a ? PartName(a) : HandStampParameterResolver.Phrase("part.body"), HandStampParameterResolver.G(p), pp.ErrorZ > 0 ? HandStampParameterResolver.Phrase("use.why.err", HandStampParameterResolver.G(pp.ErrorZ)) : "") : HandStampParameterResolver.Phrase("paper.mat.sepNoXY"),
            HandStampGapClass.Penetrating => HandStampParameterResolver.Phrase("paper.mat.pen", who, pp.MaterialGap is double d ? HandStampParameterResolver.Phrase("paper.mat.penDepth", HandStampParameterResolver.G(-d)) : ""),
            HandStampGapClass.Unconfirmed => HandStampParameterResolver.Phrase("paper.mat.unconf", who),
            HandStampGapClass.PossibleTouch => HandStampParameterResolver.Phrase("paper.mat.possTouch", who),
            _ => HandStampParameterResolver.Phrase("paper.mat.touch", who),
        };
    }

    public static string GapText(HandStampPaperRelation pp)
    {
        ArgumentNullException.ThrowIfNull(pp);
        // The gap is always shown; the error amount and the GapLo–GapHi interval are added only
        // when ErrorZ is positive.
        return HandStampParameterResolver.Phrase("gap.text", HandStampParameterResolver.G(pp.Gap), pp.ErrorZ > 0 ? HandStampParameterResolver.Phrase("gap.err", HandStampParameterResolver.G(pp.ErrorZ), HandStampParameterResolver.GI(pp.GapLo, pp.GapHi)) : "");
    }

    public static string JointText(HandStampBoxRelation relation)
    {
        ArgumentNullException.ThrowIfNull(relation);
        // One joint.text sentence per evidence entry, joined by full-width semicolons, each
        // carrying the layer names, the material, center and occupied Z ranges, and the interval
        // text; no evidence gives an empty string.
        return string.Join("；", relation.Evidence.Select(e => HandStampParameterResolver.Phrase("joint.text",
            HandStampParameterResolver.JointLayers(e.Layers.Select(PartName)),
            HandStampParameterResolver.G(e.MaterialZ0),
            HandStampParameterResolver.G(e.MaterialZ1),
            HandStampParameterResolver.G(e.CenterZ0),
            HandStampParameterResolver.G(e.CenterZ1),
            HandStampParameterResolver.G(e.OccupyZ0),
            HandStampParameterResolver.G(e.OccupyZ1),
            CookieCutterIntervals.Text(e.Interval))));
    }

    public static string JointNames(HandStampBoxRelation relation)
    {
        ArgumentNullException.ThrowIfNull(relation);
        // Returns an empty string when there are no joint parts, which FromRelation checks by
        // length before adding joint clauses.
        return string.Join("、", relation.Joint.Select(PartName).Distinct(StringComparer.Ordinal));
    }

    // ---- diag 件 → 文稿件 ----
    public static HandStampIssue FromDiagnostic(HandStampDiagnostic d, HandStampSpec spec, HandStampModel model)
    {
        ArgumentNullException.ThrowIfNull(d);
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(model);
        // Any level other than Error or Warning is reported as info.
        string severity = d.Level switch { HandStampDiagnosticLevel.Error => "error", HandStampDiagnosticLevel.Warning => "warn", _ => "info" };
        // Stays null unless a case needs a variant phrase key; it is handed to Create together
        // with the code.
        string? phrase = null;
        IReadOnlyList<string> args;
        // Each case fills args in the positional order its phrase expects; absent optional values
        // take defaults such as a count of 1 or 2, an area of 0, or "—" for a missing name or
        // position.
        switch (d.Code)
        {
            case "outerSelfX": args = [(d.Count ?? 1).ToString(CultureInfo.InvariantCulture), AtX(2), AtY(2)]; break;
            case "outerMulti": args = [(d.Count ?? 2).ToString(CultureInfo.InvariantCulture)]; break;
            case "libMissing": args = [d.Subject ?? spec.Outer.LibraryKey]; break;
            // A source outside lib, svg and draw switches to the outerNone.src phrase; those three
            // keep the default wording.
            case "outerNone": if (spec.Outer.Source is not ("lib" or "svg" or "draw")) { phrase = "outerNone.src"; } args = []; break;
            case "outerOverlap":
                // The count clause appears only for more than one overlap; a count of 1 or none
                // leaves it empty.
                string count = d.Count is int overlapCount && overlapCount > 1 ? HandStampParameterResolver.Phrase("outerOverlap.count", overlapCount) : "";
                // The nested variant uses the inside phrase, whose arguments omit the overlap
                // area.
                if (d.Nested == true)
                {
                    phrase = "outerOverlap.inside";
                    args = [d.First ?? "—", d.Second ?? "—", count];
                }
                else
                {
                    args = [d.First ?? "—", d.Second ?? "—", Fmt(d.Area ?? 0, 2), count];
                }
                break;
            case "artOverlap": args = [Fmt(d.Area ?? 0, 3), Fmt(d.SumArea ?? 0, 3)]; break;
            // Only a Detail of "border" picks the border clause; any other detail, null included,
            // gives the no-border clause.
            case "contentOut": args = [Fmt(d.Area ?? 0, 3), AtX(1), AtY(1), HandStampParameterResolver.Phrase(d.Detail == "border" ? "contentOut.border" : "contentOut.noBorder")]; break;
            case "glyphMissing":
                int lineNo = d.Line ?? 1;
                // Each missing glyph is described by its scalar, code point text and a kind phrase
                // chosen by MissingKind; a null Glyphs list yields an empty description.
                var missing = string.Join("、", (d.Glyphs ?? []).Select(g => HandStampParameterResolver.Phrase("glyphMissing.item", g.Scalar, g.CodePointText, HandStampParameterResolver.Phrase("glyphMissing." + MissingKind(g.Kind)))));
                // Subject, when present, replaces the spec's text for the line; the line number
                // defaults to 1.
                args = [HandStampTemplateDefinition.LineName(lineNo), d.Subject ?? spec.Line(lineNo).Text, missing]; break;
            case "faceNone": args = [Fmt(ValueAt(0), 3)]; break;
            case "faceSplit": args = [(d.Count ?? 2).ToString(CultureInfo.InvariantCulture)]; break;
            case "areaNone": args = [Fmt(ValueAt(0), 3)]; break;
            case "borderCollapse": args = [Fmt(ValueAt(0), 3)]; break;
            case "holeThin": args = [Fmt(ValueAt(0), 2), Fmt(ValueAt(1), 2), Fmt(ValueAt(2), 2), Fmt(ValueAt(3), 2), Fmt(ValueAt(4), 2)]; break;
            case "textEmpty": args = [HandStampTemplateDefinition.LineName(d.Line ?? 1)]; break;
            case "lineThin":
                // The art item whose Id equals Subject supplies a display name; if none matches,
                // the raw Subject or "—" is shown instead.
                var item = spec.Art.Items.FirstOrDefault(i => i.Id == d.Subject);
                double lineWidth = ValueAt(0), lineSource = ValueAt(1);
                // A non-finite source value, including the NaN ValueAt returns when Values has
                // fewer than two entries, gives no note; a source differing from the width by more
                // than 1e-9 uses the user-override phrase with both values, otherwise the
                // source-only phrase.
                string note = !double.IsFinite(lineSource) ? "" : Math.Abs(lineSource - lineWidth) > 1e-9 ? HandStampParameterResolver.Phrase("lineThin.user", Fmt(lineSource, 3), Fmt(lineWidth, 3)) : HandStampParameterResolver.Phrase("lineThin.src", Fmt(lineSource, 3));
                // The fixed 0.6 is passed as an argument beside the measured width, the same
                // constant used by inkThin and inkNeck.
                args = [item is null ? d.Subject ?? "—" : HandStampParameterResolver.ItemName(item), Fmt(lineWidth, 3), Fmt(0.6, 3), note];
                break;
            case "inkThin": args = [AtX(1), AtY(1), Fmt(0.6, 3), Fmt(d.Area ?? 0, 3)]; break;
            case "inkIsland": args = [AtX(1), AtY(1), Fmt(d.Area ?? 0, 3)]; break;
            case "inkNeck": args = [AtX(1), AtY(1), Fmt(0.6, 3), Fmt(d.Area ?? 0, 3)]; break;
            // The onlyB detail adds a clause here and also sets OnlyBorder on the result below.
            case "contactMismatch": args = [Fmt(ValueAt(0), 3), Fmt(ValueAt(1), 3), Fmt(ValueAt(2), 3), d.Detail == "onlyB" ? HandStampParameterResolver.Phrase("contactMismatch.onlyB") : ""]; break;
            case "handleOff": args = [AtX(2), AtY(2), Fmt(ValueAt(0), 2)]; break;
            case "flangeEdge": args = [Fmt(ValueAt(0), 1), Fmt(ValueAt(1), 2), Fmt(ValueAt(2), 2)]; break;
            case "flangeOff": args = [AtX(2), AtY(2), Fmt(ValueAt(0), 2)]; break;
            case "flangeTall": args = [Fmt(ValueAt(0), 2), Fmt(ValueAt(1), 2), Fmt(ValueAt(2), 2), Fmt(ValueAt(3), 2)]; break;
            case "handleEdge": args = [Fmt(ValueAt(0), 1), Fmt(ValueAt(1), 2), Fmt(ValueAt(2), 2)]; break;
            case "threadFit": args = [Fmt(ValueAt(0), 4), Fmt(ValueAt(1), 4), Fmt(ValueAt(2), 4), Fmt(ValueAt(3), 2), Fmt(ValueAt(4), 2)]; break;
            case "bearingNarrow": args = [Fmt(ValueAt(0), 2), Fmt(ValueAt(1), 2), Fmt(ValueAt(2), 2), Fmt(ValueAt(3), 2)]; break;
            case "spike": args = [AtX(2), AtY(2), Fmt(d.Angle ?? 0, 1), Fmt(d.Length ?? 0, 3)]; break;
            default: args = []; break;
        }
        // Subject falls back to First when the diagnostic has no Subject; OnlyBorder is true only
        // for contactMismatch with the onlyB detail.
        return HandStampIssue.Create(d.Code, phrase, d.Field, args, severity) with
        {
            At = d.At,
            Subject = d.Subject ?? d.First,
            Area = d.Area,
            OnlyBorder = d.Code == "contactMismatch" && d.Detail == "onlyB",
        };

        // These local functions capture d and are callable from the switch above; a missing
        // position formats as "—".
        string AtX(int n) => d.At is { } p ? Fmt(p.X, n) : "—";
        string AtY(int n) => d.At is { } p ? Fmt(p.Y, n) : "—";
        // Returns NaN rather than throwing when Values is shorter than a case expects.
        double ValueAt(int i) => i < d.Values.Count ? d.Values[i] : double.NaN;
    }

    /// <summary>
    /// All diagnostic numbers go through R with the given number of decimals.
    /// </summary>
    internal static string Fmt(double v, int n) => HandStampParameterResolver.R(v, n);

    /// <summary>文験成敗搬送：關物、語要、參數與件條。</summary>
    public static HandStampIssue FromRelation(HandStampRelationIssue i, HandStampRelationResult rel, HandStampSpec spec)
    {
        ArgumentNullException.ThrowIfNull(i);
        ArgumentNullException.ThrowIfNull(rel);
        ArgumentNullException.ThrowIfNull(spec);
        var pp = rel.Paper;
        string ob = HandStampParameterResolver.Phrase("obj.ob");

        // Every relation issue gets the source issue's Target and Parts; no severity is passed
        // here, unlike FromDiagnostic.
        HandStampIssue Build(IReadOnlyList<string> args, string? phrase = null)
        {
            var full = HandStampIssue.Create(i.Code, phrase, i.Field, args) with
            {
                Target = i.Target,
                Parts = i.Parts,
            };
            return full;
        }

        switch (i.Code)
        {
            case "paperOff": return Build([]);
            case "paperUnk":
                // Only an InvalidValue reason picks the bad-value phrase; any other reason gives
                // the unknown phrase.
                return Build([HandStampParameterResolver.Phrase(pp.Why == HandStampUnknownWhy.InvalidValue ? "paper.why.bad" : "paper.why.unk")]);
            case "pressThrough":
            {
                string partNames = PartNames(pp.HitWho);
                // A penetrating contact reuses the full material sentence, which names its own
                // parts; any other class names the parts hit.
                string who = pp.Material == HandStampGapClass.Penetrating ? PaperMaterial(pp) : HandStampParameterResolver.Phrase("pressThrough.who", partNames);
                return Build([
                    who,
                    CookieCutterIntervals.Text(pp.Row?.Hit ?? []),
                    pp.Coverage is HandStampPaperCoverage.Partial or HandStampPaperCoverage.Edge ? HandStampParameterResolver.Phrase("pressThrough.offFace", partNames) : ""]) with
                {
                    FaceOver = pp.Coverage is HandStampPaperCoverage.Off or HandStampPaperCoverage.None,
                };
            }
            case "contactUnconf":
            // Both codes take the same material sentence and gap text.
            case "contactPoss": return Build([PaperMaterial(pp), GapText(pp)]);
            case "noContact": return Build([GapText(pp)]);
            case "notOnPaper": return Build([
                HandStampParameterResolver.R(rel.Position.AlignX, 2),
                HandStampParameterResolver.R(rel.Position.AlignY, 2),
                pp.Row is { Hit.Count: > 0 } ? "" : HandStampParameterResolver.Phrase("notOnPaper.mat", PaperMaterial(pp) + (pp.Material == HandStampGapClass.Touch ? HandStampParameterResolver.Phrase("notOnPaper.notInk") : "")),
                HandStampParameterResolver.G(pp.Gap)]);

            case "paperPartial":
                return Build([HandStampParameterResolver.R(pp.OverlapArea, 3), HandStampParameterResolver.R(pp.ContactArea, 3)]);
            case "edgeContact":
                return Build([]);
            case "contactNominal":
                return Build([HandStampParameterResolver.R(pp.InkArea, 3), HandStampParameterResolver.Phrase(spec.Face.IsNegative ? "contactNominal.neg" : "contactNominal.pos")]);
            case "pathHit":
            {
                // A missing or unknown row breaks out of the switch and ends at the empty Build
                // after it.
                var row = Row(rel, i.Target);
                if (row is not null)
                {
                    string jointNames = JointNames(row), interval = CookieCutterIntervals.Text(row.Hit);
                    string jointLine = row.Evidence.Count > 0 ? HandStampParameterResolver.Phrase("pathHit.jointBasis", JointText(row)) : "";
                    // The cover clause appears only when cover intervals exist, with the
                    // cover-empty suffix added when any of the three error components is positive.
                    string coverLine = row.Cover.Count > 0 ? HandStampParameterResolver.Phrase("pathHit.cover", PartNames(row.Used), row.Error is { } why && (why.Item1 > 0 || why.Item2 > 0 || why.Item3 > 0) ? HandStampParameterResolver.Phrase("pathHit.coverEmpty") : "") : "";
                    string possLine = row.Poss.Count > 0 ? HandStampParameterResolver.Phrase("pathHit.poss", CookieCutterIntervals.Text(row.Poss)) : "";
                    // ShortText is a condensed form carrying the same object, optional joint names
                    // and interval.
                    string shortText = HandStampParameterResolver.Phrase("pathHit.short", ob, jointNames.Length > 0 ? HandStampParameterResolver.Phrase("pathHit.shortJoint", jointNames) : "", interval);
                    return Build([
                    ob,
                    jointNames.Length > 0 ? HandStampParameterResolver.Phrase("pathHit.joint", jointNames) : "",
                    interval,
                    jointLine + coverLine,
                    possLine]) with
                    {
                        Subject = ob,
                        ShortText = shortText,
                    };
                }
                break;
            }
            case "pathPoss":
            {
                var row = Row(rel, i.Target);
                if (row is not null)
                {
                    // The three error components are joined by a slash at three decimals; with no
                    // error tuple the text is "0".
                    string why = row.Error is { } t3 ? string.Join("／", new[] { t3.Item1, t3.Item2, t3.Item3 }.Select(x => HandStampParameterResolver.R(x, 3))) : "0";
                    return Build([
                    ob,
                    why,
                    CookieCutterIntervals.Text(row.Poss)]) with
                    {
                        Subject = ob,
                    };
                }
                break;
            }
            case "pathPTouch":
            {
                var row = Row(rel, i.Target);
                if (row is not null)
                {
                    // Lists only the parts whose relation kind is a possible touch, with the
                    // PTouch intervals.
                    return Build([ob, PartNames(row.PartsAny(HandStampRelationKind.PTouch)), CookieCutterIntervals.Text(row.PTouch)]) with { Subject = ob };
                }
                break;
            }
            // Each invalid key is shown through its field label.
            case "pathInput": return Build([string.Join("、", rel.InvalidKeys.Select(HandStampTemplateDefinition.FieldLabel))]);
            case "refUnk": return Build([
                ob,
                HandStampParameterResolver.Phrase(spec.Obstacle.UnknownReason ?? "refUnk.unk")]) with
            {
                Subject = ob,
            };
            default: return Build([]);
        }
        // Reached only when a path case found no matching row.
        return Build([]);
    }

    /// <summary>
    /// Skips unknown rows and treats a null target as the obstacle, returning the first match's
    /// Relation or null.
    /// </summary>
    static HandStampBoxRelation? Row(HandStampRelationResult rel, HandStampRelationObject? target)
        => rel.Rows.FirstOrDefault(r => r.Target == (target ?? HandStampRelationObject.Obstacle) && !r.IsUnknown)?.Relation;

    /// <summary>
    /// "noref" keeps its key, "nofont" becomes unavailable, and every other kind is reported as
    /// missing.
    /// </summary>
    static string MissingKind(string kind) => kind switch { "noref" => "noref", "nofont" => "unavailable", _ => "missing" };
}
