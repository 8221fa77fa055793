namespace TorviNia.Geometry.Templates.FlowerFrog;

/// <summary>
/// Φυσική διατομή πρίσματος σε ένα επίπεδο.
/// Καθαρά μαθηματικών τύπων — χωρίς εξάρτηση από Rhino.
/// </summary>
public sealed record FlowerFrogShape(
    char Kind,    // 'c' κύκλος | 'e' πλήρης έλλειψη
    double Cx, double Cy,
    double R,           // κύκλος: ακτίνα. έλλειψη: μικρός ημιάξονας
    double Hx, double Hy,
    double A)           // έλλειψη: μεγάλος ημιάξονας
{
    /// <summary>
    /// Only 'c' counts as a circle; any other Kind, including 'e', falls through to false and is
    /// treated as the ellipse case.
    /// </summary>
    public bool IsCircle => Kind == 'c';
}
