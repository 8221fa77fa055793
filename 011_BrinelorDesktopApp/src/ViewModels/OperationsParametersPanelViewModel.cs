/*
 * Adapts a shared CAD query parameter view model into an operations panel. The constructor builds
 * the inner model so that single-parameter and batch apply both pass through one local wrapper. It
 * also wraps each inner row with its parameter definition to supply unit, range and step data. The
 * row and panel classes forward selected inner property changes as their own notifications. When
 * the supplied apply delegate throws OperationsParametersUnchangedException, a flag makes
 * StatusText show a fixed unchanged message instead of the inner status, until the next
 * ApplyAllAsync clears it. Dispose unhooks the inner handler before disposing the inner model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.AiCad;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed class OperationsParameterRow : ObservableObject
{
    private readonly CadQueryParameterRow _inner;
    private readonly CadQueryParameter _parameter;
    private readonly Func<string, string> _localize;

    public OperationsParameterRow(
        CadQueryParameterRow inner,
        CadQueryParameter parameter,
        Func<string, string> localize)
    {
        _inner = inner;
        _parameter = parameter;
        _localize = localize;
        // Value is parsed from the inner Text, so Text changes are announced as Value; IsChanged
        // and SourceText pass through under the same name, and other inner properties are not
        // forwarded.
        _inner.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CadQueryParameterRow.Text))
            {
                OnPropertyChanged(nameof(Value));
            }
            else if (e.PropertyName is nameof(CadQueryParameterRow.IsChanged) or
                     nameof(CadQueryParameterRow.SourceText))
            {
                OnPropertyChanged(e.PropertyName);
            }
        };
    }

    public string Id => _inner.Id;
    public string Label => _inner.Name;

    /// <summary>
    /// The unit "ratio" is replaced by a localized label; any other unit string is shown as it is.
    /// </summary>
    public string Unit => _parameter.Unit == "ratio"
        ? _localize("比例，无量纲")
        : _parameter.Unit;

    public double Minimum => _parameter.Minimum;
    public double Maximum => _parameter.Maximum;
    /// <summary>
    /// Ratio parameters step by 0.01 and show two decimals; all other units step by 1 and show one.
    /// </summary>
    public double Step => _parameter.Unit == "ratio" ? 0.01 : 1;
    public int DecimalPlaces => _parameter.Unit == "ratio" ? 2 : 1;
    public bool IsEditable => _inner.IsEditable;
    /// <summary>
    /// A reason appears only for non-editable rows whose parameter defines ReadOnlyReason, and it
    /// goes through the localizer.
    /// </summary>
    public string? ReadOnlyReason => _inner.IsEditable ? null : _parameter.ReadOnlyReason is { } value ? _localize(value) : null;
    public string SourceText => _inner.SourceText;
    public bool IsChanged => _inner.IsChanged;

    public double? Value
    {
        // Parsing uses the invariant culture; text that does not parse, including empty text,
        // yields null.
        get => double.TryParse(_inner.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
        set
        {
            // Null, NaN and infinities are ignored and leave the text as it was; finite numbers
            // are written with at most six decimals and no trailing zeros, e.g. 2.5000001 becomes
            // "2.5" and 3.0 becomes "3".
            if (value is { } number && double.IsFinite(number))
            {
                _inner.Text = number.ToString("0.######", CultureInfo.InvariantCulture);
            }
        }
    }

    public string AutomationId => "Design.AiCad.Parameters.Value." + Id;
    public string InputAutomationId => AutomationId + ".Input";
}

public sealed partial class OperationsParametersPanelViewModel : ObservableObject, IDisposable
{
    public const string NoticeSource = "可同时修改多个参数，统一更新成功只扣 1 次参数修改；失败不扣，不占每日新建次数。离开页面后云端任务继续，原工程在重建成功前保持不变。";
    public const string ReadOnlySource = "说明值，尚未绑定实际构造；请先用自然语言建立联动。";
    private const string UnchangedSource = "参数没有变化，无需重建，也不会扣次。";

    private readonly CadQueryParametersViewModel _inner;
    private readonly Func<string, string> _localize;
    /// <summary>
    /// Set when apply reports that nothing changed; while true, StatusText overrides the inner
    /// status.
    /// </summary>
    private bool _unchanged;

    public OperationsParametersPanelViewModel(
        IReadOnlyList<CadQueryParameter> parameters,
        bool enabled,
        Func<IReadOnlyDictionary<string, double>, CancellationToken, Task> apply,
        Func<CancellationToken, Task<string>> quota,
        Func<bool> isCurrent,
        Func<bool> isEnabled,
        Func<string, string> localize)
    {
        _localize = localize;
        // The single-parameter callback packs its id and value into a one-entry dictionary, so
        // single and batch edits share ApplyAsync and its unchanged detection.
        _inner = new CadQueryParametersViewModel(
            parameters,
            enabled,
            (id, value, token) => ApplyAsync(new Dictionary<string, double> { [id] = value }, token),
            NoticeSource,
            ApplyAsync,
            quota,
            true,
            isCurrent,
            null,
            isEnabled,
            null,
            localize);
        // Each inner row is matched to its definition by id; First throws if an inner row's id has
        // no entry in parameters.
        Rows = _inner.Rows.Select(row => new OperationsParameterRow(
            row,
            parameters.First(p => p.Id == row.Id),
            localize)).ToArray();
        _inner.PropertyChanged += OnInnerChanged;
        // Records the unchanged case and rethrows, so the inner model still sees the apply as
        // failed.
        async Task ApplyAsync(IReadOnlyDictionary<string, double> values, CancellationToken token)
        {
            try
            {
                await apply(values, token);
            }
            catch (OperationsParametersUnchangedException)
            {
                _unchanged = true;
                throw;
            }
        }
    }

    public IReadOnlyList<OperationsParameterRow> Rows { get; }
    public string Title => _inner.PageTitle;
    public string Description => _inner.Description;
    public string Notice => _localize(NoticeSource);
    public string ApplyAllText => _inner.ApplyAllText;
    public string QuotaText => _inner.QuotaText;
    public string StatusText => _unchanged ? _localize(UnchangedSource) : _inner.Status;
    public bool IsBusy => _inner.IsBusy;
    public bool CanEdit => _inner.CanEdit;
    public bool CanApplyAll => _inner.CanApplyAll;

    [RelayCommand]
    public async Task ApplyAllAsync()
    {
        if (!CanApplyAll) return;
        // Clears any earlier unchanged state and announces it before the inner apply starts;
        // StatusText and CanApplyAll are raised again afterwards because the flag may have been
        // set during the apply.
        _unchanged = false;
        OnPropertyChanged(nameof(StatusText));
        await _inner.ApplyAllAsync();
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(CanApplyAll));
    }

    public Task RefreshQuotaAsync() => _inner.RefreshQuotaAsync();

    /// <summary>
    /// Lets the owner re-raise the two gates when availability changes without the inner model
    /// announcing it, so bindings query them again.
    /// </summary>
    public void NotifyAvailabilityChanged()
    {
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanApplyAll));
    }

    public void Dispose()
    {
        _inner.PropertyChanged -= OnInnerChanged;
        _inner.Dispose();
    }

    /// <summary>
    /// Only these four inner properties are forwarded; a CanEdit change also re-raises IsBusy,
    /// which is read from the inner model.
    /// </summary>
    private void OnInnerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CadQueryParametersViewModel.Status))
        {
            OnPropertyChanged(nameof(StatusText));
        }
        else if (e.PropertyName == nameof(CadQueryParametersViewModel.QuotaText))
        {
            OnPropertyChanged(nameof(QuotaText));
        }
        else if (e.PropertyName == nameof(CadQueryParametersViewModel.CanEdit))
        {
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(IsBusy));
        }
        else if (e.PropertyName == nameof(CadQueryParametersViewModel.CanApplyAll))
        {
            OnPropertyChanged(nameof(CanApplyAll));
        }
    }
}

/// <summary>
/// Thrown by the apply delegate when no parameter changed; the panel's wrapper records it for the
/// status text and rethrows it.
/// </summary>
public sealed class OperationsParametersUnchangedException : InvalidOperationException
{
    public OperationsParametersUnchangedException() : base("PARAMETERS_UNCHANGED")
    {
    }
}
