/*
 * Turns template parameter values into tube, fit and body profiles for a cap (which fits over the
 * tube's outer profile) or a plug (which fits into its inner profile), writes them onto the
 * TubeCapModel and reports problems through the Collector. The steps depend on one another through
 * the model: BuildTube sets m.Tube, which BuildFit and CheckFit read; BuildFit sets m.Fit, which
 * later steps dereference with `!`; BuildStructure sets Outer, Void, Plate and SeatPlate, which
 * CheckJoin and CheckSeat read. So BuildTube must run before BuildFit, and BuildFit must succeed
 * before BuildStructure. In every Clearance call here, the first argument is the inner shape, and
 * a negative result means the two shapes overlap.
 */
namespace TorviNia.Core.Templates;

public static partial class TubeCapParameterResolver
{
  public static TubeCapClearance? FitClearance(TubeCapModel m, TubeCapProfile profile)
  {
    // Returns null, not a clearance, when the tube is switched off, no profile is given, or the
    // contact side of the tube is not known.
    ArgumentNullException.ThrowIfNull(m);
    if (!m.Tube.Use || profile == null) return null;
    // A cap touches the tube's outer profile and a plug touches its inner one. The argument order
    // below keeps the inner shape first in both cases.
    var contact = m.Cap ? m.Tube.Out : m.Tube.In;
    if (contact == null) return null;
    return m.Cap ? TubeCapGeometry2D.Clearance(contact, profile) : TubeCapGeometry2D.Clearance(profile, contact);
  }

  private static void BuildTube(
      IReadOnlyDictionary<string, TemplateParameterValue> values,
      TubeCapModel m,
      Collector w)
  {
    // V reads a numeric parameter, which shortens the many lookups below.
    double V(string i) => N(values, i);
    var use = B(values, "t.use");
    var tube = new TubeCapTube
    {
      Use = use,
      Source = E(values, "t.src")
    };
    // The tube profiles are built and stored even when "t.use" is false, so geometry stays
    // available. Only the issue reports further down depend on use.
    m.Tube = tube;
    if (m.Squared)
    {
      if (Known(values, "t.A") &&
          Known(values, "t.RA"))
      {
        // A rounded square cannot have a corner radius above half its side. For example, A = 20
        // and RA = 10.5 gives 10.5 > 10 + Eps, so OutError is set and no outer profile is stored.
        if (V("t.RA") > V("t.A") / 2 + Eps)
        {
          tube.OutError = true;
        }
        else
        {
          tube.Out = TubeCapProfile.Rounded(V("t.A") / 2, V("t.RA"));
        }
      }
      else if (Known(values, "t.A") ||
               Known(values, "t.RA"))
      {
        // Only one of the pair is entered, so the profile cannot be built and is marked as
        // partial.
        tube.PartOut = true;
      }

      if (Known(values, "t.a") &&
          Known(values, "t.ra"))
      {
        if (V("t.ra") > V("t.a") / 2 + Eps)
        {
          tube.InError = true;
        }
        else
        {
          tube.In = TubeCapProfile.Rounded(V("t.a") / 2, V("t.ra"));
        }
      }
      else if (Known(values, "t.a") ||
               Known(values, "t.ra"))
      {
        tube.PartIn = true;
      }
    }
    else
    {
      // Round tubes are entered as diameters and halved into radii.
      if (Known(values, "t.D"))
        tube.Out = TubeCapProfile.Circle(V("t.D") / 2);
      if (Known(values, "t.d"))
        tube.In = TubeCapProfile.Circle(V("t.d") / 2);
    }

    // The wall is measured only when both profiles exist, so Wall stays unset if either side is
    // missing or in error.
    if (tube is { Out: not null, In: not null })
      tube.Wall = TubeCapGeometry2D.Clearance(tube.In, tube.Out);
    if (!use) return;
    var src = Phrase(SourceKey(tube.Source));
    if (tube.OutError)
      w.Error("C-TCAP-TUBE-CORNER", Phrase("C-TCAP-TUBE-CORNER", R(V("t.RA"), 2), R(V("t.A") / 2, 2)), "t.RA",
          new TubeCapIssueContext(new List<string> { "t.A" }, null, null, "fit", "tube"));
    if (tube.InError)
      w.Error("C-TCAP-TUBE-CORNER", Phrase("C-TCAP-TUBE-CORNER.2", R(V("t.ra"), 2), R(V("t.a") / 2, 2)), "t.ra",
          new TubeCapIssueContext(new List<string> { "t.a" }, null, null, "fit", "tube"));
    var wall = tube.Wall;
    // A wall at or below 0.0005 means the inner profile touches or crosses the outer one. A
    // negative value is reported with its overlap depth, and a value near zero as plain contact.
    if (wall != null && wall.Value <= 0.0005)
    {
      m.Conflicts.Add(new TubeCapConflict("tube"));
      // The inner-size key takes the blame, and the outer keys are listed as related.
      var single = m.Squared ? "t.a" : "t.d";
      var group = m.Squared ? new List<string> { "t.ra", "t.A", "t.RA" } : new List<string> { "t.D" };
      if (wall.Value < 0)
        w.Error("C-TCAP-TUBE-WALL",
            Phrase("C-TCAP-TUBE-WALL", tube.In.Text(), Phrase(AtKey(wall.At)), tube.Out.Text(), R(-wall.Value, 3), src),
            single, new TubeCapIssueContext(group, null, null, "fit", "tube"));
      else
        w.Error("C-TCAP-TUBE-WALL", Phrase("C-TCAP-TUBE-WALL.2", tube.In.Text(), tube.Out.Text(), src),
            single, new TubeCapIssueContext(group, null, null, "fit", "tube"));
    }

    // If both sides are partial, only the outer side is named, because PartOut is tested first.
    if (m.Squared && (tube.PartOut || tube.PartIn))
      w.Info("N-TCAP-TUBE-PART",
          Phrase("N-TCAP-TUBE-PART", Phrase(tube.PartOut ? "side.out" : "side.in")),
          tube.PartOut ? "t.RA" : "t.ra", "fit");
  }

  private static bool BuildFit(
      IReadOnlyDictionary<string, TemplateParameterValue> values,
      TubeCapModel m,
      Collector w)
  {
    var tube = m.Tube;
    var source = m.Cap ? tube.Out : tube.In;
    var mating = Phrase(m.Cap ? "part.cavity" : "part.insert");
    // On the "der" basis, the fit profile is derived from the tube contact profile and the
    // clearance "k.c". Any other basis takes the fit from the style's own keys.
    if (m.FitBasis == "der")
    {
      if (!tube.Use)
      {
        w.Error("C-TCAP-DERIVE-NEED-TUBE", Phrase("C-TCAP-DERIVE-NEED-TUBE", mating), "k.c",
            new TubeCapIssueContext(null, "deriveNeedTube", null, "shape", "main"));
        return false;
      }

      if (source == null)
      {
        // Tells whether the contact profile is missing because its corner radius was too large, or
        // because it was not entered.
        var badge = m.Cap ? tube.OutError : tube.InError;
        w.Error("C-TCAP-DERIVE-NEED-TUBE",
            Phrase("C-TCAP-DERIVE-NEED-TUBE.2",
                Labels(TubeCapTemplateDefinition.MatingKeys(m.Style)),
                Phrase(m.Cap ? "tube.out" : "tube.in"),
                Phrase(badge ? "why.unrepresentable" : "why.unentered")),
            TubeCapTemplateDefinition.MatingKeys(m.Style)[0],
            new TubeCapIssueContext(null, "deriveNeedTube", null, "fit", "tube"));
        return false;
      }

      var c = N(values, "k.c");
      m.C = c;
      // A cap grows outward by c and a plug shrinks inward by c. A null result means the offset
      // collapsed the profile.
      var fit = source.Offset(m.Cap ? c : -c);
      m.FitSource = Phrase(m.Cap ? "src.fitCap" : "src.fitPlug",
          source.Text(), Phrase(SourceKey(tube.Source)), R(c, 3));
      if (fit == null)
      {
        w.Error("C-TCAP-PLUG-DEGEN", Phrase("C-TCAP-PLUG-DEGEN", source.Text(), R(c, 3)), "k.c",
            new TubeCapIssueContext(null, "plugDegen", null, "shape", "main"));
        return false;
      }

      m.Fit = fit;
      // A negative c is kept as the fit but recorded as a conflict. The method still returns true,
      // and CheckFit later skips its own interference error when "C-TCAP-C-NEG" is present.
      if (c < -1e-12)
      {
        m.Conflicts.Add(new TubeCapConflict("fit"));
        m.FinalKeys.Add("fit");
        w.Error("C-TCAP-C-NEG",
            Phrase("C-TCAP-C-NEG", R(c, 3), mating, Phrase(m.Cap ? "tube.out" : "tube.in"), R(-c, 3)), "k.c",
            new TubeCapIssueContext(null, "cNeg", "fit", "shape", "main"));
      }

      // For a squared plug whose tube corner radius is smaller than c, the inward offset leaves
      // the corner sharp, so a warning is given.
      if (!m.Cap && m.Squared && source.R < c - 1e-12 && c > 0)
        w.Warn("C-TCAP-CORNER-SHARP", Phrase("C-TCAP-CORNER-SHARP", R(source.R, 2), R(c, 2)), "k.c", "shape");
      return true;
    }

    var free = TubeCapTemplateDefinition.FreeKeys(m.Style);
    // Styles S01 and S02 take a single diameter. Every other style reads a side and corner radius
    // from the first two FreeKeys.
    if (m.Style == "S01")
      m.Fit = TubeCapProfile.Circle(N(values, "fc.D") / 2);
    else if (m.Style == "S02")
      m.Fit = TubeCapProfile.Circle(N(values, "fp.d") / 2);
    else
    {
      var a = N(values, free[0]);
      var r = N(values, free[1]);
      // This is the same half-side rule as the tube corners. For example, a = 10 and r = 5.2 fails
      // because 5.2 > 5 + Eps.
      if (r > a / 2 + Eps)
      {
        w.Error("C-TCAP-CORNER-BIG", Phrase("C-TCAP-CORNER-BIG", mating, R(r, 2), R(a / 2, 2)), free[1],
            new TubeCapIssueContext(new List<string> { free[0] }, "cornerBig", null, "shape", "main"));
        return false;
      }

      m.Fit = TubeCapProfile.Rounded(a / 2, r);
    }

    m.FitSource = Phrase("src.fitFree", m.Fit.Text());
    return true;
  }

  private static void CheckFit(
      IReadOnlyDictionary<string, TemplateParameterValue> values,
      TubeCapModel m,
      Collector w)
  {
    var tube = m.Tube;
    var fit = m.Fit;
    var source = m.Cap ? tube.Out : tube.In;
    var mating = Phrase(m.Cap ? "part.cavity" : "part.insert");
    var around = Phrase(m.Cap ? "tube.out" : "tube.in");
    var free = TubeCapTemplateDefinition.FreeKeys(m.Style);
    // Keys blamed for tight or loose warnings. They come from the first free key on the free
    // basis, and from "k.c" otherwise.
    var blame = m.FitBasis == "free" ? free[0] : "k.c";
    if (tube.Use && source != null)
    {
      // Clearance is evaluated only when the tube is in use and its contact profile is known.
      // Otherwise one of the notes at the end is given.
      var clearance = FitClearance(m, fit);
      m.Clearance = clearance;
      m.ClearanceSampled = m.Cap
          ? TubeCapGeometry2D.SampledClearance(source, fit!)
          : TubeCapGeometry2D.SampledClearance(fit!, source);
      // -0.005 is the tolerance used throughout. An overlap deeper than that is interference,
      // unless a negative c has already been reported. In that case neither this branch nor the
      // next one fires.
      if (clearance.Value < -0.005 && !w.Has("C-TCAP-C-NEG"))
      {
        m.Conflicts.Add(new TubeCapConflict("fit"));
        m.FinalKeys.Add("fit");
        // For squared shapes, the message says whether only the corners, only the sides, or both
        // overlap. It is chosen from whichever of Side and Corner stays at or above -0.005.
        var bad = m.Squared
            ? (clearance.Side >= -0.005 ? Phrase("where.corner", R(clearance.Side, 3), R(-clearance.Corner, 3))
             : clearance.Corner >= -0.005 ? Phrase("where.side", R(clearance.Corner, 3), R(-clearance.Side, 3))
             : Phrase("where.both", R(-clearance.Side, 3), R(-clearance.Corner, 3)))
            : Phrase("where.all", R(-clearance.Value, 3));
        // The interference is blamed on the corner radius key for squared free fits, the size key
        // for round free fits, and "k.c" for derived fits.
        var round = m.FitBasis == "free" ? free[m.Squared ? 1 : 0] : "k.c";
        w.Error("C-TCAP-FIT-INTERF",
            Phrase("C-TCAP-FIT-INTERF", mating, fit.Text(), around, source.Text(), bad),
            round,
            new TubeCapIssueContext(free.Concat(TubeCapTemplateDefinition.MatingKeys(m.Style)).ToList(),
                "fitInterf", "fit", "shape", "main"));
      }
      else if (clearance.Value >= -0.005)
      {
        // The bands are exclusive. |value| ≤ 0.005 is contact, below 0.1 is tight, and above 1.0
        // is loose. For example, 0.05 gives a tight warning, 0.3 gives nothing, and 1.2 gives a
        // loose warning.
        if (Math.Abs(clearance.Value) <= 0.005)
          w.Warn("C-TCAP-FIT-CONTACT",
              Phrase("C-TCAP-FIT-CONTACT", R(clearance.Value, 3), Phrase(AtKey(clearance.At))), blame, "shape");
        else if (clearance.Value < 0.1 - 1e-9)
          w.Warn("C-TCAP-FIT-TIGHT",
              Phrase("C-TCAP-FIT-TIGHT", R(clearance.Value, 3), R(0.1, 2), Phrase(AtKey(clearance.At))), blame, "shape");
        else if (clearance.Value > 1.0 + 1e-9)
          w.Warn("C-TCAP-FIT-LOOSE",
              Phrase("C-TCAP-FIT-LOOSE", R(clearance.Value, 3), R(1.0, 2)), blame, "shape");
      }

      // Squared fits get a note when the side and corner clearances differ by more than 0.05.
      if (m.Squared && clearance.Value >= -0.005 && Math.Abs(clearance.Side - clearance.Corner) > 0.05)
        w.Info("N-TCAP-FIT-CORNER",
            Phrase("N-TCAP-FIT-CORNER", R(clearance.Side, 3), R(clearance.Corner, 3), Phrase(AtKey(clearance.At))),
            m.FitBasis == "free" ? free[^1] : "k.c", "shape");
      return;
    }

    if (!tube.Use)
      w.Info("N-TCAP-TUBE-OFF", Phrase("N-TCAP-TUBE-OFF"), m.Squared ? "t.A" : "t.D", "fit");
    else
      w.Info("N-TCAP-FIT-UNKNOWN", Phrase("N-TCAP-FIT-UNKNOWN", around),
          TubeCapTemplateDefinition.MatingKeys(m.Style)[0], "fit");
  }

  private static bool BuildStructure(
      IReadOnlyDictionary<string, TemplateParameterValue> values,
      TubeCapModel m,
      Collector w)
  {
    var fit = m.Fit;
    var tube = m.Tube;
    // The 1.2 minimum is reported but does not return early. Whether it stops the build is decided
    // by the StopCodes check at the end.
    if (m.W < 1.2 - 1e-9)
      w.Error("C-TCAP-WALL-THIN",
          Phrase("C-TCAP-WALL-THIN", R(m.W, 2), R(1.2, 2), Phrase(m.Cap ? "part.skirt" : "part.insertWall")),
          "k.w", new TubeCapIssueContext(null, "wallThin", null, "shape", "main"));
    if (m.Tb < 1.2 - 1e-9)
      w.Error("C-TCAP-END-THIN",
          Phrase("C-TCAP-END-THIN", R(m.Tb, 2), R(1.2, 2), Phrase(m.Cap ? "part.top" : "part.plate")),
          "k.tb", new TubeCapIssueContext(null, "endThin", null, "shape", "main"));
    if (m.Lead.On && m.Lead.A >= m.L - Eps)
      w.Error("C-TCAP-LEAD-LONG", Phrase("C-TCAP-LEAD-LONG", R(m.Lead.A, 2), R(m.L, 2)), "ld.a",
          new TubeCapIssueContext(new List<string> { "k.L" }, "leadLong", null, "shape", "detail"));

    // A cap's outer shell is the fit offset outward by m.W. A plug's cavity is the fit offset
    // inward by m.W, and it must not collapse.
    if (m.Cap)
      m.Outer = fit!.Offset(m.W);
    else
    {
      m.Void = fit!.Offset(-m.W);
      if (m.Void == null)
      {
        w.Error("C-TCAP-NO-CAVITY", Phrase("C-TCAP-NO-CAVITY", fit.Text(), R(m.W, 2)), "k.w",
            new TubeCapIssueContext(null, "noCavity", null, "shape", "main"));
        return false;
      }

      TubeCapProfile? seat;
      // On the "ext" basis, the plate is the tube's outer profile grown by "pl.e", so it needs an
      // enabled tube with a known outer profile.
      if (m.PlateBasis == "ext")
      {
        if (!tube.Use || tube.Out == null)
        {
          w.Error("C-TCAP-PLATE-NEED-TUBE",
              Phrase("C-TCAP-PLATE-NEED-TUBE",
                  Phrase(!tube.Use ? "why.tubeOff" : "why.outUnentered"),
                  Phrase(!tube.Use ? "act.reuseTube" : "act.fillOut")),
              "pl.e", new TubeCapIssueContext(null, "plateNeedTube", null, "shape", "main"));
          return false;
        }

        seat = tube.Out.Offset(N(values, "pl.e"));
        m.PlateSource = Phrase("src.plateExt", tube.Out.Text(), R(N(values, "pl.e"), 3));
      }
      else
      {
        if (m.Squared)
        {
          var a = N(values, "pl.A");
          var r = N(values, "pl.R");
          if (r > a / 2 + Eps)
          {
            w.Error("C-TCAP-CORNER-BIG",
                Phrase("C-TCAP-CORNER-BIG", Phrase("part.fixedPlate"), R(r, 2), R(a / 2, 2)), "pl.R",
                new TubeCapIssueContext(new List<string> { "pl.A" }, "cornerBig", null, "shape", "main"));
            return false;
          }

          seat = TubeCapProfile.Rounded(a / 2, r);
        }
        else
        {
          seat = TubeCapProfile.Circle(N(values, "pl.D") / 2);
        }

        m.PlateSource = Phrase("src.plateFix", seat!.Text());
      }

      // seat can only be null here when the "ext" offset collapsed, which is why the message
      // quotes "pl.e".
      if (seat == null)
      {
        w.Error("C-TCAP-PLATE-DEGEN", Phrase("C-TCAP-PLATE-DEGEN", R(N(values, "pl.e"), 2)), "pl.e",
            new TubeCapIssueContext(null, "noSeat", null, "shape", "main"));
        return false;
      }

      m.Plate = seat;
      // SeatPlate is the plate inset by m.Ch. Its null case is reported below as no seat.
      m.SeatPlate = seat.Offset(-m.Ch);
      if (m.Ch + m.Er > m.Tb + Eps)
        w.Error("C-TCAP-ROUND-OVER", Phrase("C-TCAP-ROUND-OVER.2", R(m.Er, 2), R(m.Ch, 2), R(m.Tb, 2)), "k.er",
            new TubeCapIssueContext(new List<string> { "pl.ch", "k.tb" }, "roundOver", null, "shape", "detail"));
      var over = TubeCapGeometry2D.Clearance(fit!, seat);
      m.PlateOver = over;
      var plateKey = m.PlateBasis == "ext" ? "pl.e" : (m.Squared ? "pl.A" : "pl.D");
      // The plate must reach beyond the fit. A clearance at or below 0.0005 leaves no rim, so it
      // is reported but does not return.
      if (over.Value <= 0.0005)
      {
        m.Conflicts.Add(new TubeCapConflict("plate"));
        w.Error("C-TCAP-PLATE-SMALL",
            Phrase("C-TCAP-PLATE-SMALL", seat.Text(), Phrase(AtKey(over.At)), fit!.Text(), R(over.Value, 3)),
            plateKey, new TubeCapIssueContext(null, "noSeat", null, "shape", "main"));
      }

      if (m.SeatPlate == null)
      {
        m.Conflicts.Add(new TubeCapConflict("plate"));
        w.Error("C-TCAP-SEAT-NONE", Phrase("C-TCAP-SEAT-NONE.3", R(m.Ch, 2)), "pl.ch",
            new TubeCapIssueContext(null, "noSeat", null, "shape", "detail"));
      }
    }

    if (m.Cap && m.Er > m.Tb + Eps)
      w.Error("C-TCAP-ROUND-OVER", Phrase("C-TCAP-ROUND-OVER", R(m.Er, 2), R(m.Tb, 2)), "k.er",
          new TubeCapIssueContext(new List<string> { "k.tb" }, "roundOver", null, "shape", "detail"));
    var face = m.Cap ? m.Outer : m.Plate;
    // Compares the larger of m.Er and m.Ch with the face's H less 0.05, and blames whichever of
    // the two is larger.
    if (face != null && Math.Max(m.Er, m.Ch) >= face.H - 0.05)
      w.Error("C-TCAP-ROUND-OVER", Phrase("C-TCAP-ROUND-OVER.3", R(Math.Max(m.Er, m.Ch), 2), R(face.H, 2)),
          m.Er >= m.Ch ? "k.er" : "pl.ch",
          new TubeCapIssueContext(new List<string> { "k.tb" }, "roundOver", null, "shape", "detail"));
    if (m.Lead.On)
    {
      var lip = LeadProfile(m, 0);
      // A missing lip profile is replaced by a placeholder clearance of -1, so the thin-lead error
      // below always fires for it. Math.Max shows that case as 0.
      var gap = lip == null
          ? null
          : m.Cap ? TubeCapGeometry2D.Clearance(lip, m.Outer) : TubeCapGeometry2D.Clearance(m.Void!, lip);
      m.Lip = gap ?? new TubeCapClearance(-1, "all", -1, -1);
      if (lip == null || m.Lip.Value < 0.8 - 1e-9)
        w.Error("C-TCAP-LEAD-THIN",
            Phrase("C-TCAP-LEAD-THIN", R(Math.Max(m.Lip.Value, 0), 2), R(m.W, 2), R(m.Lead.R, 2),
                Phrase(AtKey(m.Lip.At)), R(0.8, 2)),
            "ld.r", new TubeCapIssueContext(new List<string> { "k.w" }, "leadThin", null, "shape", "detail"));
    }

    if (!m.Cap && m.Void is { Sharp: true } && m.Squared)
      w.Info("N-TCAP-VOID-SHARP", Phrase("N-TCAP-VOID-SHARP", R(fit!.R, 2), R(m.W, 2)), "k.w", "shape");
    // Success means that no issue collected so far, including the errors above that did not
    // return, has a code in StopCodes.
    return !m.Issues.Any(i => StopCodes.Contains(i.Code));
  }

  private static void CheckJoin(
      IReadOnlyDictionary<string, TemplateParameterValue> values,
      TubeCapModel m,
      Collector w)
  {
    var fit = m.Fit;
    // For a cap, around and insert are both the outer shell and within is the fit, so M becomes
    // the shell's ring area. For a plug, around is the inset seat plate, insert is the fit and
    // within is the cavity, so M is the part of the plate covered by the insert wall.
    var around = m.Cap ? m.Outer : m.SeatPlate;
    var within = m.Cap ? fit! : m.Void;
    var insert = m.Cap ? m.Outer : fit!;
    var M = 0.0;
    var N = double.NegativeInfinity;
    var At = "all";
    var feasible = true;
    // With no seat plate, M stays 0 and N stays at negative infinity, so the no-join error below
    // is always raised.
    if (around != null)
    {
      var overlap = TubeCapGeometry2D.Intersection(around, insert);
      var overlapIn = TubeCapGeometry2D.Intersection(around, within!);
      // M is the area where the parts join. It is the overlap with the outer shape minus the
      // overlap with the hollow, floored at 0. feasible records whether both intersections were
      // exact.
      M = Math.Max(0, overlap.Area - overlapIn.Area);
      feasible = overlap.Exact && overlapIn.Exact;
      var toWithin = TubeCapGeometry2D.Clearance(within!, around);
      var overInsert = TubeCapGeometry2D.Clearance(within!, insert);
      // N is the smaller of the two margins, and At takes the location of that smaller one.
      N = Math.Min(toWithin.Value, overInsert.Value);
      At = toWithin.Value <= overInsert.Value ? toWithin.At : overInsert.At;
    }

    m.Join = new TubeCapJoin(around, insert, within, M, N, At, feasible);
    // The blamed key is "k.w" for a cap. For a plug it is the chamfer key when m.Ch exceeds Eps,
    // and otherwise the plate's size key.
    var point = m.Cap ? "k.w" : (m.Ch > Eps ? "pl.ch" : (m.PlateBasis == "ext" ? "pl.e" : (m.Squared ? "pl.A" : "pl.D")));
    var relations = new List<string>
    {
      "k.w"
    };
    if (!m.Cap)
    {
      relations.Add("pl.ch");
      relations.Add(m.PlateBasis == "ext" ? "pl.e" : (m.Squared ? "pl.A" : "pl.D"));
    }

    var group = m.Cap ? relations : relations.ToList();
    var tol = m.Ch > Eps ? "detail" : "main";

    // Any joining area of 1e-6 or less counts as no join.
    if (M <= 1e-6)
    {
      m.Conflicts.Add(new TubeCapConflict("join"));
      var reason = m.Cap
          ? Phrase("C-TCAP-JOIN-NONE.2", m.Outer.Text(), fit!.Text())
          : (around == null
              ? Phrase("C-TCAP-JOIN-NONE.3", R(m.Ch, 2))
              : Phrase("C-TCAP-JOIN-NONE", around.Text(), m.Plate!.Text(), R(m.Ch, 2),
                  Phrase(N < -0.005 ? "join.inside" : "join.touch", within!.Text()), fit!.Text(), within!.Text()));
      w.Error("C-TCAP-JOIN-NONE", reason, point, new TubeCapIssueContext(group, "join", null, "shape", tol));
      return;
    }

    // Margins of 0.3 or more pass. For example, N = 0.2 raises a thin-join error, and N < -0.005
    // switches the message to the overlap variant that quotes M.
    if (!(N < 0.3 - 1e-9))
      return;
    m.Conflicts.Add(new TubeCapConflict("join"));
    var marginPhrase = N < -0.005
        ? (m.Cap ? Phrase("C-TCAP-JOIN-THIN.4", Phrase(AtKey(At)), R(M, 2), R(0.3, 2))
               : Phrase("C-TCAP-JOIN-THIN.2", Phrase(AtKey(At)), R(M, 2), R(0.3, 2)))
        : (m.Cap ? Phrase("C-TCAP-JOIN-THIN.3", R(N, 3), Phrase(AtKey(At)), R(0.3, 2))
               : Phrase("C-TCAP-JOIN-THIN", R(N, 3), Phrase(AtKey(At)), R(0.3, 2)));
    w.Error("C-TCAP-JOIN-THIN", marginPhrase, point, new TubeCapIssueContext(group, "join", null, "shape", tol));
  }

  private static void CheckSeat(
      IReadOnlyDictionary<string, TemplateParameterValue> values,
      TubeCapModel m,
      Collector w)
  {
    var tube = m.Tube;
    var seat = m.Seat;
    // Each reason added to Why blocks the seat calculation and is listed in the unknown-seat note.
    if (!tube.Use) seat.Why.Add(Phrase("why.tubeOff"));
    else
    {
      if (tube.Out == null) seat.Why.Add(Phrase("why.outUnknown"));
      if (tube.In == null) seat.Why.Add(Phrase("why.inUnknown"));
      if (tube.Contradiction) seat.Why.Add(Phrase("why.contradiction"));
    }

    var surface = m.Cap ? m.Fit : m.SeatPlate;
    seat.Surface = surface;
    // An empty Why means the tube is in use and both of its profiles exist. That is what makes the
    // `!` on tube.Out and tube.In safe below.
    if (seat.Why.Count == 0 && surface != null)
    {
      var annulus = tube.Out!.Area - tube.In!.Area;
      var overlap = TubeCapGeometry2D.Intersection(surface, tube.Out);
      var overlapIn = TubeCapGeometry2D.Intersection(surface, tube.In);
      // The seat area is the part of the tube end ring that the surface covers. It is the
      // surface's overlap with the outer profile minus its overlap with the inner one, floored at
      // 0.
      var area = Math.Max(0, overlap.Area - overlapIn.Area);
      seat.Known = true;
      seat.Area = area;
      seat.Annulus = annulus;
      seat.Exact = overlap.Exact && overlapIn.Exact;
      // The minimum ring width is computed only when some area is covered. Otherwise seat.Ring
      // keeps its existing value, which the IsFinite check below allows for.
      if (area > 1e-6)
      {
        var ring = TubeCapGeometry2D.RingMinimum(surface, tube.Out, tube.In);
        seat.Ring = ring.Ring;
        seat.RingAt = ring.At;
      }

      if (area <= 1e-6)
      {
        m.Conflicts.Add(new TubeCapConflict("seat"));
        m.FinalKeys.Add("seat");
        var where = m.PlateBasis == "ext" ? "pl.e" : (m.Ch > Eps ? "pl.ch" : (m.Squared ? "pl.A" : "pl.D"));
        if (m.Cap)
          w.Error("C-TCAP-SEAT-NONE", Phrase("C-TCAP-SEAT-NONE.2"), "k.c",
              new TubeCapIssueContext(null, "noSeat", "seat", "shape", "main"));
        else
        {
          // When no plate clearance was computed, the message shows a dash instead of a number.
          var clearanceText = m.PlateOver is { } pc ? R(pc.Value, 3) : "—";
          var text = m.Ch > Eps
              ? Phrase("C-TCAP-SEAT-NONE.4", surface.Text(), m.Plate!.Text(), R(m.Ch, 2), tube.In!.Text(),
                  tube.Out!.Text(), clearanceText)
              : Phrase("C-TCAP-SEAT-NONE", surface.Text(), tube.In!.Text(), tube.Out!.Text(), clearanceText);
          w.Error("C-TCAP-SEAT-NONE", text, where,
              new TubeCapIssueContext(new List<string> { "pl.ch" }, "noSeat", "seat", "shape", "main"));
        }
      }
      else
      {
        // Coverage below half the annulus is warned. For example, area 40 of annulus 100 is
        // reported as 40%.
        if (area / annulus < 0.5 - 1e-9)
          w.Warn("C-TCAP-SEAT-LOW",
              Phrase(!m.Cap && m.Ch > Eps ? "C-TCAP-SEAT-LOW.2" : "C-TCAP-SEAT-LOW", R(area, 1), R(annulus, 1),
                  R(100 * area / annulus, 0)), m.Cap ? "k.c" : (m.Ch > Eps ? "pl.ch" : "pl.e"), "fit");
        if (double.IsFinite(seat.Ring) && seat.Ring < 0.5 - 1e-9)
          w.Warn("C-TCAP-SEAT-THIN", Phrase("C-TCAP-SEAT-THIN", R(seat.Ring, 2), R(0.5, 2)), m.Cap ? "k.c" : "pl.e",
              "fit");
      }
    }
    else if (tube.Use)
      w.Info("N-TCAP-SEAT-UNKNOWN", Phrase("N-TCAP-SEAT-UNKNOWN", string.Join("、", seat.Why)),
          m.Squared ? "t.a" : "t.d", "fit");

    // Any tube end other than "flat" adds a note. "burr" and "bevel" use a separate message
    // variant.
    if (tube.Use && m.TubeEnd != "flat")
      w.Info("N-TCAP-END-UNKNOWN",
          Phrase(m.TubeEnd is "burr" or "bevel" ? "N-TCAP-END-UNKNOWN.2" : "N-TCAP-END-UNKNOWN",
              Phrase("end." + m.TubeEnd)), "t.end", "fit");
  }
}
