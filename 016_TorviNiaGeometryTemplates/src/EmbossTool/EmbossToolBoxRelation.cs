/*
 * Holds the result of relating a box to an emboss tool: interval lists for each relation kind,
 * per-part relations, joint part names, evidence and an optional error tuple. Of picks one overall
 * list by kind, while PartsAt and PartsAny query the per-part relations.
 */
using System.Collections.Generic;
using System.Linq;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.EmbossTool
{
    public sealed record EmbossToolBoxRelation(IReadOnlyList<CookieCutterInterval> Hit, IReadOnlyList<CookieCutterInterval> Poss, IReadOnlyList<CookieCutterInterval> Touch, IReadOnlyList<CookieCutterInterval> PTouch, IReadOnlyList<CookieCutterInterval> Cover,
        IReadOnlyList<CookieCutterInterval> Shrink, IReadOnlyList<string> Used, IReadOnlyList<EmbossToolPartRelation> Parts, IReadOnlyList<string> Joint, IReadOnlyList<EmbossToolJointEvidence> Evidence, (double B1, double B2, double Area)? Error)
    {
        /// <summary>
        /// Only Hit, Poss and Touch map to their own lists; any other kind value returns PTouch.
        /// </summary>
        public IReadOnlyList<CookieCutterInterval> Of(EmbossToolRelationKind kind) => (kind) switch
        {
            EmbossToolRelationKind.Hit => Hit,
            EmbossToolRelationKind.Poss => Poss,
            EmbossToolRelationKind.Touch => Touch,
            _ => PTouch,
        };

        // Parts of the given kind at distance d; joint parts are dropped when any non-joint part is present
        public IReadOnlyList<string> PartsAt(EmbossToolRelationKind kind, double d)
        {
            // Keeps the part names, in Parts order, whose intervals of this kind satisfy
            // CookieCutterIntervals.Any at d.
            var hits = Parts.Where(p => CookieCutterIntervals.Any(p.Of(kind), d)).Select(p => p.Part).ToList();
            // Example: with Joint {J}, hits {A, J} returns {A}, but hits {J} alone stays {J}.
            if (Joint.Count <= 0 || !hits.Any(n => !Joint.Contains(n)))
                return hits;
            return hits.Where(n => !Joint.Contains(n)).ToList();
        }

        // Parts that have any interval of the given kind
        public IReadOnlyList<string> PartsAny(EmbossToolRelationKind kind) => [.. Parts.Where(p => p.Of(kind).Count > 0).Select(p => p.Part)];
    }
}
