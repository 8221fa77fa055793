using System;
using System.Runtime.CompilerServices;

namespace TorviNia.Geometry.Templates.EmbossTool {
    /// <summary>Площадь грани и её вид.</summary>
    public readonly record struct EmbossToolFaceArea(double Area, EmbossToolFaceKind Kind) : IEquatable<EmbossToolFaceArea>;

    /// <summary>
    /// Проекции xy мест посадки: торец стержня, колодка и рычаг.
    /// </summary>
    public readonly record struct EmbossToolSeatPlaces(double Face, double Wash, double WashIn, double Arm) : IEquatable<EmbossToolSeatPlaces> {
        /// <summary>xy срез торца стержня.</summary>
        public double Face { get; init; } = Face;

        /// <summary>xy проекция колодки.</summary>
        public double Wash { get; init; } = Wash;

        /// <summary>xy от оси стержня до внутреннего края колодки.</summary>
        public double WashIn { get; init; } = WashIn;

        /// <summary>xy проекция рычага.</summary>
        public double Arm { get; init; } = Arm;
    }

    /// <summary>
    /// Исход расчёта посадки рычага на колодку.
    /// </summary>
    public sealed record EmbossToolSeatResult(
        double RIn,
        double ROut,
        double Ri,
        double WasherArea,
        EmbossToolProjectionKind WasherKind,
        double WasherOnArm,
        EmbossToolFaceKind WasherOnArmKind,
        double ArmProjection,
        EmbossToolProjectionKind ArmProjectionKind,
        double Face,
        double Arm,
        double GapWasher,
        double GapArm,
        bool OnWasher,
        double Contact,
        bool ContactWasher,
        bool Reach,
        EmbossToolNominalSeat Nominal,
        EmbossToolSeatState State) {
        /// <summary>
        /// Not a constructor parameter, so it stays false unless set in an object initializer or a
        /// with-expression. It still takes part in record equality, so two results that differ only
        /// here compare unequal.
        /// </summary>
        public bool Verified { get; init; }

        /// <summary>Рычаг у колодки или на ней — без зазора.</summary>
        public bool Held => (uint)State <= (uint)EmbossToolSeatState.Corner;
    }
}
