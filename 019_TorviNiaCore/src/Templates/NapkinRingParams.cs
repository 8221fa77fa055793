using System.Collections.Generic;
namespace TorviNia.Core.Templates;

/// <summary>Relief band settings of a napkin ring: polarity, negation flag and optional
/// height, depth and minimum residual.</summary>
public sealed record NapkinRingReliefSpec(string Polarity, bool Neg, double? Height, double? Depth, double? MinResidual);

/// <summary>Relief border settings of a napkin ring: enabled/on flags and optional width and inset.</summary>
public sealed record NapkinRingBorderSpec(bool Enabled, bool On, double? Width, double? Inset);

/// <summary>Relief name settings of a napkin ring: text, font, height mode and sizes, spacing,
/// offsets and the set of slots the name occupies.</summary>
public sealed record NapkinRingNameSpec(
    bool Enabled, bool On, string? Text, int ScalarLength, bool TooLong,
    string Font, string FontFamily, int FontStyleIndex,
    string HeightMode, double? ManualHeight, double? MinHeight, double? Spacing,
    double? Dx, double? Dy, IReadOnlySet<string> Slots);
