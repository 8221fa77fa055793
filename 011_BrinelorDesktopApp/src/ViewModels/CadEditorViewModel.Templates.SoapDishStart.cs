/*
 * Opens the SoapDish settings panel to create a part set, edit an existing one or restore it, and
 * can move focus to a member role. A start is refused when the block reason carries a fixed
 * marker. Reopening the instance already in the panel only shifts focus. Otherwise the active
 * template must be left and the assembly editor exited before the per-edit _sdh fields are reset.
 * Parameters seed a new TemplateEditSession and a panel whose commands and events call the other
 * SoapDish methods. A restored instance is confirmed as committed as is, while a new one is built
 * right away.
 */
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SoapDish;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// ビューポートから開く造形テンプレートの設定パネル。
/// </summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>SoapDish の設定パネルを開く（新規作成・既存の編集・復元）。</summary>
    private async Task StartSoapDishCoreAsync(
        Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? initial,
        TorviNia.Core.Templates.CadPartSetTemplateInstance? existing,
        string? role,
        CancellationToken token)
    {
        // 読み取り専用のパートセットでは開かない。
        if (existing is not null)
        {
            // Only a block reason containing the fixed marker text stops the start. The status is
            // then shown with the second argument false.
            var reason = _session.GetPartSetBlockReason(existing.InstanceId);
            if (reason is not null && reason.Contains("只读", StringComparison.Ordinal))
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(reason, "B-LOCKED-MEMBER")), false);
                return;
            }
        }
        // 同じ編集対象を開き直した場合は離脱確認を出さず、役割があればフォーカスだけ移す。
        if (_sdhEdit is not null && _sdhPanel is not null &&
            existing?.InstanceId == _sdhEdit.InstanceId)
        {
            if (role is not null)
            {
                FocusSoapDishRole(role);
            }
            return;
        }
        // The text label only tells the leave prompt whether a new or an existing SoapDish is
        // targeted. A false result keeps the active template and opens nothing.
        if (!await LeaveActiveTemplateAsync(CadTexts[existing is null
            ? "Template.Host.Target.NewSoapDish" : "Template.Host.Target.EditSoapDish"]))
        {
            return;
        }
        // 組立編集中は通常モードへ切り替えてから開く。切り替えられなければ開かない。
        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Template.Host.AssemblyBusy", CadTexts["Template.Title.SoapDish"]), false);
                return;
            }
            // Picking EditorModeOptions[1] can leave the assembly editor still active, which the
            // check below catches.
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor)
            {
                return;
            }
        }

        // Checked after the awaited steps and before any _sdh field changes, so cancelling leaves
        // prior state untouched.
        token.ThrowIfCancellationRequested();
        // Existing parameters are copied with ordinal keys, else initial is used as given, else
        // the "F13-B" preset.
        var seed = existing?.Parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
            ?? initial ?? SoapDishTemplateDefinition.CreatePreset("F13-B");
        _sdhBlocked = null;
        _sdhNote = null;
        _sdhFailure = null;
        _sdhMembersNote = null;
        _sdhFixes = null;
        _sdhLastModel = null;
        // A new part set gets a generated name, the platform origin, version 1 and an empty
        // role-to-item map.
        _sdhName = existing?.SuiteName
            ?? _session.NextPartSetName(CadTexts["Template.DefaultName.SoapDish"]);
        _sdhOrigin = existing?.Origin ?? _session.PlatformOrigin;
        _sdhResultVersion = existing?.ResultVersion ?? 1;
        _sdhItemIds = existing?.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal)
            ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
        // A requested role is kept only if the item map already has it. For a new part set the map
        // is empty, so role "x" falls back to the first member listed for the seed's "style"
        // value.
        _sdhFocusRole = role is not null && _sdhItemIds.ContainsKey(role)
            ? role : SoapDishTemplateDefinition.Members(SoapDishParameterResolver.E(seed, "style"))[0];
        // The prior input is a separate dictionary, not the seed instance handed to the panel.
        _sdhPriorInput = seed.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        _sdhLastFieldGroup = SoapDishTabGroup("soap");
        // The generation is pre-incremented for each opening, and a new part set gets a fresh Guid
        // as its instance id.
        _sdhEdit = new TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>(
            _session.Document.ProjectId, ++_sdhGeneration, existing?.InstanceId ?? Guid.NewGuid());
        // 新規作成時は自動作成名を登録する。
        if (existing is null)
        {
            _session.RegisterAutomaticTemplateName(_sdhEdit.InstanceId, _sdhName, CadTexts["Template.DefaultName.SoapDish"]);
        }
        _sdhObservedDocument = _session.Document;
        _sdhResult = existing;
        ResetSoapDishView();
        var panel = new TemplateSettingsViewModel(
            SoapDishTemplateDefinition.Definition,
            SoapDishSettingsPresentation.Definition,
            seed,
            SoapDishParameterResolver.ResolveQuick)
        {
            Title = CadTexts["Template.Title.SoapDish"],
            IsApplied = existing is not null,
            ShowsIssueSummary = false,
            ArgumentFallback = SoapDishArgument,
            RebuildCommand = new AsyncRelayCommand(() => RebuildSoapDishAsync()),
            ApplyCommand = new RelayCommand(ApplySoapDish),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardSoapDishDraft),
            CancelCommand = new RelayCommand(CloseSoapDish),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishSoapDishAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                _sdhFinishRequest++;
                if (_sdhPanel is not null)
                {
                    _sdhPanel.ShowDiscardDraft = false;
                }
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateSoapDishAsync),
            CorrectCommand = new RelayCommand<string>(CorrectSoapDish)
        };
        // The panel is stored before its handlers are attached, so they can find it through
        // _sdhPanel.
        TemplateSettings = panel;
        _sdhPanel = panel;
        _session.TemplateOutputEligibility = () =>
            ActiveTemplateEdit?.CanOutput ?? true;
        panel.FieldChanged += SoapDishFieldChanged;
        panel.DraftChanged += SoapDishDraftChanged;
        panel.EditEnded += SoapDishEditEnded;
        panel.PropertyChanged += SoapDishPanelPropertyChanged;
        panel.RefreshLayout();
        panel.SelectedTab = panel.VisibleTabs.First();
        // Style choices are filled after layout and tab selection, and then both open state and
        // focus role are announced.
        FillSoapDishStyleChoices(panel);
        OnPropertyChanged(nameof(IsSoapDishOpen));
        OnPropertyChanged(nameof(SoapDishFocusRole));

        if (existing is not null)
        {
            // 復元時は再生成せず、保存済みの結果を確定済みとして画面へ戻す。
            var ticket = _sdhEdit.BeginBuild(existing.InputFingerprint).Ticket;
            // Accepting with the stored fingerprint's ticket and then confirming commits marks the
            // saved instance as the current applied result.
            _sdhEdit.TryAccept(
                ticket,
                existing,
                true,
                new TorviNia.Core.Templates.TemplateResultCapabilities(true, true));
            _sdhEdit.ConfirmCommitted(existing);
            panel.SetStatusResource("Template.Host.Restored", existing.SuiteName, existing.ResultVersion);
            RefreshSoapDishPanel();
            UpdateSoapDishEligibility();
        }
        else
        {
            // A new part set has no stored result, so it is generated at once.
            await RebuildSoapDishAsync();
        }

        RefreshViewportDimensions();
    }
}
