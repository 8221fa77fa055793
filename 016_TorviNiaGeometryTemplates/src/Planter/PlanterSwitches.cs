/*
 * Previews a style switch by evaluating the current values and a copy with only "style" replaced.
 * It then collects explanation lines, the envelope size change, the new draft, the member plan and
 * the problems the new style raises.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Planter;

/// <summary>
/// 样式切换的预览结果：标题、说明行、新参数草稿、成员计划与待处理问题。
/// </summary>
public sealed record PlanterStyleSwitch(
   string Title,
   IReadOnlyList<string> Lines,
   IReadOnlyDictionary<string, TemplateParameterValue> Draft,
   bool Ok,
   PlanterMemberPlan Members,
   IReadOnlyList<string> Problems);

/// <summary>
/// 在 C# 评估器上预览样式切换。
/// </summary>
public static class PlanterSwitches {
   public static PlanterStyleSwitch StyleSwitch(
      IReadOnlyDictionary<string, TemplateParameterValue> values,
      string to,
      PlanterDevice? device = null,
      CancellationToken token = default) {
      ArgumentNullException.ThrowIfNull(values);
      var from = PlanterParameterResolver.Style(values);
      var next = PlanterParameterResolver.Apply(values, new Dictionary<string, TemplateParameterValue> {
         ["style"] = new TemplateEnumValue(to),
      });

      // Both evaluations use the same device and token, so the before and after results can be
      // compared.
      var before = PlanterEvaluator.EvaluateCached(values, device, token);
      var after = PlanterEvaluator.EvaluateCached(next, device, token);
      var lines = PlanterParameterResolver.SwitchLines(values, to);
      // The size line is added only when both evaluations produced an envelope.
      if (before.Envelope is not null && after.Envelope is not null) {
         lines.Add(PlanterParameterResolver.Phrase(
            "switch.envelope",
            PlanterParameterResolver.Size(before.EnvelopeSize),
            PlanterParameterResolver.Size(after.EnvelopeSize)));
      }

      // Each problem keeps only the text before the first full-width semicolon of its issue
      // message.
      var problems = after.Issues
         .Select(i => i.Message.Split('；')[0])
         .ToList();
      // The summary line shows at most two problems, but the returned Problems list keeps all of
      // them.
      lines.Add(problems.Count > 0
         ? PlanterParameterResolver.Phrase("switch.todo", string.Join("；", problems.Take(2)))
         : PlanterParameterResolver.Phrase("switch.ok"));

      // Ok is true exactly when the new style raised no problems.
      return new(
         PlanterParameterResolver.SwitchTitle(from, to),
         lines,
         next,
         problems.Count == 0,
         PlanterParameterResolver.MemberPlan(from, to),
         problems);
   }
}
