/*
 * Records the transforms of a set of selected objects, together with the document instance and
 * numeric selection key current at that moment, so a numeric transform edit can later be rolled
 * back as one SetTransforms direct edit. The restore point only acts while the document reference
 * and selection stay unchanged. After a successful restore it pins itself to the resulting
 * document, so it stays usable. The nested records hold drag buffers, preprocessed 2D path data
 * and cached ring evaluations with their texts.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.NapkinRing;
using TorviNia.Geometry.Templates.SplitCollar;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// 2D餐巾环控制柄拖拽缓冲
    /// </summary>
    private sealed record NapkinRing2DDrag(
        string Target,
        int Path,
        int Node,
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Paths,
        CookieCutterInnerTransform Transform);

    /// <summary>
    /// 2D几何体渲染所需的预处理路径数据
    /// </summary>
    private sealed record NapkinRing2DGeo(
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Body,
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> RingEdge,
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Allowed,
        CookieCutterInnerTransform Transform,
        string Key);

    /// <summary>
    /// 缓存的餐巾环分析及其文本
    /// </summary>
    private sealed record NapkinRingBatchRowEvaluation(
        NapkinRingEvaluation Evaluation,
        NapkinRingTextBundle Text);

    /// <summary>
    /// 数值变换编辑的还原点，仅在文档与选择未变时可还原。
    /// </summary>
    private sealed class NumericTransformRestorePoint : INumericRestorePoint
    {
        private readonly CadEditorViewModel _owner;
        private readonly Guid[] _ids;
        private readonly CadTransform[] _transforms;
        private readonly string _selection;
        /// <summary>
        /// Not readonly because the document this point is tied to moves forward after each
        /// successful commit made through it.
        /// </summary>
        private CadDocument _expected;

        internal NumericTransformRestorePoint(CadEditorViewModel owner, Guid[] ids)
        {
            _owner = owner;
            _ids = ids;
            _expected = owner._session.Document;
            _selection = owner.NumericSelectionKey;
            // Transforms are read in _ids order, so index i of both arrays refers to the same
            // object.
            _transforms = ids.Select(id => _expected.GetRequiredObject(id).Transform).ToArray();
        }

        /// <summary>
        /// Uses reference equality, not content equality, so any new document instance makes the
        /// point stale, even an identical one.
        /// </summary>
        public bool IsCurrent =>
            ReferenceEquals(_expected, _owner._session.Document)
            && _selection == _owner.NumericSelectionKey
            && _owner._session.CanApplyDirectEdit(CadOperationKind.SetTransforms);

        /// <summary>
        /// Keeps the document produced by this point's own commit from counting as an outside
        /// change.
        /// </summary>
        public void AcceptOwnCommit()
        {
            _expected = _owner._session.Document;
        }

        public async Task<NumericRestoreResult> RestoreAsync(CancellationToken cancellationToken)
        {
            // This early return happens before the try block, so IsBusy is left untouched when the
            // context has changed or another operation is running.
            if (!IsCurrent || _owner.IsBusy)
            {
                return new NumericRestoreResult(false, _owner.CadTexts["Cad.Numeric.RestoreContextChanged"]);
            }

            _owner.RestoreNumericTransformPreview();
            try
            {
                await _owner.ApplyDirectEditAndRefreshAsync(
                    [
                        new CadOperation
                        {
                            Id = "numeric-restore",
                            Kind = CadOperationKind.SetTransforms,
                            Transforms = _transforms
                        }
                    ],
                    _ids,
                    false,
                    cancellationToken,
                    null);
                AcceptOwnCommit();
                return new NumericRestoreResult(true, null);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than turned into a failed result.
                throw;
            }
            catch (Exception ex) when (IsDirectEditDisplayFailure(ex))
            {
                // Only exceptions accepted by IsDirectEditDisplayFailure become a failed result
                // carrying the message; any other exception propagates after the finally block.
                return new NumericRestoreResult(false, ex.Message);
            }
            finally
            {
                // Runs after success, failure and cancellation alike, so every path that entered
                // the try clears the busy flag and refreshes the state properties.
                _owner.IsBusy = false;
                _owner.NotifyStateProperties();
            }
        }
    }
}
