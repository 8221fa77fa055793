/*
 * Builds the localized assembly instructions for a headphone stand, reads typed values from a
 * parameter dictionary keyed by id, formats numbers for display, and works out which parameter ids
 * apply to the chosen style and options. ActiveKeys starts from ids shared by every style and adds
 * more according to the enum and boolean values it reads through E and B. FieldErrors checks
 * numeric values against the definition's limits, skipping optional ids whose set flag is not on.
 * E, N and B index and cast directly, so they throw when an id is absent or holds another value
 * type.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>Вычисляет корректный набор управляющих параметров без нарушения ограничений.</summary>
public static partial class HeadphoneStandParameterResolver
{
    public static IReadOnlyList<string> InstallStepTexts(HeadphoneStandModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // With no clamp or no install data there are no steps, so the list is empty.
        if (model.Clamp is not { } clamp || model.Install is not { } install) return Array.Empty<string>();
        // Assumes Directions holds at least one entry; indexing an empty list throws.
        var first = install.Directions[0];
        // The blocked phrase is made only when the direction is not "in" and the first direction
        // reports a hit; otherwise the empty string selects the plain step 4 text below.
        var blocked = install.Direction != "in" ? first.First is { } hit ? Phrase("install.blockedIn", hit.Obstacle) : "" : "";
        // Always five steps; a Side of zero or less counts as the left side.
        return [Phrase("install.step1", Fragment(clamp.Side > 0 ? "side.R" : "side.L")), Phrase("install.step2"), Phrase("install.step3"), blocked.Length == 0 ? Phrase("install.step4", DirectionName(install.Direction)) : Phrase("install.step4.2", DirectionName(install.Direction), blocked), Phrase("install.step5")];
    }
    /// <summary>
    /// Pad steps append a direction name, using "in" when none is given; any unrecognised step
    /// reads as a turn.
    /// </summary>
    public static string StepName(HeadphoneStandInstallHit hit) => hit.Step switch { "nut" => Fragment("step.nut"), "slide" => Fragment("step.slide"), "pad" => Fragment("step.pad") + DirectionName(hit.Direction ?? "in"), _ => Fragment("step.turn") };
    private static CadVector2[] Hexagon(double cx, double cy, double fl)
    {
        // A regular hexagon with circumradius fl/√3 measures fl across its flats, e.g. fl = 10
        // gives r ≈ 5.774; vertex 0 lies on the +x axis, so the flats are top and bottom.
        var r = fl / Math.Sqrt(3); var answer = new CadVector2[6];
        for (var index = 0; index < 6; index++) { var a = index * Math.PI / 3; answer[index] = new CadVector2(cx + r * Math.Cos(a), cy + r * Math.Sin(a)); }
        return answer;
    }
    public static string E(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateEnumValue)values[id]).Value;
    /// <summary>
    /// Integer values are widened to double; any other value type throws with the id as message.
    /// </summary>
    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => values[id] switch { TemplateNumberValue numberValue => numberValue.Value, TemplateIntegerValue integerValue => integerValue.Value, _ => throw new InvalidCastException(id) };
    public static bool B(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateBooleanValue)values[id]).Value;
    /// <summary>
    /// Non-optional ids always count; an optional id counts only if its set flag is present,
    /// boolean and true.
    /// </summary>
    public static bool Known(IReadOnlyDictionary<string, TemplateParameterValue> values, string key)
        => !HeadphoneStandTemplateDefinition.OptionalKeys.Contains(key) || values.GetValueOrDefault(HeadphoneStandTemplateDefinition.SetId(key)) is TemplateBooleanValue flag && flag.Value;
    public static string R(double value, int digits = 2)
    {
        // Midpoints round away from zero and trailing zeros are dropped: 2.5 with digits 0 gives
        // "3", 3.10 gives "3.1".
        if (!double.IsFinite(value)) return "—"; var text = digits == 0 ? Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", global::System.Globalization.CultureInfo.InvariantCulture) : Math.Round(value, digits, MidpointRounding.AwayFromZero).ToString("0." + new string('#', digits), global::System.Globalization.CultureInfo.InvariantCulture);
        // A small negative value such as -0.001 rounds to negative zero and would print as "-0".
        return text == "-0" ? "0" : text;
    }
    /// <summary>
    /// Falls back to the raw id when the definition has no such parameter.
    /// </summary>
    public static string Label(string id) => HeadphoneStandTemplateDefinition.Definition.Parameters.FirstOrDefault(p => p.Id == id)?.LabelKey ?? id;
    /// <summary>Параметры, задействованные в текущем представлении.</summary>
    public static IReadOnlySet<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var active = new HashSet<string>(StringComparer.Ordinal) { "hb.b", "hb.t", "hb.R", "hp.L", "hp.Sx", "hp.Cx", "hp.Cy", "hp.Cz", "hp.m", "sd.c", "sd.t", "sd.re", "sd.w", "sd.h", "sd.lt", "req.s" };
        if (E(values, "form") == "convex") active.Add("sd.R");
        if (B(values, "acc.on")) active.UnionWith(["acc.l", "acc.d"]);
        // Any style other than S01 or S02 gets the w.* parameters.
        switch (E(values, "style"))
        {
            case "S01":
                active.UnionWith(["d.Hp", "d.Wb", "d.Db", "d.tb", "d.rb", "d.wc", "d.dc", "d.rh", "d.rl", "d.rt", "d.m", "req.e"]);
                if (E(values, "d.feet") == "pads") active.UnionWith(["d.pd", "d.pt", "d.pm"]);
                break;
            case "S02":
                active.UnionWith(["c.Dy", "c.wa", "c.ta", "c.W", "c.ws", "c.tu", "c.Dt", "c.G", "c.gE", "c.ys", "c.wT", "c.wB", "k.T", "k.Df", "k.dP", "k.tP", "k.dr", "k.hr", "k.dS", "k.dh", "k.s", "k.m", "k.cn", "k.cm", "k.Ls", "k.dK", "k.hK"]);
                if (B(values, "k.ob")) active.UnionWith(["k.yo", "k.zo"]);
                if (B(values, "k.pUon")) active.Add("k.pU");
                if (B(values, "k.pLon")) active.Add("k.pL");
                break;
            default:
                active.UnionWith(["w.Dw", "w.wa", "w.ta", "w.za", "w.Wp", "w.Hp", "w.tp", "w.rp", "w.dh", "w.dk", "w.hk", "w.tool"]);
                // Any value other than "fixed" selects the w.eB/w.eT pair.
                if (E(values, "w.hb") == "fixed") active.UnionWith(["w.z1", "w.sH"]);
                else active.UnionWith(["w.eB", "w.eT"]);
                break;
        }
        return active;
    }
    private static List<(string Id, string Message)> FieldErrors(IReadOnlyDictionary<string, TemplateParameterValue> values, IEnumerable<string> keys)
    {
        var answer = new List<(string, string)>();
        foreach (var key in keys) if (Known(values, key))
        {
            // Throws if the key is not in the definition or its value is not numeric.
            var d = HeadphoneStandTemplateDefinition.Definition.Parameters.First(p => p.Id == key); var value = N(values, key);
            // Non-finite values are reported separately, and the range check allows Eps slack at
            // both limits.
            if (!double.IsFinite(value)) answer.Add((key, Phrase("field.nan")));
            else if (value < d.Minimum - Eps || value > d.Maximum + Eps) answer.Add((key, Phrase("field.range", R(d.Minimum!.Value), R(d.Maximum!.Value), d.Unit ?? "")));
        }
        return answer;
    }
}
