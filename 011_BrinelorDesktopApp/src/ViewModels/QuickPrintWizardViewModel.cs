/*
 * Backs the quick-print wizard's lists with three records: printer candidates, pre-print check
 * rows and quality choices. Each record turns its state into display text, a semantic tone and a
 * hashed automation id. A candidate shows en-US text until RefreshPresentation passes in the
 * active localization service. That call and the IsConnecting setter raise PropertyChanged for the
 * text that depends on them.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed record QuickPrintPrinterCandidate(DiscoveredPrinter Device, PrinterProfileOption? Profile, string DetailText) : INotifyPropertyChanged
{
    private IDesktopLocalizationService _texts = new DesktopLocalizationService("en-US");
    /// <summary>
    /// Shadows the positional DetailText so RefreshPresentation can replace it; it starts as the
    /// value passed to the constructor.
    /// </summary>
    public string DetailText { get; private set; } = DetailText;
    public event PropertyChangedEventHandler? PropertyChanged;

    internal void RefreshPresentation(IDesktopLocalizationService texts)
    {
        _texts = texts;
        // Without a profile, the text names both the resolved and the recorded machine type. With
        // one, it joins the profile's secondary text, the LAN label and the address with middle
        // dots.
        DetailText = Profile is null
            ? _texts.Format("QuickPrint.CandidateNoProfile", Device.ResolvedMachineType, Device.Record.MachineType)
            : $"{Profile.SecondaryText} · {_texts["AddDevice.TabLan"]} · {Device.RemoteAddress}";
        PropertyChanged?.Invoke(this, new(nameof(DetailText)));
        // StatusText reads _texts, so it must be re-announced after a language change even though
        // its inputs are unchanged.
        PropertyChanged?.Invoke(this, new(nameof(StatusText)));
    }

    public string Name => Device.Record.Name;

    // Automation IDs stay ASCII and must not expose printer names or addresses.
    public string AutomationId => "QuickWizardPrinter_" +
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Device.Record.DeviceId + "|" + Device.RemoteAddress)))[..16];

    /// <summary>
    /// False both when there is no profile and when the profile is not approved for slicing.
    /// </summary>
    public bool CanSelect => Profile?.IsSlicingApproved == true;

    private bool _isConnecting;
    public bool IsConnecting
    {
        get => _isConnecting;
        internal set
        {
            _isConnecting = value;
            PropertyChanged?.Invoke(this, new(nameof(IsConnecting)));
            PropertyChanged?.Invoke(this, new(nameof(StatusText)));
        }
    }

    /// <summary>
    /// Connecting takes precedence, so a candidate shows the connecting text while IsConnecting is
    /// true, whatever its profile state.
    /// </summary>
    public string StatusText => IsConnecting
        ? _texts.Format("Shell.Device.Connecting", Name)
        : CanSelect
            ? _texts["QuickPrint.Discovered"]
            : _texts["QuickPrint.ProfileUnsupported"];

    /// <summary>
    /// Tone ignores IsConnecting and only follows CanSelect.
    /// </summary>
    public PpSemanticTone Tone => CanSelect ? PpSemanticTone.Success : PpSemanticTone.Warning;
}

public sealed record QuickPrintCheckItem(string Title, string Message, bool Passed, bool IsAdvisory)
{
    public bool IsPending { get; init; }
    /// <summary>
    /// Precedence is pending, then advisory, then pass/fail, so an advisory row shows "!" even when
    /// Passed is false.
    /// </summary>
    public string Mark => IsPending ? "…" : IsAdvisory ? "!" : Passed ? "✓" : "×";
    public PpSemanticTone Tone => IsPending ? PpSemanticTone.Neutral : IsAdvisory ? PpSemanticTone.Warning : Passed ? PpSemanticTone.Success : PpSemanticTone.Danger;
}

/// <summary>
/// The automation id is the first 12 hex characters (6 bytes) of the SHA-256 of Profile.Id, so it
/// stays the same for a given id across runs.
/// </summary>
public sealed record QuickPrintQualityChoice(SlicerPresetOption Profile, string Label, bool IsSelected)
{
    // Profile ids are opaque; the automation id does not expose that internal id.
    public string AutomationId => "QuickWizardQuality_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Profile.Id)))[..12];
}
