// Moved unchanged from CadEditorViewModel.DeskPlateStructure.cs: called nowhere (CadEditorViewModel.DeskSuiteScopes.cs holds the built QR-fit search);
// written against DeskPlateGenerator.ShrunkPayload/PromisedShrink/PayloadText, which no part has.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Cad.Interaction;
using Brinelor.Desktop.Workspace;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using TorviNia.Core.Enums;
using TorviNia.Core.Models;
using TorviNia.Core.Algorithms;
using TorviNia.Core.Algorithms.Wallpaper;
using TorviNia.Ai.Contracts;
using TorviNia.Core.Operations;
using TorviNia.Core.Patterns;
using TorviNia.Core.Primitives;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Polygons;
using TorviNia.Geometry.SketchProfiles;
using TorviNia.Importing.Templates.SplitCollarOut;
using TorviNia.Geometry.Templates.DeskPlate;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// The largest `qrSize`, at the current or another QR position, whose
    /// layout fits, with the values it needs, or nothing.
    internal static (Dictionary<string, TemplateParameterValue> Values, double Size, string Position)? BestDeskPlateQrShrink(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, TemplateTextOutline> texts,
        IReadOnlyDictionary<string, TemplateVectorRegion> patterns)
    {
        // The name frame is left out of the probe layouts.
        Dictionary<string, TemplateParameterValue> With(double size, string position) => new(values, StringComparer.Ordinal)
        {
            ["qrSize"] = new TemplateNumberValue(size),
            ["qrLayout"] = new TemplateEnumValue(position),
            ["nameFrame.visible"] = new TemplateBooleanValue(false)
        };

        // Declared outside the try so a failed encoding can end the search at once.
        IReadOnlyDictionary<string, TemplateQrCodeSnapshot> codes;
        try
        {
            // A DeskPlateGenerationException while encoding the faces means no shrink is offered:
            // the method returns null instead of throwing.
            codes = DeskPlateGenerator.EncodeFaces(values, null, default);
        }
        catch (DeskPlateGenerationException)
        {
            return null;
        }

        var quiet = (int)DeskPlateParameterResolver.N(values, "qrQuietZone");
        var totalMode = DeskPlateParameterResolver.E(values, "qrSizeMode") == "total";
        // One entry per distinct prefix, taken from the UTF-8 text of ShrunkPayload; DistinctBy
        // keeps the first face for each prefix, so faces sharing a prefix are probed once.
        var prefixes = DeskPlateParameterResolver.ContentFaces(values)
            .Select(face => (face, prefix: Encoding.UTF8.GetString(
                DeskPlateGenerator.ShrunkPayload(face, codes.GetValueOrDefault(face)))))
            .DistinctBy(item => item.prefix)
            .ToArray();
        // The bisection's upper bound is the largest PromisedShrink over the prefixes; Max throws
        // on an empty sequence, so at least one content face is needed.
        var smallest = prefixes.Max(item =>
            DeskPlateGenerator.PromisedShrink(DeskPlateGenerator.PayloadText(item.face, item.prefix)));

        // A size fits at a position when no content face reports a QR conflict.
        bool Fits(double size, string position) =>
            DeskPlateQrLayoutConflict(With(size, position), texts, patterns) is null;

        (double Size, string Position)? best = null;
        // The current layout is tried first, then left, right and top; Distinct drops the second
        // copy of the current one.
        foreach (var position in new[] { TorviNia.Core.Templates.DeskPlateParameterResolver.E(values, "qrLayout"), "left", "right", "top" }.Distinct())
        {
            // 20 is the floor of the search, so a position that conflicts even at 20 is skipped
            // and nothing smaller is tried there.
            if (!Fits(20, position))
            {
                continue;
            }

            // low is always a size that fits; high is the last size that failed, or the starting
            // bound, which is never probed.
            var low = 20.0;
            var high = smallest;
            // Halving stops after 16 probes or once the gap is 0.05 or less; for example, from 20
            // to 40 the gap of 20 falls to about 0.039 after 9 probes.
            for (var step = 0; step < 16 && high - low > 0.05; step++)
            {
                var middle = (low + high) / 2;
                if (Fits(middle, position))
                {
                    low = middle;
                }
                else
                {
                    high = middle;
                }
            }

            // Rounds down to one decimal, for example 27.46 becomes 27.4.
            low = Math.Floor(low * 10) / 10;
            // A later position replaces the best only when it is larger by more than 1e-9, so on a
            // tie the earlier one, the current layout first, wins.
            if (best is null || low > best.Value.Size + 1e-9)
            {
                best = (low, position);
            }
        }

        // The returned values come from With, so they also hide the name frame.
        return best is null
            ? null
            : (With(best.Value.Size, best.Value.Position), best.Value.Size, best.Value.Position);
    }
}
