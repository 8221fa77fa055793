using System.Numerics;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>Уклон поверхности поропласта.</summary>
public sealed record SpongeRackSlope(double Length, double Angle, double Rise, double Tan);

/// <summary>
/// Результат расчёта опор: смещение, количество и признак допустимости.
/// </summary>
public sealed record SpongeRackSupport(double Offset, int Count, bool Ok);
