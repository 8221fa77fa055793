/*
 * Gathers a bill-of-materials manifest into one immutable value: string lists of selected and
 * suite members, purchased items, references and dormant entries, text for the product and the
 * install plan and result, a list of limits, and the engineering BOM lines.
 */
using System.Collections.Generic;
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
/// Equality calls each list's own Equals, which for ordinary lists and arrays means the same
/// instance, not equal contents; the record stores the list instances it is given rather than
/// copying them.
/// </summary>
internal sealed record SplitCollarManifestBom(
    IReadOnlyList<string> SelectedMembers,
    IReadOnlyList<string> SuiteMembers,
    IReadOnlyList<string> Purchased,
    IReadOnlyList<string> References,
    IReadOnlyList<string> Dormant,
    string Product,
    string InstallPlan,
    string InstallResult,
    IReadOnlyList<string> Limits,
    IReadOnlyList<EngineeringBomLine> Lines);
