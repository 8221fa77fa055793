using System;
using System.Runtime.CompilerServices;

namespace TorviNia.Geometry.Templates.EmbossTool {
    /// <summary>
    /// Размер типового крепежа: круглый (диаметр) или шестигранный (размер под ключ).
    /// </summary>
    public readonly record struct EmbossToolFastener(double? Diameter, double? Hex) : IEquatable<EmbossToolFastener> {
        /// <summary>Диаметр резьбы, если стопор круглый, иначе <c>null</c>.</summary>
        public double? Diameter { get; init; } = Diameter;

        /// <summary>Размер под ключ, если стопор — шестигранник, иначе <c>null</c>.</summary>
        public double? Hex { get; init; } = Hex;

        /// <summary>
        /// Builds a round fastener: only Diameter is set and Hex stays null, so a caller can tell
        /// the shape by which value is present. The size is not checked, so zero or negative values
        /// pass through.
        /// </summary>
        public static EmbossToolFastener Round(double d) => new(d, default);

        /// <summary>
        /// Builds a hexagonal fastener from its across-flats size: only Hex is set and Diameter
        /// stays null.
        /// </summary>
        public static EmbossToolFastener Hexagon(double flats) => new(default, flats);
    }
}
