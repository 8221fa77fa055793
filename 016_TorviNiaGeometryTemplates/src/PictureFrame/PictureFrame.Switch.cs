/*
 * Previews switching values to another style without applying it. It derives the switched values,
 * evaluates both old and new, and composes explanation lines: the resolver's switch lines,
 * envelope size and member counts, dormant inputs, and remaining errors or an ok line. Members
 * added and removed are set differences of the two styles' member lists, and the switch counts as
 * clean only when the new model has no errors.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PictureFrame;

public static partial class PictureFrameFixes
{
    public static PictureFrameStyleSwitch Switch(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string to,
        PictureFrameDevice? device = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        string from = PictureFrameParameterResolver.Style(values);
        Dictionary<string, TemplateParameterValue> after
            = PictureFrameParameterResolver.SwitchedValues(values, to);
        PictureFrameModel before = PictureFrameEvaluator.EvaluateCached(
            values, device, null, token);
        PictureFrameModel next = PictureFrameEvaluator.EvaluateCached(
            after, device, null, token);
        // Only affects which ok phrase is used when the switched model has no errors.
        bool wall = PictureFrameTemplateDefinition.UseOf(to) == "wall";
        List<string> lines = PictureFrameParameterResolver.SwitchLines(values, to);
        // The envelope line needs an envelope on both sides; otherwise it is omitted.
        if (before.Envelope is not null && next.Envelope is not null)
        {
            lines.Add(PictureFrameParameterResolver.Phrase("switch.envelope",
                PictureFrameParameterResolver.Size(before.EnvelopeSize),
                PictureFrameParameterResolver.Size(next.EnvelopeSize),
                before.Members.Count, next.Members.Count));
        }
        // Dormant errors are checked on the switched values, not the current ones.
        IReadOnlyList<string> dormant = PictureFrameParameterResolver.DormantErrors(after, null);
        if (dormant.Count > 0)
        {
            lines.Add(PictureFrameParameterResolver.Phrase("switch.dormantInput",
                string.Join("、", dormant.Select(PictureFrameParameterResolver.Label))));
        }
        List<PictureFrameIssue> es = next.Errors.ToList();
        // For at most the first two errors, only the text before the first "；" of each message is
        // shown.
        lines.Add(es.Count > 0
            ? PictureFrameParameterResolver.Phrase("switch.todo",
            string.Join("；", es.Take(2).Select(i =>
                i.Message.Split("；", StringSplitOptions.None)[0])))
            : PictureFrameParameterResolver.Phrase(wall ? "switch.okWall" : "switch.okDesk"));
        // Except is a set difference, so duplicate member names appear once and order follows the
        // first list.
        List<string> addMembers = [.. PictureFrameTemplateDefinition.Members(to)
            .Except(PictureFrameTemplateDefinition.Members(from))];
        List<string> removeMembers = [.. PictureFrameTemplateDefinition.Members(from)
            .Except(PictureFrameTemplateDefinition.Members(to))];
        return new PictureFrameStyleSwitch(PictureFrameParameterResolver.SwitchTitle(from, to), lines,
            after, es.Count == 0, addMembers, removeMembers,
            [.. es.Select(i => i.Head)]);
    }
}
