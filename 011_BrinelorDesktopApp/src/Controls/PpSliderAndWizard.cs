/*
 * Defines a slider that publishes its thumb-drag state and a formatted value as bindable
 * properties, along with the data for wizard steps. PpSlider hooks the template thumb's drag
 * events each time a template is applied, and it updates DisplayValue whenever Value changes. Each
 * PpWizardStepItem derives its display text, automation id and tone from its number and state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Core.Plugins;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using System;
using System.Collections.Generic;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpSlider : Slider
{
    private Thumb? _thumb;
    private bool _isDragging;

    public static readonly DirectProperty<PpSlider, bool> IsThumbDraggingProperty =
        AvaloniaProperty.RegisterDirect<PpSlider, bool>(nameof(IsThumbDragging), slider => slider.IsThumbDragging);

    public static readonly DirectProperty<PpSlider, string> DisplayValueProperty =
        AvaloniaProperty.RegisterDirect<PpSlider, string>(nameof(DisplayValue), slider => slider.DisplayValue);

    static PpSlider()
    {
        // Every Value change, from dragging, keys or bindings, passes through this handler, so
        // DisplayValue never falls behind.
        ValueProperty.Changed.AddClassHandler<PpSlider>((slider, _) => slider.UpdateDisplayValue());
    }

    private string _displayValue = "0";

    public PpSlider()
    {
        SmallChange = 1;
        LargeChange = 10;
        UpdateDisplayValue();
    }

    public bool IsThumbDragging
    {
        get => _isDragging;
        private set
        {
            if (SetAndRaise(IsThumbDraggingProperty, ref _isDragging, value))
            {
                PseudoClasses.Set(":dragging", value);
            }
        }
    }

    public string DisplayValue
    {
        get => _displayValue;
        private set => SetAndRaise(DisplayValueProperty, ref _displayValue, value);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        // Templates can be applied more than once, so handlers are taken off the old thumb before
        // the new one is found.
        DetachThumb();
        base.OnApplyTemplate(e);

        _thumb = e.NameScope.Find<Track>("PART_Track")?.Thumb;
        if (_thumb is not null)
        {
            _thumb.DragStarted += ThumbOnDragStarted;
            _thumb.DragCompleted += ThumbOnDragCompleted;
        }
    }

    protected override void OnKeyDown(Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.PageUp)
        {
            // PageUp and PageDown move by LargeChange and are clamped to the range: at 95 with a
            // maximum of 100, PageUp gives 100.
            Value = Math.Min(Maximum, Value + LargeChange);
            e.Handled = true;
            return;
        }

        if (e.Key == Avalonia.Input.Key.PageDown)
        {
            Value = Math.Max(Minimum, Value - LargeChange);
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }

    private void ThumbOnDragStarted(object? sender, VectorEventArgs e) => IsThumbDragging = true;
    private void ThumbOnDragCompleted(object? sender, VectorEventArgs e) => IsThumbDragging = false;

    private void DetachThumb()
    {
        if (_thumb is null)
        {
            return;
        }

        _thumb.DragStarted -= ThumbOnDragStarted;
        _thumb.DragCompleted -= ThumbOnDragCompleted;
        _thumb = null;
    }

    /// <summary>
    /// Rounds to two places and drops trailing zeros: 12.345 gives "12.35" and 3.0 gives "3".
    /// </summary>
    private void UpdateDisplayValue() => DisplayValue = Math.Round(Value, 2).ToString("0.##");
}

public sealed class PpWizardStepItem(int number, string label, PpWizardStepState state)
{
    public int Number { get; } = number;
    public string Label { get; } = label;
    /// <summary>
    /// A completed step shows a check mark in place of its number; step 2 that is not completed
    /// shows "2" and then its label.
    /// </summary>
    public string DisplayText => $"{(IsCompleted ? "✓" : Number.ToString())} {Label}";
    public string AutomationId => $"QuickWizardStep{Number}";
    public PpWizardStepState State { get; } = state;
    public bool IsCompleted => State == PpWizardStepState.Completed;
    public bool IsCurrent => State == PpWizardStepState.Current;
    /// <summary>
    /// Current maps to Brand, Completed to Success, and every other state to Neutral.
    /// </summary>
    public PpSemanticTone Tone => State switch
    {
        PpWizardStepState.Current => PpSemanticTone.Brand,
        PpWizardStepState.Completed => PpSemanticTone.Success,
        _ => PpSemanticTone.Neutral
    };
}

public static class PpWizardPresets
{
    public static IReadOnlyList<string> QuickPrintSteps { get; } =
    [
        "选择模型",
        "打印机与材料",
        "自动检查",
        "推荐方案",
        "切片并预览",
        "确认并发送"
    ];
}
