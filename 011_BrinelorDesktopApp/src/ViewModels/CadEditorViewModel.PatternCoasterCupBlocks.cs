/*
 * Builds the cup, support and path readout blocks of the pattern coaster settings panel from the
 * source model and hands each to the view model under its key. All three blocks end with the same
 * source notice, placed after each block's own rule notice. The cup and path blocks are fetched by
 * key and cleared before they are filled, while the support block is built new through PcoReadout.
 * The path block also carries step buttons, a progress control and a figure, all driven by
 * _pcoProgress and _pcoViewMode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PatternCoaster;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Created on the first refresh that has a source and kept afterwards, so later refreshes call
    /// Show on the same control; its callback feeds SetPatternCoasterProgress.
    /// </summary>
    private DeskPlateProgress _pcoPathProgress;

    /// <summary>
    /// Collapses the interval to one value when its ends differ by less than
    /// SplitCollarAxisRotationTolerance; otherwise both ends are shown in brackets. For example, lo
    /// = 2 and hi = 2 give a single value, while lo = 1 and hi = 3 give a bracketed pair.
    /// </summary>
    private static string CstRange(double lo, double hi)
    {
        return Math.Abs(hi - lo) < SplitCollarAxisRotationTolerance
            ? CstMm4(lo)
            : "[" + CstMm4(lo) + ", " + CstMm4(hi) + "]";
    }


    // refresh patterncoaster cup blocks
    private void RefreshPatternCoasterCupBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string,TemplateParameterValue> values,
        PatternCoasterModel? current, bool pending, PatternCoasterModel? source, CadPartSetTemplateInstance? shown)
    {
        // Computed once and appended to all three blocks; when it is null, the empty array keeps
        // the later spreads valid.
        var note = PatternCoasterSourceNotice(current, pending, source, shown, "cup");
        var notes = note is null ? Array.Empty<DeskPlateNotice>() : [note];
        var cup = PcoBlock("cup-readout");
        PcoClear(cup);
        var clines = new List<DeskPlateLine>();
        var stat = new List<DeskPlateStatusRow>();
        // Every cup line and status row comes from source.Cup; without it the cup block still gets
        // empty lists and the rule notice.
        var co = source?.Cup;
        if (co is not null)
        {
            // An Off cup only adds the not-used line; the Mat, Tgt, HrShort and status checks
            // below still run.
            if (co.Off)
            {
                clines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Cup.Use"],
                    CadTexts["PatternCoaster.Cup.NotUsed"], "Design.PatternCoaster.Cup.Use"));
            }
            else if (co.Mat is null)
            {
                // A missing Why falls back to an empty string, so the data line is still added.
                clines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Cup.Data"],
                    PatternCoasterArgumentText(co.Why ?? ""), "Design.PatternCoaster.Cup.Data"));
            }
            var mat = co.Mat;
            if (mat is not null)
            {
                // Keeps pairs whose type is neither clear nor none, or whose class is mixed,
                // undecided or contact, and shows at most 8. Because Select runs after Where, i
                // counts only the kept pairs, so row ids run 0 to 7 without gaps.
                foreach (var (p, i) in mat.Pairs.Where(p => p.Ty is not ("clear" or "none")
                        || p.Cls is "mixed" or "undecided" or "contact").Select((p, i) => (p, i)).Take(8))
                {
                    // Uncertain pairs (type none, or class mixed, undecided or contact) are
                    // labelled through PairPoss; the rest use PairName.
                    var nm = p.Ty is "none" || p.Cls is "mixed" or "undecided" or "contact"
                        ? PatternCoasterCup.PairPoss(source, p) : PatternCoasterCup.PairName(source, p);
                    // The row value shows the C, S and G intervals, each formatted by CstRange.
                    stat.Add(new DeskPlateStatusRow(PatternCoasterArgumentText(nm), PatternCoasterPairState(p.Cls),
                        CadTexts.Format("PatternCoaster.Cup.PairValue",
                        CstRange(p.Cmin, p.Cmax), CstRange(p.Smin, p.Smax), CstRange(p.Gmin, p.Gmax)),
                        PatternCoasterPairTone(p.Cls), "Design.PatternCoaster.Cup.Pair." + i.ToString(CultureInfo.InvariantCulture)));
                }
                // The material line is added after the pair rows, with its text key built from
                // mat.Cls.
                clines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Cup.Material"],
                    CadTexts["PatternCoaster.Cup.Material." + mat.Cls], "Design.PatternCoaster.Cup.Material"));
            }
            var tg = co.Tgt;
            if (tg is not null)
            {
                clines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Cup.Target"], CadTexts.Format("PatternCoaster.Cup.TargetValue",
                    PatternCoasterArgumentText(tg.Region), CstRange(tg.R.MinLB, tg.R.MaxUB),
                    CadTexts["PatternCoaster.Cup.Target." + tg.St]), "Design.PatternCoaster.Cup.Target"));
            }
            if (co.HrShort)
            {
                clines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Cup.Hr"],
                    CadTexts["PatternCoaster.Cup.HrShort"], "Design.PatternCoaster.Cup.Hr"));
            }
            // source cannot be null here, since co was read from source?.Cup and is not null
            // inside this branch.
            if (source!.Status.Has("fit"))
            {
                clines.Add(new DeskPlateLine(UiTexts["PatternCoaster.Arg.lay.fit"],
                    PatternCoasterStatusDetail(source.Status, "fit"), "Design.PatternCoaster.Cup.Status"));
            }
        }
        cup.Lines = clines;
        cup.Statuses = stat;
        // The rule notice comes first, then the source notice if there is one.
        cup.Notices = [.. new[]{new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PatternCoaster.Cup.Rule"],
            "Design.PatternCoaster.Cup.Rule")}, .. notes];
        vm.SetBlock("cup-readout", cup);
        var clines2 = new List<DeskPlateLine>();
        var sup = source?.Cup?.Sup;
        if (sup is not null)
        {
            // Only the first six support pieces get a line; their ids use the piece index.
            foreach (var (ka, i) in sup.K.Select((k, i) => (k, i)).Take(6))
            {
                clines2.Add(new DeskPlateLine(PatternCoasterArgumentText(ka.Name), CadTexts.Format("PatternCoaster.Support.PieceValue",
                    CstMm(ka.Area), CstMm(ka.Z)), "Design.PatternCoaster.Support.Piece." + i.ToString(CultureInfo.InvariantCulture)));
            }
            clines2.Add(new DeskPlateLine(CadTexts["PatternCoaster.Support.Area"], CstMm(sup.Area), "Design.PatternCoaster.Support.Area"));
            var ran = sup.Range;
            // A Range takes precedence over the scalar M; when neither is present, no margin line
            // is added.
            if (ran is not null)
            {
                clines2.Add(new DeskPlateLine(CadTexts["PatternCoaster.Support.Margin"],
                    CadTexts.Format("PatternCoaster.Support.RangeValue", CstRange(ran.R.MinLB, ran.R.MaxUB),
                        CstMm4(ran.R.MinUB), CstMm4(ran.R.MaxLB),
                        CadTexts[ran.Rigid ? "PatternCoaster.Support.Rigid" : "PatternCoaster.Support.Bounded"]),
                    "Design.PatternCoaster.Support.Margin"));
            }
            else if (sup.M is double m)
            {
                clines2.Add(new DeskPlateLine(CadTexts["PatternCoaster.Support.Margin"],
                    CstMm4(m), "Design.PatternCoaster.Support.Margin"));
            }
            var ex = sup.Exist;
            if (ex is not null)
            {
                clines2.Add(new DeskPlateLine(CadTexts["PatternCoaster.Support.Exist"],
                    CadTexts.Format("PatternCoaster.Support.ExistValue",
                        CadTexts["PatternCoaster.Support.Exist." + ex.Cls], CstMm(ex.WMaxA)),
                    "Design.PatternCoaster.Support.Exist"));
            }
            var wh = sup.Why;
            // Unlike the cup reason, an empty or missing support reason adds no line.
            if (wh is not null && wh.Length > 0)
            {
                clines2.Add(new DeskPlateLine(CadTexts["PatternCoaster.Support.Why"],
                    PatternCoasterArgumentText(wh), "Design.PatternCoaster.Support.Why"));
            }
            if (source!.Status.Has("sup"))
            {
                clines2.Add(new DeskPlateLine(UiTexts["PatternCoaster.Arg.lay.sup"],
                    PatternCoasterStatusDetail(source.Status, "sup"), "Design.PatternCoaster.Support.Status"));
            }
        }
        vm.SetBlock("support-readout", PcoReadout("support-readout", clines2, [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PatternCoaster.Support.Rule"],
                "Design.PatternCoaster.Support.Rule"), .. notes]));
        var path = PcoBlock("path-readout");
        PcoClear(path);
        // The path rule notice is present even without a source; the source notice is appended at
        // the end.
        var pathNotices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["PatternCoaster.Path.Rule"], "Design.PatternCoaster.Path.Rule")
        };
        if (source is not null)
        {
            // The overview text is the second item of View, and the current line uses the fourth
            // item of Pose at the present _pcoProgress.
            var ov = PatternCoasterProcess.View(source).Item2;
            var lines = new List<DeskPlateLine>
            {
                new(CadTexts["PatternCoaster.Path.Overview"], PatternCoasterArgumentText(ov), "Design.PatternCoaster.Path.Overview"),
                new(CadTexts["PatternCoaster.Path.Current"], PatternCoasterArgumentText(PatternCoasterProcess.Pose(source, _pcoProgress).Item4),
                    "Design.PatternCoaster.Path.Current")
            };
            var prm = source.Cup?.Proc;
            if (prm is not null)
            {
                foreach (var (p, i) in prm.Premise.Select((p, i) => (p, i)))
                {
                    // Premise labels are numbered from 1 while their ids keep the zero-based
                    // index; Item2 chooses between the ok and the no wording.
                    lines.Add(new DeskPlateLine(CadTexts.Format("PatternCoaster.Path.Premise", (i + 1)),
                        CadTexts.Format(p.Item2 ? "PatternCoaster.Path.PremiseOk" : "PatternCoaster.Path.PremiseNo",
                            PatternCoasterArgumentText(p.Item1)), "Design.PatternCoaster.Path.Premise." + i.ToString(CultureInfo.InvariantCulture)));
                }
            }
            if (source.Status.Has("path"))
            {
                lines.Add(new DeskPlateLine(UiTexts["PatternCoaster.Arg.lay.path"],
                    PatternCoasterStatusDetail(source.Status, "path"), "Design.PatternCoaster.Path.Status"));
            }
            path.Lines = lines;
            var actions = new List<DeskPlateAction>();
            // Each process action's position is rounded to an int: for example, 49.6 becomes 50,
            // its button calls SetPatternCoasterProgress(50), and it is styled soft only while the
            // view mode is path and _pcoProgress equals 50. Every other button is ghost.
            actions.AddRange(PatternCoasterProcess.Actions.Select(a => (a.Item1, p: (int)Math.Round(a.Item2))).Select(a
                => new DeskPlateAction(CadTexts.Format("PatternCoaster.Action.Label", UiTexts[PatternCoasterArgKey("step." + a.Item1)], a.p),
                    new RelayCommand(() => SetPatternCoasterProgress(a.p)), "Design.PatternCoaster.Action." + a.Item1,
                    _pcoViewMode == "path" && _pcoProgress == a.p ? "soft" : "ghost", "")));
            path.Actions = [.. actions];
            // The step that contains the current progress supplies, through Item3, the step name
            // shown in the progress label.
            var st = PatternCoasterProcess.StepOf(_pcoProgress);
            var prg = _pcoPathProgress ??= new("Design.PatternCoaster.Path.Progress", SetPatternCoasterProgress);
            prg.Show(_pcoProgress, CadTexts.Format("PatternCoaster.Path.ProgressLabel",
                _pcoProgress, UiTexts[PatternCoasterArgKey("step." + st.Item3)]));
            path.Progress = prg;
            // The figure is drawn into the block before its caption is set.
            PatternCoasterPathFigure(source, path);
            path.FigureCaption = CadTexts["PatternCoaster.Path.FigureCaption"];
        }
        // When there is no source, the path block keeps only its notices after PcoClear.
        path.Notices = [.. pathNotices, .. notes];
        vm.SetBlock("path-readout", path);
    }

    /// <summary>
    /// Maps a pair class to its label key; none shares the clear label, and any class not listed,
    /// such as mixed or undecided, falls back to the unk key.
    /// </summary>
    private static string PatternCoasterPairState(string cls) => UiTexts[cls switch
    {
        "clear" or "none" => "PatternCoaster.Cup.Pair.clear",
        "touch" => "PatternCoaster.Cup.Pair.touch",
        "hit" => "PatternCoaster.Cup.Pair.hit",
        "contact" => "PatternCoaster.Cup.Pair.contact",
        _ => "PatternCoaster.Cup.Pair.unk"
    }];

    /// <summary>
    /// Tone follows severity: hit is danger, touch and contact are notice, clear and none are
    /// success, and any other class, mixed or undecided included, is warning.
    /// </summary>
    private static PpSemanticTone PatternCoasterPairTone(string cls) => cls switch
    {
        "hit" => PpSemanticTone.Danger,
        "touch" or "contact" => PpSemanticTone.Notice,
        "clear" or "none" => PpSemanticTone.Success,
        _ => PpSemanticTone.Warning
    };

}
