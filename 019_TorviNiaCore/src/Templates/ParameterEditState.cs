/*
 * Plain data records hold named parameter values, two flags, and coded lines that each carry
 * string arguments.
 */
using System.Collections.Generic;

namespace TorviNia.Core.Templates
{
    /// <summary>
    /// Record equality compares Values and Lines by reference, not by their contents.
    /// </summary>
    public sealed record DeskTraySwitch(
        Dictionary<string, TemplateParameterValue> Values, IReadOnlyList<DeskTraySwitchLine> Lines,
        bool NeedsConfirmation, bool LayoutReset);

    public sealed record DeskTraySwitchLine(string Code, IReadOnlyList<string> Args);
}
