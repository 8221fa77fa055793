/*
 * Holds a result: a success flag, parameter values keyed by name, and a code with arguments that
 * becomes message text when read.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Core.Templates;

public sealed record KnobPullBasisChange(
    bool Ok,
    IReadOnlyDictionary<string, TemplateParameterValue> Changes,
    string Code,
    IReadOnlyList<string> Args,
    bool ChangesGeometry = false,
    bool Converts = false,
    string Extra = "")
{
    /// <summary>
    /// An empty Code gives an empty message without calling Phrase.
    /// </summary>
    public string Message => Code.Length == 0
        ? ""
        : KnobPullParameterResolver.Phrase(Code, Args.ToArray());
}
