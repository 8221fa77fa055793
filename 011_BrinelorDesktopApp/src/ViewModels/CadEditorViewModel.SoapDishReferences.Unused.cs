/*
 * Two lazy outline generators for reference drawings: hhi yields the outer and, when it exists,
 * inner circle of a ring, and hhn yields the guide outlines for one split collar primitive
 * according to its shape. Both work as step-by-step enumerators. GetEnumerator copies the public
 * input fields into private working fields, either on the same instance or on a fresh one. Each
 * MoveNext then resumes from the integer state, sets current and records the next state. A closure
 * object is created on the first MoveNext and shared by the later steps, and Dispose drops it and
 * sets the state to -2.
 */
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

// Left out of the build (011_remove.txt): moved unchanged from CadEditorViewModel.SoapDishReferences.cs. Two orphan compiler-generated
// iterator state machines (hhi: ring circles, hhn: split-collar guide outlines) that nothing instantiates, written against
// lost closure classes (bmx, bjp) and a SplitCollarReferenceShape set (Mill/Clip/Bolt/Tooth/Pin) that 016 does not have;
// the built form of hhn is SplitCollarWireframe (CadEditorViewModel.SplitCollarDimensionBuild.cs).
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Produces the outer ring circle and then, only when the inner radius r - w/2 is positive, the
    /// inner one. For example r 10 and w 4 give circles of radius 12 and 8, while r 2 and w 4 give
    /// the outer circle alone.
    /// </summary>
    private sealed class hhi : IEnumerable<Vector2[]>, IEnumerable, IEnumerator<Vector2[]>, IEnumerator, IDisposable
    {
        /// <summary>
        /// State 0 means not started, 1 means the outer circle was yielded and 2 means the inner
        /// one was. -1 means finished or between steps, and -2 means enumerable but not yet
        /// enumerating.
        /// </summary>
        private int state;

        private Vector2[] current;

        private int initialThreadId;

        private double cx;

        /// <summary>
        /// The public fields bfoh, bfoi, bfoj and bfok hold the inputs. GetEnumerator copies them
        /// into cx, cy, r and w, so each enumerator works on its own values.
        /// </summary>
        public double bfoh;

        private double cy;

        public double bfoi;

        private double r;

        public double bfoj;

        private double w;

        public double bfok;

        /// <summary>
        /// Created on the first MoveNext with the centre, then reused for the inner circle.
        /// </summary>
        private bmx closure;
        [DebuggerHidden]
        public hhi(int state)
        {
            this.state = state;
            // The thread is recorded so that GetEnumerator reuses this instance only on the thread
            // that created it.
            initialThreadId = Environment.CurrentManagedThreadId;
        }

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            closure = null;
            // Returning to -2 lets a later GetEnumerator call on the same thread reuse this
            // instance.
            state = -2;
        }

        bool IEnumerator.MoveNext()
        {
            switch (state)
            {
            // States -1 and -2 land here, so a finished enumerator, or one not obtained through
            // GetEnumerator, yields nothing.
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
                // After the inner circle the sequence ends.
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
            // Reset is not supported, so a second pass needs another GetEnumerator call.
            throw new NotSupportedException();
        }

        [DebuggerHidden]
        IEnumerator<Vector2[]> IEnumerable<Vector2[]>.GetEnumerator()
        {
            hhi hhi;
            // Handing out this instance is limited to a still-unused enumerable (state -2) on the
            // creating thread. Any other case gets a fresh instance, so concurrent or repeated
            // passes don't share state.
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
        /// <summary>
        /// State 0 means start. States 1 and 2 end the pin and tooth, 3 to 5 step the mill, 6 to 8
        /// the clip, and 9 to 11 the bolt. -3 marks an open ring enumerator.
        /// </summary>
        private int state;

        private (Vector3[] Points,bool Closed) current;

        private int initialThreadId;

        private SplitCollarReferencePrimitive p;

        /// <summary>
        /// bfqa is the primitive as given to the enumerable, and GetEnumerator copies it into p.
        /// </summary>
        public SplitCollarReferencePrimitive bfqa;

        private bjp closure;

        /// <summary>
        /// Index into the 32 circle points for the current bar, stepping by 8.
        /// </summary>
        private int offset;

        /// <summary>
        /// The hexagon corners are computed once and reused for both hexagons and for the edges
        /// between them.
        /// </summary>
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
            // Dispose can run mid-sequence, for example when a caller stops early, so it must
            // close an open ring enumerator before clearing the references.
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
                    // The shape picks the first outline and the state from which the remaining
                    // outlines follow.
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
                        // The hexagon is laid out around From.X and From.Z with the primitive's
                        // radius.
                        ring = SplitCollarHardwareLayout.HexagonRing(closure.p.From.X, closure.p.From.Z, closure.p.Radius);
                        current = (ring.Select(closure.ahxr).ToArray(), Closed: true);
                        state = 9;
                        return true;
                    case SplitCollarReferenceShape.Tooth:
                        {
                            // The rectangle lies at height From.Y, with corners in the order
                            // (X0,Z0), (X1,Z0), (X1,Z1), (X0,Z1) so the closed outline runs around
                            // the edge.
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
                        // A pin is a single open segment from From to To.
                        current = (new Vector3[2]
                        {
                            pkl(closure.p.From.X, closure.p.From.Y, closure.p.From.Z),
                            pkl(closure.p.To.X, closure.p.To.Y, closure.p.To.Z)
                        }, Closed: false);
                        state = 1;
                        return true;
                    // An unknown shape ends the sequence at once, with no outline.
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
                    // Second mill circle, yielded before the bars.
                    current = (Enumerable.Range(0, 32).Select(closure.ahxn).ToArray(), Closed: true);
                    state = 4;
                    return true;
                case 4:
                    state = -1;
                    // The first bar starts at point 0.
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
                    // Second hexagon, drawn from the same corners, yielded before the vertical
                    // edges.
                    current = (ring.Select(closure.ahxs).ToArray(), Closed: true);
                    state = 10;
                    return true;
                case 10:
                    state = -1;
                    // Setting -3 before the first edge means that an exception or early Dispose
                    // from here on closes this enumerator.
                    ringEnumerator = ring.GetEnumerator();
                    state = -3;
                    // One vertical edge is drawn per hexagon corner, from the From height to the
                    // To height, joining the two hexagons.
                    return YieldBoltEdge();
                case 11:
                    // State -3 is restored while advancing, so Dispose still sees the enumerator
                    // as open.
                    state = -3;
                    return YieldBoltEdge();
                }
            }
            catch
            {
                ((IDisposable)this).Dispose();
                // Disposing before rethrowing closes any open ring enumerator and leaves the
                // instance in state -2.
                throw;
            }
        }

        private bool YieldMillBar()
        {
            // When the offset reaches 32 the bars are done, and MoveNext returns false with the
            // state left at -1.
            if (offset < 32)
            {
                // Each mill bar joins the same circle point at the From.Z and To.Z positions.
                current = (new Vector3[2]
                {
                    closure.ahxl(closure.p.From.Z, offset),
                    closure.ahxl(closure.p.To.Z, offset)
                }, Closed: false);
                // State 5 makes the next MoveNext advance the offset by 8 before the next bar.
                state = 5;
                return true;
            }
            return false;
        }

        private bool YieldClipBar()
        {
            if (offset < 32)
            {
                // Clip bars join the same circle point at the From.Y and To.Y heights instead of
                // the Z positions.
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
            // Each corner of the hexagon ring gives one edge, so six corners give six edges.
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
            // After the last corner the enumerator is closed and the state drops to -1, which ends
            // the sequence.
            DisposeRingEnumerator();
            ringEnumerator = null;
            return false;
        }

        private void DisposeRingEnumerator()
        {
            // The state leaves -3 before disposing, so a later Dispose does not close the
            // enumerator a second time.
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
            // The same reuse rule as for the ring circles: this instance only while still at -2 on
            // the creating thread, otherwise a fresh one.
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
