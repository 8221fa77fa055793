/*
 * A Try-pattern contract that reports whether a HeightField exists for a template image value.
 */
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Relief;

namespace TorviNia.Geometry.Templates;

public interface ITemplateImageSource {
  bool TryGetImage(TemplateImageValue value, out HeightField field);
}
