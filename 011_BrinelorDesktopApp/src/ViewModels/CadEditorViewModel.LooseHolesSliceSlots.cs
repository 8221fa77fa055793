/*
 * Decides which loose holes the simple editor must have confirmed before output, and supplies the
 * colour-mode options for multi-item output. LooseOutputHoles is the single source: it asks
 * CadSimpleOutputPolicy for the document's loose holes and narrows them to _looseHoleOutputItemIds
 * when that set is non-null. The select command, the JSON signature and the confirmation step all
 * read through it. ConfirmLooseHolesAsync stores the signature it confirmed in
 * _confirmedLooseHoleSignature, so an unchanged set is not asked about again. The slice target's
 * slot count and pause support arrive through the two Configure methods, and each change
 * re-notifies the colour choice so the menu swaps between accent and pause options.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Printing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Host-supplied prompt that resolves to false when the user declines. When it is null,
    /// ConfirmLooseHolesAsync lets output continue without asking.
    /// </summary>
    public System.Func<CancellationToken, Task<bool>>? ConfirmLooseHoleOutputAsync { get; set; }

    /// <summary>
    /// Recomputed from the document on every read. Holes without an ItemId are matched as
    /// Guid.Empty against the scope set, and a null scope keeps every loose hole.
    /// </summary>
    public IReadOnlyList<CadObject> LooseOutputHoles => CadSimpleOutputPolicy.GetLooseHoles(_session.Document)
        .Where(x => _looseHoleOutputItemIds is null || _looseHoleOutputItemIds.Contains(x.ItemId ?? Guid.Empty))
        .ToArray();

    public bool HasSimpleLooseHoles => IsSimpleEditor && LooseOutputHoles.Count > 0;

    /// <summary>
    /// The serialized snapshot of the loose holes (id, item, shape, placement, parameters); a
    /// different value means the design or its holes changed since the confirmation.
    /// </summary>
    private string LooseHoleOutputSignature() => System.Text.Json.JsonSerializer.Serialize(
        LooseOutputHoles.Select(hole => new { hole.Id, hole.ItemId, hole.ShapeKind, hole.Transform, hole.PrimitiveParameters }));

    /// <summary>
    /// Formatted with the current culture because it is display text.
    /// </summary>
    public string SimpleLooseHoleCount => LooseOutputHoles.Count.ToString(CultureInfo.CurrentCulture);

    // IsSimpleEditor 之外还要求 CanSelectActiveDocument（多物体聚焦时一律拒绝），
    // 否则聚焦某个物体时点这枚按钮会把书签抬到当前选物体上，与用户批量修改的对象相冲突。
    [RelayCommand]
    private void SelectSimpleLooseHoles()
    {
        // 普通编辑器没有浮空孔的语义：按钮隐藏，这里也直接 no-op，不悄悄选中无关的对象。
        if (!IsSimpleEditor || !CanSelectActiveDocument)
        {
            return;
        }

        // Read once, so choosing the owner and building the selection both use the same list.
        var holes = LooseOutputHoles;
        // 一物多件时浮空孔分属不同 Item：优先选当前激活 Item 下的孔，否则切到第一个孔所在的 Item。
        var owner = holes.Any(hole => hole.ItemId == _session.Document.ActiveItemId)
            ? _session.Document.ActiveItemId
            : holes.FirstOrDefault()?.ItemId;
        // Owner is null when there are no holes or the first hole has no ItemId. In that case no
        // item is activated, and only holes whose ItemId is null are selected, which is an empty
        // set when there are no holes.
        if (owner.HasValue)
        {
            _session.ActivateItem(owner.Value);
        }
        // Example: holes in items A, A and B with B active selects only B's single hole. With A
        // active, it selects both of A's holes.
        SelectObjects(holes.Where(x => x.ItemId == owner).Select(item => item.Id).ToArray());
    }

    // 输出前的强制弹窗：有浮空孔就必须被确认一次。孔默认整面整穿、跨越高度——这个假设
    // 无法自动判定，只能问。孔变化后签名会变，确认的是新的这一组。
    private async Task<bool> ConfirmLooseHolesAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked before any document read or prompt.
        cancellationToken.ThrowIfCancellationRequested();
        // Each of these cases lets output go ahead with no prompt.
        if (!IsSimpleEditor || LooseOutputHoles.Count == 0 || ConfirmLooseHoleOutputAsync is null)
        {
            return true;
        }

        var signature = LooseHoleOutputSignature();
        // The same set of holes, with the same placement and parameters, was already confirmed, so
        // there is no second prompt.
        if (_confirmedLooseHoleSignature == signature)
        {
            return true;
        }

        // A refusal stores no signature, so the next output attempt asks again.
        if (!await ConfirmLooseHoleOutputAsync(cancellationToken))
        {
            return false;
        }

        // 弹窗可能停留任意久（用户看图），期间设计/孔可能已变：变化了就让本轮失效，重检重弹。
        cancellationToken.ThrowIfCancellationRequested();
        if (signature != LooseHoleOutputSignature())
        {
            throw new InvalidOperationException(CadTexts["Design.OutputStaleHint"]);
        }
        // Recorded only after the recheck matches. The stale path throws first and leaves the
        // previously confirmed signature in place.
        _confirmedLooseHoleSignature = signature;
        return true;
    }

    /// <summary>当前切片目标的材料槽位数；未知时为 null。</summary>
    private int? _sliceMaterialSlots;

    /// <summary>当前切片目标是否支持暂停换色。</summary>
    private bool _slicePauseSupported;

    /// <summary>发送切片且槽位少于 2 时，第二种颜色只能靠暂停换色。</summary>
    private bool IsPauseColorChoice =>
        CurrentCadOutputIntent == CadOutputIntent.SendToSlice && _sliceMaterialSlots is { } slots && slots < 2;

    /// <summary>
    /// An equal count returns without notifying. Any change, including the first value replacing
    /// null, rebuilds the candidate list.
    /// </summary>
    public void ConfigureSliceMaterialSlots(int slotCount)
    {
        if (_sliceMaterialSlots == slotCount)
        {
            return;
        }
        _sliceMaterialSlots = slotCount;
        // 候选必须整组换掉：只通知被选中项（SelectedCadOutputColorMode）时，菜单里还停留着旧候选。
        NotifyCadOutputColorChoice();
    }

    /// <summary>
    /// Same rule as the slot count: an unchanged value sends no notification.
    /// </summary>
    public void ConfigureSlicePause(bool supported)
    {
        if (_slicePauseSupported == supported)
        {
            return;
        }
        _slicePauseSupported = supported;
        NotifyCadOutputColorChoice();
    }

    /// <summary>
    /// A new array is built on each read. One slot while sending to slice gives single/pause. Two
    /// or more slots, an unknown count, or any other intent gives single/accent.
    /// </summary>
    public IReadOnlyList<CadOutputColorMode> CadOutputColorModes => IsPauseColorChoice
        ? new[]
        {
            new CadOutputColorMode("single", CadTexts["Design.Output.ColorMode.Single"]),
            new CadOutputColorMode("pause", CadTexts["Design.Output.ColorMode.Pause"])
        }
        : new[]
        {
            new CadOutputColorMode("single", CadTexts["Design.Output.ColorMode.Single"]),
            new CadOutputColorMode("accent", CadTexts["Design.Output.ColorMode.Accent"])
        };

    /// <summary>
    /// Needs multi-item output and an STL, 3MF or slice intent. In pause mode it also needs pause
    /// support and at least one pause hint; otherwise it needs at least one accent item.
    /// </summary>
    public bool HasCadOutputColorChoice => IsMultiItemOutput &&
        CurrentCadOutputIntent is CadOutputIntent.ExportStl or CadOutputIntent.Export3mf or CadOutputIntent.SendToSlice &&
        (IsPauseColorChoice ? _slicePauseSupported && _cadOutputPauseHints.Count > 0 : _cadOutputAccentItems.Count > 0);
}
