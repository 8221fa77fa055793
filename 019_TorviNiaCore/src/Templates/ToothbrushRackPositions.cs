namespace TorviNia.Core.Templates;

public static class ToothbrushRackPositions
{
    /// <summary>Every editable value under a position scope.</summary>
    public static IEnumerable<string> ScopeKeys(string scope)
    {
        // Choice fields yield only their id; number fields marked optional also yield the id of
        // their set flag.
        foreach (string field in ToothbrushRackTemplateDefinition.BrushChoiceFields)
        {
            yield return ToothbrushRackTemplateDefinition.BrushId(scope, field);
        }

        foreach (string field in ToothbrushRackTemplateDefinition.BrushNumberFields)
        {
            string id = ToothbrushRackTemplateDefinition.BrushId(scope, field);
            yield return id;
            if (ToothbrushRackTemplateDefinition.IsOptional(id))
            {
                yield return ToothbrushRackTemplateDefinition.SetId(id);
            }
        }
    }

    /// <summary>Copies every value from one position's scope onto another's.</summary>
    public static Dictionary<string, TemplateParameterValue> Copy(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string from, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        var result = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        foreach (string key in ScopeKeys(from))
        {
            // Assumes each key is the scope, one separator character, then the field; the field is
            // rebuilt under the target scope.
            string field = key[(from.Length + 1)..];
            // Missing source values are left out, so the target's existing value for that field is
            // not overwritten.
            if (values.TryGetValue(key, out TemplateParameterValue? value))
            {
                result[ToothbrushRackTemplateDefinition.BrushId(to, field)] = value;
            }
        }

        return result;
    }

    /// <summary>True when two positions carry the same values in every field.</summary>
    public static bool SameData(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string a, string b)
    {
        ArgumentNullException.ThrowIfNull(values);
        foreach (string key in ScopeKeys(a))
        {
            string field = key[(a.Length + 1)..];
            // A value missing on both sides counts as equal, since both defaults are null.
            if (!Equals(
                values.GetValueOrDefault(key),
                values.GetValueOrDefault(ToothbrushRackTemplateDefinition.BrushId(b, field))))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True when two positions carry the same values in every field of their position
    /// scopes; always true under shared settings (<c>per=same</c>).
    /// </summary>
    public static bool SameEffective(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string a, string b)
    {
        // Under shared settings every position reads the same values, so no comparison is needed.
        if (ToothbrushRackParameterResolver.E(values, "per") == "same")
        {
            return true;
        }

        return SameData(
            values,
            ToothbrushRackTemplateDefinition.PositionScope(a),
            ToothbrushRackTemplateDefinition.PositionScope(b));
    }

    /// <summary>
    /// The value id at a 1-based position of the order; null when the index lies outside it.
    /// </summary>
    public static string IdAt(IReadOnlyDictionary<string, TemplateParameterValue> values, int index)
    {
        IReadOnlyList<string> ids = ToothbrushRackParameterResolver.OrderOf(values);
        if (index < 1 || index > ids.Count)
        {
            return null;
        }

        return ids[index - 1];
    }

    /// <summary>
    /// 1-based index of the position a value currently sits at in the order; 0 when the
    /// value is not in the order.
    /// </summary>
    public static int IndexOf(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
    {
        // Not found gives −1 + 1 = 0.
        return ToothbrushRackParameterResolver.OrderOf(values).ToList().IndexOf(id) + 1;
    }

    /// <summary>
    /// Moves the value <paramref name="id"/> one place ahead by swapping it with the value
    /// before it in the order key. Null when there is nothing to swap with or when the value
    /// is not within the active count.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> SwapWithPrevious(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
    {
        ArgumentNullException.ThrowIfNull(values);
        List<string> order = [.. ToothbrushRackParameterResolver.OrderOf(values)];
        int i = order.IndexOf(id);
        int n = ToothbrushRackParameterResolver.Count(values);
        // The first place has nothing before it, and places from the active count onward cannot
        // move.
        if (i < 1 || i >= n)
        {
            return null;
        }

        (order[i - 1], order[i]) = (order[i], order[i - 1]);
        // Only the new order is returned, meant to be merged over the existing values.
        return new(StringComparer.Ordinal) { ["order"] = new TemplateTextValue(string.Join(",", order)) };
    }

    /// <summary>Writes only the count, clamped to 1..6.</summary>
    public static Dictionary<string, TemplateParameterValue> SetCount(int count)
    {
        return new(StringComparer.Ordinal) { ["n"] = new TemplateIntegerValue(Math.Clamp(count, 1, 6)) };
    }
}
