using TorviNia.Core.Models;
using System.Collections.Generic;
using System.Linq;
using System;

namespace TorviNia.Core.Templates;

    /// <summary>
    /// A note on a capture.<br/>
    /// <b>Field</b> is the dotted parameter path the note speaks about - "body.plate.diameter".
    /// </summary>
    public sealed record TubeCapNote(string Field, string Code, string Message, string Level = "info", string Tab = "shape");
    /// <summary>
    /// What a capture is about, beyond its text: which other dotted paths it speaks of, and
    /// whether a fix is known for it.
    /// </summary>
    public sealed record TubeCapIssueContext(
        IReadOnlyList<string>? Also = null,
        string? FixGen = null,
        string? PathKey = null,
        string Tab = "shape",
        string Group = "main",
        double Progress = double.NaN,
        string? Phase = null,
        bool AfterMaybe = false);
    /// <summary>
    /// The change that would set a check-capture's claim true.<br/>
    /// <b>Changes</b> is one setting for the common case and several only when there is no
    /// single one-setting answer.<br/>
    /// RemainingCount is the number of checks still failing after this one fix.
    /// </summary>
    public sealed record TubeCapFix(string IssueCode, string Field, string Code, IReadOnlyList<string> Args, string Label, IReadOnlyDictionary<string, TemplateParameterValue> Changes, int RemainingCount, IReadOnlyList<string> NewWarnings)
    {
        /// <summary>
        /// Builds one "set:" string with pairs joined by ';', such as
        /// "set:body.plate.diameter=12.5". Numbers and integers use the invariant culture, and
        /// doubles use "R", so the text does not change with locale and parses back to the same
        /// value. Keys and values are not escaped, so a text or enum value holding ';' or '=' makes
        /// the string ambiguous.
        /// </summary>
        public string Action => "set:" + string.Join(';', Changes.Select((KeyValuePair<string, TemplateParameterValue> c) => c.Key + "=" + c.Value switch
        {
            TemplateNumberValue n => n.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            TemplateIntegerValue i => i.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
            TemplateEnumValue e => e.Value,
            TemplateBooleanValue b => b.Value ? "true" : "false",
            TemplateTextValue t => t.Value,
            var other => other.ToString()
        }));
        /// <summary>
        /// True when the change touches more than one setting - a caller phrasing the sentence
        /// must name every part touched.
        /// </summary>
        public bool ChangesSeveral => Changes.Count > 1;
    }
    /// <summary>
    /// A tube: which ends carry a part and where each lies.<br/>
    /// <c>Source</c> says how the ends were learned: "demo" or "survey".
    /// </summary>
    public sealed class TubeCapTube
    {
        public bool Use { get; init; }
        public TubeCapProfile? Out { get; internal set; }
        public TubeCapProfile? In { get; internal set; }
        public TubeCapClearance? Wall { get; internal set; }
        public bool PartOut { get; internal set; }
        public bool PartIn { get; internal set; }
        public bool OutError { get; internal set; }
        public bool InError { get; internal set; }
        /// <summary>
        /// A tube counts as contradictory when either end failed or the wall clearance is at most
        /// 0.0005, which includes zero and negative walls. A missing Wall adds nothing.
        /// </summary>
        public bool Contradiction => OutError || InError || (Wall is { } w && w.Value <= 0.0005);
        public string Source { get; init; } = "demo";
    }
    /// <summary>
    /// The joint: its top, outer and hole profiles, area and width.<br/>
    /// <c>Exact</c> is false when the joint could not be read exactly.
    /// </summary>
    public sealed record TubeCapJoin(TubeCapProfile Top, TubeCapProfile Outer, TubeCapProfile Hole, double Area, double Width, string At, bool Exact);
    public sealed class TubeCapSeat
    {
        public bool Known { get; internal set; }
        public TubeCapProfile? Surface { get; internal set; }
        public CadVector2 RingAt { get; internal set; }
        /// <summary>
        /// Why is created empty, so callers can add reasons without checking for null.
        /// </summary>
        public List<string> Why { get; } = new();
        /// <summary>
        /// Area, Annulus and Ring start as NaN so that a seat with no sizes is never read as having
        /// sizes of zero.
        /// </summary>
        public double Area { get; internal set; } = double.NaN;
        public double Annulus { get; internal set; } = double.NaN;
        public double Ring { get; internal set; } = double.NaN;
        /// <summary>
        /// Whether the sizes are exact or said within a band.
        /// </summary>
        public bool Exact { get; internal set; } = true;
    }
    public sealed class TubeCapDepth
    {
        public double L { get; init; }
        /// <summary>
        /// "unk" is the value used before the end or the reach has been learned.
        /// </summary>
        public string End { get; init; } = "unk";
        public bool SectionConfirmed { get; init; } = true;
        public double? Straight { get; internal set; }
        public string Reach { get; internal set; } = "unk";
        public double Axial { get; init; }
        /// <summary>
        /// NaN means no gap has been worked out yet, which keeps it apart from a real gap of zero.
        /// </summary>
        public double Gap { get; internal set; } = double.NaN;
        public double ShortBy { get; internal set; }
    }
    /// <summary>
    /// The pass, under both readings.<br/>
    /// <b>ProgressIn</b>/<b>ProgressOut</b> are the progress %: outward run 0 to 46,
    /// returning run the mirrored 54 to 100.<br/>
    /// <b>QStart</b>/<b>QEnd</b> are the path's own start and end in its parameter units;
    /// <b>Events</b> are every capture's q.<br/>
    /// <b>Stopped</b> tells that the parameter walk stopped before reaching the captured end.
    /// </summary>
    public sealed class TubeCapPathPlan
    {
        public double QStart { get; init; }
        public double QEnd { get; init; }
        public double Lead { get; init; }
        public double? QHit { get; init; }
        public bool Stopped { get; init; }
        /// <summary>
        /// Maps q linearly onto 0..46: q = QStart gives 0, q = QEnd gives 46. With QStart 2 and
        /// QEnd 12, q 7 gives 23. Equal QStart and QEnd divide by zero and give NaN or infinity.
        /// </summary>
        public double ProgressIn(double q) => 46 * (q - QStart) / (QEnd - QStart);
        /// <summary>
        /// Mirrors ProgressIn onto 54..100 for the return run: q = QEnd gives 54, q = QStart gives
        /// 100. With QStart 2 and QEnd 12, q 7 gives 77, so the two runs never share a value
        /// between 46 and 54.
        /// </summary>
        public double ProgressOut(double q) => 54 + 46 * (QEnd - q) / (QEnd - QStart);
        public IReadOnlyList<double> Events { get; init; } = Array.Empty<double>();
    }
