using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Geometry.Templates.CookieCutter
{
    /// <summary>
    /// Snapshot of one point S along the pressing path. Rows and Away are kept in separate lists,
    /// so only Rows is searched by state.
    /// </summary>
    public sealed record CookieCutterPathAt(double S, int PhaseIndex, CookieCutterPhaseId Phase, double Delta, bool Boundary, CookieCutterContactState State, CookieCutterContactState KnownState, IReadOnlyList<CookieCutterPathAtRow> Rows, IReadOnlyList<CookieCutterPathRow> Away, CookieCutterSoftBand Soft, double CutterZ, double? StampB)
    {
        /// <summary>
        /// The contact states in order: Hit, Possible, PossibleTouch, Touch.
        /// </summary>
        public static IReadOnlyList<CookieCutterContactState> Order { get; } = new[]
        {
            CookieCutterContactState.Hit,
            CookieCutterContactState.Possible,
            CookieCutterContactState.PossibleTouch,
            CookieCutterContactState.Touch,
        };

        public IReadOnlyList<CookieCutterPathAtRow> By(CookieCutterContactState state)
        {
            // A new list is built on each call, so callers can change the result without touching
            // Rows. Rows keep their order, and no matches gives an empty list.
            var out_ = new List<CookieCutterPathAtRow>();
            out_.AddRange(Rows.Where(r => r.State == state));
            return out_;
        }
        /// <summary>
        /// Gets the rows that match the known state, or an empty list when the known state is Unknown.
        /// </summary>
        public IReadOnlyList<CookieCutterPathAtRow> Who => KnownState != CookieCutterContactState.Unknown ? By(KnownState) : Array.Empty<CookieCutterPathAtRow>();
        
        /// <summary>
        /// Gets the rows whose contact state is Unknown.
        /// </summary>
        public IReadOnlyList<CookieCutterPathAtRow> UnknownRows => By(CookieCutterContactState.Unknown);

        /// <summary>
        /// True when any away row exists, whatever the states of those rows, because only the count
        /// is checked.
        /// </summary>
        public bool HasAwayHit => Away.Count > 0;
    }

    public sealed record CookieCutterRelationIssue(string Code, string Level, string Field, string Group, CookieCutterPathRow Row);

    /// <summary>
    /// AtRest and Path carry separate states for one member against a reference, so the two can
    /// disagree.
    /// </summary>
    public sealed record CookieCutterReferenceRelation(CookieCutterRelationObject Reference, CookieCutterMember Member, bool Unknown, string Why, CookieCutterContactState AtRest, CookieCutterContactState Path, CookieCutterPathRow Row);
}
