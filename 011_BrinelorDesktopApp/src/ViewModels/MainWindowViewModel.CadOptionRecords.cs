/*
 * Declares small immutable positional records, each pairing a value such as a template insert
 * mode, boolean operation kind, shape definition id, length unit or snap increment with a display
 * name. It also declares two internal records: one holds a named size with a fit flag, the other
 * groups cookie cutter text input with its outlines. Records compare by their component values.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Collections.Generic;
using System.Net.Http;
using System.Numerics;
using System.Text.Json;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;
using TorviNia.AiClient;
using BooleanOperationKind = TorviNia.Core.Models.BooleanOperationKind;
using ImportedModelLengthUnit = TorviNia.Core.Importing.ImportedModelLengthUnit;
using CookieCutterSolidResult = TorviNia.Geometry.Templates.CookieCutter.CookieCutterSolidResult;
using CookieCutterTextInput = TorviNia.Geometry.Templates.CookieCutter.CookieCutterTextInput;

namespace Brinelor.Desktop.App.ViewModels;

public sealed record CadTemplateInsertModeOption(CadTemplateInsertMode Mode, string Name);

public sealed record CadBooleanOperationOption(BooleanOperationKind Operation, string Name, string Description);

public sealed record CadShapeOption(string DefinitionId, string Name, string AutomationId);

public sealed record CadObjUnitOption(ImportedModelLengthUnit Unit, string Name);

public sealed record CadSnapIncrementOption(double Value, string Name);

/// <summary>
/// Record equality compares the Size array by reference, so two instances whose arrays hold equal
/// numbers but are separate arrays are not equal; Fits is stored as given, not computed here.
/// </summary>
internal sealed record CookieCutterOutputFit(string Name, double[] Size, bool Fits);

/// <summary>
/// The Outlines dictionary is stored as passed and compared by reference in record equality.
/// </summary>
internal sealed record CookieCutterTextBundle(CookieCutterTextInput Input, IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateTextOutline> Outlines);
