/*
 * Commits every open template editing session, then writes the project file, and refuses the save
 * at the first problem it meets. Each template block captures its session and revision, refuses on
 * draft errors, rebuilds a stale result, rechecks identity and revision after the await, then
 * applies and ends the session. Between blocks, scans over every part-set instance stop the save
 * when any instance still reports a problem. Only after all blocks and scans pass is the busy flag
 * raised and the session's save called. AI notification, tree refresh, status text and batch notes
 * follow a successful write.
 */
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Importing;
using Avalonia.Controls.Primitives;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Brings every open template editing session to a committed state, then writes the project to
    /// path. Sessions are handled one at a time in a fixed order, and the first problem throws. Any
    /// session committed before that throw stays committed, so a refused save can still leave
    /// earlier templates applied and their editing ended. Returns false only when a compressed save
    /// is declined through confirmLargeProject. Cancellation and the listed I/O and state failures
    /// are rethrown after the status line is updated.
    /// </summary>
    private async Task<bool> SaveProjectCoreAsync(string path, Func<long, CancellationToken, Task<bool>> confirmLargeProject, bool compressed, CancellationToken cancellationToken)
    {
        // A read-only design is refused before any session is rebuilt, applied or ended.
        if (IsSimpleReadOnly)
        {
            // This text is looked up by key in the localized table, unlike the fixed Chinese
            // strings thrown by the template blocks below. No session field has been read yet, so
            // refusing here leaves every open session exactly as it was.
            throw new InvalidOperationException(CadTexts["Design.Mode.ReadOnlyMessage"]);
        }
        // The batch checks run before any session is touched. A blocked batch therefore refuses
        // the save with no template applied or ended.
        EnsureNapkinRingBatchAllowed(NkrT("Design.NapkinRing.Target.Save"));
        // This is the same pre-check as above, for the bookmark batch. It must stay ahead of the
        // per-template loop for the same reason.
        EnsureBookmarkBatchAllowed(BmkT("Design.Bookmark.Target.Save"));
        // A null field means no nameplate session is open, and the whole block is skipped with no
        // rebuild, apply or end. Every template block below uses the same null guard. A project
        // with no open sessions therefore passes straight through to the part-set scans and the
        // write.
        if (_nameplateEdit is not null)
        {
            // The revision and the session instance are both captured before any await. After the
            // rebuild the check below can then tell whether the user kept typing, or whether the
            // session was swapped or closed, while the rebuild ran.
            var saveRevision = _nameplateEdit.Revision;
            var saveSession = _nameplateEdit;
            // Draft errors are checked before the rebuild, so a session that cannot be saved never
            // starts an await. The user must correct the input or discard the draft. A rebuild is
            // never used to get around uncommitted errors, and an empty DraftErrors collection is
            // the only state that passes.
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("请先提交或修正模板输入，再保存工程。");
            }
            // A rebuild is started only when the current result is unusable. When the result is
            // already usable, the method continues without awaiting. The identity and revision
            // checks below then compare against values read just before.
            if (!saveSession.CanUseCurrentResult)
            {
                // No value is taken from the rebuild itself. Whether it produced something usable
                // is judged only by reading CanUseCurrentResult again after the await, in the
                // second usability check below.
                await RebuildNameplateAsync();
            }
            // Cancellation is checked only after the awaited rebuild and before anything is
            // applied. A cancelled save therefore never applies or ends this session.
            cancellationToken.ThrowIfCancellationRequested();
            // Both checks are needed. The same session can advance its revision, and a different
            // session object can sit in the field with a matching revision number. Either case
            // means the rebuilt result no longer matches what the user sees.
            if (!ReferenceEquals(saveSession, _nameplateEdit) || saveSession.Revision != saveRevision)
            {
                // Worked case: the revision was captured as 7. If it reads anything other than 7
                // after the rebuild, or _nameplateEdit now holds another object, this throw stops
                // the save. The session is left open and unapplied.
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            // This is checked again because the rebuild above can finish without producing a
            // usable result. The last valid result must not be saved as if it matched the current
            // inputs.
            if (!saveSession.CanUseCurrentResult)
            {
                // This refusal happens after the revision check has passed. Reaching it therefore
                // means the inputs did not move but the rebuild still gave no usable result, and
                // the user is told to fix or discard the draft rather than to save again.
                throw new InvalidOperationException("姓名挂牌当前结果无效，不能保存旧版本冒充当前输入；请先修正或放弃草稿。");
            }
            // The result is applied before EndEdit so that the document holds the current result
            // when the session closes. Reversing the order would close the session with the
            // document still showing the previous output.
            if (!saveSession.IsApplied)
            {
                // Apply is skipped when the session reports its result as already applied. Saving
                // twice in a row therefore does not apply the same nameplate output a second time.
                // It also means this block may end a session without calling ApplyNameplate at
                // all.
                ApplyNameplate();
            }
            // EndEdit runs only after every check for this template has passed. A throw above
            // leaves the session open and editable.
            saveSession.EndEdit();
        }
        // The desk plate block repeats the nameplate sequence step for step, bound to _deskEdit
        // and its own rebuild and apply methods. Changing the order of steps in one block but not
        // the others would make templates commit under different rules.
        if (_deskEdit is not null)
        {
            // The captured revision and session are locals of this block. Each template is
            // compared only against its own snapshot, never against values captured for another
            // template.
            var saveRevision = _deskEdit.Revision;
            var saveSession = _deskEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                // This message also offers discarding the draft and restoring the last valid
                // version. The condition behind it is the same as for the nameplate: any entry at
                // all in DraftErrors.
                throw new InvalidOperationException("桌面铭牌有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildDeskPlateAsync();
            }
            // Each template checks cancellation right after its own await. A save cancelled during
            // this rebuild therefore stops here, and this session and every later one stay
            // unapplied and open.
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _deskEdit) || saveSession.Revision != saveRevision)
            {
                // The same changed-input text is thrown by every block up to the cookie cutter.
                // The user is asked to save again, because the newer inputs may be perfectly valid
                // and only the snapshot taken before the rebuild is stale.
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                throw new InvalidOperationException("桌面铭牌当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                // ApplyDeskPlate runs only after both the identity check and the second usability
                // check have passed. The document never receives a desk plate result that failed
                // either one.
                ApplyDeskPlate();
            }
            saveSession.EndEdit();
        }
        // The door sign block follows the same steps. Blocks run strictly in sequence, so its
        // rebuild does not start until the desk plate session, when open, has been fully committed
        // and ended.
        if (_doorEdit is not null)
        {
            var saveRevision = _doorEdit.Revision;
            var saveSession = _doorEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("门牌有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                // Each awaited rebuild runs to completion before the next line. No two template
                // rebuilds started by this method ever overlap, and a slow rebuild here delays
                // every template after it.
                await RebuildDoorSignAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            // If _doorEdit reads null after the await, ReferenceEquals returns false. The save
            // then stops here rather than applying a session the field no longer holds.
            if (!ReferenceEquals(saveSession, _doorEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                throw new InvalidOperationException("门牌当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplyDoorSign();
            }
            saveSession.EndEdit();
        }
        // Storage label block, same sequence. Every Chinese message in these blocks names its
        // template, so the user can tell which open session stopped the save without a located
        // item.
        if (_labelEdit is not null)
        {
            var saveRevision = _labelEdit.Revision;
            var saveSession = _labelEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("收纳标签有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                // The rebuild is awaited without the cancellation token. A cancel request cannot
                // cut a rebuild short and is noticed only once it has finished, at the check that
                // follows.
                await RebuildStorageLabelAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _labelEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                throw new InvalidOperationException("收纳标签当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplyStorageLabel();
            }
            saveSession.EndEdit();
        }
        // Storage box block, same pattern again. From here through the knob pull, the blocks
        // differ only in field, rebuild method, apply method and message text. From the tube cap
        // on, an Await field also takes part.
        if (_boxEdit is not null)
        {
            var saveRevision = _boxEdit.Revision;
            var saveSession = _boxEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("收纳盒有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            // The await lets other work run on this thread before the method resumes. That is why
            // the session reference and revision captured above are compared afterwards, before
            // anything is applied.
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildStorageBoxAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _boxEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                throw new InvalidOperationException("收纳盒当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplyStorageBox();
            }
            saveSession.EndEdit();
        }
        // Desk tray block, same steps. Its rebuild is awaited even after the sessions above have
        // been committed, so their commits stand while the tray rebuild runs and stay in place if
        // the tray then refuses.
        if (_trayEdit is not null)
        {
            var saveRevision = _trayEdit.Revision;
            var saveSession = _trayEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("桌面托盘有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildDeskTrayAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _trayEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                throw new InvalidOperationException("桌面托盘当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplyDeskTray();
            }
            saveSession.EndEdit();
        }
        // Pen holder block. Its rebuild, apply and end calls mirror the ones above. A change to
        // the commit steps has to be made in every block to keep the templates behaving alike.
        if (_penEdit is not null)
        {
            var saveRevision = _penEdit.Revision;
            var saveSession = _penEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("笔筒有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildPenHolderAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _penEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                throw new InvalidOperationException("笔筒当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplyPenHolder();
            }
            saveSession.EndEdit();
        }
        // Lidded box block. Its draft check reads DraftErrors.Count. An empty error collection
        // passes, while any single entry refuses the save no matter which field it belongs to.
        if (_lidEdit is not null)
        {
            var saveRevision = _lidEdit.Revision;
            var saveSession = _lidEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("带盖盒有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildLiddedBoxAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _lidEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                throw new InvalidOperationException("带盖盒当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplyLiddedBox();
            }
            saveSession.EndEdit();
        }
        // Device stand block. EndEdit is called on the local copy, which the identity check has
        // already shown is the object still held in _standEdit. Ending the field's value and
        // ending the checked session are therefore the same act here.
        if (_standEdit is not null)
        {
            var saveRevision = _standEdit.Revision;
            var saveSession = _standEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("手机与平板支架有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildDeviceStandAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _standEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                throw new InvalidOperationException("手机与平板支架当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplyDeviceStand();
            }
            saveSession.EndEdit();
        }
        // Cable organizer block. Its draft message also mentions the route count box, but the test
        // is the same DraftErrors count used by every other block.
        if (_clipEdit is not null)
        {
            var saveRevision = _clipEdit.Revision;
            var saveSession = _clipEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("线缆固定夹有未提交或无效输入（含路线数量框的未处理输入）：请先修正或放弃这项输入，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildCableOrganizerAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _clipEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                throw new InvalidOperationException("线缆固定夹当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplyCableOrganizer();
            }
            saveSession.EndEdit();
        }
        // Cable winder block. Like every block up to the knob pull, a stale result is rebuilt, but
        // a result still unusable after that rebuild always refuses the save. No waiting state is
        // consulted yet.
        if (_windEdit is not null)
        {
            var saveRevision = _windEdit.Revision;
            var saveSession = _windEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("线材绕线器有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildCableWinderAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _windEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                throw new InvalidOperationException("线材绕线器当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplyCableWinder();
            }
            saveSession.EndEdit();
        }
        // Headphone stand block, same sequence. Cancellation is checked only in blocks whose
        // session is open. A token cancelled before the call therefore goes unnoticed until the
        // first open session's check or the session save that receives it.
        if (_hphEdit is not null)
        {
            var saveRevision = _hphEdit.Revision;
            var saveSession = _hphEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("耳机支架有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildHeadphoneStandAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _hphEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                throw new InvalidOperationException("耳机支架当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplyHeadphoneStand();
            }
            saveSession.EndEdit();
        }
        // Soap dish block. Its two post-rebuild messages differ in purpose. The unusable-result
        // text asks the user to fix or discard the draft, while the changed-input text asks only
        // for another save.
        if (_sdhEdit is not null)
        {
            var saveRevision = _sdhEdit.Revision;
            var saveSession = _sdhEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("沥水皂盒有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildSoapDishAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _sdhEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                throw new InvalidOperationException("沥水皂盒当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplySoapDish();
            }
            saveSession.EndEdit();
        }
        // Sponge rack block, same sequence with its own rebuild and apply calls. No template block
        // touches IsBusy. The flag stays false through all rebuilds and is raised only after the
        // last scan has passed.
        if (_srkEdit is not null)
        {
            var saveRevision = _srkEdit.Revision;
            var saveSession = _srkEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("海绵收纳架有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildSpongeRackAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _srkEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                throw new InvalidOperationException("海绵收纳架当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplySpongeRack();
            }
            saveSession.EndEdit();
        }
        // Toothbrush rack block, same steps. No status text is shown while these rebuilds run. The
        // saving status appears only after every template has committed.
        if (_tbrEdit is not null)
        {
            var saveRevision = _tbrEdit.Revision;
            var saveSession = _tbrEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("牙刷收纳架有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildToothbrushRackAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _tbrEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                throw new InvalidOperationException("牙刷收纳架当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplyToothbrushRack();
            }
            saveSession.EndEdit();
        }
        // Bag clip block, same sequence. Its rebuild, like all of them, is started only from this
        // method's await. The rebuild result reaches the document only through ApplyBagClip, after
        // the checks that follow.
        if (_bgcEdit is not null)
        {
            var saveRevision = _bgcEdit.Revision;
            var saveSession = _bgcEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("袋口夹有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildBagClipAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _bgcEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                throw new InvalidOperationException("袋口夹当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplyBagClip();
            }
            saveSession.EndEdit();
        }
        // Light hook block, same sequence. EndEdit runs unconditionally after the apply step for
        // every template up to the knob pull. From the tube cap on, it depends on the template's
        // Await field.
        if (_lhkEdit is not null)
        {
            var saveRevision = _lhkEdit.Revision;
            var saveSession = _lhkEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("轻物挂钩有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildLightHookAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _lhkEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                throw new InvalidOperationException("轻物挂钩当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplyLightHook();
            }
            saveSession.EndEdit();
        }
        // Knob pull block, the last one that always ends its session after applying. From the next
        // block on, a session may stay open after a successful save, so an open session afterwards
        // does not by itself mean the save failed.
        if (_kplEdit is not null)
        {
            var saveRevision = _kplEdit.Revision;
            var saveSession = _kplEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("家具旋钮与拉手有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildKnobPullAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _kplEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                throw new InvalidOperationException("家具旋钮与拉手当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplyKnobPull();
            }
            saveSession.EndEdit();
        }
        // Tube cap block. The rebuild still runs first. _tcapAwait is consulted only after it,
        // both to decide whether an unusable result may pass and whether to end the session.
        if (_tcapEdit is not null)
        {
            var saveRevision = _tcapEdit.Revision;
            var saveSession = _tcapEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("端盖与保护帽有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildTubeCapAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _tcapEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            // From this template onward, a pending Await value lets the save continue without a
            // usable current result. The session is then left open (see below) rather than ended.
            if (!saveSession.CanUseCurrentResult && !_tcapAwait.HasValue)
            {
                throw new InvalidOperationException("端盖与保护帽当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            // Worked case: with CanUseCurrentResult false and _tcapAwait holding a value, the
            // check above lets the block through. ApplyTubeCap is called when IsApplied is false,
            // and the session then stays open.
            if (!saveSession.IsApplied)
            {
                ApplyTubeCap();
            }
            // While an Await value is pending the session is kept open, so that whatever is
            // awaited can still reach it after the save.
            if (!_tcapAwait.HasValue)
            {
                saveSession.EndEdit();
            }
        }
        // Shim wedge block, with the same Await-aware rules as the tube cap using _shwAwait. The
        // Await field is read twice, once to allow an unusable result and once to decide on
        // EndEdit, with no await between the two reads.
        if (_shwEdit is not null)
        {
            var saveRevision = _shwEdit.Revision;
            var saveSession = _shwEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("轻载垫块与找平楔有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildShimWedgeAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _shwEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult && !_shwAwait.HasValue)
            {
                throw new InvalidOperationException("轻载垫块与找平楔当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplyShimWedge();
            }
            if (!_shwAwait.HasValue)
            {
                saveSession.EndEdit();
            }
        }
        // Plant label block, same Await-aware steps. The Await field is read only after the
        // rebuild. A value set while the rebuild ran therefore still lets the save pass and keeps
        // the session open.
        if (_pltEdit is not null)
        {
            var saveRevision = _pltEdit.Revision;
            var saveSession = _pltEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("植物标签有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildPlantLabelAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _pltEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult && !_pltAwait.HasValue)
            {
                throw new InvalidOperationException("植物标签当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplyPlantLabel();
            }
            if (!_pltAwait.HasValue)
            {
                saveSession.EndEdit();
            }
        }
        // Planter block, same Await-aware sequence with _plnAwait. When the Await field is empty,
        // the block behaves exactly like the earlier ones: an unusable result throws, and a usable
        // one is applied and ended.
        if (_plnEdit is not null)
        {
            var saveRevision = _plnEdit.Revision;
            var saveSession = _plnEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("花盆与底托有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildPlanterAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _plnEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult && !_plnAwait.HasValue)
            {
                throw new InvalidOperationException("花盆与底托当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplyPlanter();
            }
            if (!_plnAwait.HasValue)
            {
                saveSession.EndEdit();
            }
        }
        // Plant clip block, same Await-aware rules. A usable result passes whatever the Await
        // value is. An unusable result passes only when _pclAwait has a value, and in that case
        // EndEdit is skipped.
        if (_pclEdit is not null)
        {
            var saveRevision = _pclEdit.Revision;
            var saveSession = _pclEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("植物支撑夹有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildPlantClipAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _pclEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult && !_pclAwait.HasValue)
            {
                throw new InvalidOperationException("植物支撑夹当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplyPlantClip();
            }
            if (!_pclAwait.HasValue)
            {
                saveSession.EndEdit();
            }
        }
        // Flower frog block, same Await-aware sequence using _ffgAwait. No part-set scan is tied
        // to this template in this method, so only its session state decides whether it can refuse
        // the save.
        if (_ffgEdit is not null)
        {
            var saveRevision = _ffgEdit.Revision;
            var saveSession = _ffgEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("插花定位盘有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildFlowerFrogAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _ffgEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult && !_ffgAwait.HasValue)
            {
                throw new InvalidOperationException("插花定位盘当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplyFlowerFrog();
            }
            if (!_ffgAwait.HasValue)
            {
                saveSession.EndEdit();
            }
        }
        // Picture frame block. A frame session kept open by _pfrAwait is still covered by the scan
        // right after this block, which can refuse the save on its own even though the session
        // passed.
        if (_pfrEdit is not null)
        {
            var saveRevision = _pfrEdit.Revision;
            var saveSession = _pfrEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("完整相框有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildPictureFrameAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _pfrEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult && !_pfrAwait.HasValue)
            {
                throw new InvalidOperationException("完整相框当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplyPictureFrame();
            }
            if (!_pfrAwait.HasValue)
            {
                saveSession.EndEdit();
            }
        }
        // This scans every part set, not only the open session, so frame instances that are not
        // being edited are also checked. It runs after the frame session has been applied, so the
        // scan sees its committed state.
        var saveFileLocation = _session.PartSets
            .Select(static x => x.Instance)
            .FirstOrDefault(x => PictureFrameMembersText(x) is not null);
        // FirstOrDefault gives null only when no instance reports a member problem, and that is
        // the only way on to the holiday pendant block. The problem text is computed again for the
        // message, and the fallback to an empty string keeps the format call working if that
        // second call returns null.
        if (saveFileLocation is not null)
        {
            // The reported item is the first output whose item id still exists in the document. It
            // is null when none does, for example when outputs point at removed items.
            throw new TemplateOutputBlockedException(
                saveFileLocation.Outputs.Select(static o => o.ItemId).FirstOrDefault(id => _session.Document.Items?.Any(i => i.Id == id) == true),
                CadTexts.Format("PictureFrame.Save.MembersBlocked", PictureFrameMembersText(saveFileLocation) ?? string.Empty));
        }
        // Holiday pendant block, same Await-aware sequence. It runs only after the frame scan has
        // passed. A frame problem therefore stops the save before this session is rebuilt or
        // applied.
        if (_hpdEdit is not null)
        {
            var saveRevision = _hpdEdit.Revision;
            var saveSession = _hpdEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("节日与个性挂件有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildHolidayPendantAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _hpdEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult && !_hpdAwait.HasValue)
            {
                throw new InvalidOperationException("节日与个性挂件当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplyHolidayPendant();
            }
            if (!_hpdAwait.HasValue)
            {
                saveSession.EndEdit();
            }
        }
        // This is the same whole-document scan as for frames. It is placed right after its
        // template's session so that the session's fresh result is included.
        var saveHolidayLocation = _session.PartSets
            .Select(static x => x.Instance)
            .FirstOrDefault(x => HolidayPendantSaveProblemText(x) is not null);
        // The problem text is passed here with the null-forgiving operator instead of a fallback.
        // This relies on the second call returning the non-null text the predicate has just seen
        // for the same instance.
        if (saveHolidayLocation is not null)
        {
            throw new TemplateOutputBlockedException(
                saveHolidayLocation.Outputs.Select(static o => o.ItemId).FirstOrDefault(id => _session.Document.Items?.Any(i => i.Id == id) == true),
                CadTexts.Format("HolidayPendant.Save.Blocked", HolidayPendantSaveProblemText(saveHolidayLocation)!));
        }
        // Pattern coaster block, same Await-aware sequence, followed by its own scan over every
        // coaster instance. As with frames and pendants, a coaster that nobody is editing can
        // still stop the save through that scan.
        if (_pcoEdit is not null)
        {
            var saveRevision = _pcoEdit.Revision;
            var saveSession = _pcoEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("图案杯垫有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildPatternCoasterAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _pcoEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult && !_pcoAwait.HasValue)
            {
                throw new InvalidOperationException("图案杯垫当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplyPatternCoaster();
            }
            if (!_pcoAwait.HasValue)
            {
                saveSession.EndEdit();
            }
        }
        var savePatternCoasterLocation = _session.PartSets
            .Select(static x => x.Instance)
            .FirstOrDefault(x => PatternCoasterSaveProblemText(x) is not null);
        // The reported item is the first output whose id is still found in the document's Items.
        // When Items is null, the comparison with true fails for every id, and the reported item
        // is the default.
        if (savePatternCoasterLocation is not null)
        {
            throw new TemplateOutputBlockedException(
                savePatternCoasterLocation.Outputs.Select(static o => o.ItemId).FirstOrDefault(id => _session.Document.Items?.Any(i => i.Id == id) == true),
                CadTexts.Format("PatternCoaster.Save.Blocked", PatternCoasterSaveProblemText(savePatternCoasterLocation)!));
        }
        // Photo plaque block. Its import, adopt and crop refusals throw
        // TemplateOutputBlockedException tied to an item. Its draft, changed-input and
        // invalid-result refusals still use the plain InvalidOperationException of the earlier
        // blocks.
        if (_plqEdit is not null)
        {
            // Import and adopt are checked before the revision is captured. The save is refused
            // outright rather than waiting for either to settle.
            if (IsPhotoPlaqueImporting || IsPhotoPlaqueAdoptPending)
            {
                // The reported item is the first value _plqItemIds yields, or the default when it
                // holds none.
                throw new TemplateOutputBlockedException(
                    _plqItemIds.Values.FirstOrDefault(),
                    CadTexts["PhotoPlaque.Save.ImportPending"]);
            }
            // A crop in progress also blocks the save. Unlike a stale result, it is never rebuilt
            // here.
            if (IsPhotoPlaqueCropping)
            {
                throw new TemplateOutputBlockedException(
                    _plqItemIds.Values.FirstOrDefault(),
                    CadTexts["PhotoPlaque.Save.CropPending"]);
            }
            var saveRevision = _plqEdit.Revision;
            var saveSession = _plqEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new InvalidOperationException("照片纪念牌与灯片有未提交或无效输入：请先修正，或明确放弃本次草稿并恢复上次有效版本后再保存。");
            }
            if (!saveSession.CanUseCurrentResult)
            {
                // Import, adopt and crop states are not checked again after this rebuild. Only
                // session identity, revision and result usability are rechecked before applying.
                await RebuildPhotoPlaqueAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _plqEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (!saveSession.CanUseCurrentResult && !_plqAwait.HasValue)
            {
                throw new InvalidOperationException("照片纪念牌与灯片当前结果无效，不能保存旧版本冒充当前输入；请修正或放弃草稿。");
            }
            if (!saveSession.IsApplied)
            {
                ApplyPhotoPlaque();
            }
            if (!_plqAwait.HasValue)
            {
                saveSession.EndEdit();
            }
        }
        var savePhotoPlaqueLocation = _session.PartSets
            .Select(static x => x.Instance)
            .FirstOrDefault(x => PhotoPlaqueSaveProblemText(x) is not null);
        // Like the other scans, this one stops at the first flagged plaque instance. Further
        // plaque problems are reported only on the next save attempt, after the first has been
        // resolved.
        if (savePhotoPlaqueLocation is not null)
        {
            throw new TemplateOutputBlockedException(
                savePhotoPlaqueLocation.Outputs.Select(static o => o.ItemId).FirstOrDefault(id => _session.Document.Items?.Any(i => i.Id == id) == true),
                CadTexts.Format("PhotoPlaque.Save.Blocked", PhotoPlaqueSaveProblemText(savePhotoPlaqueLocation)!));
        }
        // Cookie cutter block. The item to report is computed once, up front, and every item-tied
        // refusal in the block points at that same item, or at the default when none is tracked.
        if (_ccsEdit is not null)
        {
            // This item is only used to locate the problem for the user. It is the first tracked
            // id, or the default when none is tracked.
            var saveProblemItem = _ccsItemIds.Values.FirstOrDefault();
            // Pending 2D edits and imports are not folded into the result by a rebuild, so they
            // must be finished or dropped by the user first.
            if (CookieCutter2DHasContent)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    CadTexts["Design.CookieCutter.Save.Edit2DPending"]);
            }
            if (IsCookieCutterImportPending)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    CadTexts["Design.CookieCutter.Save.ImportPending"]);
            }
            // A build already in progress is refused rather than awaited. Starting a second
            // rebuild on top of it is avoided.
            if (_ccsEdit.State == TemplateEditState.Building)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    CadTexts["Design.CookieCutter.Save.Building"]);
            }
            var saveRevision = _ccsEdit.Revision;
            var saveSession = _ccsEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                // From here on, draft errors are reported as a blocked output tied to an item, not
                // as a plain InvalidOperationException.
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    CadTexts["Design.CookieCutter.Save.Draft"]);
            }
            if (!saveSession.CanUseCurrentResult)
            {
                // If the rebuild finishes without a usable result and _ccsAwait is empty, the
                // invalid-result refusal below fires. The Building state is checked only before
                // this await and not after it.
                await RebuildCookieCutterAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _ccsEdit) || saveSession.Revision != saveRevision)
            {
                // Changed input here still throws a plain InvalidOperationException. This is the
                // one refusal in the cookie cutter block that carries no item to locate.
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            // The 2D and import checks are repeated after the await. The user can start a 2D edit
            // or an import while the rebuild runs.
            if (CookieCutter2DHasContent)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    CadTexts["Design.CookieCutter.Save.Edit2DPending"]);
            }
            if (IsCookieCutterImportPending)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    CadTexts["Design.CookieCutter.Save.ImportPending"]);
            }
            if (!saveSession.CanUseCurrentResult && !_ccsAwait.HasValue)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    CadTexts["Design.CookieCutter.Save.Invalid"]);
            }
            if (!saveSession.IsApplied)
            {
                ApplyCookieCutter();
            }
            // By this point the 2D and import checks have each passed twice, before and after the
            // rebuild. The session is ended only when neither was pending at either moment and no
            // Await value is held.
            if (!_ccsAwait.HasValue)
            {
                saveSession.EndEdit();
            }
        }
        var saveCookieCutterLocation = _session.PartSets
            .Select(static x => x.Instance)
            .FirstOrDefault(x => CookieCutterSaveProblemText(x) is not null);
        // The item lookup uses the same Items?.Any test as the other scans. An output whose item
        // is no longer in the document is skipped when choosing what to report.
        if (saveCookieCutterLocation is not null)
        {
            throw new TemplateOutputBlockedException(
                saveCookieCutterLocation.Outputs.Select(static o => o.ItemId).FirstOrDefault(
                    id => _session.Document.Items?.Any(i => i.Id == id) == true),
                CadTexts.Format("Design.CookieCutter.Save.Blocked", CookieCutterSaveProblemText(saveCookieCutterLocation)!));
        }
        // Hand stamp block, with the same layout as the cookie cutter: pre-checks for 2D content,
        // pending imports and a running build, then the usual capture, rebuild and rechecks.
        if (_hstEdit is not null)
        {
            var saveProblemItem = _hstItemIds.Values.FirstOrDefault();
            if (HandStamp2DHasContent)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    CadTexts["Design.HandStamp.Save.Edit2DPending"]);
            }
            if (IsHandStampImportPending)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    CadTexts["Design.HandStamp.Save.ImportPending"]);
            }
            // A build already running is refused here, before the revision is read. The save never
            // captures a revision from a session that is in the middle of a build.
            if (_hstEdit.State == TemplateEditState.Building)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    CadTexts["Design.HandStamp.Save.Building"]);
            }
            var saveRevision = _hstEdit.Revision;
            var saveSession = _hstEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    CadTexts["Design.HandStamp.Save.Draft"]);
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildHandStampAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _hstEdit) || saveSession.Revision != saveRevision)
            {
                // As with the cookie cutter, changed input is the one refusal here without an
                // item. It is thrown as a plain InvalidOperationException.
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (HandStamp2DHasContent)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    CadTexts["Design.HandStamp.Save.Edit2DPending"]);
            }
            if (IsHandStampImportPending)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    CadTexts["Design.HandStamp.Save.ImportPending"]);
            }
            if (!saveSession.CanUseCurrentResult && !_hstAwait.HasValue)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    CadTexts["Design.HandStamp.Save.Invalid"]);
            }
            if (!saveSession.IsApplied)
            {
                ApplyHandStamp();
            }
            if (!_hstAwait.HasValue)
            {
                saveSession.EndEdit();
            }
        }
        // Hand stamp problems from any instance stop the save here. This happens before the
        // stencil, emboss tool, napkin ring and bookmark sessions are rebuilt or applied.
        var saveHandStampLocation = _session.PartSets
            .Select(static x => x.Instance)
            .FirstOrDefault(x => HandStampSaveProblemText(x) is not null);
        if (saveHandStampLocation is not null)
        {
            throw new TemplateOutputBlockedException(
                saveHandStampLocation.Outputs.Select(static o => o.ItemId).FirstOrDefault(
                    id => _session.Document.Items?.Any(i => i.Id == id) == true),
                CadTexts.Format("Design.HandStamp.Save.Blocked", HandStampSaveProblemText(saveHandStampLocation)!));
        }
        // Stencil block, with the same pre-check and recheck layout as the hand stamp. No scan
        // follows it directly. Stencil instances are scanned only after the bearing housing block.
        if (_stcEdit is not null)
        {
            var saveProblemItem = _stcItemIds.Values.FirstOrDefault();
            if (Stencil2DHasContent)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    CadTexts["Design.Stencil.Save.Edit2DPending"]);
            }
            if (IsStencilImportPending)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    CadTexts["Design.Stencil.Save.ImportPending"]);
            }
            if (_stcEdit.State == TemplateEditState.Building)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    CadTexts["Design.Stencil.Save.Building"]);
            }
            var saveRevision = _stcEdit.Revision;
            var saveSession = _stcEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    CadTexts["Design.Stencil.Save.Draft"]);
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildStencilAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _stcEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (Stencil2DHasContent)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    CadTexts["Design.Stencil.Save.Edit2DPending"]);
            }
            if (IsStencilImportPending)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    CadTexts["Design.Stencil.Save.ImportPending"]);
            }
            if (!saveSession.CanUseCurrentResult && !_stcAwait.HasValue)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    CadTexts["Design.Stencil.Save.Invalid"]);
            }
            if (!saveSession.IsApplied)
            {
                ApplyStencil();
            }
            // A pending _stcAwait value leaves the stencil session open after applying, as for
            // every block from the tube cap through the hand stamp.
            if (!_stcAwait.HasValue)
            {
                saveSession.EndEdit();
            }
        }
        // Emboss tool block. Its texts come from EmtT instead of the shared table. Unlike the
        // templates above, it awaits PersistEmbossToolShowAsync before ending the session.
        if (_emtEdit is not null)
        {
            var saveProblemItem = _emtItemIds.Values.FirstOrDefault();
            if (EmbossTool2DHasContent)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    EmtT("Design.EmbossTool.Save.Edit2DPending"));
            }
            if (IsEmbossToolImportPending)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    EmtT("Design.EmbossTool.Save.ImportPending"));
            }
            if (_emtEdit.State == TemplateEditState.Building)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    EmtT("Design.EmbossTool.Save.Building"));
            }
            var saveRevision = _emtEdit.Revision;
            var saveSession = _emtEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    EmtT("Design.EmbossTool.Save.Draft"));
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildEmbossToolAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Changed input after the rebuild still throws a plain InvalidOperationException. A
            // later persist failure is reported through EmtT as changed input tied to an item.
            if (!ReferenceEquals(saveSession, _emtEdit) || saveSession.Revision != saveRevision)
            {
                throw new InvalidOperationException("保存等待期间输入已改变，请重新保存当前版本。");
            }
            if (EmbossTool2DHasContent)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    EmtT("Design.EmbossTool.Save.Edit2DPending"));
            }
            if (IsEmbossToolImportPending)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    EmtT("Design.EmbossTool.Save.ImportPending"));
            }
            if (!saveSession.CanUseCurrentResult && !_emtAwait.HasValue)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    EmtT("Design.EmbossTool.Save.Invalid"));
            }
            if (!saveSession.IsApplied)
            {
                // ApplyEmbossTool runs before the persist call. A persist failure therefore leaves
                // the output applied but the session open.
                ApplyEmbossTool();
            }
            if (!_emtAwait.HasValue)
            {
                // Persisting can fail if the inputs move while it is awaited. That case is
                // reported as changed input, and the session is not ended.
                if (!await PersistEmbossToolShowAsync(saveSession))
                {
                    throw new TemplateOutputBlockedException(
                        saveProblemItem,
                        EmtT("Design.EmbossTool.Save.InputChanged"));
                }
                // This is checked again after the second await, so a cancelled save still leaves
                // the session open.
                cancellationToken.ThrowIfCancellationRequested();
                // This line is reached only when PersistEmbossToolShowAsync returned true and no
                // cancellation was seen. The session ends with its output applied and that call
                // completed.
                saveSession.EndEdit();
            }
        }
        // Napkin ring block. Besides the emboss tool's steps, it refreshes a preview candidate
        // before applying. That gives it up to three awaits: rebuild, refresh and persist.
        if (_nkrEdit is not null)
        {
            var saveProblemItem = _nkrItemIds.Values.FirstOrDefault();
            if (NapkinRing2DHasContent)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    NkrT("Design.NapkinRing.Save.Edit2DPending"));
            }
            if (IsNapkinRingImportPending)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    NkrT("Design.NapkinRing.Save.ImportPending"));
            }
            if (_nkrEdit.State == TemplateEditState.Building)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    NkrT("Design.NapkinRing.Save.Building"));
            }
            var saveRevision = _nkrEdit.Revision;
            var saveSession = _nkrEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    NkrT("Design.NapkinRing.Save.Draft"));
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildNapkinRingAsync();
            }
            // Cancellation is checked after the rebuild and again after persisting, but not after
            // the refresh await. A cancel during the refresh is seen only at the check after
            // persisting.
            cancellationToken.ThrowIfCancellationRequested();
            // Unlike the earlier templates, a changed revision here is reported against an item
            // through TemplateOutputBlockedException.
            if (!ReferenceEquals(saveSession, _nkrEdit) || saveSession.Revision != saveRevision)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    NkrT("Design.NapkinRing.Save.InputChanged"));
            }
            if (NapkinRing2DHasContent)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    NkrT("Design.NapkinRing.Save.Edit2DPending"));
            }
            if (IsNapkinRingImportPending)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    NkrT("Design.NapkinRing.Save.ImportPending"));
            }
            if (!saveSession.CanUseCurrentResult && !_nkrAwait.HasValue)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    NkrT("Design.NapkinRing.Save.Invalid"));
            }
            if (!saveSession.IsApplied)
            {
                // The preview candidate is refreshed before applying, so that the applied output
                // matches the current session. A false result means the inputs moved during the
                // refresh.
                if (!await RefreshNapkinRingPreviewCandidateAsync(saveSession))
                {
                    throw new TemplateOutputBlockedException(
                        saveProblemItem,
                        NkrT("Design.NapkinRing.Save.InputChanged"));
                }
                // ApplyNapkinRing follows only a refresh that returned true. When IsApplied is
                // already true, neither the refresh nor the apply runs.
                ApplyNapkinRing();
            }
            if (!_nkrAwait.HasValue)
            {
                // Persisting depends only on the Await field, not on IsApplied. It therefore runs
                // even for a session that was already applied before the save.
                if (!await PersistNapkinRingShowAsync(saveSession))
                {
                    throw new TemplateOutputBlockedException(
                        saveProblemItem,
                        NkrT("Design.NapkinRing.Save.InputChanged"));
                }
                cancellationToken.ThrowIfCancellationRequested();
                saveSession.EndEdit();
            }
        }
        // Bookmark block, with the same layout as the napkin ring: up to three awaits, item-tied
        // messages from BmkT, and the session ended only after persisting succeeds.
        if (_bmkEdit is not null)
        {
            var saveProblemItem = _bmkItemIds.Values.FirstOrDefault();
            if (Bookmark2DHasContent)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    BmkT("Design.Bookmark.Save.Edit2DPending"));
            }
            if (IsBookmarkImportPending)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    BmkT("Design.Bookmark.Save.ImportPending"));
            }
            if (_bmkEdit.State == TemplateEditState.Building)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    BmkT("Design.Bookmark.Save.Building"));
            }
            var saveRevision = _bmkEdit.Revision;
            var saveSession = _bmkEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    BmkT("Design.Bookmark.Save.Draft"));
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildBookmarkAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Every refusal in this block, changed input included, goes through
            // TemplateOutputBlockedException. The user is always pointed at a bookmark item, or at
            // the default when none is tracked.
            if (!ReferenceEquals(saveSession, _bmkEdit) || saveSession.Revision != saveRevision)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    BmkT("Design.Bookmark.Save.InputChanged"));
            }
            if (Bookmark2DHasContent)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    BmkT("Design.Bookmark.Save.Edit2DPending"));
            }
            if (IsBookmarkImportPending)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    BmkT("Design.Bookmark.Save.ImportPending"));
            }
            if (!saveSession.CanUseCurrentResult && !_bmkAwait.HasValue)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    BmkT("Design.Bookmark.Save.Invalid"));
            }
            if (!saveSession.IsApplied)
            {
                // The refresh runs on the local session copy, which the identity check above
                // confirmed is still the object in _bmkEdit. No await lies between that check and
                // this call.
                if (!await RefreshBookmarkPreviewCandidateAsync(saveSession))
                {
                    throw new TemplateOutputBlockedException(
                        saveProblemItem,
                        BmkT("Design.Bookmark.Save.InputChanged"));
                }
                ApplyBookmark();
            }
            if (!_bmkAwait.HasValue)
            {
                if (!await PersistBookmarkShowAsync(saveSession))
                {
                    throw new TemplateOutputBlockedException(
                        saveProblemItem,
                        BmkT("Design.Bookmark.Save.InputChanged"));
                }
                // The last cancellation check for the bookmark sits after persisting. A cancel
                // seen here leaves the bookmark applied and persisted but not ended.
                cancellationToken.ThrowIfCancellationRequested();
                saveSession.EndEdit();
            }
        }
        // Bushing block. It has no 2D or import pre-checks. It refuses only on a running build,
        // draft errors, changed input, a lock block, a pending Await value or an unusable result,
        // in that order.
        if (_bshEdit is not null)
        {
            // This template tracks a single item id instead of a map, so the reported item is that
            // id as it stands.
            var saveProblemItem = _bshItemId;
            if (_bshEdit.State == TemplateEditState.Building)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    BshT("Design.Bushing.Save.Building"));
            }
            var saveRevision = _bshEdit.Revision;
            var saveSession = _bshEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    BshT("Design.Bushing.Save.Draft"));
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildBushingAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _bshEdit) || saveSession.Revision != saveRevision)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    BshT("Design.Bushing.Save.InputChanged"));
            }
            // A lock block refuses the save even when the result is usable. Its message is passed
            // through BushingArgumentText before formatting.
            if (_bshLockBlock is { } bshBlocked)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    BshF("Design.Bushing.Save.Locked", BushingArgumentText(bshBlocked.Message)));
            }
            // For this template and the two after it, a pending Await value blocks the save. The
            // earlier templates instead let the save go ahead with the session left open.
            if (_bshAwait.HasValue)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    BshT("Design.Bushing.Save.AwaitingMigration"));
            }
            // A pending _bshAwait value has already thrown above. This test therefore comes down
            // to CanUseCurrentResult being false.
            if (!saveSession.CanUseCurrentResult && !_bshAwait.HasValue)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    BshT("Design.Bushing.Save.Invalid"));
            }
            if (!saveSession.IsApplied)
            {
                // A false refresh result is reported as changed input. The session is then left
                // unapplied and open, since this branch runs only when IsApplied was false.
                if (!await RefreshBushingPreviewCandidateAsync(saveSession))
                {
                    throw new TemplateOutputBlockedException(
                        saveProblemItem,
                        BshT("Design.Bushing.Save.InputChanged"));
                }
                ApplyBushing();
            }
            // After the check above, _bshAwait has no value on this path, so the session is always
            // ended here.
            if (!_bshAwait.HasValue)
            {
                saveSession.EndEdit();
            }
        }
        // Bushing scan. Its message goes through BshF rather than the shared table, like every
        // other bushing text in this method.
        var saveBushingLocation = _session.PartSets
            .Select(static x => x.Instance)
            .FirstOrDefault(x => BushingSaveProblemText(x) is not null);
        if (saveBushingLocation is not null)
        {
            throw new TemplateOutputBlockedException(
                saveBushingLocation.Outputs.Select(static o => o.ItemId).FirstOrDefault(
                    id => _session.Document.Items?.Any(i => i.Id == id) == true),
                BshF("Design.Bushing.Save.Blocked", BushingSaveProblemText(saveBushingLocation)!));
        }
        // Split collar block, with the same rules as the bushing. The item is the first tracked id
        // or the default, and a lock block or a pending Await value refuses the save.
        if (_sclEdit is not null)
        {
            var saveProblemItem = _sclItemIds.Values.FirstOrDefault();
            if (_sclEdit.State == TemplateEditState.Building)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    SclT("Design.SplitCollar.Save.Building"));
            }
            var saveRevision = _sclEdit.Revision;
            var saveSession = _sclEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    SclT("Design.SplitCollar.Save.Draft"));
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildSplitCollarAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _sclEdit) || saveSession.Revision != saveRevision)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    SclT("Design.SplitCollar.Save.InputChanged"));
            }
            // The lock check is the same as for the bushing, but the message text is taken from
            // the lock block itself through SplitCollarLockMessageText.
            if (_sclLockBlock is { } sclBlocked)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    SclF("Design.SplitCollar.Save.Locked", SplitCollarLockMessageText(sclBlocked)));
            }
            // The lock check comes before this Await check. When both apply, the user sees the
            // lock message.
            if (_sclAwait.HasValue)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    SclT("Design.SplitCollar.Save.AwaitingMigration"));
            }
            if (!saveSession.CanUseCurrentResult && !_sclAwait.HasValue)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    SclT("Design.SplitCollar.Save.Invalid"));
            }
            if (!saveSession.IsApplied)
            {
                if (!await RefreshSplitCollarPreviewCandidateAsync(saveSession))
                {
                    throw new TemplateOutputBlockedException(
                        saveProblemItem,
                        SclT("Design.SplitCollar.Save.InputChanged"));
                }
                ApplySplitCollar();
            }
            if (!_sclAwait.HasValue)
            {
                saveSession.EndEdit();
            }
        }
        // This scan runs only after the split collar block has passed, so a refused split collar
        // session has already thrown before any instance is inspected.
        var saveSplitCollarLocation = _session.PartSets
            .Select(static x => x.Instance)
            .FirstOrDefault(x => SplitCollarSaveProblemText(x) is not null);
        if (saveSplitCollarLocation is not null)
        {
            throw new TemplateOutputBlockedException(
                saveSplitCollarLocation.Outputs.Select(static o => o.ItemId).FirstOrDefault(
                    id => _session.Document.Items?.Any(i => i.Id == id) == true),
                SclF("Design.SplitCollar.Save.Blocked", SplitCollarSaveProblemText(saveSplitCollarLocation)!));
        }
        // Bearing housing block, the last template session committed. Its rules match the bushing,
        // including the lock and Await refusals.
        if (_brhEdit is not null)
        {
            var saveProblemItem = _brhItemIds.Values.FirstOrDefault();
            if (_brhEdit.State == TemplateEditState.Building)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    BrhT("Design.BearingHousing.Save.Building"));
            }
            var saveRevision = _brhEdit.Revision;
            var saveSession = _brhEdit;
            if (saveSession.DraftErrors.Count > 0)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    BrhT("Design.BearingHousing.Save.Draft"));
            }
            if (!saveSession.CanUseCurrentResult)
            {
                await RebuildBearingHousingAsync();
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!ReferenceEquals(saveSession, _brhEdit) || saveSession.Revision != saveRevision)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    BrhT("Design.BearingHousing.Save.InputChanged"));
            }
            // This is the same lock rule. Only the block's Message is passed to the formatter.
            if (_brhLockBlock is { } brhBlocked)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    BrhF("Design.BearingHousing.Save.Locked",
                        BearingHousingArgumentText(brhBlocked.Message)));
            }
            if (_brhAwait.HasValue)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    BrhT("Design.BearingHousing.Save.AwaitingMigration"));
            }
            if (!saveSession.CanUseCurrentResult && !_brhAwait.HasValue)
            {
                throw new TemplateOutputBlockedException(
                    saveProblemItem,
                    BrhT("Design.BearingHousing.Save.Invalid"));
            }
            if (!saveSession.IsApplied)
            {
                if (!await RefreshBearingHousingPreviewCandidateAsync(saveSession))
                {
                    throw new TemplateOutputBlockedException(
                        saveProblemItem,
                        BrhT("Design.BearingHousing.Save.InputChanged"));
                }
                ApplyBearingHousing();
            }
            if (!_brhAwait.HasValue)
            {
                saveSession.EndEdit();
            }
        }
        // Bearing housing scan, the last scan tied to the block just before it. The four scans
        // that follow have no block right before them.
        var saveBearingHousingLocation = _session.PartSets
            .Select(static x => x.Instance)
            .FirstOrDefault(x => BearingHousingSaveProblemText(x) is not null);
        if (saveBearingHousingLocation is not null)
        {
            throw new TemplateOutputBlockedException(
                saveBearingHousingLocation.Outputs.Select(static o => o.ItemId).FirstOrDefault(
                    id => _session.Document.Items?.Any(i => i.Id == id) == true),
                BrhF("Design.BearingHousing.Save.Blocked", BearingHousingSaveProblemText(saveBearingHousingLocation)!));
        }
        // The bookmark, napkin ring, emboss tool and stencil scans all run after every session has
        // been committed. Any instance they flag therefore reflects the final state that will be
        // written.
        var saveBookmarkLocation = _session.PartSets
            .Select(static x => x.Instance)
            .FirstOrDefault(x => BookmarkSaveProblemText(x) is not null);
        // Each of these four scans stops at the first flagged instance. A document with both a
        // bookmark problem and a stencil problem therefore reports only the bookmark one on this
        // attempt.
        if (saveBookmarkLocation is not null)
        {
            throw new TemplateOutputBlockedException(
                saveBookmarkLocation.Outputs.Select(static o => o.ItemId).FirstOrDefault(
                    id => _session.Document.Items?.Any(i => i.Id == id) == true),
                BmkF("Design.Bookmark.Save.Blocked", BookmarkSaveProblemText(saveBookmarkLocation)!));
        }
        var saveNapkinRingPartSetLocation = _session.PartSets
            .Select(static x => x.Instance)
            .FirstOrDefault(x => NapkinRingSaveProblemText(x) is not null);
        // The napkin ring scan uses the same item lookup as the others and formats its message
        // through NkrF.
        if (saveNapkinRingPartSetLocation is not null)
        {
            throw new TemplateOutputBlockedException(
                saveNapkinRingPartSetLocation.Outputs.Select(static o => o.ItemId).FirstOrDefault(
                    id => _session.Document.Items?.Any(i => i.Id == id) == true),
                NkrF("Design.NapkinRing.Save.Blocked", NapkinRingSaveProblemText(saveNapkinRingPartSetLocation)!));
        }
        var saveEmbossToolPartSetLocation = _session.PartSets
            .Select(static x => x.Instance)
            .FirstOrDefault(x => EmbossToolSaveProblemText(x) is not null);
        // The emboss tool scan, like the others, throws before IsBusy is raised. A flagged
        // instance therefore never shows the saving status.
        if (saveEmbossToolPartSetLocation is not null)
        {
            throw new TemplateOutputBlockedException(
                saveEmbossToolPartSetLocation.Outputs.Select(static o => o.ItemId).FirstOrDefault(
                    id => _session.Document.Items?.Any(i => i.Id == id) == true),
                EmtF("Design.EmbossTool.Save.Blocked", EmbossToolSaveProblemText(saveEmbossToolPartSetLocation)!));
        }
        var saveStencilPartSetLocation = _session.PartSets
            .Select(static x => x.Instance)
            .FirstOrDefault(x => StencilSaveProblemText(x) is not null);
        // Stencil scan, the last of the part-set checks. It formats through the shared table
        // rather than a stencil-specific formatter.
        if (saveStencilPartSetLocation is not null)
        {
            throw new TemplateOutputBlockedException(
                saveStencilPartSetLocation.Outputs.Select(static o => o.ItemId).FirstOrDefault(
                    id => _session.Document.Items?.Any(i => i.Id == id) == true),
                CadTexts.Format("Design.Stencil.Save.Blocked", StencilSaveProblemText(saveStencilPartSetLocation)!));
        }
        // The document-level output check runs last, after all templates are committed, and before
        // the busy flag is raised.
        EnsureFormalDocumentOutputAllowed(true);
        // The busy flag is set only here, after every refusal path above. The finally block below
        // is the only place that clears it.
        IsBusy = true;
        // The saving status is shown only once the method is sure to attempt a write, since no
        // template check remains after this line.
        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.ProjectSaving"), false);
        // The previous snapshot and path are captured before writing. The save replaces both, and
        // the AI notification needs the old values to compare against.
        var previousSaved = _session.LastSavedSnapshot;
        var previousPath = _session.ProjectPath;
        // Only failures from this point on reach the catch blocks. Every template refusal above
        // goes to the caller with no status change and no AI failure notice.
        try
        {
            // compressed selects between the two session save paths. Only the compressed one takes
            // confirmLargeProject and can end in a decline.
            if (compressed)
            {
                // A false result means confirmLargeProject declined the compressed save. This is
                // reported as cancelled, returns false, and neither notifies the AI side nor
                // refreshes the tree.
                if (!await _session.SaveCompressedAsync(path, confirmLargeProject, cancellationToken))
                {
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("Error.Detail.Cancelled"), false);
                    return false;
                }
            }
            else
            {
                // The uncompressed save has no confirmation step. It either completes or throws,
                // and a throw skips the AI notification and tree refresh.
                await _session.SaveAsync(path, cancellationToken);
            }
            // The AI side is notified only after a successful write, and it receives the state
            // from before the save.
            await NotifyAiProjectSavedAsync(previousSaved, previousPath, cancellationToken);
            // The object tree is refreshed after the AI notification. An exception from that
            // notification therefore skips the refresh, the success status and the batch notes.
            RefreshObjectTree();
            // The save still counts as successful when cleanup left a diagnostic. Only the status
            // text changes to a warning.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                _session.LastSaveCleanupDiagnostic is null
                    ? "Cad.Status.ProjectSaved"
                    : "Cad.Status.ProjectSavedCleanupWarning",
                DesktopDisplayMessage.Raw(Path.GetFileName(_session.ProjectPath) ?? string.Empty)), false);
            // The batch notes are updated only on success. A failed or declined save leaves them
            // as they were.
            NoteNapkinRingBatchAfterSave();
            NoteBookmarkBatchAfterSave();
            return true;
        }
        catch (OperationCanceledException)
        {
            // The status is updated and the cancellation is rethrown, so callers still see it as
            // cancelled.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Error.Detail.Cancelled"), false);
            throw;
        }
        catch (Exception ex) when (
            ex is IOException || ex is UnauthorizedAccessException ||
            ex is InvalidOperationException || ex is ArgumentException)
        {
            // Only the four listed exception types report a failure to the AI side and update the
            // status. Any other exception skips both, but still clears the busy flag in the
            // finally block.
            NotifyAiProjectSaveFailed();
            // The failure status carries a detail that GetCadFailureDetail derives from the
            // exception, so the user sees why the write failed.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", GetCadFailureDetail(ex)), false);
            throw;
        }
        finally
        {
            // The busy flag is cleared on every exit path after it was raised, including a
            // declined compressed save. Template checks that threw earlier never set the flag.
            IsBusy = false;
            // NotifyStateProperties runs after IsBusy has been cleared, so any state it reports
            // sees the method as finished, on success, decline and failure alike.
            NotifyStateProperties();
        }
    }
}
