using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.Stencil;
using Brinelor.Desktop.App;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{

    /// <summary>Poslední nalezený návrh áček spolu se vstupem, ze kterého vznikl.</summary>
    private (string Cavity, StencilBridgeSuggestion Suggestion)? _stcSuggestion;

    /// <summary>Monotónní pořadí požadavků rozstřílení: pomalý běh se nemůže omyl opřít o nový stav modulu.</summary>
    private long _stcSuggestSerial;

    /// <summary>Jeden krok ručního stencilu: panel, poznámka a jedno uložení.</summary>
    private void WriteStencilBridges(IEnumerable<StencilBridge> bridges, int? counter, Func<string> note)
    {
        var panel = _stcPanel;
        if (panel is null)
        {
            return;
        }

        // The values before the change are captured first, so the step can be compared against
        // them after writing.
        var before = StencilValues();
        var values = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["br.items"] = new TemplateTextValue(StencilParameterResolver.FormatBridges(bridges)),
        };
        // The counter is written only when given; a null counter leaves the stored value
        // untouched.
        if (counter is { } n)
        {
            values["br.n"] = new TemplateIntegerValue(n);
        }
        SetStencilValues(values);
        panel.RefreshResolution();
        _stcNote = note;
        StencilStepChanged("bridge", before);
    }

    /// <summary>Spustí hledání návrhu áček pro aktuální stav šablony.</summary>
    internal async Task SuggestStencilBridgesAsync()
    {
        var edit = _stcEdit;
        if (edit is null) return;
        var vm = _stcPanel;
        // Nothing is requested while the draft has errors.
        if (vm is null || edit.DraftErrors.Count > 0) return;
        var values = StencilValues();
        // The canonical input is stored with the result, so a suggestion stays tied to the
        // parameter state it was computed from.
        var input = StencilParameterResolver.Canonical(values, null);
        // The serial increments before any await, so each request carries a number higher than
        // every earlier one; a finished run checks it before keeping its answer.
        var serial = ++_stcSuggestSerial;
        var task = Suggest();
        _stcSuggestTask = task;
        await task;

        async Task Suggest()
        {
            try
            {
                // The bridge suggester works on the evaluated spec of the current input, off the
                // UI thread.
                var inputs = StencilInputsSync(values);
                var device = StencilCurrentDevice();
                var suggestion = await Task.Run(() => StencilBridgeSuggest.Suggest(
                    StencilEvaluator.EvaluateCached(inputs, device).Spec, inputs.Text));
                // A slower run never overwrites the answer to a newer request.
                if (serial != _stcSuggestSerial) return;
                _stcSuggestion = (input, suggestion);
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.IO.InvalidDataException or ArgumentException)
            {
                _stcSuggestion = null;
            }
            RefreshStencilPanel();
        }
    }

    /// <summary>Připojí navržená áčka k existujícím a zapíše šablonu.</summary>
    internal void AdoptStencilSuggestion()
    {
        var suggestion = StencilSuggestion;
        if (suggestion is not { Items.Count: > 0 } || _stcPanel is null)
        {
            return;
        }
        var before = StencilValues();
        var count = suggestion.Items.Count;
        // The suggestion is cleared before writing, so the adopted items cannot be offered or
        // adopted a second time.
        _stcSuggestion = null;
        var all = new List<StencilBridge>();
        // Existing bridges come first and suggested ones are appended after them; a missing list
        // counts as empty.
        all.AddRange(StencilParameterResolver.Bridges(before) ?? []);
        all.AddRange(suggestion.Items.Select(i => i.Bridge));
        // The count is captured before the suggestion is cleared, so the note reports how many
        // items were adopted.
        WriteStencilBridges(all, suggestion.Counter, () => CadTexts.Format("Design.Stencil.Host.SuggestAdopted", count));
    }

    /// <summary>Odstraní ze seznamu jedno áčko a zapíše šablonu. Neexistující id je klidným přeskokem.</summary>
    internal void DeleteStencilBridge(string id)
    {
        var old = StencilParameterResolver.Bridges(StencilValues());
        if (old is null || old.All(b => b.Id != id))
        {
            return;
        }
        // A deleted bridge must not stay selected.
        if (_stcSelectedBridge == id)
        {
            _stcSelectedBridge = null;
        }
        WriteStencilBridges(old.Where(b => b.Id != id), null, () => CadTexts.Format("Design.Stencil.Host.BridgeDeleted", id));
    }

    /// <summary>Otočí ze seznamu jedno áčko o 90° a zapíše jeho úhel do šablony.</summary>
    internal void RotateStencilBridge(string id)
    {
        if (StencilParameterResolver.Bridges(StencilValues()) is not { } all
            || all.FirstOrDefault(b => b.Id == id) is not { } bridge)
        {
            return;
        }
        // Normalises into (-180, 180]: for example 150 + 90 = 240 becomes -120, and 90 + 90 = 180
        // stays 180.
        var angle = bridge.Angle + 90;
        while (angle > 180)
        {
            angle -= 360;
        }
        // Only the angle element changes here, unlike delete and adopt, which rewrite the whole
        // bridge list.
        SetStencilElement(StencilTemplateDefinition.BridgeKey(id, "ang"), angle);
    }

    /// <summary>Otevře 2D okno v režimu áček, vybere zadané áčko a začne jeho nové ukotvení.</summary>
    internal void ReanchorStencilBridge(string id)
    {
        _stcSelectedBridge = id;
        OpenStencil2D("bridge");
        // Re-anchoring starts only if the 2D session opened in bridge mode and actually contains
        // the bridge.
        if (Stencil2DActive() is not { Mode: "bridge" } session || session.Bridges.All(b => b.Id != id))
        {
            return;
        }
        session.Sel = id;
        session.Node = null;
        RefreshStencil2D();
        Stencil2DBeginReanchor();
    }

    /// <summary>Zobrazený název zdroje áčka; neznámé zdroje se zobrazují jako uživatelské.</summary>
    private string StencilBridgeSourceName(string source) => CadTexts[source is "preset" or "suggest" ? $"Design.Stencil.Bridge.Source.{source}" : "Design.Stencil.Bridge.Source.user"];
}
