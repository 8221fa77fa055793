using TorviNia.Core;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bookmark;

    /// <summary>One page's poses and clearances.</summary>
    /// <param name="Gz">Guarded window z.</param>
    /// <param name="Zb">Phantom-bump z.</param>
    /// <param name="Dc">Lower cover clearance.</param>
    /// <param name="Dx">Upper cover clearance.</param>
    /// <param name="Part">Bookmark part of the page.</param>
    /// <param name="Top">Top clearance, or null.</param>
    public sealed record BookmarkPagePose(
        double Gz, double Zb, double Dc, double Dx, BookmarkPart Part, double? Top);

    /// <summary>One page's clearance with the window evidence.</summary>
    public sealed record BookmarkPageClearance(
        double Up, double Lo, double Gap, double Area, double? Top, BookmarkPart Part, double? Y,
        BookmarkWindow Window, double Side)
    {
        /// <summary>min(Up, Lo).</summary>
        public double All => Math.Min(Up, Lo);
        /// <summary>Area &gt; 1e-6.</summary>
        public bool InWindow => Area > 1e-6;
    }

    /// <summary>One bound relation between two bookmark pages.</summary>
    public sealed record BookmarkBound(double LoL, double LoU, double HiL, double HiU,
        BookmarkPagePose WLo, BookmarkPagePose WHi)
    {
        /// <summary>IsFinite(HiU).</summary>
        public bool UpperProven => double.IsFinite(HiU);
        /// <summary>ClassifyBound at 1e-7.</summary>
        public BookmarkRelationClass Class =>
            BookmarkRelationClassifier.ClassifyBound(LoL, LoU, HiL, HiU, 1e-7);
    }

    /// <summary>The Up/Lo/All axis bounds.</summary>
    public sealed record BookmarkPageBound(BookmarkBound Up, BookmarkBound Lo, BookmarkBound All,
        BookmarkTop UnionTop, BookmarkTop IntersectionTop);
