/*
 * Declares an immutable text record with a heading, a body, a full string and a danger flag;
 * nothing in this file builds or reads it.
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
/// As a positional sealed record it compares by value across all four members, and nothing here
/// ties Full to Head or Body.
/// </summary>
internal sealed record SplitCollarBriefText(
    string Head,
    string Body,
    string Full,
    bool Danger);
