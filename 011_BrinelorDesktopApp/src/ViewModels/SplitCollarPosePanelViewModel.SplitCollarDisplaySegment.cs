/*
 * Holds one display segment: a step index, an X range from X0 to X1, a relation class from the
 * split-collar geometry templates, a widened flag, and a Start and End pair.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.SplitCollar;
using PriraFen.Modeling;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Cad;
using System.Numerics;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Resources;
using TorviNia.AiClient;
using Path = System.IO.Path;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// The positional constructor accepts any doubles, so no ordering of X0 against X1 or Start against
/// End is enforced; changed copies come from with-expressions because the properties are init-only.
/// </summary>
internal sealed record SplitCollarDisplaySegment(
    int StepIndex,
    double X0,
    double X1,
    TorviNia.Geometry.Templates.SplitCollar.SplitCollarRelationClass Class,
    bool Widened,
    double Start,
    double End);
