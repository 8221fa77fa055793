/*
 * Immutable result holding a success flag, template parameter values keyed by string, and a list
 * of text lines.
 */
using System.Collections.Generic;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates

{
    public sealed record PlantClipModeSwitch(
        bool Ok,
        IReadOnlyDictionary<string, TemplateParameterValue> Changes,
        IReadOnlyList<string> Lines);
}
