/*
 * Declares two immutable records: one holds a name, a size list and two fit flags, and the other
 * holds head, body and full text with a danger flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using System.Collections.Generic;
using System.Numerics;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Geometry;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Record equality compares Size by reference.
/// </summary>
internal sealed record BearingHousingOutputFit(
    string Name,
    IReadOnlyList<double> Size,
    bool Fits,
    bool SizeOk);

internal sealed record BearingHousingBriefText(string Head, string Body, string Full, bool Danger);
