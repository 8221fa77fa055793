/*
 * Places the device-stand parts into world coordinates and copies the work state into the public
 * model. Shift must run before Result for World, W0, W1 and Com to be filled. It centres the base
 * depth on y = 0 and lifts everything by the exposed pad height. Result then builds the model from
 * whatever state exists, falling back to the raw choices when evaluation did not finish. The
 * charging result applies the same shift to its boxes and points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class DeviceStandParameterResolver
{
    private sealed partial class Work
    {
        /// <summary>
        /// World placement: the base depth is centred on y = 0 (YMid) and the stand is lifted by the exposed pad
        /// height (ZOff), so pad bottoms rest on the desk at z = 0. Fills World/W0/W1 of every part and the world
        /// centre of mass.
        /// </summary>
        internal void Shift()
        {
            // Example: YF = 0 and YB = 80 give YMid = 40, so a point at depth 80 lands at 40.
            YMid = (YF + YB) / 2;
            // With pads off or an exposed height of zero or less, nothing is lifted.
            ZOff = PadUse && PadExp > 0 ? PadExp : 0;
            foreach (var p in Parts)
            {
                // Xp profiles have depth as their first coordinate and height as their second;
                // both are shifted, while the extrusion range is kept as is.
                if (p.Kind == DeviceStandSolidKind.Xp)
                {
                    p.World = p.Poly.Select(q => new CadVector2(q.X - YMid, q.Y + ZOff)).ToArray();
                    p.W0 = p.A0;
                    p.W1 = p.A1;
                }
                else
                {
                    // All other profiles are shifted in depth only; their extrusion range along z
                    // is the part that gets lifted.
                    p.World = p.Poly.Select(q => new CadVector2(q.X, q.Y - YMid)).ToArray();
                    p.W0 = p.A0 + ZOff;
                    p.W1 = p.A1 + ZOff;
                }
            }

            // The centre of mass gets the same depth shift and lift as the parts.
            Com = new CadVector3(ComLocal.X, ComLocal.Y - YMid, ComLocal.Z + ZOff);
        }

        /// <summary>The model as far as evaluation got; an early return carries the issues and no geometry.</summary>
        internal DeviceStandModel Result()
        {
            // Before evaluation is ready, the choices come straight from the values, or "" when
            // they are missing or not enum values.
            string Choice(string id) => V.TryGetValue(id, out var v) && v is TemplateEnumValue e ? e.Value : "";
            // The member list is derived from this structure, so even an unready model lists
            // members for the chosen structure.
            var structure = Ready ? S : Choice("struct");
            return new DeviceStandModel
            {
                Usage = Ready ? Usage : Choice("usage"),
                Structure = structure,
                Orient = Ready ? Orient : Choice("orient"),
                Members = DeviceStandTemplateDefinition.Members(structure),
                Pose = Dp,
                Angle = A / Rad,
                G = G,
                GMeasured = GMeasured,
                ZMin = ZMin,
                LiftRequired = LiftReq,
                Lift = Lift,
                DeviceBottom = ZB + ZOff,
                Cos = Ca,
                Sin = Sa,
                SupportZ = ZB,
                ShiftY = -YMid,
                ShiftZ = ZOff,
                DepthAuto = DepthAuto,
                Depth = Depth,
                FrontY = YF,
                RearY = YB,
                TotalWidth = Wtot,
                Bands = Bands.Select(b => new DeviceStandSegment(b.X0, b.X1)).ToList(),
                Parts = Parts.Select(p => new DeviceStandPart
                {
                    Role = p.Role, Tag = p.Tag, NameKey = p.Key, Name = p.Name, Kind = p.Kind, Local = p.Poly,
                    World = p.World, A0 = p.A0, A1 = p.A1, W0 = p.W0, W1 = p.W1, Pockets = p.Pockets.ToList(),
                    Rect = p.Rect, Cut = p.Cut,
                }).ToList(),
                Com = Com,
                Strut = StrutWork is { } s ? new DeviceStandStrut(s.A, s.At, s.Points, s.H) : null!,
                Beam = BeamWork is { } b2 ? (b2.Width, b2.Height) : null,
                Joint = J is { } j ? new DeviceStandJoint
                {
                    Tp = j.Tp, Dj = j.Dj, Lins = j.Lins, EEnd = j.EEnd, Wt = j.Wt, Ct = j.Ct, Dx = j.Dx, Wb = j.Wb,
                    Bh = j.Bh, DAlpha = j.DAlpha, SBottom = j.SBottom, D2 = j.D2, N2 = j.N2, Tongues = j.Tongues,
                    Slots = j.Slots, Pivot = j.Pivot, PivotLocal = j.PivotLocal, Path = j.Path, FirstHit = j.FirstHit,
                    PathWorst = j.PathWorst, LeanBack = j.LeanBack, FrontGap = j.FrontGap, FinalPenetrations = j.Final,
                    FitValues = j.FitValues, FitFingerprint = j.FitFingerprint,
                } : null!,
                Charging = C is { } c ? Charging(c) : null!,
                Pockets = Pockets,
                BaseRects = BaseRects,
                DeviceBox = DeviceBox,
                Screen = Screen,
                ScreenCheck = ScreenCheck,
                Cam = Cam!,
                CamBox = CamBox,
                BackContacts = Back,
                LedgeContacts = Ledge,
                LipContacts = Lip,
                BackLength = BackLength,
                LedgeTotal = LedgeTotal,
                DevicePenetrations = DevicePen,
                Connectivity = Connectivity,
                Stability = Stability!,
                Envelope = Envelope.GetValueOrDefault(),
                MemberEnvelopes = MemberEnvelopes,
                MemberDims = MemberDims,
                DeviceEnvelope = DeviceEnvelope,
                WithinDefault = WithinDefault,
                TabletWithin = TabletWithin,
                ChargingState = ChargingState,
                Notes = Notes,
                Issues = Issues,
                Contexts = Contexts,
            };
        }

        /// <summary>Charging result in world placement: rigid bodies (seated, travel, boot) and flexible cable boxes.</summary>
        private DeviceStandCharging Charging(ChargeWork c)
        {
            // The same translation as Shift: depth moved by -YMid and height raised by ZOff.
            DeviceStandBox World(DeviceStandBox box) => box.Translate(0, -YMid, ZOff);
            // Rigid bodies are the envelope entries tagged "rigid."; each keeps its world-space
            // lowest z.
            var rigid = c.Env.Where(e => e.Tag.StartsWith("rigid.", StringComparison.Ordinal))
                .Select(e => new DeviceStandRigid(e.Tag, World(e.Box), e.Box.MinZ() + ZOff)).ToList();
            // The lowest rigid body decides LowZ and LowKey; with none, they read NaN and "".
            var low = rigid.OrderBy(r => r.Low).FirstOrDefault();
            // Only these envelope entries, bend points and bend low are moved into world
            // placement; the other charging fields are copied unchanged.
            return new DeviceStandCharging
            {
                Port = c.Port, Width = c.Width, Thickness = c.Thickness, Length = c.Length, Travel = c.Travel,
                Cable = c.Cable, Clearance = c.Clearance, Desk = c.Desk, BootOn = c.BootOn, BootLength = c.BootLength,
                BootDiameter = c.BootDiameter, BendRadius = c.BendRadius, Exit = c.Exit, Axis = c.Axis, Along = c.Along,
                BendChecked = c.BendChecked, BendDrop = c.BendDrop, ChannelBase = c.ChannelBase, NeedZ = c.NeedZ,
                Rigid = rigid,
                Flexible = c.Env.Where(e => e.Tag.StartsWith("flex.", StringComparison.Ordinal)).Select(e => World(e.Box)).ToList(),
                BendPoints = c.BendPoints.Select(q => new CadVector3(q.X, q.Y - YMid, q.Z + ZOff)).ToList(),
                BendLow = c.BendChecked ? c.BendLowZ + ZOff : null,
                LowZ = low?.Low ?? double.NaN,
                LowKey = low?.Key ?? "",
                LowSeated = rigid.FirstOrDefault(r => r.Key == "rigid.seated")?.Low ?? double.NaN,
                BaseCut = c.BaseCut,
                Hits = c.Hits,
            };
        }
    }
}
