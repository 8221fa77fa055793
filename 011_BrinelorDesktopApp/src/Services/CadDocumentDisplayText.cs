/*
 * Builds the localized default names a CAD document uses for starter objects, items, copies and
 * fit-coupon pieces, reading the current language on each call.
 */
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.Services;

internal static class CadDocumentDisplayText
{
    /// <summary>
    /// The five constructor arguments are positional, so their order must match CadDocumentNames.
    /// Coupon labels are keyed by the untranslated piece id under ordinal comparison, and each
    /// value is looked up with that id appended, so "hook" reads "Template.Coupon.Piece.hook".
    /// </summary>
    internal static CadDocumentNames Resolve(IDesktopLocalizationService texts)
        => new(
            texts["Cad.Display.Starter.Project"],
            texts["Cad.Display.Starter.Plate"],
            texts["Cad.Display.Starter.Text"],
            texts["Cad.Display.Starter.Hole"],
            texts["Cad.Display.MigrationSuffix"])
        {
            ItemPrefix = texts["Design.Item.DefaultPrefix"],
            CopySuffix = texts["Design.Item.CopySuffix"],
            Nameplate = texts["Design.Item.NameplateName"],
            IndependentGeometrySuffix = texts["Design.Item.IndependentGeometrySuffix"],
            FitCouponNameFormat = texts["Template.Coupon.DefaultName"],
            FitCouponLabels = new[] { "tongue", "slot", "rail", "insert-strip", "hook" }
                .ToDictionary(
                    piece => piece,
                    piece => texts["Template.Coupon.Piece." + piece],
                    StringComparer.Ordinal)
        };
}
