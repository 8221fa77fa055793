/*
 * Each struct here runs one asynchronous final step for a field edit on one panel's template edit
 * session. Steps for the same panel run one after another: a new step puts its own gate task into
 * that panel's step-queue field and waits for the task it replaced. When its turn comes, the step
 * lays queued parameter changes over the panel's current values, awaits a rebuild if the session
 * needs a prior commit, and then applies any draft deferred for its field. A hold taken with
 * HoldStep at the start is released with ReleaseStep when the step ends, and the gate is completed
 * at the same moment so the next step can run. After each await, and before refreshing, the step
 * calls ocs, odx, ofc, ogl or olo and skips the remaining work when that call returns true.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private partial struct fxt : System.Runtime.CompilerServices.IAsyncStateMachine
    {
        /// <summary>
        /// MoveNext runs until it reaches an await that does not finish at once. It then registers
        /// itself as the continuation and returns, and the next call resumes from the point
        /// recorded in avfh. avfh is 0 while waiting on the previous queued step, 1 while waiting
        /// on the rebuild, -1 while running, and -2 once the step has finished.
        /// </summary>
        void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
        {
            // Only the first entry assigns previousStep. On a resume it stays null, which does no
            // harm because states 0 and 1 are handled before the branch that reads it.
            Task previousStep = null;
            int state = avfh;
            CadEditorViewModel cadEditorViewModel = avfj;
            try
            {
                // The cast to uint makes -1, and every other negative value, compare greater than
                // 1. This setup block therefore runs on the first entry and never on a resume from
                // state 0 or 1.
                if ((uint)state > 1u)
                {
                    // avfk gathers the edit session, owning view model, panel and generation, and
                    // ocs receives it by reference after every await.
                    avfk.edit = edit;
                    avfk.aldc = avfj;
                    avfk.vm = cadEditorViewModel._bshPanel;
                    // With field "Width" and _bshHoldSerial at 4, the serial becomes 5 and the
                    // token is "Width#5". Because of the pre-increment, every token for this panel
                    // differs, even when the same field is edited again and again.
                    avfl = field + "#" + ++cadEditorViewModel._bshHoldSerial;
                    // The generation is read now, so the value from when the step began travels in
                    // avfk to every later ocs call.
                    avfk.generation = cadEditorViewModel._bshQueueGeneration;
                    // The old queue tail is read and the new gate is installed before any await. A
                    // step started right after this one therefore sees avfm.Task and waits for
                    // this step, so steps run first-in, first-out per panel.
                    previousStep = cadEditorViewModel._bshStepQueue;
                    // RunContinuationsAsynchronously keeps the step waiting on this gate from
                    // resuming inline inside TrySetResult. The finally block here therefore
                    // finishes ReleaseStep and the refresh calls before the next step's code runs.
                    avfm = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    cadEditorViewModel._bshStepQueue = avfm.Task;
                    // The hold is tied to the token built above and is released with the same
                    // token in the finally block.
                    avfk.edit.HoldStep(avfl);
                }
                try
                {
                    try
                    {
                        // proceed turns false once an ocs call returns true, and then every later
                        // block is skipped. rebuilt records that the rebuild was already awaited,
                        // so the merge-and-rebuild block is not run twice.
                        bool proceed = true;
                        bool rebuilt = false;
                        System.Runtime.CompilerServices.TaskAwaiter awaiter;
                        if (state == 0)
                        {
                            // Resume point 0: the previous step's gate has completed. The stored
                            // awaiter is taken back and the field is cleared.
                            awaiter = avfn;
                            avfn = default(System.Runtime.CompilerServices.TaskAwaiter);
                            // avfh goes back to -1 before GetResult. If GetResult throws, the
                            // finally block then sees a running step and still releases the gate
                            // and the hold.
                            state = (avfh = -1);
                            // GetResult rethrows any exception from the awaited task. The four
                            // types in the filter below are reported to the panel; any other type
                            // ends the method through the outer catch.
                            awaiter.GetResult();
                            // This is the first ocs check after the wait. If it returns true, the
                            // merge, rebuild and draft blocks are all skipped.
                            proceed = !cadEditorViewModel.ocs(ref avfk);
                        }
                        else if (state == 1)
                        {
                            awaiter = avfn;
                            avfn = default(System.Runtime.CompilerServices.TaskAwaiter);
                            state = (avfh = -1);
                            // Resume point 1: the rebuild awaited below has finished, and any
                            // exception it raised surfaces here.
                            awaiter.GetResult();
                            proceed = !cadEditorViewModel.ocs(ref avfk);
                            // Setting rebuilt sends execution past the merge block straight to the
                            // deferred-draft block, so the rebuild is not started again.
                            rebuilt = true;
                        }
                        else if (previousStep != null && !previousStep.IsCompleted)
                        {
                            // This branch is reached only on the first entry while an earlier step
                            // is still pending. If previousStep is null or already complete, no
                            // branch runs, proceed stays true, and ocs is not consulted before the
                            // merge.
                            awaiter = previousStep.GetAwaiter();
                            // The earlier step can finish between the IsCompleted test above and
                            // this check. In that case the step does not suspend and carries on
                            // synchronously.
                            if (!awaiter.IsCompleted)
                            {
                                // To suspend, the step records 0 in avfh, keeps the awaiter in
                                // avfn and returns. The finally block runs on this return but does
                                // nothing, because state is now 0.
                                state = (avfh = 0);
                                avfn = awaiter;
                                avfi.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                            awaiter.GetResult();
                            proceed = !cadEditorViewModel.ocs(ref avfk);
                        }
                        // The merge and the possible rebuild run only when no ocs check has
                        // stopped the step and the rebuild has not already happened.
                        if (proceed && !rebuilt)
                        {
                            // BushingValues supplies the base dictionary, and the queued steps'
                            // parameter sets are written over it.
                            Dictionary<string, TemplateParameterValue> values = cadEditorViewModel.BushingValues();
                            // The loop walks from the last index down to 0, so an entry at a lower
                            // index is written last and wins on a shared key. If entry 0 sets
                            // "Width" to 10 and entry 1 sets it to 12, values ends with 10.
                            for (int i = cadEditorViewModel._bshQueuedSteps.Count - 1; i >= 0; i--)
                            {
                                foreach (KeyValuePair<string, TemplateParameterValue> parameter in cadEditorViewModel._bshQueuedSteps[i].Item3)
                                {
                                    values[parameter.Key] = parameter.Value;
                                }
                            }
                            // A rebuild is awaited only when NeedsBushingPriorCommit reports one
                            // is needed for the merged values. Otherwise the step goes straight on
                            // to the deferred draft.
                            if (cadEditorViewModel.NeedsBushingPriorCommit(avfk.edit, values))
                            {
                                // The merged dictionary goes to RebuildBushingAsync, with null as
                                // its second argument.
                                awaiter = cadEditorViewModel.RebuildBushingAsync(values, null).GetAwaiter();
                                if (!awaiter.IsCompleted)
                                {
                                    // Resume point 1 is recorded before suspending, so the next
                                    // MoveNext enters the state 1 branch above.
                                    state = (avfh = 1);
                                    avfn = awaiter;
                                    avfi.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                    return;
                                }
                                awaiter.GetResult();
                                // The ocs check also runs when the rebuild finished synchronously,
                                // matching the check made after an asynchronous resume.
                                proceed = !cadEditorViewModel.ocs(ref avfk);
                            }
                        }
                        // Remove both tests for and takes the draft stored under this field, so a
                        // deferred draft is applied at most once. With no entry, or with proceed
                        // false, nothing below runs.
                        if (proceed && cadEditorViewModel._bshDeferredDrafts.Remove(field, out var value))
                        {
                            // The draft is applied after any rebuild, so it lands on the session
                            // as rebuilt from the merged values.
                            avfk.edit.ChangeDraft(field, value);
                            // The pending delay is cancelled only if one exists. The
                            // null-conditional call skips it when _bshDelay is null.
                            cadEditorViewModel._bshDelay?.Cancel();
                            if (avfk.vm != null)
                            {
                                // The panel's IsBuilding flag is cleared only when a panel was
                                // captured at setup.
                                avfk.vm.IsBuilding = false;
                            }
                            // This bushing step shows the last valid state for raw input once the
                            // draft is applied.
                            cadEditorViewModel.ShowBushingLastValidForRawInput(avfk.edit);
                        }
                    }
                    catch (Exception ex) when (ex is InvalidOperationException || ex is System.IO.InvalidDataException || ex is ArgumentException || ex is NotSupportedException)
                    {
                        // A failure status is set only when ocs returns false. In both cases the
                        // exception is swallowed, and the method goes on to complete normally.
                        if (!cadEditorViewModel.ocs(ref avfk))
                        {
                            // The caught exception is passed to the panel, with false as the
                            // second argument.
                            avfk.vm?.SetFailureStatus(ex, false);
                        }
                    }
                }
                finally
                {
                    // state is below zero when the step is finishing, whether normally or through
                    // an exception. On a suspending return it is 0 or 1, so the gate and hold stay
                    // in place across awaits.
                    if (state < 0)
                    {
                        // Completing the gate lets the next queued step for this panel go ahead.
                        // TrySetResult does not throw if the gate has already been completed.
                        avfm.TrySetResult();
                        // The hold from setup is released with its own token. This runs even when
                        // an exception escapes the filter.
                        avfk.edit.ReleaseStep(avfl);
                        // The eligibility and refresh calls run only when ocs returns false, and
                        // the object tree is refreshed last.
                        if (!cadEditorViewModel.ocs(ref avfk))
                        {
                            cadEditorViewModel.UpdateBushingEligibility();
                            cadEditorViewModel.RefreshBushingPanel();
                            cadEditorViewModel.RefreshObjectTree();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // The exception path marks the step finished, clears avfk, the token and the gate,
                // and hands the exception to the builder so the returned Task faults.
                avfh = -2;
                avfk = default(ctc);
                avfl = null;
                avfm = null;
                avfi.SetException(exception);
                return;
            }
            // Normal completion clears the same fields and completes the builder's Task.
            avfh = -2;
            avfk = default(ctc);
            avfl = null;
            avfm = null;
            avfi.SetResult();
        }

        /// <summary>
        /// DebuggerHidden keeps the debugger from stepping into this method.
        /// </summary>
        [global::System.Diagnostics.DebuggerHidden]
        void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
        {
            // The call is passed through to the builder, which owns the Task the caller receives.
            avfi.SetStateMachine(stateMachine);
        }
    }

    /// <summary>
    /// Auto layout lets the runtime choose the order of the fields.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct fxu : System.Runtime.CompilerServices.IAsyncStateMachine
    {
        /// <summary>
        /// avfo is the resume point: -1 before or while running, 0 while waiting on the previous
        /// step, 1 while waiting on the rebuild, and -2 after finishing.
        /// </summary>
        public int avfo;

        /// <summary>
        /// The builder creates the Task returned to the caller. All suspension and completion go
        /// through AwaitUnsafeOnCompleted, SetResult and SetException on it.
        /// </summary>
        public System.Runtime.CompilerServices.AsyncTaskMethodBuilder avfp;

        /// <summary>
        /// This is the session the step holds, may rebuild, and changes the draft of.
        /// </summary>
        public TemplateEditSession<CadPartSetTemplateInstance> edit;

        /// <summary>
        /// avfq is the owning view model. It is copied into scope.alni and into the local used
        /// throughout MoveNext.
        /// </summary>
        public CadEditorViewModel avfq;

        /// <summary>
        /// field is both the token prefix and the key looked up in _clipDeferredDrafts.
        /// </summary>
        public string field;

        /// <summary>
        /// scope is passed by reference to every odx call.
        /// </summary>
        private cyc scope;

        /// <summary>
        /// stepToken is built once at setup and given to both HoldStep and ReleaseStep.
        /// </summary>
        private string stepToken;

        /// <summary>
        /// Other steps on this panel wait on stepGate's task. It is completed in the finally block
        /// once this step ends.
        /// </summary>
        private TaskCompletionSource stepGate;

        /// <summary>
        /// pendingAwaiter keeps the awaiter alive across a suspension and is reset to default when
        /// resumed.
        /// </summary>
        private System.Runtime.CompilerServices.TaskAwaiter pendingAwaiter;

        /// <summary>
        /// The flow is the same as fxt's MoveNext, using the cable organizer fields and odx. After
        /// applying the draft, no last-valid display call is made.
        /// </summary>
        void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
        {
            Task previousStep = null;
            int state = avfo;
            CadEditorViewModel cadEditorViewModel = avfq;
            try
            {
                // Only the first entry runs setup, because the uint cast sends -1 here and sends
                // resume states 0 and 1 past it.
                if ((uint)state > 1u)
                {
                    scope.edit = edit;
                    scope.alni = avfq;
                    scope.vm = cadEditorViewModel._clipPanel;
                    // With field "Depth" and _clipHoldSerial at 2, the token is "Depth#3".
                    stepToken = field + "#" + ++cadEditorViewModel._clipHoldSerial;
                    scope.generation = cadEditorViewModel._clipQueueGeneration;
                    // The tail read and the gate swap happen synchronously, so a step started
                    // after this one queues behind it.
                    previousStep = cadEditorViewModel._clipStepQueue;
                    stepGate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    cadEditorViewModel._clipStepQueue = stepGate.Task;
                    // The hold is taken after the gate is installed and is released in the finally
                    // block with the same token.
                    scope.edit.HoldStep(stepToken);
                }
                try
                {
                    try
                    {
                        bool proceed = true;
                        bool rebuilt = false;
                        System.Runtime.CompilerServices.TaskAwaiter awaiter;
                        if (state == 0)
                        {
                            awaiter = pendingAwaiter;
                            pendingAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                            // avfo is reset to -1 before GetResult so that, if GetResult throws,
                            // the finally block still releases.
                            state = (avfo = -1);
                            awaiter.GetResult();
                            proceed = !cadEditorViewModel.odx(ref scope);
                        }
                        else if (state == 1)
                        {
                            awaiter = pendingAwaiter;
                            pendingAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                            state = (avfo = -1);
                            awaiter.GetResult();
                            proceed = !cadEditorViewModel.odx(ref scope);
                            // Marking the rebuild as done sends the step on to the deferred draft
                            // without merging again.
                            rebuilt = true;
                        }
                        else if (previousStep != null && !previousStep.IsCompleted)
                        {
                            // The wait happens only on the first entry, and only if the previous
                            // gate is still incomplete.
                            awaiter = previousStep.GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                state = (avfo = 0);
                                pendingAwaiter = awaiter;
                                // avfo records 0 and the step returns. The finally block sees
                                // state 0 and keeps the gate and hold.
                                avfp.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                            awaiter.GetResult();
                            proceed = !cadEditorViewModel.odx(ref scope);
                        }
                        if (proceed && !rebuilt)
                        {
                            Dictionary<string, TemplateParameterValue> values = cadEditorViewModel.CableOrganizerValues();
                            // Walking from high index to low lets lower-index queued entries
                            // overwrite higher ones for the same key.
                            for (int i = cadEditorViewModel._clipQueuedSteps.Count - 1; i >= 0; i--)
                            {
                                foreach (KeyValuePair<string, TemplateParameterValue> parameter in cadEditorViewModel._clipQueuedSteps[i].Item3)
                                {
                                    values[parameter.Key] = parameter.Value;
                                }
                            }
                            // The prior-commit check is a static member, given the session and the
                            // merged values.
                            if (CadEditorViewModel.NeedsCableOrganizerPriorCommit(scope.edit, values))
                            {
                                // The rebuild takes only the merged values. Its completion resumes
                                // the step at state 1.
                                awaiter = cadEditorViewModel.RebuildCableOrganizerAsync(values).GetAwaiter();
                                if (!awaiter.IsCompleted)
                                {
                                    state = (avfo = 1);
                                    pendingAwaiter = awaiter;
                                    avfp.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                    return;
                                }
                                awaiter.GetResult();
                                proceed = !cadEditorViewModel.odx(ref scope);
                            }
                        }
                        // The draft stored for this field is applied only if one exists and every
                        // ocs-style check has passed. Removing it means it is applied once.
                        if (proceed && cadEditorViewModel._clipDeferredDrafts.Remove(field, out var value))
                        {
                            scope.edit.ChangeDraft(field, value);
                            // Any pending delay is cancelled, and IsBuilding is cleared only when
                            // a panel was captured.
                            cadEditorViewModel._clipDelay?.Cancel();
                            if (scope.vm != null)
                            {
                                scope.vm.IsBuilding = false;
                            }
                        }
                    }
                    catch (Exception ex) when (ex is InvalidOperationException || ex is System.IO.InvalidDataException || ex is ArgumentException || ex is NotSupportedException)
                    {
                        // The exception is swallowed either way, and the panel is told only when
                        // odx returns false.
                        if (!cadEditorViewModel.odx(ref scope))
                        {
                            scope.vm?.SetFailureStatus(ex, false);
                        }
                    }
                }
                finally
                {
                    // Cleanup runs only when the step is really ending, not when it returns to
                    // wait.
                    if (state < 0)
                    {
                        // The next cable organizer step is released before the hold is dropped and
                        // before the panels refresh.
                        stepGate.TrySetResult();
                        scope.edit.ReleaseStep(stepToken);
                        if (!cadEditorViewModel.odx(ref scope))
                        {
                            cadEditorViewModel.UpdateCableOrganizerEligibility();
                            cadEditorViewModel.RefreshCableOrganizerPanel();
                            cadEditorViewModel.RefreshObjectTree();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // The exception path resets the fields and faults the builder's Task.
                avfo = -2;
                scope = default(cyc);
                stepToken = null;
                stepGate = null;
                avfp.SetException(exception);
                return;
            }
            // Normal completion resets the fields and completes the Task.
            avfo = -2;
            scope = default(cyc);
            stepToken = null;
            stepGate = null;
            avfp.SetResult();
        }

        [global::System.Diagnostics.DebuggerHidden]
        void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
        {
            // The call is passed through to the builder.
            avfp.SetStateMachine(stateMachine);
        }
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct fxv : System.Runtime.CompilerServices.IAsyncStateMachine
    {
        public int avfv;

        public System.Runtime.CompilerServices.AsyncTaskMethodBuilder avfw;

        public TemplateEditSession<CadPartSetTemplateInstance> edit;

        public CadEditorViewModel avfx;

        public string field;

        private dai scope;

        private string stepToken;

        private TaskCompletionSource stepGate;

        private System.Runtime.CompilerServices.TaskAwaiter pendingAwaiter;

        /// <summary>
        /// The step follows the same sequence as fxt, using the cable winder fields,
        /// CableWinderValues and ofc.
        /// </summary>
        void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
        {
            Task previousStep = null;
            int state = avfv;
            CadEditorViewModel cadEditorViewModel = avfx;
            try
            {
                if ((uint)state > 1u)
                {
                    scope.edit = edit;
                    scope.alsw = avfx;
                    scope.vm = cadEditorViewModel._windPanel;
                    // The token is the field name, "#", and the next _windHoldSerial value, for
                    // example "Turns#1" on the first use after the serial starts at 0.
                    stepToken = field + "#" + ++cadEditorViewModel._windHoldSerial;
                    scope.generation = cadEditorViewModel._windQueueGeneration;
                    previousStep = cadEditorViewModel._windStepQueue;
                    stepGate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    // Later steps await this gate's task, so steps for this panel run strictly one
                    // at a time.
                    cadEditorViewModel._windStepQueue = stepGate.Task;
                    scope.edit.HoldStep(stepToken);
                }
                try
                {
                    try
                    {
                        bool proceed = true;
                        bool rebuilt = false;
                        System.Runtime.CompilerServices.TaskAwaiter awaiter;
                        if (state == 0)
                        {
                            awaiter = pendingAwaiter;
                            pendingAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                            // Resetting to -1 before GetResult means any rethrown exception still
                            // triggers release in the finally block.
                            state = (avfv = -1);
                            awaiter.GetResult();
                            proceed = !cadEditorViewModel.ofc(ref scope);
                        }
                        else if (state == 1)
                        {
                            awaiter = pendingAwaiter;
                            pendingAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                            state = (avfv = -1);
                            awaiter.GetResult();
                            proceed = !cadEditorViewModel.ofc(ref scope);
                            rebuilt = true;
                        }
                        else if (previousStep != null && !previousStep.IsCompleted)
                        {
                            awaiter = previousStep.GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                state = (avfv = 0);
                                pendingAwaiter = awaiter;
                                // Returns after scheduling the resume. Because state is 0, the
                                // finally block makes no changes.
                                avfw.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                            awaiter.GetResult();
                            proceed = !cadEditorViewModel.ofc(ref scope);
                        }
                        if (proceed && !rebuilt)
                        {
                            // CableWinderValues gives the base values, and the queued entries'
                            // parameter sets are written over them.
                            Dictionary<string, TemplateParameterValue> values = cadEditorViewModel.CableWinderValues();
                            // Because the loop runs downward, index 0 is applied last and takes
                            // precedence for any key it shares with later entries.
                            for (int i = cadEditorViewModel._windQueuedSteps.Count - 1; i >= 0; i--)
                            {
                                foreach (KeyValuePair<string, TemplateParameterValue> parameter in cadEditorViewModel._windQueuedSteps[i].Item3)
                                {
                                    values[parameter.Key] = parameter.Value;
                                }
                            }
                            // The rebuild is awaited only when the static check asks for a prior
                            // commit on the merged values.
                            if (CadEditorViewModel.NeedsCableWinderPriorCommit(scope.edit, values))
                            {
                                awaiter = cadEditorViewModel.RebuildCableWinderAsync(values).GetAwaiter();
                                if (!awaiter.IsCompleted)
                                {
                                    state = (avfv = 1);
                                    pendingAwaiter = awaiter;
                                    avfw.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                    return;
                                }
                                awaiter.GetResult();
                                proceed = !cadEditorViewModel.ofc(ref scope);
                            }
                        }
                        // The stored draft is taken and applied only after the wait and any
                        // rebuild, and only when proceed is still true.
                        if (proceed && cadEditorViewModel._windDeferredDrafts.Remove(field, out var value))
                        {
                            scope.edit.ChangeDraft(field, value);
                            cadEditorViewModel._windDelay?.Cancel();
                            if (scope.vm != null)
                            {
                                scope.vm.IsBuilding = false;
                            }
                        }
                    }
                    catch (Exception ex) when (ex is InvalidOperationException || ex is System.IO.InvalidDataException || ex is ArgumentException || ex is NotSupportedException)
                    {
                        // Caught failures are shown on the panel only when ofc returns false. They
                        // never fault the returned Task.
                        if (!cadEditorViewModel.ofc(ref scope))
                        {
                            scope.vm?.SetFailureStatus(ex, false);
                        }
                    }
                }
                finally
                {
                    // Runs on completion and on escaping exceptions, but not on a suspending
                    // return.
                    if (state < 0)
                    {
                        // Completing the gate unblocks the next cable winder step, and then the
                        // hold is released.
                        stepGate.TrySetResult();
                        scope.edit.ReleaseStep(stepToken);
                        if (!cadEditorViewModel.ofc(ref scope))
                        {
                            cadEditorViewModel.UpdateCableWinderEligibility();
                            cadEditorViewModel.RefreshCableWinderPanel();
                            cadEditorViewModel.RefreshObjectTree();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // The exception path clears the fields and passes the exception to the builder.
                avfv = -2;
                scope = default(dai);
                stepToken = null;
                stepGate = null;
                avfw.SetException(exception);
                return;
            }
            // Normal completion clears the fields and completes the Task.
            avfv = -2;
            scope = default(dai);
            stepToken = null;
            stepGate = null;
            avfw.SetResult();
        }

        [global::System.Diagnostics.DebuggerHidden]
        void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
        {
            // The call is passed through to the builder.
            avfw.SetStateMachine(stateMachine);
        }
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct fxw : System.Runtime.CompilerServices.IAsyncStateMachine
    {
        public int avgc;

        public System.Runtime.CompilerServices.AsyncTaskMethodBuilder avgd;

        public TemplateEditSession<CadPartSetTemplateInstance> edit;

        public CadEditorViewModel avge;

        public string field;

        private ddb scope;

        private string stepToken;

        private TaskCompletionSource stepGate;

        private System.Runtime.CompilerServices.TaskAwaiter pendingAwaiter;

        /// <summary>
        /// The step follows the same sequence as fxt, using the cookie cutter fields and ogl, and
        /// it also shows the last valid state after applying the draft.
        /// </summary>
        void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
        {
            Task previousStep = null;
            int state = avgc;
            CadEditorViewModel cadEditorViewModel = avge;
            try
            {
                if ((uint)state > 1u)
                {
                    scope.edit = edit;
                    scope.alzd = avge;
                    scope.vm = cadEditorViewModel._ccsPanel;
                    // Each call gets a new serial, so two pending steps on the same field hold
                    // different tokens.
                    stepToken = field + "#" + ++cadEditorViewModel._ccsHoldSerial;
                    scope.generation = cadEditorViewModel._ccsQueueGeneration;
                    previousStep = cadEditorViewModel._ccsStepQueue;
                    // With RunContinuationsAsynchronously, completing this gate does not run the
                    // next step inline within this step's finally block.
                    stepGate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    cadEditorViewModel._ccsStepQueue = stepGate.Task;
                    scope.edit.HoldStep(stepToken);
                }
                try
                {
                    try
                    {
                        bool proceed = true;
                        bool rebuilt = false;
                        System.Runtime.CompilerServices.TaskAwaiter awaiter;
                        if (state == 0)
                        {
                            awaiter = pendingAwaiter;
                            pendingAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                            // Back to -1 before the awaiter's result is read, so cleanup still
                            // happens if it throws.
                            state = (avgc = -1);
                            awaiter.GetResult();
                            proceed = !cadEditorViewModel.ogl(ref scope);
                        }
                        else if (state == 1)
                        {
                            awaiter = pendingAwaiter;
                            pendingAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                            state = (avgc = -1);
                            awaiter.GetResult();
                            proceed = !cadEditorViewModel.ogl(ref scope);
                            rebuilt = true;
                        }
                        else if (previousStep != null && !previousStep.IsCompleted)
                        {
                            awaiter = previousStep.GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                state = (avgc = 0);
                                pendingAwaiter = awaiter;
                                avgd.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                            awaiter.GetResult();
                            proceed = !cadEditorViewModel.ogl(ref scope);
                        }
                        if (proceed && !rebuilt)
                        {
                            Dictionary<string, TemplateParameterValue> values = cadEditorViewModel.CookieCutterValues();
                            // Lower indexes win: for a key set by entries 0 and 2, the value from
                            // entry 0 is the one left in values.
                            for (int i = cadEditorViewModel._ccsQueuedSteps.Count - 1; i >= 0; i--)
                            {
                                foreach (KeyValuePair<string, TemplateParameterValue> parameter in cadEditorViewModel._ccsQueuedSteps[i].Item3)
                                {
                                    values[parameter.Key] = parameter.Value;
                                }
                            }
                            // The prior-commit check here is an instance call, given the session
                            // and the merged values.
                            if (cadEditorViewModel.NeedsCookieCutterPriorCommit(scope.edit, values))
                            {
                                // As with bushing, the rebuild receives the merged values and null
                                // as its second argument.
                                awaiter = cadEditorViewModel.RebuildCookieCutterAsync(values, null).GetAwaiter();
                                if (!awaiter.IsCompleted)
                                {
                                    state = (avgc = 1);
                                    pendingAwaiter = awaiter;
                                    avgd.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                    return;
                                }
                                awaiter.GetResult();
                                proceed = !cadEditorViewModel.ogl(ref scope);
                            }
                        }
                        // A draft deferred for this field is consumed here, and only when proceed
                        // is still true.
                        if (proceed && cadEditorViewModel._ccsDeferredDrafts.Remove(field, out var value))
                        {
                            scope.edit.ChangeDraft(field, value);
                            cadEditorViewModel._ccsDelay?.Cancel();
                            if (scope.vm != null)
                            {
                                scope.vm.IsBuilding = false;
                            }
                            // Called last in this block, after the delay is cancelled and
                            // IsBuilding is cleared.
                            cadEditorViewModel.ShowCookieCutterLastValidForRawInput(scope.edit);
                        }
                    }
                    catch (Exception ex) when (ex is InvalidOperationException || ex is System.IO.InvalidDataException || ex is ArgumentException || ex is NotSupportedException)
                    {
                        // The exception is not rethrown. The panel gets a failure status only when
                        // ogl returns false.
                        if (!cadEditorViewModel.ogl(ref scope))
                        {
                            scope.vm?.SetFailureStatus(ex, false);
                        }
                    }
                }
                finally
                {
                    if (state < 0)
                    {
                        // The next cookie cutter step is released first, then this step's hold.
                        stepGate.TrySetResult();
                        scope.edit.ReleaseStep(stepToken);
                        if (!cadEditorViewModel.ogl(ref scope))
                        {
                            cadEditorViewModel.UpdateCookieCutterEligibility();
                            cadEditorViewModel.RefreshCookieCutterPanel();
                            cadEditorViewModel.RefreshObjectTree();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // The exception path clears the fields and faults the builder's Task.
                avgc = -2;
                scope = default(ddb);
                stepToken = null;
                stepGate = null;
                avgd.SetException(exception);
                return;
            }
            // Normal completion clears the fields and completes the Task.
            avgc = -2;
            scope = default(ddb);
            stepToken = null;
            stepGate = null;
            avgd.SetResult();
        }

        [global::System.Diagnostics.DebuggerHidden]
        void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
        {
            // The call is passed through to the builder.
            avgd.SetStateMachine(stateMachine);
        }
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct fxx : System.Runtime.CompilerServices.IAsyncStateMachine
    {
        public int avgj;

        public System.Runtime.CompilerServices.AsyncTaskMethodBuilder avgk;

        public TemplateEditSession<CadPartSetTemplateInstance> edit;

        public CadEditorViewModel avgl;

        public string field;

        private dpz scope;

        private string stepToken;

        private TaskCompletionSource stepGate;

        private System.Runtime.CompilerServices.TaskAwaiter pendingAwaiter;

        /// <summary>
        /// The step follows the same sequence as fxt, using the device stand fields and olo. Its
        /// merge reads each queued entry as a single key and value rather than a set of pairs.
        /// </summary>
        void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
        {
            Task previousStep = null;
            int state = avgj;
            CadEditorViewModel cadEditorViewModel = avgl;
            try
            {
                if ((uint)state > 1u)
                {
                    scope.edit = edit;
                    scope.angp = avgl;
                    scope.vm = cadEditorViewModel._standPanel;
                    // With field "Height" and _standHoldSerial at 7, the token is "Height#8".
                    stepToken = field + "#" + ++cadEditorViewModel._standHoldSerial;
                    scope.generation = cadEditorViewModel._standQueueGeneration;
                    previousStep = cadEditorViewModel._standStepQueue;
                    stepGate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    // The new gate becomes the queue tail before the hold is taken, so any later
                    // step waits for this one.
                    cadEditorViewModel._standStepQueue = stepGate.Task;
                    scope.edit.HoldStep(stepToken);
                }
                try
                {
                    try
                    {
                        bool proceed = true;
                        bool rebuilt = false;
                        System.Runtime.CompilerServices.TaskAwaiter awaiter;
                        if (state == 0)
                        {
                            awaiter = pendingAwaiter;
                            pendingAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                            state = (avgj = -1);
                            awaiter.GetResult();
                            proceed = !cadEditorViewModel.olo(ref scope);
                        }
                        else if (state == 1)
                        {
                            awaiter = pendingAwaiter;
                            pendingAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                            state = (avgj = -1);
                            awaiter.GetResult();
                            proceed = !cadEditorViewModel.olo(ref scope);
                            rebuilt = true;
                        }
                        else if (previousStep != null && !previousStep.IsCompleted)
                        {
                            awaiter = previousStep.GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                // Records 0 and returns. The next MoveNext takes the state 0
                                // branch and resets to -1.
                                state = (avgj = 0);
                                pendingAwaiter = awaiter;
                                avgk.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                            awaiter.GetResult();
                            proceed = !cadEditorViewModel.olo(ref scope);
                        }
                        if (proceed && !rebuilt)
                        {
                            // DeviceStandValues supplies the base dictionary for the merge.
                            Dictionary<string, TemplateParameterValue> values = cadEditorViewModel.DeviceStandValues();
                            // The loop runs from last to first, so for a repeated key the
                            // lowest-index entry is written last and wins.
                            for (int i = cadEditorViewModel._standQueuedSteps.Count - 1; i >= 0; i--)
                            {
                                // Each queued entry contributes one pair: Item2 is the key and
                                // Item3 is the value.
                                values[cadEditorViewModel._standQueuedSteps[i].Item2] = cadEditorViewModel._standQueuedSteps[i].Item3;
                            }
                            // The rebuild is awaited only if the static check reports that a prior
                            // commit is needed.
                            if (CadEditorViewModel.NeedsDeviceStandPriorCommit(scope.edit, values))
                            {
                                awaiter = cadEditorViewModel.RebuildDeviceStandAsync(values).GetAwaiter();
                                if (!awaiter.IsCompleted)
                                {
                                    state = (avgj = 1);
                                    pendingAwaiter = awaiter;
                                    avgk.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                    return;
                                }
                                awaiter.GetResult();
                                proceed = !cadEditorViewModel.olo(ref scope);
                            }
                        }
                        // The deferred draft for this field is removed and applied only when
                        // proceed holds, and no last-valid display follows.
                        if (proceed && cadEditorViewModel._standDeferredDrafts.Remove(field, out var value))
                        {
                            scope.edit.ChangeDraft(field, value);
                            cadEditorViewModel._standDelay?.Cancel();
                            if (scope.vm != null)
                            {
                                scope.vm.IsBuilding = false;
                            }
                        }
                    }
                    catch (Exception ex) when (ex is InvalidOperationException || ex is System.IO.InvalidDataException || ex is ArgumentException || ex is NotSupportedException)
                    {
                        if (!cadEditorViewModel.olo(ref scope))
                        {
                            // The failure is shown only when olo returns false, and the exception
                            // is swallowed in every case.
                            scope.vm?.SetFailureStatus(ex, false);
                        }
                    }
                }
                finally
                {
                    if (state < 0)
                    {
                        // The next device stand step is released before the hold is dropped and
                        // before the panels refresh.
                        stepGate.TrySetResult();
                        scope.edit.ReleaseStep(stepToken);
                        if (!cadEditorViewModel.olo(ref scope))
                        {
                            cadEditorViewModel.UpdateDeviceStandEligibility();
                            cadEditorViewModel.RefreshDeviceStandPanel();
                            cadEditorViewModel.RefreshObjectTree();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // The exception path resets the fields and faults the builder's Task.
                avgj = -2;
                scope = default(dpz);
                stepToken = null;
                stepGate = null;
                avgk.SetException(exception);
                return;
            }
            // Normal completion resets the fields and completes the Task.
            avgj = -2;
            scope = default(dpz);
            stepToken = null;
            stepGate = null;
            avgk.SetResult();
        }

        [global::System.Diagnostics.DebuggerHidden]
        void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
        {
            // The call is passed through to the builder.
            avgk.SetStateMachine(stateMachine);
        }
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private partial struct fxy : System.Runtime.CompilerServices.IAsyncStateMachine
    {
        /// <summary>
        /// fxy declares the same kinds of fields, in the same order, as the structs above: an int,
        /// a Task builder, the edit session, the view model, the field name, a scope value, a
        /// string, a TaskCompletionSource and a TaskAwaiter.
        /// </summary>
        public int avgq;

        /// <summary>
        /// AsyncTaskMethodBuilder creates and completes the Task of a Task-returning async method.
        /// </summary>
        public System.Runtime.CompilerServices.AsyncTaskMethodBuilder avgr;

        public TemplateEditSession<CadPartSetTemplateInstance> edit;

        public CadEditorViewModel avgs;

        public string field;

        /// <summary>
        /// avgt has type duk, in the position each struct above uses for the scope passed to its
        /// check method.
        /// </summary>
        private duk avgt;

        private string avgu;

        /// <summary>
        /// avgv is a TaskCompletionSource, the type the other structs use for their step gate.
        /// </summary>
        private TaskCompletionSource avgv;

        /// <summary>
        /// The TaskAwaiter sits in the same position as pendingAwaiter in fxu through fxx.
        /// </summary>
        private System.Runtime.CompilerServices.TaskAwaiter avgw;
    }
}
