using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Core.Templates;

/// <summary>
/// Rekonciliační plán verze: instance před a po, členové podle ID se dvěma pozicemi
/// a příznakem, a členy, které již neexistují.
/// <see cref="Changed"/> je false, pokud se instance nezměnila, žádný člen nemá
/// rozdílné pozice a žádný člen nezanikl.
/// </summary>
public sealed record BearingHousingVersionPlan(
    int InstanceFrom,
    int InstanceTo,
    IReadOnlyDictionary<string, (int A, int B, bool changed)> Members,
    IReadOnlyList<string> Retired,
    bool IdentityOnly)
{
    /// <summary>
    /// Ignores the stored changed flag and IdentityOnly; only differing positions A and B, a
    /// changed instance, or any retired member count, so an empty plan reports false.
    /// </summary>
    public bool Changed =>
        InstanceTo != InstanceFrom ||
        Members.Values.Any(m => m.A != m.B) ||
        Retired.Count > 0;
}
