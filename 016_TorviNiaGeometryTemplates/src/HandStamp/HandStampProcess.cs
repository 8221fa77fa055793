/*
 * Turns a precomputed stamp relation result into a readout at one point s of a normalized
 * approach, hold and leave stroke. PhaseAt maps s to a phase and an offset delta. PathAt uses that
 * delta to look up each row's contact intervals and reduce them to a per-row state and an overall
 * state. PathAtText renders that snapshot as phrase keys. The other methods build phrases for a
 * whole obstacle row, its joint evidence and the paper material gap, ranked by PathOrder or by a
 * fixed precedence.
 */
namespace TorviNia.Geometry.Templates.HandStamp;

using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Geometry.Templates.CookieCutter;

public static class HandStampProcess
{
    /// <summary>
    /// Widens the 0.4 and 0.6 boundaries so that s values within 1e-12 of either one land in Hold.
    /// </summary>
    private const double Tol=1e-12;

    // Piecewise motion over fixed s-boundaries (0.4 / 0.6).
    public static HandStampPhaseAt PhaseAt(double travel,double s)
    {
        double approachEnd=0.4;
        double leaveStart=0.6;
        // Non-finite s is treated as 0, then the value is clamped to [0,1].
        s=System.Math.Max(0.0,System.Math.Min(1.0,double.IsFinite(s)?s:0.0));
        if(s<approachEnd-Tol)
        {
            // Approach shrinks delta linearly from travel to 0; for example, s=0.2 and travel=10
            // give phase 0.5 and delta 5.
            double phase=s/approachEnd;
            return new HandStampPhaseAt(HandStampPhase.Approach,phase,travel*(1.0-phase));
        }
        if(s<=leaveStart+Tol)
        {
            // Throughout Hold the offset stays at 0, and phase is the fraction of the 0.4 to 0.6
            // window.
            return new HandStampPhaseAt(HandStampPhase.Hold,(s-approachEnd)/(leaveStart-approachEnd),0.0);
        }
        // Leave mirrors Approach; for example, s=0.8 and travel=10 give clear 0.5 and delta 5.
        double clear=(s-leaveStart)/(1.0-leaveStart);
        return new HandStampPhaseAt(HandStampPhase.Leave,clear,travel*clear);
    }

    // The s processing path: the verdict at the same instant.
    public static HandStampPathAt PathAt(HandStampRelationResult result,double s)
    {
        System.ArgumentNullException.ThrowIfNull(result);
        // Paper is reported as off only when PaperScope holds the enum's default value.
        var off=result.PaperScope==default(HandStampReferenceScope)
            ?new[] { HandStampRelationObject.Paper }
            :Array.Empty<HandStampRelationObject>();
        // Invalid input short-circuits with no phase, no position and no rows, marking the overall
        // state Unknown and the worst state Clear.
        if(result.InputInvalid)return new HandStampPathAt(s,null,null,HandStampContactState.Unknown,
            HandStampContactState.Clear,Array.Empty<HandStampRowAt>(),
            off,Array.Empty<HandStampAway>(),true);

        var phase=PhaseAt(result.Position.Travel,s);
        double delta=phase.Delta;
        var rows=new List<HandStampRowAt>(result.Rows.Count);
        foreach(var row in result.Rows)
        {
            if(row.IsUnknown){rows.Add(new HandStampRowAt(row.Target,HandStampContactState.Unknown,Array.Empty<HandStampPart>(),row.Why));continue;}
            var rel=row.Relation;
            // Checks run in the order Hit, Poss, Touch, PTouch, and only the first interval set
            // containing delta decides the row's state.
            bool hit=CookieCutterIntervals.Any(rel.Hit,delta);
            bool poss=!hit&&CookieCutterIntervals.Any(rel.Poss,delta);
            bool touch=!hit&&!poss&&CookieCutterIntervals.Any(rel.Touch,delta);
            bool ptouch=!hit&&!poss&&!touch&&CookieCutterIntervals.Any(rel.PTouch,delta);
            var state=hit?HandStampContactState.Hit:poss?HandStampContactState.Possible
                :touch?HandStampContactState.Touch:ptouch?HandStampContactState.PossibleTouch
                :HandStampContactState.Clear;
            // Parts are looked up only for non-clear states, so KindOf never sees Clear; unknown
            // rows never reach it either.
            rows.Add(new HandStampRowAt(row.Target,state,state==HandStampContactState.Clear
                ?(IReadOnlyList<HandStampPart>)Array.Empty<HandStampPart>():rel.PartsAt(KindOf(state),delta),null));
        }

        var known=rows.Where(x=>x.State!=HandStampContactState.Unknown).ToList();
        bool hasUnknown=rows.Count>known.Count;
        // Worst is the first PathOrder state (Hit, Possible, PossibleTouch, Touch) held by any
        // known row, or Clear if none is.
        var worst=PathOrder.FirstOrDefault(k=>known.Any(x=>x.State==k),HandStampContactState.Clear);
        // Hit or Possible dominate even when unknown rows exist. Otherwise any unknown row makes
        // the result Unknown, and Off occurs only when there are no rows at all.
        var state2=(worst==HandStampContactState.Hit||worst==HandStampContactState.Possible)
            ?worst:hasUnknown?HandStampContactState.Unknown:known.Count==0
                ?HandStampContactState.Off:worst;
        // Lists known targets that hit at some other point of travel but are free at this delta.
        var away=result.Rows
            .Where(r=>!r.IsUnknown&&r.Hit.Count>0&&!CookieCutterIntervals.Any(r.Hit,delta))
            .Select(r=>new HandStampAway(r.Target,r.Hit))
            .ToArray();
        // Position is the contact offset D1 shifted by the current delta.
        return new HandStampPathAt(s,phase,result.Position.D1+delta,state2,worst,rows.AsReadOnly(),off,away,false);
    }

    // ---- Readout surface ----
    public static IReadOnlyList<HandStampContactState> PathOrder { get; }=
        [ HandStampContactState.Hit,HandStampContactState.Possible
            ,HandStampContactState.PossibleTouch, HandStampContactState.Touch ];

    public static HandStampPhrase PathAtText(HandStampPathAt at)
    {
        System.ArgumentNullException.ThrowIfNull(at);
        if(at.InputInvalid)return HandStampPhrase.Of("rel.path.input");
        var off=at.Off;
        // With no rows, the text names the off objects if there are any, and otherwise reports
        // that there is no reference.
        if(at.Rows.Count==0)
            return off.Count>0?HandStampPhrase.Of("rel.path.offNone"
                ,List(off.Select(o=>ObjectShort(o))))
                :HandStampPhrase.Of("rel.path.noRef");
        var known=at.Known;
        var byState=PathOrder.Where(k=>at.By(k).Count>0).ToList();
        var clear=at.Rows.Where(x=>x.State==HandStampContactState.Clear).ToList();
        var unknown=at.Unknown;
        var parts=new List<object>();

        // The head clause carries the highest-ranked present state. It falls back to naming the
        // unknown targets, then to the list of clear rows when something was off or unknown, and
        // then to a bare Clear.
        if(byState.Count>0)parts.Add(HandStampPhrase.Of("rel.path.head",StateName(byState[0]),NamedList(at.By(byState[0]))));
        else if(known.Count==0)parts.Add(HandStampPhrase.Of("rel.path.unkOnly"
            ,List(unknown.Select(x=>ObjectShort(x.Target)))));
        else if(off.Count>0||unknown.Count>0)parts.Add(HandStampPhrase.Of("rel.path.checkedClear",NamedList(clear)));
        else parts.Add(StateName(HandStampContactState.Clear));

        // The remaining present states follow in PathOrder order.
        foreach(var st in byState.Skip(1))parts.Add(HandStampPhrase.Of("rel.path.more",StateName(st),NamedList(at.By(st))));
        // Clear rows get their own clause only after a state head, and only when off or unknown
        // objects make "clear" ambiguous.
        if(byState.Count>0&&clear.Count>0&&(off.Count>0||unknown.Count>0))
            parts.Add(HandStampPhrase.Of("rel.path.moreClear",NamedList(clear)));
        // Unknowns are appended here only when a known row exists, because otherwise the head
        // already named them.
        if(unknown.Count>0&&known.Count>0)parts.Add(HandStampPhrase.Of("rel.path.moreUnk"
            ,List(unknown.Select(x=>ObjectShort(x.Target)))));
        if(off.Count>0)parts.Add(HandStampPhrase.Of("rel.path.moreOff"
            ,List(off.Select(o=>ObjectShort(o)))));
        // Each away target is listed with its full Hit intervals, and the items are joined by the
        // clause separator.
        if(at.Away.Count>0)parts.Add(HandStampPhrase.Of("rel.path.away"
            ,HandStampPhrase.Join("rel.sep.clause",at.Away.Select(x=>HandStampPhrase.Of("rel.path.awayItem"
                ,ObjectFull(x.Target),x.Intervals)))));
        return HandStampPhrase.Concat(parts.ToArray());
    }

    public static HandStampPhrase ObstacleText(HandStampProcessRow row)
    {
        System.ArgumentNullException.ThrowIfNull(row);
        // Unknown rows are explained by their recorded reason rather than by intervals.
        if(row.IsUnknown)return HandStampPhrase.Of("rel.ob.unk",WhyName(row.Target,row.Why));
        var r=row.Relation;
        if(r.Hit.Count>0)
        {
            // A hit is attributed to the joint list when one exists, and otherwise to the parts
            // recorded for the Hit kind, which may yield null.
            object basis=r.Joint.Count>0?HandStampPhrase.Of("rel.paren",List(r.Joint.Select(x=>(object)x)))
                :Parens(HandStampRelationKind.Hit);
            return HandStampPhrase.Concat(HandStampPhrase.Of("rel.ob.hit",basis,r.Hit),
                r.Evidence.Count>0?HandStampPhrase.Of("rel.ob.basis",JointText(r)):null,
                r.Poss.Count>0?HandStampPhrase.Of("rel.ob.hitPoss",r.Poss):null);
        }
        // Without a hit, only one state is reported, checked in the order Poss, PTouch, Touch,
        // unlike the Touch-first order used by PathAt.
        if(r.Poss.Count>0)return HandStampPhrase.Of("rel.ob.poss",Parens(HandStampRelationKind.Poss),r.Poss);
        if(r.PTouch.Count>0)return HandStampPhrase.Of("rel.ob.ptouch",Parens(HandStampRelationKind.PTouch),r.PTouch);
        if(r.Touch.Count>0)return HandStampPhrase.Of("rel.ob.touch",Parens(HandStampRelationKind.Touch),r.Touch);
        return HandStampPhrase.Of("rel.ob.clear");

        object? Parens(HandStampRelationKind k)
        {
            // Returns null when no parts are recorded for the kind, leaving the phrase without a
            // parenthetical.
            var found=r.PartsAny(k);
            return found.Count>0
                ?HandStampPhrase.Of("rel.paren",List(found.Select(x=>(object)x)))
                :null;
        }
    }

    public static HandStampPhrase JointText(HandStampBoxRelation relation)
    {
        System.ArgumentNullException.ThrowIfNull(relation);
        // Without evidence, the result is the empty phrase rather than an empty join.
        if(relation.Evidence.Count==0)return HandStampPhrase.Empty;
        // For each evidence entry, layers lacking a Layer value are dropped and the rest are
        // deduplicated by that value. Their short names come first, followed by the material,
        // centre and occupied z ranges and the interval.
        return HandStampPhrase.Join("rel.sep.clause",relation.Evidence.Select(e=>HandStampPhrase.Of("rel.joint.text"
            ,HandStampPhrase.Join("rel.sep.and",e.Layers.Where(l=>l.Layer!=null)
                .DistinctBy(l=>l.Layer!.Value).Select(l=>l.ShortName)),
            e.MaterialZ0,e.MaterialZ1,e.CenterZ0,e.CenterZ1,e.OccupyZ0,e.OccupyZ1,e.Interval)));
    }

    public static HandStampPhrase PaperMaterialText(HandStampPaperRelation paper)
    {
        System.ArgumentNullException.ThrowIfNull(paper);
        // Only a Known paper scope produces text.
        if(paper.State!=HandStampReferenceScope.Known)return HandStampPhrase.Empty;
        // When no specific material sources are recorded, the body is named instead.
        object who=paper.MaterialWho.Count>0?List(paper.MaterialWho.Select(x=>(object)x)):HandStampPhrase.Of("rel.who.body");
        // Separated without a gap value reads as no overlap. The error clause appears only for a
        // positive ErrorZ, and penetration depth is the negated gap, so a gap of -0.3 reads as
        // depth 0.3. Any class not matched earlier, Touch included, uses the touch key.
        return paper.Material switch
        {
            HandStampGapClass.Separated=>paper.MaterialGap is double s
                ?HandStampPhrase.Of("rel.pmat.sep",paper.MaterialLow,s,
                    paper.ErrorZ>0?HandStampPhrase.Of("rel.pmat.err",paper.ErrorZ):null)
                :HandStampPhrase.Of("rel.pmat.noOverlap"),
            HandStampGapClass.Penetrating=>HandStampPhrase.Of("rel.pmat.pen",who
                ,paper.MaterialGap is double gp?HandStampPhrase.Of("rel.pmat.depth",-gp):null),
            HandStampGapClass.Unconfirmed=>HandStampPhrase.Of("rel.pmat.unconf",who),
            HandStampGapClass.PossibleTouch=>HandStampPhrase.Of("rel.pmat.possTouch",who),
            _=>HandStampPhrase.Of("rel.pmat.touch",who)
        };
    }

    /// <summary>
    /// Classes not listed explicitly, Unconfirmed included, fall to the unconfirmed key.
    /// </summary>
    public static HandStampPhrase GapClassName(HandStampGapClass cls)=>HandStampPhrase.Of(cls switch
    {
        HandStampGapClass.Separated=>"rel.gap.sep",
        HandStampGapClass.Penetrating=>"rel.gap.pen",
        HandStampGapClass.Touch=>"rel.gap.touch",
        HandStampGapClass.PossibleTouch=>"rel.gap.possTouch",
        _=>"rel.gap.unconf"
    });

    /// <summary>
    /// Clear and any unlisted state share the clear key.
    /// </summary>
    public static HandStampPhrase StateName(HandStampContactState state)=>HandStampPhrase.Of(state switch
    {
        HandStampContactState.Hit=>"rel.st.hit",
        HandStampContactState.Possible=>"rel.st.poss",
        HandStampContactState.Touch=>"rel.st.touch",
        HandStampContactState.PossibleTouch=>"rel.st.ptouch",
        HandStampContactState.Unknown=>"rel.st.unk",
        HandStampContactState.Off=>"rel.st.off",
        _=>"rel.st.clear"
    });

    /// <summary>
    /// Every non-Paper object is named as an obstacle.
    /// </summary>
    public static HandStampPhrase ObjectShort(HandStampRelationObject obj)
        =>HandStampPhrase.Of(obj==HandStampRelationObject.Paper?"rel.obj.paper":"rel.obj.obstacle");
    public static HandStampPhrase ObjectFull(HandStampRelationObject obj)
        =>HandStampPhrase.Of(obj==HandStampRelationObject.Paper?"rel.obj.paperRef":"rel.obj.obstacle");
    /// <summary>
    /// A missing or unlisted reason is read as a size problem, with the key chosen per object kind.
    /// </summary>
    public static HandStampPhrase WhyName(HandStampRelationObject obj,HandStampUnknownWhy? why)=>
        HandStampPhrase.Of(why switch
        {
            HandStampUnknownWhy.InvalidValue=>"rel.why.invalid",
            HandStampUnknownWhy.ProcessInput=>"rel.why.input",
            _=>obj==HandStampRelationObject.Paper?"rel.why.pp.size":"rel.why.ob.size"
        });

    /// <summary>
    /// Any state not matched earlier maps to PTouch.
    /// </summary>
    private static HandStampRelationKind KindOf(HandStampContactState st)=>st switch
    {
        HandStampContactState.Hit=>HandStampRelationKind.Hit,
        HandStampContactState.Possible=>HandStampRelationKind.Poss,
        HandStampContactState.Touch=>HandStampRelationKind.Touch,
        _=>HandStampRelationKind.PTouch
    };
    /// <summary>
    /// A target is named together with its parts when there are any, and by its short name alone
    /// otherwise.
    /// </summary>
    private static HandStampPhrase Named(HandStampRowAt x)=>x.Parts.Count>0
        ?HandStampPhrase.Of("rel.path.who",ObjectShort(x.Target),List(x.Parts.Select(p=>(object)p)))
        :ObjectShort(x.Target);
    private static object NamedList(IEnumerable<HandStampRowAt> l)=>List(l.Select(x=>Named(x)));
    private static HandStampPhrase List(IEnumerable<object> items)=>HandStampPhrase.Join("rel.sep.list",items);
}
