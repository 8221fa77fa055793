/*
 * Caches the committed parameters of a bearing-housing edit session, read on the first request;
 * later calls reuse them until the session object changes or ForgetBearingHousingRecordSession
 * clears the cache.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private (TemplateEditSession<CadPartSetTemplateInstance>, IReadOnlyDictionary<string, TemplateParameterValue>?)? _brhRecordBase;

    private IReadOnlyDictionary<string, TemplateParameterValue>? BearingHousingRecordBase()
    {
        var e = _brhEdit;
        if (e is null) return null;
        // The cache is keyed by reference, so a different session object always rereads, even an
        // equal one.
        if (_brhRecordBase is var (source, held) && ReferenceEquals(source, e)) return held;
        var baseValues = e.IsApplied ? e.Committed?.Parameters : null;
        _brhRecordBase = (e, baseValues);
        return baseValues;
    }

    private void ForgetBearingHousingRecordSession() => _brhRecordBase = null;
}
