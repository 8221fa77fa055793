/*
 * Carries a rack basis change's result, its parameter changes, and a code with arguments that
 * Message turns into text.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Core.Templates;

public sealed record ToothbrushRackBasisChange(
    bool Ok,
    IReadOnlyDictionary<string, TemplateParameterValue> Changes,
    string Code,
    IReadOnlyList<string> Args)
{
    /// <summary>
    /// An empty Code gives an empty message and skips the resolver.
    /// </summary>
    public string Message => Code.Length == 0
        ? ""
        : ToothbrushRackParameterResolver.SwitchPhrase(Code, Args.ToArray<object>());
}
