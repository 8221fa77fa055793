namespace TorviNia.Core.Templates;

/// <summary>
/// The reference shaft of a split collar chain: whether it is on and part of the product, whether
/// those two flags were recorded at all, its diameter, length and start height (Z0), and its source
/// ("unrec" when not recorded).
/// </summary>
public sealed record SplitCollarShaftChain(
    bool On,
    bool InProduct,
    bool OnKnown,
    bool InProductKnown,
    double Ds,
    double Length,
    double Z0,
    string Source)
{
    /// <summary>Half the shaft diameter.</summary>
    public double Radius => Ds / 2;

    /// <summary>The far end of the shaft along the axis.</summary>
    public double Z1 => Z0 + Length;
}
