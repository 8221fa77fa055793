/*
 * Builds the device-stand charging panel blocks and the small vector pictures used by the template
 * settings: choice thumbnails, a side view, a front view of the device and a joint close-up.
 * RefreshDeviceStandChargingBlocks reads the "chg.on" flag and the charging data of the evaluated
 * stand, turns them into lines and notices, and stores each block back through SetBlock.
 * Thumbnails are computed once per (parameter id, value) pair and kept in the
 * DeviceStandThumbnails cache. Figures are made by uniting and subtracting polygons with
 * NameplatePlanarGeometry, and each figure's main shape and accent get the same left and top so
 * they overlay.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;

namespace Brinelor.Desktop.App.ViewModels
{
    /// <summary>Состояние редактора CAD в главном окне приложения.</summary>
    public sealed partial class CadEditorViewModel : ObservableObject
    {

        /// <summary>
        /// Fills the "port-note", "plug-note" and "charge-figure" blocks; the port, channel, lift
        /// and part figures are all read from source, and values supplies only the flag and the
        /// lift mode.
        /// </summary>
        private void RefreshDeviceStandChargingBlocks(
            TemplateSettingsViewModel vm,
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            DeviceStandModel model,
            DeviceStandModel source)
        {
            // With charging off, every block becomes a single info note and the method returns
            // early, so no port or figure lines are built; "charge-figure" reuses the ChargingOff
            // text.
            if (!DeviceStandParameterResolver.B(values, "chg.on"))
            {
                vm.SetBlock("port-note", this.StandNote("port-note", PpNoticeKind.Info, this.CadTexts["DeviceStand.Panel.ChargingOff"]));
                vm.SetBlock("plug-note", this.StandNote("plug-note", PpNoticeKind.Info, this.CadTexts["DeviceStand.Panel.PlugRule"]));
                vm.SetBlock("charge-figure", this.StandNote("charge-figure", PpNoticeKind.Info, this.CadTexts["DeviceStand.Panel.ChargingOff"]));
                return;
            }
            // The block fetched for "port-note" gets its Lines and Notices replaced and is only
            // then stored with SetBlock.
            DeskPlateBlockViewModel port = this.StandBlock("port-note");
            DeviceStandCharging? ch = source.Charging;
            // With no Charging data the port block gets no lines, though it still gets the rule
            // notice below. The exit key depends on the port's current edge: "bottom" uses
            // ch.Exit, "top" gives "up" and any other value gives "side", so a top port reads
            // "DeviceStand.Panel.Exit.up".
            port.Lines = ch is null
                ? [] :
            [
                new DeskPlateLine(
                    this.CadTexts["DeviceStand.Panel.Port"],
                    this.CadTexts.Format(
                        "DeviceStand.Panel.PortValue",
                        DeviceStandChoiceName("chg.edge", ch.Port.Edge),
                        UiTexts["DeviceStand.Arg.cur." + ch.Port.Current],
                        this.CadTexts["DeviceStand.Panel.Exit." +
                            (ch.Port.Current == "bottom" ? ch.Exit :
                             ch.Port.Current == "top" ? "up" : "side")]),
                    AutomationId: "Design.DeviceStand.Port.Edge"),
            ];
            // The port rule notice is set whether or not Charging is present.
            port.Notices =
            [
                new DeskPlateNotice(PpNoticeKind.Info, this.CadTexts["DeviceStand.Panel.PortRule"], AutomationId: "Design.DeviceStand.Port.Rule"),
            ];
            vm.SetBlock("port-note", port);
            vm.SetBlock("plug-note", this.StandNote("plug-note", PpNoticeKind.Info, this.CadTexts["DeviceStand.Panel.PlugRule"]));

            // При включённой зарядке — лист расчёта: пропил, требуемый подъём, нижние точки
            // жёстких частей и задетые пропилом части.
            DeskPlateBlockViewModel figure = this.StandBlock("charge-figure");
            // Lines are channel width with clearance, required lift with its mode, one line per
            // rigid part, then the parts the channel hits.
            if (ch is not null)
            {
                // The rigid part whose key equals ch.LowKey is formatted as the deciding low point
                // and the others as plain values; with no hits the protected line shows the OK
                // text, otherwise the hit part names are joined with the name separator, e.g. two
                // hits give "name1<sep>name2".
                figure.Lines =
                [
                new DeskPlateLine(
                    this.CadTexts["DeviceStand.Panel.Channel"],
                    this.CadTexts.Format("DeviceStand.Panel.ChannelValue", DsMm(ch.ChannelWidth), DsMm(ch.Clearance)),
                    AutomationId: "Design.DeviceStand.Charge.Channel"),
                new DeskPlateLine(
                    this.CadTexts["DeviceStand.Panel.LiftRequired"],
                    this.CadTexts.Format("DeviceStand.Panel.LiftValue", DsMm(source.LiftRequired),
                        DeviceStandChoiceName("liftMode", DeviceStandParameterResolver.E(values, "liftMode"))),
                    AutomationId: "Design.DeviceStand.Charge.Lift"),
                .. ch.Rigid.Select(r => new DeskPlateLine(
                    UiTexts["DeviceStand.Arg." + r.Key],
                    this.CadTexts.Format(r.Key == ch.LowKey ? "DeviceStand.Panel.LowDeciding" : "DeviceStand.Panel.LowValue", DsMm(r.Low)),
                    AutomationId: "Design.DeviceStand.Charge.Low." + r.Key)),
                new DeskPlateLine(
                    this.CadTexts["DeviceStand.Panel.Protected"],
                    ch.Hits.Count == 0
                        ? this.CadTexts["DeviceStand.Panel.ProtectedOk"]
                        : string.Join(this.CadTexts["StorageLabel.Rules.NameSeparator"], ch.Hits.Select(h => UiTexts["DeviceStand.Arg." + h.Part])),
                    AutomationId: "Design.DeviceStand.Charge.Protected"),
                ];
                // The charge figure returns its accent through the out parameter, and both go onto
                // the block together with the caption.
                figure.Figure = DeviceStandChargeFigure(source, out Avalonia.Media.Geometry? chargeMark);
                figure.FigureAccent = chargeMark;
                figure.FigureCaption = this.CadTexts["DeviceStand.Panel.ChargeFigure.Caption"];
            }
            else
            {
                // With no Charging data every figure field is reset, so the block shows no lines,
                // picture or caption.
                figure.Lines = [];
                figure.Figure = null;
                figure.FigureAccent = null;
                figure.FigureCaption = "";
            }
            figure.Notices =
            [
                new DeskPlateNotice(PpNoticeKind.Info, this.CadTexts["DeviceStand.Panel.ChargeRule"], AutomationId: "Design.DeviceStand.Charge.Rule"),
            ];
            vm.SetBlock("charge-figure", figure);
        }


        /// <summary>Графические переключатели подставки: для каждого допустимого значения — превью и подпись.</summary>
        private void FillDeviceStandChoices(TemplateSettingsViewModel vm)
        {
            // Only fields marked as graphic get picture options; the others are left untouched.
            foreach (TemplateSettingsFieldViewModel field in vm.Fields.Values.Where(f => f.IsGraphic))
            {
                string id = field.Parameter.Id;
                // Single throws unless exactly one template parameter has this id, and the allowed
                // values come in the definition's order.
                string[] ids = DeviceStandTemplateDefinition.Definition.Parameters.Single(p => p.Id == id).AllowedValues.ToArray();
                // Each option carries the raw value, its display name, a thumbnail from the cached
                // outline and an automation id with the value appended.
                field.GraphicOptions = ids.Select(choice => new TemplateSettingsGraphicOption(
                    choice,
                    DeviceStandChoiceName(id, choice),
                    Brinelor.Desktop.App.Services.NameplatePatternLibrary.Thumbnail(new TemplateVectorRegion(choice, 1, DeviceStandThumbnail(id, choice), "")),
                    field.AutomationId + "." + choice))
                    .ToArray();
                // Called after GraphicOptions is replaced so the field picks up the new options.
                field.RefreshResources();
            }
        }

        /// <summary>Превью значения переключателя: подставка из пресета с этим значением; для ориентации
        /// и размеров — прямоугольники основания с выемкой у переднего края, иначе — силуэт деталей сбоку.</summary>
        private static CadVector2[][] DeviceStandThumbnail(string id, string value) => DeviceStandThumbnails.GetOrAdd((id, value), _ =>
        {
            // The base preset depends on the choice: struct S03 starts from "F09-D", struct S02
            // from "F09-C", and everything else from "F09-A".
            Dictionary<string, TemplateParameterValue> preset = DeviceStandTemplateDefinition.CreatePreset(
                id == "struct" && value == "S03" ? "F09-D" :
                    id == "struct" && value == "S02" ? "F09-C" : "F09-A");
            // struct and orient override just that one parameter; usage "tablet" swaps the whole
            // preset for "F09-CT" while other usage values keep the base preset; sizing goes
            // through SwitchSizing and is copied into an ordinal-keyed dictionary.
            switch (id)
            {
                case "struct":
                    preset["struct"] = new TemplateEnumValue(value);
                    break;
                case "usage" when value == "tablet":
                    preset = DeviceStandTemplateDefinition.CreatePreset("F09-CT");
                    break;
                case "orient":
                    preset["orient"] = new TemplateEnumValue(value);
                    break;
                case "sizing":
                    preset = new Dictionary<string, TemplateParameterValue>(DeviceStandParameterResolver.SwitchSizing(preset, value).Values, StringComparer.Ordinal);
                    break;
            }
            DeviceStandModel model = DeviceStandParameterResolver.Evaluate(preset);
            // A model without geometry yields an empty outline, and that empty result is cached as
            // well.
            if (!model.HasGeometry) return [];

            // Orientation and sizing show the base plan; all other choices show the united side
            // silhouettes of the parts.
            if (id is "orient" or "sizing")
            {
                // Прямоугольники основания и полоса у переднего края шириной устройства.
                List<Vector2[]> profiles = model.BaseRects
                    .Select(r => DsRect(r.X0, r.Y0, r.X1, r.Y1))
                    .ToList();
                // The strip runs from FrontY − 3 to FrontY − 1 and is centred on x = 0 with the
                // device width, so pose.X = 80 gives x from −40 to 40.
                if (model.Pose is { } pose)
                {
                    profiles.AddRange(NameplatePlanarGeometry.Difference(
                        [DsRect(-pose.X / 2.0, model.FrontY - 3.0, pose.X / 2.0, model.FrontY - 1.0)], []));
                }
                return NameplatePlanarGeometry.ToDomain(NameplatePlanarGeometry.Union(profiles));
            }
            return NameplatePlanarGeometry.ToDomain(NameplatePlanarGeometry.Union(model.Parts.Select(DsSide)));
        });

        /// <summary>Боковой силуэт (S, W) детали: у цилиндра — его контур как есть, у остальных —
        /// прямоугольник по размаху S и высотам W0–W1.</summary>
        private static Vector2[] DsSide(DeviceStandPart part)
        {
            // For Xp parts the world outline's X and Y are taken directly; every other kind is
            // reduced to a rectangle.
            if (part.Kind == DeviceStandSolidKind.Xp)
            {
                return [.. part.World.Select(p => new Vector2((float)p.X, (float)p.Y))];
            }
            // Horizontal extent is the Y range of the world points and vertical extent is W0 to
            // W1, e.g. Y from 10 to 60 with W0 = 0, W1 = 5 gives corners (10,0), (60,0), (60,5),
            // (10,5).
            float s0 = (float)part.World.Min(p => p.Y), s1 = (float)part.World.Max(p => p.Y);
            return [new(s0, (float)part.W0), new(s1, (float)part.W0), new(s1, (float)part.W1), new(s0, (float)part.W1)];
        }

        /// <summary>
        /// Corners run (x0,y0), (x1,y0), (x1,y1), (x0,y1), one turn around the rectangle.
        /// </summary>
        private static Vector2[] DsRect(double x0, double y0, double x1, double y1) => [
            new((float)x0, (float)y0),
            new((float)x1, (float)y0),
            new((float)x1, (float)y1),
            new((float)x0, (float)y1),
        ];

        /// <summary>
        /// A square with side 2 × half centred on (x, y).
        /// </summary>
        private static Vector2[] DsSquare(double x, double y, double half) => DsRect(x - half, y - half, x + half, y + half);

        /// <summary>Кольцо радиуса <paramref name="r"/> с центром в <paramref name="x"/>,<paramref name="y"/>.</summary>
        private static Vector2[] DsCircle(double x, double y, double r, int segments = 32) =>
            Enumerable.Range(0, segments)
                .Select(i => new Vector2(
                    (float)(x + r * Math.Cos(2 * Math.PI * i / segments)),
                    (float)(y + r * Math.Sin(2 * Math.PI * i / segments))))
                .ToArray();

        /// <summary>Контур устройства сбоку — четырёхугольник по опорным точкам модели.</summary>
        private static Vector2[] DsDeviceSide(DeviceStandModel model)
        {
            // Maps a point given as (n, s) in device coordinates through model.SupportPoint into
            // the side-view plane.
            Vector2 P(double n, double s)
            {
                CadVector2 p = model.SupportPoint(n, s);
                return new Vector2((float)p.X, (float)p.Y);
            }
            // n spans the thickness Pose.T and s spans Pose.S, so the four corners are the
            // device's side edges placed on the stand.
            double back = model.Pose.T, front = model.Pose.S;
            return [P(0.0, 0.0), P(back, 0.0), P(back, front), P(0.0, front)];
        }

        /// <summary>Вид сбоку: силуэт подставки; акцент — контур устройства и, при необходимости,
        /// точки опоры и центр масс.</summary>
        private static Avalonia.Media.Geometry DeviceStandSideFigure(
            DeviceStandModel model, bool contacts, out Avalonia.Media.Geometry accent)
        {
            Vector2[][] standSide = NameplatePlanarGeometry.Union(model.Parts.Select(DsSide));
            Vector2[] device = DsDeviceSide(model);
            NameplateRectangle bounds = NameplatePlanarGeometry.Bounds([.. standSide, device]);
            // Marker sizes scale with the larger side of the bounds but have floors: span 200
            // gives ring 1.25 and mark about 2.86, while span 40 hits the floors 0.3 and 0.8.
            double span = Math.Max(bounds.Width, bounds.Height);
            double ring = Math.Max(0.3, span / 160.0);
            double mark = Math.Max(0.8, span / 70.0);
            // Контур устройства — кольцо толщиной ring.
            var comparison = new List<Vector2[]>(
                NameplatePlanarGeometry.Difference(
                    NameplatePlanarGeometry.Offset([device], ring / 2.0),
                    NameplatePlanarGeometry.Offset([device], -ring / 2.0)));
            // Contact marks and the centre of mass are drawn only when requested and a pose
            // exists.
            if (contacts && model.Pose is { } pose)
            {
                if (model.BackContacts.Count > 0)
                {
                    // The back contact mark sits at half the back length along s, clamped to
                    // 0…pose.S; the ledge mark below sits mid-thickness at s = 0, and the lip mark
                    // at the front face, at most 2 up.
                    CadVector2 support = model.SupportPoint(0.0, Math.Clamp(model.BackLength / 2.0, 0.0, pose.S));
                    comparison.Add(DsSquare(support.X, support.Y, mark));
                }
                if (model.LedgeContacts.Count > 0)
                {
                    CadVector2 support = model.SupportPoint(pose.T / 2.0, 0.0);
                    comparison.Add(DsSquare(support.X, support.Y, mark));
                }
                if (model.LipContacts.Count > 0)
                {
                    CadVector2 support = model.SupportPoint(pose.T, Math.Min(2.0, pose.S));
                    comparison.Add(DsSquare(support.X, support.Y, mark));
                }
                // Центр масс — кружок и вертикаль до основания.
                comparison.Add(DsCircle(model.Com.Y, model.Com.Z, mark * 1.2, 16));
                // The vertical bar is ring wide and runs from 0 up to Com.Z at horizontal position
                // Com.Y, matching the circle's centre.
                comparison.Add(DsRect(model.Com.Y - ring / 2.0, 0.0, model.Com.Y + ring / 2.0, model.Com.Z));
            }
            // Both geometries use the same left and top, one unit outside the bounds, so the
            // accent lines up with the stand silhouette.
            double left = bounds.Left - 1.0;
            double top = bounds.Top + 1.0;
            accent = FigureGeometry(NameplatePlanarGeometry.Union(comparison), left, top);
            return FigureGeometry(standSide, left, top);
        }

        /// <summary>Вид устройства спереди: скруглённый контур корпуса в миллиметрах модели.</summary>
        private static Avalonia.Media.Geometry DeviceStandMeasureFigure(
            DeviceStandModel model, IReadOnlyDictionary<string, TemplateParameterValue> values, out Avalonia.Media.Geometry accent)
        {
            var pose = model.Pose;
            // The corner radius is kept just under half the smaller side, e.g. X = 70, S = 150, dR
            // = 40 gives 34.99; the Max below keeps it from going negative.
            double r = Math.Min(DeviceStandParameterResolver.N(values, "dR"), Math.Min(pose.X, pose.S) / 2.0 - 0.01);
            Vector2[] card = DeviceStandConvex.RoundedRect(-pose.X / 2.0, pose.X / 2.0, 0.0, pose.S, Math.Max(0.0, r))
                .Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray();

            // Акцент: рамка экрана, камера и порт зарядки.
            double ring = Math.Max(0.4, Math.Max(pose.X, pose.S) / 140.0);
            var rings = new List<Vector2[]>();
            // The screen frame is a ring of width ring, made by subtracting the inward offset from
            // the outward offset.
            if (model.Screen is { } s)
            {
                rings.AddRange(NameplatePlanarGeometry.Difference(
                    NameplatePlanarGeometry.Offset([DsRect(s.X0, s.S0, s.X1, s.S1)], ring / 2.0),
                    NameplatePlanarGeometry.Offset([DsRect(s.X0, s.S0, s.X1, s.S1)], -ring / 2.0)));
            }
            // The camera rectangle appears only when "cam.on" is set and the model has a camera.
            if (DeviceStandParameterResolver.B(values, "cam.on") && model.Cam is { } c)
            {
                rings.Add(DsRect(c.Rect.X0, c.Rect.S0, c.Rect.X1, c.Rect.S1));
            }
            if (model.Charging is { } ch)
            {
                // The port mark is a square with half size max(1.5, 3 × ring).
                rings.Add(DsSquare(ch.Port.X, ch.Port.S, Math.Max(1.5, ring * 3.0)));
            }

            // Placement comes from the pose, not measured bounds, because the card spans exactly
            // −X/2…X/2 and 0…S.
            double left = -pose.X / 2.0 - 1.0;
            double top = pose.S + 1.0;
            // With nothing to highlight an empty set is passed instead of uniting an empty list.
            accent = FigureGeometry(rings.Count > 0 ? NameplatePlanarGeometry.Union(rings) : [], left, top);
            return FigureGeometry([card], left, top);
        }

        /// <summary>Вид сбоку сочленения: часть основания и часть пластины внутри гнезда вокруг оси шарнира.</summary>
        private static Avalonia.Media.Geometry DeviceStandJointFigure(
            DeviceStandModel model, out Avalonia.Media.Geometry accent)
        {
            var joint = model.Joint;
            Vector2[][] standSide = NameplatePlanarGeometry.Union(model.MemberParts("base").Select(DsSide));
            Vector2[][] plateSide = NameplatePlanarGeometry.Union(model.MemberParts("plate").Select(DsSide));
            // The socket reaches SlotDepth plus the explode gap on each side of the pivot.
            double half = joint.SlotDepth + BearingHousingExplodeGap;

            // Гнездо вокруг оси: стенка — основание внутри него, крышка — пластина внутри него.
            Vector2[] socket = DsRect(joint.Pivot.X - half, -1.0, joint.Pivot.X + half, joint.Pivot.Y + half);
            // Subtracting (socket minus silhouette) from the socket leaves the part of the base
            // silhouette inside the socket; the plate is treated the same way below.
            Vector2[][] wall = NameplatePlanarGeometry.Difference(
                [socket], [.. NameplatePlanarGeometry.Difference([socket], standSide)]);
            Vector2[][] lid = NameplatePlanarGeometry.Difference(
                [socket], [.. NameplatePlanarGeometry.Difference([socket], plateSide)]);

            // Bounds cover both wall and lid so the plate accent and the base share one frame.
            NameplateRectangle bounds = NameplatePlanarGeometry.Bounds([.. wall, .. lid]);
            double left = bounds.Left - 1.0;
            double top = bounds.Top + 1.0;
            accent = FigureGeometry(lid, left, top);
            return FigureGeometry(wall, left, top);
        }
    }
}
