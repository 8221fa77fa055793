/*
 * Finds how much room a page pose has above and below the material in a height field, and
 * classifies that room as a reading. PageWindow turns a page and its offsets into a window, and
 * Clearance measures the up and low margins in that window, including a raised edge beside it.
 * Bound repeats Clearance over the page's error ranges and combines the sampled extremes with
 * closed-form limits. Read picks one side, then classifies either a single nominal margin or, when
 * the page has a domain, the bounded interval.
 */
namespace TorviNia.Geometry.Templates.Bookmark;

using TorviNia.Core.Templates;

/// <summary>
/// Margin is the nominal clearance on the chosen side, and Lo and Hi are the interval ends. The
/// witnesses are the poses that reach an extreme; Read sets them only when the interval runs past
/// zero on that side.
/// </summary>
public sealed record BookmarkPageReading(
  BookmarkRelationClass Class, double Margin, double Lo, double Hi,
  BookmarkPart Part, bool Domain,
  BookmarkPagePose? PenWitness, BookmarkPagePose? SepWitness,
  double? Top, double Dc, bool InWindow, double? Face);

public static class BookmarkPageRelation {
  /// <summary>
  /// Shifts the page's x span left by dx and its y start by dc - E; for X0=10, X1=20, dx=3, Y0=5,
  /// E=2, dc=1 the window covers x 7..17 and starts at y 4.
  /// </summary>
  public static BookmarkWindow PageWindow(BookmarkPageReference page, double dx, double dc) {
    ArgumentNullException.ThrowIfNull(page);
    return new(page.X0 - dx, page.X1 - dx, page.Y0 - page.E + dc, dc);
  }

  public static BookmarkPageClearance Clearance(
    BookmarkHeightField field, BookmarkPageReference page, double dc) {
    ArgumentNullException.ThrowIfNull(page);
    return Clearance(field, page, page.Dx, dc, page.Gz, page.Zb);
  }

  public static BookmarkPageClearance Clearance(
    BookmarkHeightField field, BookmarkPageReference page,
    double dx, double dc, double gz, double zb) {
    ArgumentNullException.ThrowIfNull(field);
    ArgumentNullException.ThrowIfNull(page);
    var window = PageWindow(page, dx, dc);
    var top = BookmarkClearance.TopIn(field, window);
    var edge = BookmarkTimeline.EdgeTouch(field, window, gz, zb, page.Pu);
    // Clearance left between zb and the page's upper extent gz + Pu; it takes part in the up
    // margin on both branches.
    var se = zb - (gz + page.Pu);
    // With no material in the window, the margins are measured against the plan gap and a
    // reference top. That top is the local top only when the gap is about zero; otherwise it is
    // the field's overall top.
    if (!top.HasMaterial) {
      var gap = BookmarkClearance.GapXY(field, window);
      var botT = gap <= 1e-7 ? Math.Max(BookmarkClearance.LocalTop(field, window),
        edge?.Top ?? double.NegativeInfinity) : BookmarkClearance.ZTop(field);
      var dUp = Math.Max(gap, Math.Max(gz - zb - botT, se));
      var dLo = Math.Max(gap, Math.Max(zb, -page.Pl - zb - botT));
      // A side contact counts only when the window touches material in plan and the up margin is
      // zero within 1e-7.
      var sd = edge is not null && gap <= 1e-7 && Math.Abs(dUp) <= 1e-7 ? edge.Side : 0;
      return new(dUp, dLo, gap, 0, null, BookmarkPart.None, null, window, sd);
    }
    // For gz=10, zb=2, top=3, Pu=1, Pl=4: up = max(5, -9) = 5 and lo = max(2, -9) = 2.
    var up = Math.Max(gz - zb - top.Top, se);
    var lo = Math.Max(zb, -page.Pl - zb - top.Top);
    var side = 0.0;
    var part = top.Part;
    // A neighbouring edge that rises above the in-window top can tighten the up margin. When it
    // does, the binding part becomes ReliefEdge.
    if (edge is not null && edge.Top > top.Top + 1e-12) {
      var sideUp = Math.Max(0, Math.Max(gz - zb - edge.Top, se));
      if (sideUp < up) { up = sideUp; part = BookmarkPart.ReliefEdge; }
      if (Math.Abs(sideUp) <= 1e-7) side = edge.Side;
    }
    return new(up, lo, 0, top.Area, top.Top, part, top.Y, window, side);
  }

  public static BookmarkPageBound Bound(
    BookmarkHeightField field, BookmarkPageReference page, double dc) {
    ArgumentNullException.ThrowIfNull(page);
    return Bound(field, page, page.Dx, dc);
  }

  public static BookmarkPageBound Bound(
    BookmarkHeightField field, BookmarkPageReference page, double dx, double dc) {
    ArgumentNullException.ThrowIfNull(field);
    ArgumentNullException.ThrowIfNull(page);
    var Gz = page.Gz;
    var GzLo = Gz - page.GzError;
    var GzHi = Gz + page.GzError;
    var ZbLo = page.Zb - page.ZbError;
    var ZbHi = page.Zb + page.ZbError;
    var window = PageWindow(page, dx, dc);
    // The outer window, grown by the errors, gives the highest possible material top. The inner
    // window, shrunk by them, gives the material that is present in every case.
    var outerWindow = window.Inflate(page.XError, page.DepthError);
    var innerWindow = window.Inflate(-page.XError, -page.DepthError);
    var outerTop = BookmarkClearance.TopIn(field, outerWindow);
    var innerTop = BookmarkClearance.TopIn(field, innerWindow);
    var material = outerTop.HasMaterial;
    var gap = material ? double.NegativeInfinity : BookmarkClearance.GapXY(field, outerWindow);
    var down = material ? outerTop.Top : gap <= 1e-7
      ? BookmarkClearance.LocalTop(field, outerWindow) : BookmarkClearance.ZTop(field);
    var topIn = innerTop.HasMaterial ? innerTop.Top : double.NegativeInfinity;

    // F(bp) is the All-side margin for base bp against the inner top, with Gz pushed to the worst
    // end in each term.
    double F(double bp) => Math.Min(
      Math.Max(GzHi - bp - topIn, bp - (GzLo + page.Pu)),
      Math.Max(bp, -page.Pl - bp - topIn));

    var upLo = Math.Max(gap, Math.Max(GzLo - ZbHi - down, ZbLo - (GzHi + page.Pu)));
    var upHi = Math.Max(gap, Math.Max(ZbLo, -page.Pl - ZbHi - down));
    var unRoom = double.IsNegativeInfinity(topIn);
    var loLo = unRoom ? double.PositiveInfinity : Math.Max(GzHi - ZbLo - topIn, ZbHi - (GzLo + page.Pu));
    var loHi = unRoom ? double.PositiveInfinity : Math.Max(ZbHi, -page.Pl - ZbLo - topIn);
    var fHi = double.PositiveInfinity;
    // The largest F is taken over the interval ends and two points where an up term equals a low
    // term. Any candidate outside [ZbLo, ZbHi] is skipped.
    if (!unRoom) {
      fHi = double.NegativeInfinity;
      foreach (var bp in new[]{ZbLo, ZbHi, (GzHi - topIn) / 2,
        (GzLo + page.Pu - page.Pl - topIn) / 2})
        if (bp >= ZbLo - 1e-12 && bp <= ZbHi + 1e-12) fHi = Math.Max(fHi, F(bp));
    }

    // Samples at most 2×4×3×3 = 72 poses; an axis with zero error is sampled only at its nominal
    // value.
    var gzs = page.GzError > 0 ? new[]{GzLo, GzHi} : new[]{Gz};
    var bps = new List<double>(4);
    if (page.ZbError > 0) {
      foreach (var bp in new[]{ZbLo, ZbHi, page.Zb, (Gz - down) / 2})
        if (bp >= ZbLo - 1e-12 && bp <= ZbHi + 1e-12) bps.Add(bp);
    } else bps.Add(page.Zb);
    var dcs = page.DepthError > 0
      ? new[]{dc - page.DepthError, dc, dc + page.DepthError} : new[]{dc};
    var dxs = page.XError > 0
      ? new[]{dx - page.XError, dx, dx + page.XError} : new[]{dx};

    var upLoE = new Extreme(true); var upHiE = new Extreme(true); var upBothE = new Extreme(true);
    var upLoW = new Extreme(false); var upHiW = new Extreme(false); var upBothW = new Extreme(false);
    foreach (var p in gzs) foreach (var bp in bps) foreach (var d in dcs) foreach (var x in dxs) {
      var c = Clearance(field, page, x, d, p, bp);
      var pose = new BookmarkPagePose(p, bp, d, x, c.Part, c.Top);
      upLoE.Take(c.Up, pose); upLoW.Take(c.Up, pose);
      upHiE.Take(c.Lo, pose); upHiW.Take(c.Lo, pose);
      upBothE.Take(c.All, pose); upBothW.Take(c.All, pose);
    }

    // Widens the closed-form limits with the sampled minimum and maximum, and keeps the poses that
    // reached them.
    BookmarkBound Make(double lo, double hi, Extreme mn, Extreme mx) =>
      new(Math.Min(lo, mn.Value), mn.Value, mx.Value, Math.Max(hi, mx.Value), mn.Pose, mx.Pose);

    return new(Make(upLo, loLo, upLoE, upLoW),
      Make(upHi, loHi, upHiE, upHiW),
      Make(Math.Min(upLo, upHi), fHi, upBothE, upBothW),
      outerTop, innerTop);
  }

  /// <summary>
  /// Keeps the running minimum (min=true) or maximum. Because the test is strict, the first pose
  /// wins a tie, and Pose stays null until the first Take.
  /// </summary>
  private sealed class Extreme(bool min) {
    public double Value { get; private set; } = min ? double.PositiveInfinity : double.NegativeInfinity;
    public BookmarkPagePose? Pose { get; private set; }
    public void Take(double v, BookmarkPagePose pose) {
      if (min ? v < Value : v > Value) { Value = v; Pose = pose; }
    }
  }

  public static BookmarkPageReading Read(
    BookmarkHeightField field, BookmarkPageReference page,
    BookmarkPageSide side, double dc) {
    ArgumentNullException.ThrowIfNull(field);
    ArgumentNullException.ThrowIfNull(page);
    var cl = Clearance(field, page, dc);
    var margin = side switch { BookmarkPageSide.Up => cl.Up, BookmarkPageSide.Lo => cl.Lo, _ => cl.All };
    // With no domain, the single margin serves as both ends of the interval. A face value exists
    // only for a Touch on the Up or Lo side: Up adds the contact area at height gz - zb to the
    // side contact, and Lo uses the window area.
    if (!page.HasDomain) {
      var klass = BookmarkRelationClassifier.ClassifyLoHi(margin, margin, 1e-7);
      var face = klass == BookmarkRelationClass.Touch && side == BookmarkPageSide.Up
        ? (cl.InWindow ? BookmarkClearance.ContactArea(field, cl.Window, page.Gz - page.Zb) : 0) + cl.Side
        : klass == BookmarkRelationClass.Touch && side == BookmarkPageSide.Lo
          ? (cl.InWindow ? cl.Area : 0) : (double?)null;
      return new(klass, margin, margin, margin,
        klass == BookmarkRelationClass.Sep ? BookmarkPart.None : cl.Part,
        false, null, null, cl.Top, dc, cl.InWindow, face);
    }
    var b = Bound(field, page, dc);
    var bound = side switch { BookmarkPageSide.Up => b.Up, BookmarkPageSide.Lo => b.Lo, _ => b.All };
    // The part comes from the lower witness pose when that pose names one, and otherwise from the
    // nominal clearance; a Sep reading reports no part.
    var part = bound.Class == BookmarkRelationClass.Sep ? BookmarkPart.None
      : bound.WLo is { Part: not BookmarkPart.None } pose ? pose.Part : cl.Part;
    return new(bound.Class, margin, bound.LoL, bound.HiU, part, true,
      bound.LoU < -1e-7 ? bound.WLo : null,
      bound.HiL > 1e-7 ? bound.WHi : null, cl.Top, dc, cl.InWindow, null);
  }
}
