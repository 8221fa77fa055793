/*
 * Holds the result types of a flower-frog geometry check: per-stage stem checks, per-station
 * process results whose hit, unknown, off, touch and checked lists are filled elsewhere, the
 * solved path with plate and stem travel, and pose and view records for frames along that path.
 * FlowerFrogStatus keeps one status layer per string key and turns layers into display text
 * through FlowerFrogParameterResolver.Phrase. Text appends a layer's limit to its display word,
 * and Line joins the text of the layers that are set, in key order. Limited reads layers through
 * the indexer, so any of its five keys that was never set counts as unknown and makes Limited
 * true.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.FlowerFrog
{
    /// <summary>一个孔柄提升阶段的检查。</summary>
    public sealed class FlowerFrogStemCheck
    {
        /// <summary>阶段状态。</summary>
        public required string State { get; set; }
        /// <summary>参考柄已丢失。</summary>
        public bool ReferenceLost { get; init; }
        /// <summary>原因。</summary>
        public string Why { get; init; } = "";
        /// <summary>命中的孔。</summary>
        public FlowerFrogHole? Hole { get; init; }
        /// <summary>中心X。</summary>
        public double Cx { get; init; }
        /// <summary>中心Y。</summary>
        public double Cy { get; init; }
        /// <summary>提升距离。</summary>
        public double Dep { get; init; }
        /// <summary>偏位计数。</summary>
        public int Off { get; set; }
        /// <summary>未知计数。</summary>
        public int Unknown { get; set; }
        /// <summary>零件引用列表。</summary>
        public List<FlowerFrogCheckItem> Refs { get; } = [];
    }

    /// <summary>一个工位的检查结果。</summary>
    public sealed class FlowerFrogProcess
    {
        /// <summary>工位编号。</summary>
        public required string Id { get; init; }
        /// <summary>移动轴。</summary>
        public required string Mover { get; init; }
        /// <summary>起始行程。</summary>
        public required double S0 { get; init; }
        /// <summary>零件引用。</summary>
        public required List<FlowerFrogCheckItem> Refs { get; init; }
        /// <summary>允许偏位的零件编号。</summary>
        public IReadOnlyList<string> OptionalOff { get; init; } = [];
        /// <summary>命中。</summary>
        public List<FlowerFrogCheckItem> Hits { get; } = [];
        /// <summary>未知命中。</summary>
        public List<FlowerFrogCheckItem> Unknown { get; } = [];
        /// <summary>偏位命中。</summary>
        public List<FlowerFrogCheckItem> Off { get; } = [];
        /// <summary>接触中的零件。</summary>
        public List<FlowerFrogCheckItem> Touch { get; } = [];
        /// <summary>已检查的零件。</summary>
        public List<FlowerFrogCheckItem> Checked { get; } = [];
        /// <summary>工位状态。</summary>
        public string State { get; set; } = "ok";
    }

    /// <summary>求出的路径。</summary>
    public sealed class FlowerFrogPath
    {
        /// <summary>板行程。</summary>
        public required double PlateTravel { get; init; }
        /// <summary>柄行程。</summary>
        public required double StemTravel { get; init; }
        /// <summary>工位明细。</summary>
        public required IReadOnlyDictionary<string, FlowerFrogProcess> Procs { get; init; }
    }

    /// <summary>路径上的状态值。</summary>
    public sealed record FlowerFrogPathAt(
        string State,
        IReadOnlyList<FlowerFrogCheckItem> Refs,
        double Plate,
        double? Stem,
        IReadOnlyList<string> Kinds);

    /// <summary>路径上一帧的姿态。</summary>
    /// <param name="Progress">进度。</param>
    /// <param name="Plate">板行程。</param>
    /// <param name="Stem">柄行程。</param>
    /// <param name="Phase">阶段。</param>
    /// <param name="Segment">线段序号。</param>
    /// <param name="State">状态。</param>
    /// <param name="Kinds">各工位状态。</param>
    /// <param name="Refs">接触零件。</param>
    public sealed record FlowerFrogPathPose(
        double Progress,
        double Plate,
        double? Stem,
        string Phase,
        int Segment,
        string State,
        IReadOnlyList<string> Kinds,
        IReadOnlyList<FlowerFrogCheckItem> Refs);

    /// <summary>说明层。</summary>
    /// <param name="State">说明层状态。</param>
    /// <param name="Why">原因。</param>
    /// <param name="Lim">限制文本。</param>
    /// <param name="Word">状态显示词覆盖。</param>
    public sealed record FlowerFrogStatusLayer(string State, string Why, string Lim = "", string Word = "");

    /// <summary>分层状态说明。</summary>
    public sealed class FlowerFrogStatus
    {
        /// <summary>
        /// Ordinal comparison makes keys case-sensitive, so "Fit" and "fit" would be separate
        /// layers; this class only adds or replaces layers and never removes one.
        /// </summary>
        private readonly Dictionary<string, FlowerFrogStatusLayer> _layers = new(StringComparer.Ordinal);

        /// <summary>说明层键。</summary>
        public static IReadOnlyList<string> Keys { get; } =
            ["geom", "holes", "support", "fit", "stem", "path", "mfg", "real"];

        /// <summary>摘要行默认层。</summary>
        public static IReadOnlyList<string> LineKeys { get; } =
            ["geom", "holes", "support", "fit", "stem", "path"];

        /// <summary>状态摘要顺序。</summary>
        public static IReadOnlyList<string> SummaryKeys { get; } =
            ["geom", "holes", "support", "fit", "stem", "path", "mfg"];
        /// <summary>读取层。</summary>
        public FlowerFrogStatusLayer this[string key] =>
            _layers.TryGetValue(key, out var s) ? s : new FlowerFrogStatusLayer("unknown", "");

        /// <summary>是否已有某层。</summary>
        public bool Has(string key) => _layers.ContainsKey(key);

        /// <summary>
        /// Each call replaces the whole layer, so setting a key again without lim or word clears
        /// any limit or word override given by an earlier call.
        /// </summary>
        internal void Set(string key, string state, string why, string lim = "", string word = "") =>
            _layers[key] = new FlowerFrogStatusLayer(state, why, lim, word);

        /// <summary>显示词。</summary>
        public string Word(string key)
        {
            // For a missing key the indexer returns a new "unknown" layer with empty Lim and Word,
            // so an unset key falls through to the phrase for state "unknown".
            var s = this[key];
            // A non-empty Word stored on the layer wins over every phrase lookup below.
            if (s.Word.Length > 0) return s.Word;
            // Only the path layer has its own partial phrase: a fit layer in state "partial" looks
            // up "state.partial", while a path layer in state "partial" looks up
            // "state.path.partial".
            if (key == "path" && s.State == "partial")
                return FlowerFrogParameterResolver.Phrase("state.path.partial");
            // Otherwise the phrase key is built from the state alone; for example, state "off" on
            // any layer gives "state.off".
            return FlowerFrogParameterResolver.Phrase("state." + s.State);
        }
        /// <summary>状态文字。</summary>
        public string Text(string key) => this[key].Lim.Length > 0
            ? FlowerFrogParameterResolver.Phrase("status.lim", Word(key), this[key].Lim)
            : Word(key);

        /// <summary>限制依据层。</summary>
        private static readonly string[] LimitedKeys = ["support", "fit", "stem", "path", "holes"];
        /// <summary>是否有限制。</summary>
        public bool Limited => LimitedKeys.Any(k => this[k].Lim.Length > 0 ||
            this[k].State is "off" or "unknown" or "partial");

        /// <summary>摘要行。</summary>
        public string Line(IReadOnlyList<string>? keys = null)
        {
            // Keys that were never set are skipped instead of being shown as unknown, and the
            // order of the given keys (LineKeys by default) sets the order of the items. Each item
            // comes from the "status.item" phrase, filled with the "layer." phrase for the key and
            // the layer's Text.
            var shown = (keys ?? LineKeys).Where(Has)
                .Select(k => FlowerFrogParameterResolver.Phrase(
                    "status.item",
                    FlowerFrogParameterResolver.Phrase("layer." + k),
                    Text(k)));
            // If none of the keys is set, the result is an empty string.
            return string.Join(" · ", shown);
        }
    }

    /// <summary>路径状态视图。</summary>
    /// <param name="State">路径状态。</param>
    /// <param name="Hint">提示状态。</param>
    /// <param name="Summary">摘要文本。</param>
    /// <param name="Limit">限制文本。</param>
    /// <param name="Procs">工位状态（状态, 依据）。</param>
    /// <param name="Hits">命中数。</param>
    /// <param name="Unknown">未知数。</param>
    /// <param name="Off">偏位数。</param>
    public sealed record FlowerFrogPathView(string State, string Hint, string Summary, string Limit,
        IReadOnlyDictionary<string, (string State, string Why)> Procs, int Hits, int Unknown, int Off);
}
