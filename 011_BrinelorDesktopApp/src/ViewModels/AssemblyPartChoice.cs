/*
 * Defines the rows an assembly view binds to: a part row that builds localized labels, status and
 * button texts from its init-only flags and tree depth, a three-field vector row, and a step row.
 * Part and step rows take their localization service from ControlLanguageSubscription when
 * created. RefreshLanguage swaps that service in and raises PropertyChanged for each text
 * property, so bound views re-read them. Tree visibility and expansion are the only part-row state
 * that changes after creation, and their setters notify only on a real change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TorviNia.Core.Models;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

public sealed record AssemblyPartChoice(
    Guid Id,
    string Name,
    CadPartPurpose Purpose) : INotifyPropertyChanged
{
    private IDesktopLocalizationService _texts = ControlLanguageSubscription.ResolveTexts();

    public event PropertyChangedEventHandler? PropertyChanged;

    public void RefreshLanguage(IDesktopLocalizationService texts)
    {
        _texts = texts;
        // The list position doubles as the CadPartPurpose value, so index 0, 1, 2 is cast to an
        // enum member and labels the item at that position. PurposeOption reads the list the same
        // way, so the list order must match the enum's numeric values.
        for (var index = 0; index < PurposeOptions.Count; index++)
        {
            PurposeOptions[index].UpdateDisplayLabel(
                texts[$"Design.Assembly.Ui.{(CadPartPurpose)index}"]);
        }

        // Only language-dependent properties are raised here; flags, depth and automation ids do
        // not change with language.
        foreach (var propertyName in new[]
                 {
                     nameof(Label), nameof(Status), nameof(RelationshipSummary), nameof(GroundText),
                     nameof(GroundActionText), nameof(ConnectionText), nameof(ConnectionReviewText),
                     nameof(VisibilityText), nameof(PurposeText)
                 })
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// The id's "N" form is 32 hex digits with no dashes, cut to its first 8, e.g. "Bracket ·
    /// Printed · 1a2b3c4d" once the purpose key is translated.
    /// </summary>
    public string Label =>
        $"{Name} · {_texts[$"Design.Assembly.Ui.{Purpose}"]} · {Id.ToString("N").Substring(0, 8)}";

    public bool IsGrounded { get; init; }
    public bool IsSourceLocked { get; init; }
    /// <summary>
    /// Only top-level parts that are not source-locked may toggle ground; GroundText shows the
    /// blocked or locked text otherwise.
    /// </summary>
    public bool CanToggleGround => Depth == 0 && !IsSourceLocked;
    public string ParentName { get; init; } = "";
    public int AnchorCount { get; init; }
    public bool RequiresReview { get; init; }
    public bool ConnectionRequiresReview { get; init; }
    public string ConnectionReviewText => _texts["Design.Assembly.Ui.ConnectionReview"];
    public string ConnectionReviewAutomationId =>
        $"{AutomationId}.ConnectionReview";
    public string AutomationId => $"Design.Assembly.Part.{Id:N}";
    public string PurposeAutomationId => $"{AutomationId}.Purpose";
    public string GroundAutomationId => $"{AutomationId}.Ground";
    public string ConnectionAutomationId => $"{AutomationId}.Connection";
    public string VisibilityAutomationId => $"{AutomationId}.Visibility";
    public bool IsVisible { get; init; } = true;
    public string VisibilityText =>
        _texts[IsVisible ? "Design.Assembly.Ui.Hide" : "Design.Assembly.Ui.Show"];
    public int Depth { get; init; }
    public bool HasChildren { get; init; }
    public bool IsTreeVisible { get; private set; } = true;

    /// <summary>
    /// Returning on an unchanged value keeps repeated calls from raising redundant notifications.
    /// </summary>
    public void SetTreeVisible(bool value)
    {
        if (IsTreeVisible == value)
        {
            return;
        }

        IsTreeVisible = value;
        PropertyChanged?.Invoke(this, new(nameof(IsTreeVisible)));
    }

    public bool IsExpanded { get; private set; } = true;

    public void SetExpanded(bool value)
    {
        if (IsExpanded == value)
        {
            return;
        }

        IsExpanded = value;
        PropertyChanged?.Invoke(this, new(nameof(IsExpanded)));
    }

    /// <summary>
    /// Yields one item per depth level, e.g. Depth 2 gives 0 and 1 for two indent slots, while a
    /// root part gives none.
    /// </summary>
    public IEnumerable<int> IndentSteps => Enumerable.Range(0, Depth);

    /// <summary>
    /// Grounded wins over nesting: a grounded nested part still reads Grounded, and only ungrounded
    /// nested parts show FixedTo with ParentName.
    /// </summary>
    public string RelationshipSummary =>
        _texts.Format("Design.Assembly.Ui.RelationshipSummary",
            IsGrounded ? _texts["Design.Assembly.Ui.Grounded"]
                : Depth > 0 ? _texts.Format("Design.Assembly.Ui.FixedTo", ParentName)
                : _texts["Design.Assembly.Ui.Root"],
            AnchorCount,
            ReviewSuffix);

    /// <summary>
    /// Both suffixes are appended when both review flags are set; with neither, the suffix is
    /// empty.
    /// </summary>
    private string ReviewSuffix =>
        (RequiresReview ? _texts["Design.Assembly.Ui.ReviewSuffix"] : "") +
        (ConnectionRequiresReview
                ? _texts["Design.Assembly.Ui.ConnectionReviewSuffix"]
                : "");
    public string TreeName => Name;

    public string Status =>
        _texts.Format("Design.Assembly.Ui.PartStatus",
            _texts[$"Design.Assembly.Ui.{Purpose}"],
            IsGrounded ? _texts["Design.Assembly.Ui.Grounded"]
                : Depth > 0 ? _texts.Format("Design.Assembly.Ui.FixedTo", ParentName)
                : _texts["Design.Assembly.Ui.Root"],
            AnchorCount,
            ReviewSuffix);

    /// <summary>
    /// Labels start empty and are filled only when RefreshLanguage runs; each row holds its own
    /// list instance.
    /// </summary>
    public IReadOnlyList<PpTabItem> PurposeOptions { get; } =
    [
        new("", Value: CadPartPurpose.Printed),
        new("", Value: CadPartPurpose.Purchased),
        new("", Value: CadPartPurpose.Reference)
    ];

    public bool HasSpecialPurpose => Purpose != CadPartPurpose.Printed;
    public PpTabItem PurposeOption => PurposeOptions[(int)Purpose];
    /// <summary>
    /// Priority is source lock, then nesting, then the current grounded state, which chooses
    /// between Unground and Ground.
    /// </summary>
    public string GroundText =>
        _texts[IsSourceLocked ? "Design.Assembly.Ui.GroundLocked" : Depth > 0 ? "Design.Assembly.Ui.GroundBlocked" : IsGrounded ? "Design.Assembly.Ui.Unground" : "Design.Assembly.Ui.Ground"];
    public string GroundActionText =>
        _texts[IsGrounded ? "Design.Assembly.Ui.Unground" : "Design.Assembly.Ui.Ground"];
    /// <summary>
    /// Nested parts offer Disconnect, using the review variant when flagged, while top-level parts
    /// offer Connect.
    /// </summary>
    public string ConnectionText =>
        _texts[Depth > 0 ? (ConnectionRequiresReview ? "Design.Assembly.Ui.DisconnectReview" : "Design.Assembly.Ui.Disconnect") : "Design.Assembly.Ui.Connect"];
    public string PurposeText => _texts["Design.Assembly.Ui.Purpose"];
}

public sealed record AssemblyVectorRow(
    string Label,
    string Unit,
    AssemblyNumberField X,
    AssemblyNumberField Y,
    AssemblyNumberField Z);

public sealed record AssemblyStepChoice(
    Guid Id,
    string Text) : INotifyPropertyChanged
{
    private IDesktopLocalizationService _texts = ControlLanguageSubscription.ResolveTexts();

    /// <summary>
    /// A set DisplayMessage is formatted with the current texts on each read; without one the raw
    /// Text is shown.
    /// </summary>
    public string Label => DisplayMessage?.Format(_texts) ?? Text;
    internal DesktopDisplayMessage? DisplayMessage { get; init; }
    public event PropertyChangedEventHandler? PropertyChanged;

    public void RefreshLanguage(IDesktopLocalizationService texts)
    {
        _texts = texts;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label)));
    }
}
