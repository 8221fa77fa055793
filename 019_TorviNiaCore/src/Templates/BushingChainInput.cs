
/*
 * Holds a bushing's parameters in three immutable records. The first is a flat input with body,
 * flange, chamfer, shaft and mount values. The other two are compact shaft and mount records that
 * derive radii and end positions along Z from diameters, start positions and lengths. Numeric
 * inputs default to NaN, so an unset value stays distinct from zero.
 */
namespace TorviNia.Core.Templates
{
    // Input of the bushing chain: body, flange, chamfers, shaft and mount data.
    public sealed record BushingChainInput
    {
        public BushingStructure Structure { get; init; }
        public double NominalDiameter { get; init; } = double.NaN;
        public double DiameterDelta { get; init; } = double.NaN;
        public double OuterDiameter { get; init; } = double.NaN;
        public double TotalLength { get; init; } = double.NaN;
        public double FlangeOuterDiameter { get; init; } = double.NaN;
        public double FlangeThickness { get; init; } = double.NaN;
        public double ChamferStart { get; init; } = double.NaN;
        public double ChamferEnd { get; init; } = double.NaN;

        public bool ShaftEnabled { get; init; }
        public double ShaftDiameter { get; init; } = double.NaN;
        public double ShaftLength { get; init; } = double.NaN;
        public double ShaftStartZ { get; init; } = double.NaN;
        public string ShaftSource { get; init; } = "unrec";
        public bool ShaftInProduct { get; init; }

        public bool MountEnabled { get; init; }
        public double MountBoreDiameter { get; init; } = double.NaN;
        public double MountThickness { get; init; } = double.NaN;
        public double MountSupportOuterDiameter { get; init; } = double.NaN;
        public double MountFaceZ { get; init; } = double.NaN;
        public string MountSource { get; init; } = "unk";
        public bool PressIntent { get; init; }
        public bool InstallPlan { get; init; }
    }

    public sealed record BushingShaftChain(bool On, double Ds, double Ls, double Zs, string Source, bool InProduct)
    {
        /// <summary>
        /// Half the shaft diameter, so Ds 12 gives Rs 6; a NaN diameter yields NaN.
        /// </summary>
        public double Rs => Ds / 2.0;
        /// <summary>
        /// Shaft end along Z: Zs 5 and Ls 20 give Z1 25.
        /// </summary>
        public double Z1 => Zs + Ls;
    }

    public sealed record BushingMountChain(bool On, double Db, double T, double Dsup, double FaceZ, string Source)
    {
        public double Rb => Db / 2.0;
        public double Rsup => Dsup / 2.0;
        /// <summary>
        /// Mount end along Z, FaceZ plus thickness: FaceZ 0 and T 8 give Z1 8.
        /// </summary>
        public double Z1 => FaceZ + T;
    }
}
