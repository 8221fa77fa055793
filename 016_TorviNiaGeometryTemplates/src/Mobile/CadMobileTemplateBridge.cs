/*
 * Defines three contracts in the mobile namespace: a template adapter, a text shaper and a pattern
 * source. The adapter exposes identity, definition, presets, parameter resolution, member roles
 * and labels, and presentation. Its Build method takes a request and a cancellation token and
 * returns an outcome wrapping a CadTemplateResult. The shaper lists fonts and turns a font key, a
 * text and a rune limit into an outline. The pattern source checks, loads and names patterns by
 * id.
 */
using System.Collections.Immutable;
using System.Text.Json;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Mobile;

public interface ICadMobileTemplateAdapter {
  string Code { get; }
  string TemplateId { get; }
  string DisplayName { get; }
  ParametricTemplateDefinition Definition { get; }
  IReadOnlyList<string> PresetIds { get; }
  string PresetName(string presetId);
  Dictionary<string, TemplateParameterValue> CreatePreset(string presetId);
  IReadOnlyList<string> CommonParameterIds { get; }
  TemplateParameterResolution Resolve(IReadOnlyDictionary<string, TemplateParameterValue> values);
  IReadOnlyList<string> MemberRoles(IReadOnlyDictionary<string, TemplateParameterValue> values);
  string MemberName(string role);
  string ChoiceLabel(string parameterId, string value);
  CadMobileTemplatePresentation Presentation { get; }
  CadTemplateBuildOutcome<CadTemplateResult> Build(CadTemplateBuildRequest request, CancellationToken token = default);
}

public interface ICadTemplateTextShaper {
  IReadOnlyList<CadTemplateFontOption> Fonts { get; }
  TemplateTextOutline Shape(string fontKey, string text, int maxRunes, CancellationToken token = default);
}

public interface ICadTemplatePatternSource {
  bool IsAvailable(string id);
  TemplateVectorRegion Load(string id);
  string DisplayName(string id);
}
