/*
 * Resolves calibration capability for a target. Firmware that reports protocol version 1 or higher
 * takes precedence. Otherwise a catalog profile yields legacy G-code support, and anything else
 * gets an all-false result that carries a reason.
 */
using System;
using System.Linq;
namespace PriraFen.Core.Printers.Calibration
{
    public static class CalibrationCapabilityPolicy
    {
        private static readonly decimal[] LegacySteps = { 0.05m, 0.10m };
        public static CalibrationCapability Resolve(CalibrationDeviceTarget target)
        {
            ArgumentNullException.ThrowIfNull(target);
            // A null capability or a version of 0 falls through to the model checks.
            if (target.FirmwareCapability is { ProtocolVersion: >= 1 } c)
            {
                // Manual mode also needs read and persist; if either is missing, the step list is
                // empty.
                bool manual=c.SupportsManualZOffset&&c.CanReadCurrentOffset&&c.CanPersistOffset;
                return new(c.SupportsInspection,manual,c.CanReadCurrentOffset,c.CanPersistOffset,CalibrationProtocol.SemanticV1,manual?c.AdjustmentSteps.ToArray():Array.Empty<decimal>(),c.MinOffset,c.MaxOffset,2m,50,50,c.RequiresCancelBeforeHome,c.SupportsInspection?CalibrationError.None:CalibrationError.Unsupported);
            }
            // This model always needs an upgrade unless it has firmware data at version 1 or
            // higher.
            if (target.Model==CalibrationPrinterModel.Tina2PlusV4) return Unsupported(CalibrationError.FirmwareUpgradeRequired);
            if (!CalibrationDeviceProfileCatalog.TryGet(target.Model,out var p)||p is null) return Unsupported(CalibrationError.Unsupported);
            // On the legacy path, manual offset, reading and persisting are enabled only over a
            // local connection.
            bool local=target.Connection==CalibrationConnectionKind.Local;
            return new(true,local,local,local,CalibrationProtocol.LegacyGCode,local?LegacySteps:Array.Empty<decimal>(),p.MinOffset,p.MaxOffset,p.MaxSessionAdjustment,p.InspectionX,p.InspectionY,false,CalibrationError.None);
        }
        private static CalibrationCapability Unsupported(CalibrationError reason)=>new(false,false,false,false,CalibrationProtocol.Unsupported,Array.Empty<decimal>(),0,0,0,0,0,false,reason);
    }
}
