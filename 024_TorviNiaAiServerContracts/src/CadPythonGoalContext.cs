/*
 * Builds and carries forward the goal context for a CAD generation or edit. FromMessage starts
 * from the prior context's goals and unresolved notes, then applies what the request text binds
 * reliably: overall extents, an initial through-bore count and diameter, a bore diameter change,
 * and edits to baseline parameters. Anything it cannot bind reliably removes the matching goal and
 * adds an unresolved note. FromParameters records direct value edits. ResolveMeasuredBindings
 * later ties unbound measure goals to the parameter that moved them, using measurements from a
 * manifest.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorviNia.AiServer.Contracts;

public sealed record CadPythonGoalContext(string Action, string Command, string Baseline, string Request, CadPythonGoal[] Goals, string[] ChangedParameters, string[] Unresolved, IReadOnlyDictionary<string, double>? PreviousParameters = null, string[]? PriorRequests = null, CadPythonGoal[]? History = null)
{
    public const string Version = "native-goals-v1";

    /// <summary>
    /// Starts from copies of the prior goals and unresolved notes, so later steps can remove or
    /// replace them without touching the prior record.
    /// </summary>
    public static CadPythonGoalContext FromMessage(string command, string request, CadPythonGoalContext? prior, CadPythonSource? baseline)
    {
        List<CadPythonGoal> goals = prior?.Goals.ToList() ?? [];
        System.Collections.Generic.List<string> unresolved = prior?.Unresolved.ToList() ?? [];
        Dictionary<string, string> aliases = new()
        {
            ["总长"] = "x", ["整体长度"] = "x", ["外形长度"] = "x",
            ["总宽"] = "y", ["整体宽度"] = "y", ["外形宽度"] = "y",
            ["总高"] = "z", ["整体高度"] = "z", ["外形高度"] = "z"
        };
        List<(string Measure, double Value)> extentCandidates = [];
        HashSet<string> extentResetMeasures = [];
        // Every match for an alias phrase whose trailing text reads as a millimetre quantity
        // becomes a candidate for that axis. Any match that fails to read, or any request where
        // HasCorrection reports true, resets that axis instead: its extent goal is removed and a
        // note is added.
        foreach (KeyValuePair<string, string> pair in aliases)
            foreach (Match match in Regex.Matches(request, Regex.Escape(pair.Key) + @"\s*(?:改为|改成|调整为|设为|为|是|改|=|：|:)?\s*(?<quantity>[^，,。；;！？!?\r\n]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                if (!CadExplicitQuantity.HasCorrection(request) && CadExplicitQuantity.TryRead(match.Groups["quantity"].Value, "mm", true, out double value)) extentCandidates.Add((pair.Value, value));
                else
                {
                    extentResetMeasures.Add(pair.Value);
                    goals.RemoveAll(goal => goal.Key == "extent_" + pair.Value);
                    unresolved.Add(pair.Key + "的新表达未可靠绑定，保留原话判断。");
                }
        // A reset axis stays reset even if another phrase for it parsed. Two different values,
        // such as 120 and 150 for x, remove the goal. Two phrases that both give 120 yield one
        // extent_x goal of 120.
        foreach (IGrouping<string, (string Measure, double Value)> group in extentCandidates.GroupBy(candidate => candidate.Measure))
            if (extentResetMeasures.Contains(group.Key)) continue;
            else if (group.Select(candidate => candidate.Value).Distinct().Count() != 1)
            {
                goals.RemoveAll(goal => goal.Key == "extent_" + group.Key);
                unresolved.Add("整体 " + group.Key + " 尺寸存在多个明确值，需要澄清。");
            }
            else
            {
                string key = "extent_" + group.Key;
                // The result may be null despite the operator, which is why the next lines use ?.
                // on it.
                CadPythonGoal existing = goals.FirstOrDefault(goal => goal.Key == key)!;
                goals.RemoveAll(goal => goal.Key == key);
                // An existing goal's Parameter and Measure are kept. A new z extent gets Measure
                // "z", while new x or y extents get a null Measure; ResolveMeasuredBindings
                // expands those nulls later.
                goals.Add(new(key, group.First().Value, "mm", command, existing?.Parameter, existing?.Measure ?? (group.Key == "z" ? "z" : null)));
            }
        // Initial bores are read only when there is no baseline, which is the generate case.
        if (baseline is null)
        {
            MatchCollection initialHoleMatches = Regex.Matches(request, @"(?<![\d.A-Za-z])(?<count>[+-]?\d+(?:\.\d+)?(?:\s*(?:到|至|[-~～±])\s*[+-]?\d+(?:\.\d+)?)?)\s*个\s*直径\s*(?<diameter>\d+(?:\.\d+)?)\s*(mm|毫米)\s*的?\s*(?:圆形)?通孔", RegexOptions.CultureInvariant);
            // Accepted only for exactly one match, with no correction or negation or change
            // wording, and no range or approximation word just before the count. NumberStyles.None
            // rejects a signed or decimal count, so "+3" or "2.5" fails. The count must also be
            // from 1 to 8. For example, four holes of diameter 6 mm yields a count goal of 4 and a
            // diameter goal of 6.
            if (initialHoleMatches.Count == 1
                && !CadExplicitQuantity.HasCorrection(request)
                && !Regex.IsMatch(request, @"不(?:需要|用|做|加|开|打)|别(?:做|加|开|打)|无需|无须|取消|去掉|改为|改成|调整为|换成", RegexOptions.CultureInvariant)
                && !Regex.IsMatch(request[..initialHoleMatches[0].Index], @"(?:至少|至多|超过|少于|约|大概|到|至|[-~～±])\s*$", RegexOptions.CultureInvariant)
                && int.TryParse(initialHoleMatches[0].Groups["count"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int initialHoleCount)
                && initialHoleCount is >= 1 and <= 8
                && double.TryParse(initialHoleMatches[0].Groups["diameter"].Value, CultureInfo.InvariantCulture, out double initialHoleDiameter)
                && double.IsFinite(initialHoleDiameter))
            {
                goals.Add(new("round_bore_count", initialHoleCount, "count", command, null, "round_through_bore_count"));
                goals.Add(new("round_bore_diameter", initialHoleDiameter, "mm", command, null, "round_through_bore_diameter"));
            }
        }
        if (prior is not null)
        {
            // A bore diameter change is only read once a prior bore diameter goal exists.
            if (prior.Goals.Any(goal => goal.Measure == "round_through_bore_diameter"))
            {
                MatchCollection boreMatches = Regex.Matches(request, @"(?:圆形)?通孔(?:的)?直径\s*(?:改为|改成|设为|调整为|改|=|：)\s*(?<quantity>[^，,。；;！？!?\r\n]+)", RegexOptions.CultureInvariant);
                if (boreMatches.Count > 0)
                {
                    // One readable match rewrites the value and command of every bore diameter
                    // goal in place. Several matches or an unreadable one drop those goals
                    // instead.
                    if (boreMatches.Count == 1 && !CadExplicitQuantity.HasCorrection(request) && CadExplicitQuantity.TryRead(boreMatches[0].Groups["quantity"].Value, "mm", true, out double boreDiameter))
                    {
                        for (int i = 0; i < goals.Count; i++)
                            if (goals[i].Measure == "round_through_bore_diameter") goals[i] = goals[i] with { Value = boreDiameter, Command = command };
                    }
                    else
                    {
                        goals.RemoveAll(goal => goal.Measure == "round_through_bore_diameter");
                        unresolved.Add("通孔直径的新表达未可靠绑定，保留原话判断。");
                    }
                }
            }
        }
        System.Collections.Generic.List<string> changed = [];
        foreach (CadPythonParameter parameter in baseline?.Parameters ?? [])
        {
            // Distinct avoids a duplicate alternative when Id equals Label. Escaping makes both
            // match literally.
            string alternatives = string.Join("|", new[] { parameter.Id, parameter.Label }.Distinct().Select(Regex.Escape));
            // The name must follow the start of the text, whitespace, punctuation, or one of the
            // two lead-in words, so an Id embedded inside a longer word does not match.
            MatchCollection matches = Regex.Matches(request, @"(?:^|[\s，。;；,]|把|将)(?:" + alternatives + @")\s*(?<operation>=|：|:|改为|改成|设为|调整为|增加|减少|改|不是|不要改成|别改成)\s*(?<quantity>[^，,。；;！？!?\r\n]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (matches.Count is 0) continue;
            // Ambiguous or unreadable edits unbind every goal tied to this parameter rather than
            // guessing.
            if (matches.Count != 1 || CadExplicitQuantity.HasCorrection(request) || !CadExplicitQuantity.TryRead(matches[0].Groups["quantity"].Value, parameter.Unit, false, out double signedValue))
            {
                goals.RemoveAll(goal => goal.Parameter == parameter.Id);
                unresolved.Add(parameter.Label + "的新表达未可靠绑定，保留原话判断。");
                continue;
            }
            string operation = matches[0].Groups["operation"].Value;
            bool delta = operation is "增加" or "减少";
            // Relative operations adjust the baseline value: 20 with an increase of 5 gives 25,
            // and with a decrease gives 15.
            if (delta) signedValue = parameter.Value + (operation == "增加" ? signedValue : -signedValue);
            // A non-finite result is skipped without a note, leaving any existing goal unchanged.
            if (!double.IsFinite(signedValue)) continue;
            ReplaceParameterGoal(goals, parameter, signedValue, command);
            changed.Add(parameter.Id);
        }
        // Unresolved notes are de-duplicated, then a fixed closing note is always appended.
        // PriorRequests and History grow by the prior request and the prior goals at each step.
        return new(baseline is null ? "generate" : "ai_edit", command, baseline?.InputHash(), request, goals.ToArray(), changed.ToArray(), unresolved.Distinct().Append("未绑定的形状、局部功能与使用要求需结合候选判断；未自动证明。").ToArray(), baseline?.Parameters.ToDictionary(parameter => parameter.Id, parameter => parameter.Value), prior is null ? [] : [.. prior.PriorRequests ?? [], prior.Request], prior is null ? [] : [.. prior.History ?? [], .. prior.Goals]);
    }

    /// <summary>
    /// RequireValueEdit runs before anything else is read. Single throws if an after parameter's Id
    /// is missing from before or appears there more than once.
    /// </summary>
    public static CadPythonGoalContext FromParameters(string command, CadPythonSource before, CadPythonSource after, CadPythonGoalContext? prior)
    {
        before.RequireValueEdit(after);
        CadPythonParameter[] changed = after.Parameters.Where(p => before.Parameters.Single(b => b.Id == p.Id).Value != p.Value).ToArray();
        List<CadPythonGoal> goals = prior?.Goals.ToList() ?? [];
        foreach (CadPythonParameter p in changed) ReplaceParameterGoal(goals, before.Parameters.Single(b => b.Id == p.Id), p.Value, command);
        // Without a prior context, a single default unresolved note is recorded.
        return new("parameters", command, before.InputHash(), "用户直接修改公开参数", goals.ToArray(), changed.Select(p => p.Id).ToArray(), prior?.Unresolved ?? ["历史未绑定要求保持未知。"], before.Parameters.ToDictionary(parameter => parameter.Id, parameter => parameter.Value), prior is null ? [] : [.. prior.PriorRequests ?? [], prior.Request], prior is null ? [] : [.. prior.History ?? [], .. prior.Goals]);
    }

    /// <summary>
    /// Returns null when goal_context is absent or is not a JSON object.
    /// </summary>
    public static CadPythonGoalContext? Read(JsonElement manifest) => manifest.TryGetProperty("goal_context", out JsonElement value) && value.ValueKind == JsonValueKind.Object ? JsonSerializer.Deserialize<CadPythonGoalContext>(value) : null;

    /// <summary>
    /// Every goal bound to the parameter is removed first. With none, a new goal keyed "parameter:"
    /// plus the Id is added in the parameter's unit. Otherwise, one goal per distinct Measure is
    /// re-added with the new value and command, so same-measure duplicates collapse to the first.
    /// </summary>
    private static void ReplaceParameterGoal(List<CadPythonGoal> goals, CadPythonParameter parameter, double value, string command)
    {
        CadPythonGoal[] existing = goals.Where(goal => goal.Parameter == parameter.Id).ToArray();
        goals.RemoveAll(goal => goal.Parameter == parameter.Id);
        if (existing.Length is 0) { goals.Add(new("parameter:" + parameter.Id, value, parameter.Unit, command, parameter.Id, null)); return; }
        foreach (CadPythonGoal old in existing.DistinctBy(goal => goal.Measure))
            goals.Add(old with { Value = value, Command = command });
    }

    public CadPythonGoalContext ResolveMeasuredBindings(CadPythonSource source, JsonElement manifest)
    {
        // This applies only to direct parameter edits that have previous values and a
        // parameter_effects section; any other case returns this instance unchanged.
        if (Action != "parameters" || PreviousParameters is null || !manifest.TryGetProperty("parameter_effects", out JsonElement effects)) return this;
        System.Collections.Generic.List<(string Parameter, CadPythonGoal Goal)> links = [];
        foreach (string id in ChangedParameters)
        {
            var parameter = source.Parameters.SingleOrDefault(parameter => parameter.Id == id);
            if (parameter is null || !PreviousParameters.TryGetValue(id, out var old) || !effects.TryGetProperty(id, out JsonElement effect)) continue;
            if (!effect.TryGetProperty("current_measures", out var current) || !effect.TryGetProperty("reverted_measures", out var reverted)) continue;
            // An extent_x or extent_y goal with no Measure is tried as x, y and z. For example,
            // extent_x of 100 with width going from 100 to 120 matches on x when current x is
            // 120.00 and reverted x is 100.00, because the measure tracked the edit and actually
            // moved by more than 0.02.
            CadPythonGoal[] matches = Goals.SelectMany(goal => goal.Measure is null && goal.Key is "extent_x" or "extent_y" ? new[] { goal with { Measure = "x" }, goal with { Measure = "y" }, goal with { Measure = "z" } } : [goal])
                .Where(goal => goal.Parameter is null
                    && goal.Measure is not null
                    && goal.Unit == parameter.Unit
                    && Math.Abs(goal.Value - old) < 0.000001
                    && current.TryGetProperty(goal.Measure, out var now)
                    && reverted.TryGetProperty(goal.Measure, out var back)
                    && Math.Abs(now.GetDouble() - parameter.Value) < .02
                    && Math.Abs(back.GetDouble() - old) < .02
                    && Math.Abs(now.GetDouble() - back.GetDouble()) > .02).ToArray();
            // Only a single candidate links. Several candidates leave the parameter unlinked.
            if (matches.Length == 1) links.Add((id, matches[0]));
        }
        System.Collections.Generic.List<CadPythonGoal> goals = Goals.ToList();
        // If two parameters link to the same goal key, neither binds.
        foreach (var group in links.GroupBy(link => link.Goal.Key))
            if (group.Count() == 1)
            {
                var link = group.Single();
                var parameter = source.Parameters.Single(parameter => parameter.Id == link.Parameter);
                // Removes the goal, plus any goal already bound to this parameter, before adding
                // the bound replacement at the parameter's current value.
                goals.RemoveAll(goal => goal.Key == link.Goal.Key || goal.Parameter == link.Parameter);
                goals.Add(link.Goal with { Parameter = link.Parameter, Value = parameter.Value, Command = Command });
            }
        return this with { Goals = goals.ToArray() };
    }
}
