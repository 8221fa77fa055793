namespace TorviNia.Core.Templates;

/// <summary>
/// Parameterización de la cabeza del marcapáginas.
/// </summary>
/// <param name="Shape">"slot" (ojal recto con remate redondo) o "bolita" (círculo).</param>
/// <param name="RodW">Diámetro del círculo/bolita de la varilla (mm). El slot lo hace coincidir con su hueco.</param>
/// <param name="Rt">Holgura <b>añadida en cada lado</b> de la varilla (mm).</param>
/// <param name="W">Ancho total del cartel del slot (mm).</param>
/// <param name="H">Altura total del cartel del slot (mm).</param>
/// <param name="Th">Grosor del PLA (mm).</param>
/// <param name="Lam">Laminación XY (mm).</param>
/// <param name="Ov">Solape XY de los contornos (mm).</param>
/// <param name="Rc">Radio de las esquinas del cartel; null = W/10.</param>
/// <param name="Nt">Pared alrededor del ojal; null = Th.</param>
public sealed record BookmarkHeadSpec(
    string Shape,
    double RodW,
    double Rt,
    double W,
    double H,
    double Th,
    double Lam,
    double Ov,
    double? Rc,
    double? Nt);

/// <summary>
/// Parameterización de la hendidura MMU y el estuche de color.
/// </summary>
/// <param name="T">Profundidad de la hendidura (mm).</param>
/// <param name="G">Reducción por lado del IMPRONTA respecto del cartel (mm).</param>
/// <param name="Ls">Altura de la franja MMU desde la base del impronta (mm).</param>
/// <param name="Gr">Holgura radial de la hendidura (mm).</param>
/// <param name="Rc">Radio de las esquinas del IMPRONTA (mm).</param>
/// <param name="Tr">Grosor del PLA de relleno del color (mm).</param>
/// <param name="AMin">Altura mínima del estuche (mm).</param>
/// <param name="TMin">Grosor mínimo de las paredes del estuche (mm).</param>
public sealed record BookmarkSlotSpec(
    double T,
    double G,
    double Ls,
    double Gr,
    double Rc,
    double Tr,
    double AMin,
    double TMin);

/// <summary>
/// Relieve superficial opcional sobre el obverso.
/// </summary>
/// <param name="Polarity">"positive" (eleva el color) o "negative" (deja hueco).</param>
/// <param name="Neg">True si el obverso ya viene en negativo.</param>
/// <param name="Height">Altura positiva medida desde la cara base (mm); null = Th×6.</param>
/// <param name="Depth">Profundidad negativa medida desde la cara superior (mm); null = min(Th×6, h(AMin)-Th).</param>
/// <param name="MinResidual">PLA residual mínimo bajo una cavidad negativa (mm); null = 0,35.</param>
public sealed record BookmarkReliefSpec(
    string Polarity,
    bool Neg,
    double? Height,
    double? Depth,
    double? MinResidual);

/// <summary>
/// Reborde perimetral opcional.
/// </summary>
/// <param name="Enabled">Si el generador lo tendrá en cuenta.</param>
/// <param name="On">Si está encendido.</param>
/// <param name="Width">Ancho radial; null usa el valor comercial.</param>
/// <param name="Inset">Distancia al perfil exterior; null usa el valor comercial.</param>
public sealed record BookmarkBorderSpec(
    bool Enabled,
    bool On,
    double? Width,
    double? Inset);
