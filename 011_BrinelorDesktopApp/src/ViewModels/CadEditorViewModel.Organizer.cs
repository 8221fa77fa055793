using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bushing;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// CADエディター ViewModel の機能分割部分。</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>整理ツールを編集中か。</summary>
    public bool IsCableOrganizerOpen => _clipEdit != null;

    /// <summary>編集中の整理ツールの対象。</summary>
    public Guid? CableOrganizerInstanceId => _clipEdit?.InstanceId;

    /// <summary>編集中の整理ツールの保持スロット。</summary>
    public int? CableOrganizerSlot
        => _clipEdit == null ? null : _clipSlot;

    /// <summary>
    /// 既定値から整理ツールの編集を始める。
    /// </summary>
    public Task StartCableOrganizerAsync(string preset, CancellationToken token = default)
        => StartCableOrganizerCoreAsync(
            CableOrganizerTemplateDefinition.CreatePreset(preset), null, token);

    /// <summary>
    /// 選択している既存の整理ツールを編集する。値は返却ではなく、呼び出し元が保持している
    /// インスタンスから得る。（task 49A 3.5）
    /// </summary>
    public Task EditCableOrganizerAsync(
        CadPartSetTemplateInstance instance, CancellationToken token = default)
        => StartCableOrganizerCoreAsync(null, instance, token);

    /// <summary>設定パネルの各項目を、テンプレートへ渡す値にする。</summary>
    private Dictionary<string, TemplateParameterValue> CableOrganizerValues()
        => _clipPanel!.Fields.ToDictionary(
            p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);
}
