using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.StorageLabel;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// One fit coupon of the chosen piece for a storage-label set (the card's "coupon" action): the
    /// GenerateStorageLabelCouponsAsync form (CadEditorViewModel.StorageLabelCouponPanel.cs) kept to that piece. Returns the new item ids.
    /// </summary>
    private async Task<IReadOnlyList<Guid>> CreateStorageLabelCouponAsync(CadPartSetTemplateInstance source, string piece)
    {
        var coupons = await Task.Run(() => StorageLabelCouponGenerator.Generate(source.Parameters, DeskPlateKernel, default));
        var fingerprint = StorageLabelParameterResolver.FitFingerprint(source.Parameters)
            ?? throw new InvalidOperationException(CadTexts["StorageLabel.Card.CouponUnavailableShort"]);
        (string, string, CadMeshData, string, IReadOnlyDictionary<string, double>)[] pieces = coupons
            .Where(coupon => coupon.Piece == piece)
            .Select(coupon => (coupon.Piece, CouponPieceName(coupon.Piece), coupon.Mesh, coupon.PrintDirection, coupon.FitValues))
            .ToArray();
        return await _session.CreateFitCouponBatchAsync(source, fingerprint, pieces, default);
    }
}
