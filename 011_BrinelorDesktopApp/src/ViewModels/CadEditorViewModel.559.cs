using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SplitCollar;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private sealed partial class hhd : IEnumerable<(CadVector3[] Points,bool Closed,string? Label,bool Warning)>, IEnumerable, IEnumerator<(CadVector3[] Points,bool Closed,string? Label,bool Warning)>, IEnumerator, IDisposable
    {
        /// <summary>
        /// Each call resumes from the state in bfmc and produces one outline in bfmd: soap top,
        /// soap bottom, four soap edges, counter, curb bottom and top, section flow, water level,
        /// feet, then conflicting parts. Any step may skip ahead when its data is missing, so later
        /// states are reached by falling through helper calls, not by the switch.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            try
            {
                switch (bfmc)
                {
                default:
                    return false;
                case 0:
                    {
                        bfmc = -1;
                        bfmi = new bfw();
                        // The print view shows no guide outlines at all, so the sequence is empty.
                        if (viewMode == "print")
                        {
                            return false;
                        }
                        // A soap pose exists only in the clean view and only when model.Two holds;
                        // every other view draws the soap at the origin with no offset.
                        bfmo = ((viewMode == "clean" && model.Two) ? model.CleanPose(cleanProgress) : null);
                        CadVector3 soap = bfmo?.Soap ?? new CadVector3(0.0, 0.0, 0.0);
                        var soapHit = bfmo != null ? model.CleanCheck?.SoapHit : null;
                        // The soap outline is flagged as a warning when the clean check hit the
                        // soap within 1.5 of the current clean progress; for example, a hit at 40
                        // warns for progress from 38.5 through 41.5.
                        bfmp = soapHit != null && Math.Abs(soapHit.Progress - cleanProgress) <= 1.5;
                        bfmq = model.SoapPolygon(soap.X, soap.Y);
                        // z1 is z0 plus the soap thickness, so the top and bottom outlines stay
                        // SoapT apart at any pose.
                        bfmi.z0 = model.SoapBottom + soap.Z;
                        bfmi.z1 = bfmi.z0 + model.SoapT;
                        bfmd = (bfmq.Select(bfmi.ahpd).ToArray(), Closed: true, UiTexts["SoapDish.Ref.Soap"], bfmp);
                        bfmc = 1;
                        return true;
                    }
                case 1:
                    bfmc = -1;
                    bfmd = (bfmq.Select(bfmi.ahpe).ToArray(), Closed: true, null, bfmp);
                    bfmc = 2;
                    return true;
                case 2:
                    bfmc = -1;
                    bfmr = 0;
                    return YieldSoapEdge();
                case 3:
                    bfmc = -1;
                    bfmr++;
                    return YieldSoapEdge();
                case 4:
                    {
                        bfmc = -1;
                        SoapDishSite site = model.Site;
                        // Without a site, or with a curb height of zero or less, both curb
                        // outlines are skipped and the sequence goes on to the section flow.
                        if (site == null || !(site.CurbHeight > 0.0))
                        {
                            return YieldSectionFlow();
                        }
                        bfmk.c0 = site.VEdge;
                        bfmk.c1 = site.VEdge + site.CurbThickness;
                        bfms = site.CurbHeight;
                        // The curb reuses the counter's u range from bfmj, so the counter step has
                        // to run first and fill it.
                        bfmd = (pjt(0.0, ref bfmj, ref bfmk), Closed: true, UiTexts["SoapDish.Ref.Curb"], Warning: false);
                        bfmc = 5;
                        return true;
                    }
                case 5:
                    bfmc = -1;
                    bfmd = (pjt(bfms, ref bfmj, ref bfmk), Closed: true, null, Warning: false);
                    bfmc = 6;
                    return true;
                case 6:
                    bfmc = -1;
                    return YieldSectionFlow();
                case 7:
                    bfmc = -1;
                    return YieldCapacity();
                case 8:
                    bfmc = -1;
                    // The foot filter delegate is created once and cached on bfml, so later runs
                    // reuse it.
                    bfmt = model.Feet.Where(bfml.ahpf ?? (bfml.ahpf = bfml.ahpi)).GetEnumerator();
                    // State -3 marks that the foot enumerator is open and has to be disposed if
                    // the sequence stops early.
                    bfmc = -3;
                    return YieldFoot();
                case 9:
                    bfmc = -3;
                    return YieldFoot();
                case 10:
                    // State -5 marks that the part enumerator of a conflict is open; states 10 and
                    // 11 resume inside that loop.
                    bfmc = -5;
                    bfmd = (bfmn.part.Outer.Select(bfmn.ahpn).ToArray(), Closed: true, null, Warning: true);
                    bfmc = 11;
                    return true;
                case 11:
                    bfmc = -5;
                    bfmn = null;
                    return YieldConflictPart();
                }
            }
            catch
            {
                ((IDisposable)this).Dispose();
                // Disposing before rethrowing releases any open foot, conflict or part enumerator,
                // so a failed step leaks none of them.
                throw;
            }
        }

        private bool YieldSoapEdge()
        {
            if (bfmr < 4)
            {
                // Samples four evenly spaced points of the soap polygon as vertical edges; with 40
                // points they are indices 0, 10, 20 and 30. A polygon with fewer than four points
                // repeats some of them.
                CadVector2 cadVector = bfmq[bfmr * bfmq.Length / 4];
                bfmd = (new CadVector3[2]
                {
                    new CadVector3(cadVector.X, cadVector.Y, bfmi.z0),
                    new CadVector3(cadVector.X, cadVector.Y, bfmi.z1)
                }, Closed: false, null, bfmp);
                bfmc = 3;
                return true;
            }
            return YieldDrainCounter();
        }

        private bool YieldDrainCounter()
        {
            if (!model.Drain)
            {
                return YieldCapacity();
            }
            // The counter extends 10 past the half width on both sides and 10 past Hd at the back.
            bfmj.u0 = 0.0 - model.Hw - 10.0;
            bfmj.u1 = model.Hw + 10.0;
            // Without a site the front edge is placed past the spout: for example Hd 50 and a
            // spout length of 12 give -87. A negative spout length counts as zero.
            double num2 = model.Site?.VEdge ?? (0.0 - model.Hd - Math.Max(model.SpoutLength, 0.0) - 25.0);
            bfmd = (new CadVector3[4]
            {
                new CadVector3(bfmj.u0, num2, 0.0),
                new CadVector3(bfmj.u1, num2, 0.0),
                new CadVector3(bfmj.u1, model.Hd + 10.0, 0.0),
                new CadVector3(bfmj.u0, model.Hd + 10.0, 0.0)
            }, Closed: true, UiTexts["SoapDish.Ref.Counter"], Warning: false);
            bfmc = 4;
            return true;
        }

        private bool YieldSectionFlow()
        {
            // The flow line is drawn only in the section view; every other view skips straight to
            // capacity.
            if (!(viewMode == "section"))
            {
                return YieldCapacity();
            }
            double length = model.Slope.Length;
            // Each flow point sits 0.3 above the floor or sill it follows and runs from the back
            // of the slope, through the front and the sill, to the spout tip when there is one.
            List<CadVector3> flow = new List<CadVector3>
            {
                new CadVector3(model.Uo, length / 2.0, model.FloorAt(length / 2.0) + 0.3),
                new CadVector3(model.Uo, (0.0 - length) / 2.0, model.FloorAt((0.0 - length) / 2.0) + 0.3),
                new CadVector3(model.Uo, 0.0 - model.Hd, model.ZSill + 0.3)
            };
            SoapDishSpout spout = model.Spout;
            if (spout != null)
            {
                flow.Add(new CadVector3(model.Uo, spout.VTip, spout.ZTip + 0.3));
            }
            bfmd = (flow.ToArray(), Closed: false, UiTexts["SoapDish.Ref.Flow"], Warning: false);
            bfmc = 7;
            return true;
        }

        private bool YieldCapacity()
        {
            SoapDishCapacity soapDishCapacity = model.Capacity;
            if (soapDishCapacity == null)
            {
                return BeginConflicts();
            }
            double? level = model.Level;
            if (!level.HasValue)
            {
                return BeginConflicts();
            }
            double value = level.GetValueOrDefault();
            // A cavity outline needs at least three points to form a closed water surface; with
            // fewer the water step is skipped.
            if (model.CavityOutline.Length <= 2)
            {
                return BeginConflicts();
            }
            bfml = new bfz();
            // The water is drawn no higher than the overflow height, and the outline is flagged as
            // a warning when the level goes above it.
            bfml.z = Math.Min(value, soapDishCapacity.OverflowZ);
            bfmd = (model.CavityOutline.Select(bfml.ahph).ToArray(), Closed: true, UiTexts["SoapDish.Ref.Water"], value > soapDishCapacity.OverflowZ);
            bfmc = 8;
            return true;
        }

        private bool YieldFoot()
        {
            if (bfmt.MoveNext())
            {
                SoapDishFoot current = bfmt.Current;
                bfmd = (current.Polygon.Select(bfml.ahpg ?? (bfml.ahpg = bfml.ahpj)).ToArray(), Closed: true, null, Warning: false);
                bfmc = 9;
                return true;
            }
            // The feet are done, so their enumerator is disposed and cleared before moving on to
            // conflicts.
            bfmw();
            bfmt = null;
            bfml = null;
            return BeginConflicts();
        }

        private bool BeginConflicts()
        {
            bfmu = model.Conflicts.GetEnumerator();
            bfmc = -4;
            return YieldConflictPart();
        }

        private bool YieldConflictPart()
        {
            // The outer loop steps through conflicts and the inner one through each conflict's
            // member parts. A conflict that has no matching parts produces nothing, and the loop
            // moves on to the next one.
            while (true)
            {
                if (bfmc == -5)
                {
                    if (bfmv.MoveNext())
                    {
                        bfmn = new bgb();
                        bfmn.part = bfmv.Current;
                        // Only parts of the soapSupport role follow the soap pose; all other parts
                        // are drawn where they stand.
                        bfmn.move = ((bfmm.conflict.Role == "soapSupport" && bfmo != null) ? bfmo.Support : new CadVector3(0.0, 0.0, 0.0));
                        bfmd = (bfmn.part.Outer.Select(bfmn.ahpm).ToArray(), Closed: true, null, Warning: true);
                        bfmc = 10;
                        return true;
                    }
                    bfmy();
                    bfmv = null;
                    bfmm = null;
                }
                if (!bfmu.MoveNext())
                {
                    bfmx();
                    // Resetting the struct enumerator to default makes sure a disposed list
                    // enumerator is never touched again.
                    bfmu = default(List<SoapDishConflict>.Enumerator);
                    return false;
                }
                bfmm = new bga();
                bfmm.conflict = bfmu.Current;
                bfmv = model.MemberParts(bfmm.conflict.Role).Where(bfmm.ahpk ?? (bfmm.ahpk = bfmm.ahpl)).GetEnumerator();
                bfmc = -5;
            }
        }

        private void bfmw()
        {
            bfmc = -1;
            if (bfmt != null)
            {
                bfmt.Dispose();
            }
        }

        private void bfmx()
        {
            bfmc = -1;
            bfmu.Dispose();
        }

        private void bfmy()
        {
            bfmc = -4;
            if (bfmv != null)
            {
                bfmv.Dispose();
            }
        }

        (CadVector3[] Points,bool Closed,string? Label,bool Warning) IEnumerator<(CadVector3[] Points,bool Closed,string? Label,bool Warning)>.Current
        {
            [DebuggerHidden]
            get
            {
                return bfmd;
            }
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        [DebuggerHidden]
        IEnumerator<(CadVector3[] Points,bool Closed,string? Label,bool Warning)> IEnumerable<(CadVector3[] Points,bool Closed,string? Label,bool Warning)>.GetEnumerator()
        {
            hhd hhd;
            // The same object is reused for the first enumeration on the thread that created it.
            // Any other caller gets a new copy, so concurrent enumerations never share state.
            if (bfmc == -2 && bfme == Environment.CurrentManagedThreadId)
            {
                bfmc = 0;
                hhd = this;
            }
            else
            {
                hhd = new hhd(0);
            }
            hhd.model = bfmg;
            hhd.viewMode = bfmf;
            hhd.cleanProgress = bfmh;
            return hhd;
        }
    }

    /// <summary>
    /// Produces the outer ring circle and then, only when the inner radius r - w/2 is positive, the
    /// inner one. For example r 10 and w 4 give circles of radius 12 and 8, while r 2 and w 4 give
    /// the outer circle alone.
    /// </summary>
    private sealed class hhi : IEnumerable<Vector2[]>, IEnumerable, IEnumerator<Vector2[]>, IEnumerator, IDisposable
    {
        private int state;

        private Vector2[] current;

        private int initialThreadId;

        private double cx;

        public double bfoh;

        private double cy;

        public double bfoi;

        private double r;

        public double bfoj;

        private double w;

        public double bfok;

        private bmx closure;
        [DebuggerHidden]
        public hhi(int state)
        {
            this.state = state;
            initialThreadId = Environment.CurrentManagedThreadId;
        }

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            closure = null;
            state = -2;
        }

        bool IEnumerator.MoveNext()
        {
            switch (state)
            {
            default:
                return false;
            case 0:
                state = -1;
                closure = new bmx();
                closure.cx = cx;
                closure.cy = cy;
                current = closure.aiel(r + w / 2.0);
                state = 1;
                return true;
            case 1:
                state = -1;
                // When the width reaches or exceeds twice the radius there is no inner circle, so
                // the ring ends after one outline.
                if (r - w / 2.0 > 0.0)
                {
                    current = closure.aiel(r - w / 2.0);
                    state = 2;
                    return true;
                }
                break;
            case 2:
                state = -1;
                break;
            }
            return false;
        }

        Vector2[] IEnumerator<Vector2[]>.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        [DebuggerHidden]
        IEnumerator<Vector2[]> IEnumerable<Vector2[]>.GetEnumerator()
        {
            hhi hhi;
            if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                hhi = this;
            }
            else
            {
                hhi = new hhi(0);
            }
            hhi.cx = bfoh;
            hhi.cy = bfoi;
            hhi.r = bfoj;
            hhi.w = bfok;
            return hhi;
        }
    }

    /// <summary>
    /// Produces the guide outlines for one split collar primitive. A mill gives two 32-point
    /// circles and four bars, a clip gives the same, a bolt gives two hexagons and six edges, a
    /// tooth gives one rectangle and a pin one segment. An unknown shape yields nothing.
    /// </summary>
    private sealed class hhn : IEnumerable<(Vector3[] Points,bool Closed)>, IEnumerable, IEnumerator<(Vector3[] Points,bool Closed)>, IEnumerator, IDisposable
    {
        private int state;

        private (Vector3[] Points,bool Closed) current;

        private int initialThreadId;

        private SplitCollarReferencePrimitive p;

        public SplitCollarReferencePrimitive bfqa;

        private bjp closure;

        private int offset;

        private IReadOnlyList<CadVector2> ring;

        private IEnumerator<CadVector2> ringEnumerator;
        [DebuggerHidden]
        public hhn(int state)
        {
            this.state = state;
            initialThreadId = Environment.CurrentManagedThreadId;
        }

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            int num = state;
            // The ring enumerator is open only in states -3 and 11, so it is disposed only there.
            if (num == -3 || num == 11)
            {
                try
                {
                }
                finally
                {
                    DisposeRingEnumerator();
                }
            }
            closure = null;
            ring = null;
            ringEnumerator = null;
            state = -2;
        }

        bool IEnumerator.MoveNext()
        {
            try
            {
                switch (state)
                {
                default:
                    return false;
                case 0:
                    state = -1;
                    closure = new bjp();
                    closure.p = p;
                    switch (closure.p.Shape)
                    {
                    case SplitCollarReferenceShape.Mill:
                        current = (Enumerable.Range(0, 32).Select(closure.ahxm).ToArray(), Closed: true);
                        state = 3;
                        return true;
                    case SplitCollarReferenceShape.Clip:
                        current = (Enumerable.Range(0, 32).Select(closure.ahxp).ToArray(), Closed: true);
                        state = 6;
                        return true;
                    case SplitCollarReferenceShape.Bolt:
                        ring = SplitCollarHardwareLayout.HexagonRing(closure.p.From.X, closure.p.From.Z, closure.p.Radius);
                        current = (ring.Select(closure.ahxr).ToArray(), Closed: true);
                        state = 9;
                        return true;
                    case SplitCollarReferenceShape.Tooth:
                        {
                            var bounds = closure.p.Bounds;
                            double y = closure.p.From.Y;
                            current = (new Vector3[4]
                            {
                                pkl(bounds.X0, y, bounds.Z0),
                                pkl(bounds.X1, y, bounds.Z0),
                                pkl(bounds.X1, y, bounds.Z1),
                                pkl(bounds.X0, y, bounds.Z1)
                            }, Closed: true);
                            state = 2;
                            return true;
                        }
                    case SplitCollarReferenceShape.Pin:
                        current = (new Vector3[2]
                        {
                            pkl(closure.p.From.X, closure.p.From.Y, closure.p.From.Z),
                            pkl(closure.p.To.X, closure.p.To.Y, closure.p.To.Z)
                        }, Closed: false);
                        state = 1;
                        return true;
                    default:
                        return false;
                    }
                case 1:
                    state = -1;
                    return false;
                case 2:
                    state = -1;
                    return false;
                case 3:
                    state = -1;
                    current = (Enumerable.Range(0, 32).Select(closure.ahxn).ToArray(), Closed: true);
                    state = 4;
                    return true;
                case 4:
                    state = -1;
                    offset = 0;
                    return YieldMillBar();
                case 5:
                    state = -1;
                    // Bars are taken at every eighth of the 32 circle points, giving offsets 0, 8,
                    // 16 and 24, which makes four bars joining the two end circles.
                    offset += 8;
                    return YieldMillBar();
                case 6:
                    state = -1;
                    current = (Enumerable.Range(0, 32).Select(closure.ahxq).ToArray(), Closed: true);
                    state = 7;
                    return true;
                case 7:
                    state = -1;
                    offset = 0;
                    return YieldClipBar();
                case 8:
                    state = -1;
                    offset += 8;
                    return YieldClipBar();
                case 9:
                    state = -1;
                    current = (ring.Select(closure.ahxs).ToArray(), Closed: true);
                    state = 10;
                    return true;
                case 10:
                    state = -1;
                    ringEnumerator = ring.GetEnumerator();
                    state = -3;
                    // One vertical edge is drawn per hexagon corner, from the From height to the
                    // To height, joining the two hexagons.
                    return YieldBoltEdge();
                case 11:
                    state = -3;
                    return YieldBoltEdge();
                }
            }
            catch
            {
                ((IDisposable)this).Dispose();
                throw;
            }
        }

        private bool YieldMillBar()
        {
            if (offset < 32)
            {
                current = (new Vector3[2]
                {
                    closure.ahxl(closure.p.From.Z, offset),
                    closure.ahxl(closure.p.To.Z, offset)
                }, Closed: false);
                state = 5;
                return true;
            }
            return false;
        }

        private bool YieldClipBar()
        {
            if (offset < 32)
            {
                current = (new Vector3[2]
                {
                    closure.ahxo(closure.p.From.Y, offset),
                    closure.ahxo(closure.p.To.Y, offset)
                }, Closed: false);
                state = 8;
                return true;
            }
            return false;
        }

        private bool YieldBoltEdge()
        {
            if (ringEnumerator.MoveNext())
            {
                CadVector2 corner = ringEnumerator.Current;
                current = (new Vector3[2]
                {
                    pkl(corner.X, closure.p.From.Y, corner.Y),
                    pkl(corner.X, closure.p.To.Y, corner.Y)
                }, Closed: false);
                state = 11;
                return true;
            }
            DisposeRingEnumerator();
            ringEnumerator = null;
            return false;
        }

        private void DisposeRingEnumerator()
        {
            state = -1;
            if (ringEnumerator != null)
            {
                ringEnumerator.Dispose();
            }
        }

        (Vector3[] Points,bool Closed) IEnumerator<(Vector3[] Points,bool Closed)>.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        [DebuggerHidden]
        IEnumerator<(Vector3[] Points,bool Closed)> IEnumerable<(Vector3[] Points,bool Closed)>.GetEnumerator()
        {
            hhn hhn;
            if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                hhn = this;
            }
            else
            {
                hhn = new hhn(0);
            }
            hhn.p = bfqa;
            return hhn;
        }
    }
}
