/*
 * Supplies a fixed catalogue of ready-made StandardMaterial values, one per named color, each
 * exposed as a static read-only property. Every getter calls the StandardMaterial constructor with
 * three arguments: a Color3 built from three float components, a second float, and a name string
 * made of the property name followed by "Material". Nothing is stored between reads and no call
 * order matters, because each read rebuilds its value from the literals in that getter. Color3
 * comes from the Common namespace imported here.
 */
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Materials;

/// <summary>
/// The class is static, so it cannot be instantiated or inherited and only groups the properties.
/// Callers write StandardMaterials.Red rather than holding an instance. It declares no field, so
/// nothing here is cached between reads.
/// </summary>
public static class StandardMaterials
{
    /// <summary>
    /// Each getter runs its constructor again on every read, so two reads of AliceBlue give two
    /// separate results, and changes made to one returned material do not reach the next read. Code
    /// that reads a property many times, for example inside a loop, can keep the result in a local
    /// instead. Every component in this file is a whole number over 255; here 0.9411765 times 255
    /// gives 240 and 0.972549 times 255 gives 248.
    /// </summary>
    public static StandardMaterial AliceBlue    { get { return new StandardMaterial(new Color3(0.9411765f, 0.972549f, 1f), 1f, "AliceBlueMaterial"); } }
    public static StandardMaterial AntiqueWhite { get { return new StandardMaterial(new Color3(0.98039216f, 0.92156863f, 0.84313726f), 1f, "AntiqueWhiteMaterial"); } }
    /// <summary>
    /// Aqua passes the same components (0, 1, 1) and the same second argument as Cyan further down.
    /// Only the name string differs, so the two materials can be told apart by name but not by
    /// color.
    /// </summary>
    public static StandardMaterial Aqua         { get { return new StandardMaterial(new Color3(0f, 1f, 1f), 1f, "AquaMaterial"); } }
    public static StandardMaterial Aquamarine   { get { return new StandardMaterial(new Color3(0.49803922f, 1f, 0.83137256f), 1f, "AquamarineMaterial"); } }
    public static StandardMaterial Azure        { get { return new StandardMaterial(new Color3(0.9411765f, 1f, 1f), 1f, "AzureMaterial"); } }
    public static StandardMaterial Beige        { get { return new StandardMaterial(new Color3(0.9607843f, 0.9607843f, 0.8627451f), 1f, "BeigeMaterial"); } }
    public static StandardMaterial Bisque       { get { return new StandardMaterial(new Color3(1f, 0.89411765f, 0.76862746f), 1f, "BisqueMaterial"); } }
    /// <summary>
    /// Black passes zero for all three components, the lowest value any component takes in this
    /// file. It still passes 1 as the second argument, unlike Transparent.
    /// </summary>
    public static StandardMaterial Black        { get { return new StandardMaterial(new Color3(0f, 0f, 0f), 1f, "BlackMaterial"); } }
    public static StandardMaterial BlanchedAlmond { get { return new StandardMaterial(new Color3(1f, 0.92156863f, 0.8039216f), 1f, "BlanchedAlmondMaterial"); } }
    /// <summary>
    /// Blue sets only the third component, to its top value of 1. Red and Lime set only the first
    /// and the second component. Together these three entries show which Color3 slot each literal
    /// lands in.
    /// </summary>
    public static StandardMaterial Blue         { get { return new StandardMaterial(new Color3(0f, 0f, 1f), 1f, "BlueMaterial"); } }
    public static StandardMaterial BlueViolet   { get { return new StandardMaterial(new Color3(0.5411765f, 0.16862746f, 0.8862745f), 1f, "BlueVioletMaterial"); } }
    public static StandardMaterial Brown        { get { return new StandardMaterial(new Color3(0.64705884f, 0.16470589f, 0.16470589f), 1f, "BrownMaterial"); } }
    public static StandardMaterial BurlyWood    { get { return new StandardMaterial(new Color3(0.87058824f, 0.72156864f, 0.5294118f), 1f, "BurlyWoodMaterial"); } }
    public static StandardMaterial CadetBlue    { get { return new StandardMaterial(new Color3(0.37254903f, 0.61960787f, 0.627451f), 1f, "CadetBlueMaterial"); } }
    /// <summary>
    /// Chartreuse's first component 0.49803922 is 127 over 255. That is one step below the
    /// 0.5019608, or 128 over 255, used by Gray and Green, so the two similar-looking literals are
    /// not interchangeable.
    /// </summary>
    public static StandardMaterial Chartreuse   { get { return new StandardMaterial(new Color3(0.49803922f, 1f, 0f), 1f, "ChartreuseMaterial"); } }
    public static StandardMaterial Chocolate    { get { return new StandardMaterial(new Color3(0.8235294f, 0.4117647f, 0.11764706f), 1f, "ChocolateMaterial"); } }
    public static StandardMaterial Coral        { get { return new StandardMaterial(new Color3(1f, 0.49803922f, 0.3137255f), 1f, "CoralMaterial"); } }
    public static StandardMaterial CornflowerBlue { get { return new StandardMaterial(new Color3(0.39215687f, 0.58431375f, 0.92941177f), 1f, "CornflowerBlueMaterial"); } }
    public static StandardMaterial Cornsilk     { get { return new StandardMaterial(new Color3(1f, 0.972549f, 0.8627451f), 1f, "CornsilkMaterial"); } }
    /// <summary>
    /// Crimson's second component 0.078431375 is 20 over 255. Small literals like this carry all
    /// their float digits, and trimming them would move the value off the 1/255 steps the other
    /// entries follow.
    /// </summary>
    public static StandardMaterial Crimson      { get { return new StandardMaterial(new Color3(0.8627451f, 0.078431375f, 0.23529412f), 1f, "CrimsonMaterial"); } }
    public static StandardMaterial Cyan         { get { return new StandardMaterial(new Color3(0f, 1f, 1f), 1f, "CyanMaterial"); } }
    /// <summary>
    /// The dark primaries do not all share one level. DarkBlue, DarkCyan, DarkMagenta and DarkRed
    /// use 0.54509807, which is 139 over 255. DarkGreen uses 0.39215687, which is 100 over 255.
    /// </summary>
    public static StandardMaterial DarkBlue     { get { return new StandardMaterial(new Color3(0f, 0f, 0.54509807f), 1f, "DarkBlueMaterial"); } }
    public static StandardMaterial DarkCyan     { get { return new StandardMaterial(new Color3(0f, 0.54509807f, 0.54509807f), 1f, "DarkCyanMaterial"); } }
    public static StandardMaterial DarkGoldenrod { get { return new StandardMaterial(new Color3(0.72156864f, 0.5254902f, 0.043137256f), 1f, "DarkGoldenrodMaterial"); } }
    /// <summary>
    /// DarkGray repeats 0.6627451, or 169 over 255, in all three slots, which is above Gray's
    /// 0.5019608. The names therefore do not sort the grays by the size of their components, and
    /// code choosing a gray by name should compare the literals.
    /// </summary>
    public static StandardMaterial DarkGray     { get { return new StandardMaterial(new Color3(0.6627451f, 0.6627451f, 0.6627451f), 1f, "DarkGrayMaterial"); } }
    public static StandardMaterial DarkGreen    { get { return new StandardMaterial(new Color3(0f, 0.39215687f, 0f), 1f, "DarkGreenMaterial"); } }
    public static StandardMaterial DarkKhaki    { get { return new StandardMaterial(new Color3(0.7411765f, 0.7176471f, 0.41960785f), 1f, "DarkKhakiMaterial"); } }
    public static StandardMaterial DarkMagenta  { get { return new StandardMaterial(new Color3(0.54509807f, 0f, 0.54509807f), 1f, "DarkMagentaMaterial"); } }
    /// <summary>
    /// DarkOliveGreen's first component 0.33333334 is 85 over 255 and the float nearest one third.
    /// Its other two components are 107 and 47 over 255.
    /// </summary>
    public static StandardMaterial DarkOliveGreen { get { return new StandardMaterial(new Color3(0.33333334f, 0.41960785f, 0.18431373f), 1f, "DarkOliveGreenMaterial"); } }
    /// <summary>
    /// DarkOrange uses 0.54901963, which is 140 over 255, as its second component. Orange further
    /// down uses 0.64705884, which is 165 over 255, in the same slot.
    /// </summary>
    public static StandardMaterial DarkOrange   { get { return new StandardMaterial(new Color3(1f, 0.54901963f, 0f), 1f, "DarkOrangeMaterial"); } }
    /// <summary>
    /// A few entries use short literals, such as 0.6 and 0.8 here. Multiplied by 255 they give 153
    /// and 204, so they sit on the same 1/255 steps as the long literals. The third literal,
    /// 0.19607843, is 50 over 255.
    /// </summary>
    public static StandardMaterial DarkOrchid   { get { return new StandardMaterial(new Color3(0.6f, 0.19607843f, 0.8f), 1f, "DarkOrchidMaterial"); } }
    public static StandardMaterial DarkRed      { get { return new StandardMaterial(new Color3(0.54509807f, 0f, 0f), 1f, "DarkRedMaterial"); } }
    public static StandardMaterial DarkSalmon   { get { return new StandardMaterial(new Color3(0.9137255f, 0.5882353f, 0.47843137f), 1f, "DarkSalmonMaterial"); } }
    public static StandardMaterial DarkSeaGreen { get { return new StandardMaterial(new Color3(0.56078434f, 0.7372549f, 0.56078434f), 1f, "DarkSeaGreenMaterial"); } }
    public static StandardMaterial DarkSlateBlue { get { return new StandardMaterial(new Color3(0.28235295f, 0.23921569f, 0.54509807f), 1f, "DarkSlateBlueMaterial"); } }
    public static StandardMaterial DarkSlateGray { get { return new StandardMaterial(new Color3(0.18431373f, 0.30980393f, 0.30980393f), 1f, "DarkSlateGrayMaterial"); } }
    /// <summary>
    /// DarkTurquoise leaves its first component at zero and sets the other two to 206 and 209 over
    /// 255. Zero components are written as 0f throughout.
    /// </summary>
    public static StandardMaterial DarkTurquoise { get { return new StandardMaterial(new Color3(0f, 0.80784315f, 0.81960785f), 1f, "DarkTurquoiseMaterial"); } }
    public static StandardMaterial DarkViolet   { get { return new StandardMaterial(new Color3(0.5803922f, 0f, 0.827451f), 1f, "DarkVioletMaterial"); } }
    public static StandardMaterial DeepPink     { get { return new StandardMaterial(new Color3(1f, 0.078431375f, 0.5764706f), 1f, "DeepPinkMaterial"); } }
    public static StandardMaterial DeepSkyBlue  { get { return new StandardMaterial(new Color3(0f, 0.7490196f, 1f), 1f, "DeepSkyBlueMaterial"); } }
    /// <summary>
    /// DimGray repeats 0.4117647, which is 105 over 255, in every slot. For entries built this way,
    /// including Gray, Silver, Gainsboro and WhiteSmoke, changing the shade means editing all three
    /// literals alike.
    /// </summary>
    public static StandardMaterial DimGray      { get { return new StandardMaterial(new Color3(0.4117647f, 0.4117647f, 0.4117647f), 1f, "DimGrayMaterial"); } }
    public static StandardMaterial DodgerBlue   { get { return new StandardMaterial(new Color3(0.11764706f, 0.5647059f, 1f), 1f, "DodgerBlueMaterial"); } }
    public static StandardMaterial Firebrick    { get { return new StandardMaterial(new Color3(0.69803923f, 0.13333334f, 0.13333334f), 1f, "FirebrickMaterial"); } }
    public static StandardMaterial FloralWhite  { get { return new StandardMaterial(new Color3(1f, 0.98039216f, 0.9411765f), 1f, "FloralWhiteMaterial"); } }
    public static StandardMaterial ForestGreen  { get { return new StandardMaterial(new Color3(0.13333334f, 0.54509807f, 0.13333334f), 1f, "ForestGreenMaterial"); } }
    /// <summary>
    /// Fuchsia and Magenta both pass (1, 0, 1). As with Aqua and Cyan, the colors are equal and the
    /// names are distinct, so any comparison by name treats them as different materials.
    /// </summary>
    public static StandardMaterial Fuchsia      { get { return new StandardMaterial(new Color3(1f, 0f, 1f), 1f, "FuchsiaMaterial"); } }
    public static StandardMaterial Gainsboro    { get { return new StandardMaterial(new Color3(0.8627451f, 0.8627451f, 0.8627451f), 1f, "GainsboroMaterial"); } }
    public static StandardMaterial GhostWhite   { get { return new StandardMaterial(new Color3(0.972549f, 0.972549f, 1f), 1f, "GhostWhiteMaterial"); } }
    public static StandardMaterial Gold         { get { return new StandardMaterial(new Color3(1f, 0.84313726f, 0f), 1f, "GoldMaterial"); } }
    public static StandardMaterial Goldenrod    { get { return new StandardMaterial(new Color3(0.85490197f, 0.64705884f, 0.1254902f), 1f, "GoldenrodMaterial"); } }
    /// <summary>
    /// Gray, Green, Maroon, Navy, Olive, Purple and Teal use 0.5019608, which is 128 over 255, in
    /// each slot they set. Green therefore has 0.5019608 in its second component, not 1.
    /// </summary>
    public static StandardMaterial Gray         { get { return new StandardMaterial(new Color3(0.5019608f, 0.5019608f, 0.5019608f), 1f, "GrayMaterial"); } }
    public static StandardMaterial Green        { get { return new StandardMaterial(new Color3(0f, 0.5019608f, 0f), 1f, "GreenMaterial"); } }
    public static StandardMaterial GreenYellow  { get { return new StandardMaterial(new Color3(0.6784314f, 1f, 0.18431373f), 1f, "GreenYellowMaterial"); } }
    public static StandardMaterial Honeydew     { get { return new StandardMaterial(new Color3(0.9411765f, 1f, 0.9411765f), 1f, "HoneydewMaterial"); } }
    public static StandardMaterial HotPink      { get { return new StandardMaterial(new Color3(1f, 0.4117647f, 0.7058824f), 1f, "HotPinkMaterial"); } }
    public static StandardMaterial IndianRed    { get { return new StandardMaterial(new Color3(0.8039216f, 0.36078432f, 0.36078432f), 1f, "IndianRedMaterial"); } }
    public static StandardMaterial Indigo       { get { return new StandardMaterial(new Color3(0.29411766f, 0f, 0.50980395f), 1f, "IndigoMaterial"); } }
    public static StandardMaterial Ivory        { get { return new StandardMaterial(new Color3(1f, 1f, 0.9411765f), 1f, "IvoryMaterial"); } }
    public static StandardMaterial Khaki        { get { return new StandardMaterial(new Color3(0.9411765f, 0.9019608f, 0.54901963f), 1f, "KhakiMaterial"); } }
    public static StandardMaterial Lavender     { get { return new StandardMaterial(new Color3(0.9019608f, 0.9019608f, 0.98039216f), 1f, "LavenderMaterial"); } }
    public static StandardMaterial LavenderBlush { get { return new StandardMaterial(new Color3(1f, 0.9411765f, 0.9607843f), 1f, "LavenderBlushMaterial"); } }
    /// <summary>
    /// LawnGreen uses 0.4862745 and 0.9882353, which are 124 and 252 over 255. That makes it close
    /// to, but not equal to, Chartreuse's 127 and 255.
    /// </summary>
    public static StandardMaterial LawnGreen    { get { return new StandardMaterial(new Color3(0.4862745f, 0.9882353f, 0f), 1f, "LawnGreenMaterial"); } }
    public static StandardMaterial LemonChiffon { get { return new StandardMaterial(new Color3(1f, 0.98039216f, 0.8039216f), 1f, "LemonChiffonMaterial"); } }
    public static StandardMaterial LightBlue    { get { return new StandardMaterial(new Color3(0.6784314f, 0.84705883f, 0.9019608f), 1f, "LightBlueMaterial"); } }
    public static StandardMaterial LightCoral   { get { return new StandardMaterial(new Color3(0.9411765f, 0.5019608f, 0.5019608f), 1f, "LightCoralMaterial"); } }
    public static StandardMaterial LightCyan    { get { return new StandardMaterial(new Color3(0.8784314f, 1f, 1f), 1f, "LightCyanMaterial"); } }
    public static StandardMaterial LightGoldenrodYellow { get { return new StandardMaterial(new Color3(0.98039216f, 0.98039216f, 0.8235294f), 1f, "LightGoldenrodYellowMaterial"); } }
    public static StandardMaterial LightGray    { get { return new StandardMaterial(new Color3(0.827451f, 0.827451f, 0.827451f), 1f, "LightGrayMaterial"); } }
    public static StandardMaterial LightGreen   { get { return new StandardMaterial(new Color3(0.5647059f, 0.93333334f, 0.5647059f), 1f, "LightGreenMaterial"); } }
    public static StandardMaterial LightPink    { get { return new StandardMaterial(new Color3(1f, 0.7137255f, 0.75686276f), 1f, "LightPinkMaterial"); } }
    public static StandardMaterial LightSalmon  { get { return new StandardMaterial(new Color3(1f, 0.627451f, 0.47843137f), 1f, "LightSalmonMaterial"); } }
    public static StandardMaterial LightSeaGreen { get { return new StandardMaterial(new Color3(0.1254902f, 0.69803923f, 0.6666667f), 1f, "LightSeaGreenMaterial"); } }
    public static StandardMaterial LightSkyBlue { get { return new StandardMaterial(new Color3(0.5294118f, 0.80784315f, 0.98039216f), 1f, "LightSkyBlueMaterial"); } }
    public static StandardMaterial LightSlateGray { get { return new StandardMaterial(new Color3(0.46666667f, 0.53333336f, 0.6f), 1f, "LightSlateGrayMaterial"); } }
    public static StandardMaterial LightSteelBlue { get { return new StandardMaterial(new Color3(0.6901961f, 0.76862746f, 0.87058824f), 1f, "LightSteelBlueMaterial"); } }
    public static StandardMaterial LightYellow  { get { return new StandardMaterial(new Color3(1f, 1f, 0.8784314f), 1f, "LightYellowMaterial"); } }
    /// <summary>
    /// Lime is the only entry passing (0, 1, 0), with the second component alone at its top value.
    /// Compare Green, which puts 0.5019608 in that slot.
    /// </summary>
    public static StandardMaterial Lime         { get { return new StandardMaterial(new Color3(0f, 1f, 0f), 1f, "LimeMaterial"); } }
    public static StandardMaterial LimeGreen    { get { return new StandardMaterial(new Color3(0.19607843f, 0.8039216f, 0.19607843f), 1f, "LimeGreenMaterial"); } }
    public static StandardMaterial Linen        { get { return new StandardMaterial(new Color3(0.98039216f, 0.9411765f, 0.9019608f), 1f, "LinenMaterial"); } }
    public static StandardMaterial Magenta      { get { return new StandardMaterial(new Color3(1f, 0f, 1f), 1f, "MagentaMaterial"); } }
    public static StandardMaterial Maroon       { get { return new StandardMaterial(new Color3(0.5019608f, 0f, 0f), 1f, "MaroonMaterial"); } }
    /// <summary>
    /// MediumAquamarine's literals are 0.4, 0.8039216 and 0.6666667. Multiplied by 255 they give
    /// 102, 205 and 170.
    /// </summary>
    public static StandardMaterial MediumAquamarine { get { return new StandardMaterial(new Color3(0.4f, 0.8039216f, 0.6666667f), 1f, "MediumAquamarineMaterial"); } }
    public static StandardMaterial MediumBlue   { get { return new StandardMaterial(new Color3(0f, 0f, 0.8039216f), 1f, "MediumBlueMaterial"); } }
    public static StandardMaterial MediumOrchid { get { return new StandardMaterial(new Color3(0.7294118f, 0.33333334f, 0.827451f), 1f, "MediumOrchidMaterial"); } }
    public static StandardMaterial MediumPurple { get { return new StandardMaterial(new Color3(0.5764706f, 0.4392157f, 0.85882354f), 1f, "MediumPurpleMaterial"); } }
    public static StandardMaterial MediumSeaGreen { get { return new StandardMaterial(new Color3(0.23529412f, 0.7019608f, 0.44313726f), 1f, "MediumSeaGreenMaterial"); } }
    public static StandardMaterial MediumSlateBlue { get { return new StandardMaterial(new Color3(0.48235294f, 0.40784314f, 0.93333334f), 1f, "MediumSlateBlueMaterial"); } }
    /// <summary>
    /// MediumSpringGreen leaves the first component at zero and uses 0.98039216 and 0.6039216,
    /// which are 250 and 154 over 255.
    /// </summary>
    public static StandardMaterial MediumSpringGreen { get { return new StandardMaterial(new Color3(0f, 0.98039216f, 0.6039216f), 1f, "MediumSpringGreenMaterial"); } }
    public static StandardMaterial MediumTurquoise { get { return new StandardMaterial(new Color3(0.28235295f, 0.81960785f, 0.8f), 1f, "MediumTurquoiseMaterial"); } }
    public static StandardMaterial MediumVioletRed { get { return new StandardMaterial(new Color3(0.78039217f, 0.08235294f, 0.52156866f), 1f, "MediumVioletRedMaterial"); } }
    /// <summary>
    /// MidnightBlue's 0.09803922 is 25 over 255 and its 0.4392157 is 112 over 255. The first two
    /// components match, as in several other entries.
    /// </summary>
    public static StandardMaterial MidnightBlue { get { return new StandardMaterial(new Color3(0.09803922f, 0.09803922f, 0.4392157f), 1f, "MidnightBlueMaterial"); } }
    public static StandardMaterial MintCream    { get { return new StandardMaterial(new Color3(0.9607843f, 1f, 0.98039216f), 1f, "MintCreamMaterial"); } }
    public static StandardMaterial MistyRose    { get { return new StandardMaterial(new Color3(1f, 0.89411765f, 0.88235295f), 1f, "MistyRoseMaterial"); } }
    public static StandardMaterial Moccasin     { get { return new StandardMaterial(new Color3(1f, 0.89411765f, 0.70980394f), 1f, "MoccasinMaterial"); } }
    public static StandardMaterial NavajoWhite  { get { return new StandardMaterial(new Color3(1f, 0.87058824f, 0.6784314f), 1f, "NavajoWhiteMaterial"); } }
    public static StandardMaterial Navy         { get { return new StandardMaterial(new Color3(0f, 0f, 0.5019608f), 1f, "NavyMaterial"); } }
    public static StandardMaterial OldLace      { get { return new StandardMaterial(new Color3(0.99215686f, 0.9607843f, 0.9019608f), 1f, "OldLaceMaterial"); } }
    public static StandardMaterial Olive        { get { return new StandardMaterial(new Color3(0.5019608f, 0.5019608f, 0f), 1f, "OliveMaterial"); } }
    public static StandardMaterial OliveDrab    { get { return new StandardMaterial(new Color3(0.41960785f, 0.5568628f, 0.13725491f), 1f, "OliveDrabMaterial"); } }
    /// <summary>
    /// Orange and OrangeRed both set the first component to 1 and the third to 0. They differ only
    /// in the second component: 0.64705884, or 165 over 255, against 0.27058825, or 69 over 255.
    /// </summary>
    public static StandardMaterial Orange       { get { return new StandardMaterial(new Color3(1f, 0.64705884f, 0f), 1f, "OrangeMaterial"); } }
    public static StandardMaterial OrangeRed    { get { return new StandardMaterial(new Color3(1f, 0.27058825f, 0f), 1f, "OrangeRedMaterial"); } }
    public static StandardMaterial Orchid       { get { return new StandardMaterial(new Color3(0.85490197f, 0.4392157f, 0.8392157f), 1f, "OrchidMaterial"); } }
    public static StandardMaterial PaleGoldenrod { get { return new StandardMaterial(new Color3(0.93333334f, 0.9098039f, 0.6666667f), 1f, "PaleGoldenrodMaterial"); } }
    public static StandardMaterial PaleGreen    { get { return new StandardMaterial(new Color3(0.59607846f, 0.9843137f, 0.59607846f), 1f, "PaleGreenMaterial"); } }
    public static StandardMaterial PaleTurquoise { get { return new StandardMaterial(new Color3(0.6862745f, 0.93333334f, 0.93333334f), 1f, "PaleTurquoiseMaterial"); } }
    public static StandardMaterial PaleVioletRed { get { return new StandardMaterial(new Color3(0.85882354f, 0.4392157f, 0.5764706f), 1f, "PaleVioletRedMaterial"); } }
    public static StandardMaterial PapayaWhip   { get { return new StandardMaterial(new Color3(1f, 0.9372549f, 0.8352941f), 1f, "PapayaWhipMaterial"); } }
    public static StandardMaterial PeachPuff    { get { return new StandardMaterial(new Color3(1f, 0.85490197f, 0.7254902f), 1f, "PeachPuffMaterial"); } }
    public static StandardMaterial Peru         { get { return new StandardMaterial(new Color3(0.8039216f, 0.52156866f, 0.24705882f), 1f, "PeruMaterial"); } }
    public static StandardMaterial Pink         { get { return new StandardMaterial(new Color3(1f, 0.7529412f, 0.79607844f), 1f, "PinkMaterial"); } }
    public static StandardMaterial Plum         { get { return new StandardMaterial(new Color3(0.8666667f, 0.627451f, 0.8666667f), 1f, "PlumMaterial"); } }
    public static StandardMaterial PowderBlue   { get { return new StandardMaterial(new Color3(0.6901961f, 0.8784314f, 0.9019608f), 1f, "PowderBlueMaterial"); } }
    public static StandardMaterial Purple       { get { return new StandardMaterial(new Color3(0.5019608f, 0f, 0.5019608f), 1f, "PurpleMaterial"); } }
    /// <summary>
    /// Red passes 1 in the first slot and 0 in the others. Maroon and DarkRed use the same pattern
    /// with 128 and 139 over 255.
    /// </summary>
    public static StandardMaterial Red          { get { return new StandardMaterial(new Color3(1f, 0f, 0f), 1f, "RedMaterial"); } }
    public static StandardMaterial RosyBrown    { get { return new StandardMaterial(new Color3(0.7372549f, 0.56078434f, 0.56078434f), 1f, "RosyBrownMaterial"); } }
    public static StandardMaterial RoyalBlue    { get { return new StandardMaterial(new Color3(0.25490198f, 0.4117647f, 0.88235295f), 1f, "RoyalBlueMaterial"); } }
    public static StandardMaterial SaddleBrown  { get { return new StandardMaterial(new Color3(0.54509807f, 0.27058825f, 0.07450981f), 1f, "SaddleBrownMaterial"); } }
    public static StandardMaterial Salmon       { get { return new StandardMaterial(new Color3(0.98039216f, 0.5019608f, 0.44705883f), 1f, "SalmonMaterial"); } }
    public static StandardMaterial SandyBrown   { get { return new StandardMaterial(new Color3(0.95686275f, 0.6431373f, 0.3764706f), 1f, "SandyBrownMaterial"); } }
    public static StandardMaterial SeaGreen     { get { return new StandardMaterial(new Color3(0.18039216f, 0.54509807f, 0.34117648f), 1f, "SeaGreenMaterial"); } }
    public static StandardMaterial SeaShell     { get { return new StandardMaterial(new Color3(1f, 0.9607843f, 0.93333334f), 1f, "SeaShellMaterial"); } }
    public static StandardMaterial Sienna       { get { return new StandardMaterial(new Color3(0.627451f, 0.32156864f, 0.1764706f), 1f, "SiennaMaterial"); } }
    /// <summary>
    /// Silver repeats 0.7529412, which is 192 over 255. It lies between Gray at 128 and LightGray
    /// at 211.
    /// </summary>
    public static StandardMaterial Silver       { get { return new StandardMaterial(new Color3(0.7529412f, 0.7529412f, 0.7529412f), 1f, "SilverMaterial"); } }
    public static StandardMaterial SkyBlue      { get { return new StandardMaterial(new Color3(0.5294118f, 0.80784315f, 0.92156863f), 1f, "SkyBlueMaterial"); } }
    public static StandardMaterial SlateBlue    { get { return new StandardMaterial(new Color3(0.41568628f, 0.3529412f, 0.8039216f), 1f, "SlateBlueMaterial"); } }
    public static StandardMaterial SlateGray    { get { return new StandardMaterial(new Color3(0.4392157f, 0.5019608f, 0.5647059f), 1f, "SlateGrayMaterial"); } }
    public static StandardMaterial Snow         { get { return new StandardMaterial(new Color3(1f, 0.98039216f, 0.98039216f), 1f, "SnowMaterial"); } }
    /// <summary>
    /// SpringGreen pairs 1 in the second slot with 0.49803922, which is 127 over 255, in the third.
    /// MediumSpringGreen above uses lower values in both slots.
    /// </summary>
    public static StandardMaterial SpringGreen  { get { return new StandardMaterial(new Color3(0f, 1f, 0.49803922f), 1f, "SpringGreenMaterial"); } }
    public static StandardMaterial SteelBlue    { get { return new StandardMaterial(new Color3(0.27450982f, 0.50980395f, 0.7058824f), 1f, "SteelBlueMaterial"); } }
    public static StandardMaterial Tan          { get { return new StandardMaterial(new Color3(0.8235294f, 0.7058824f, 0.54901963f), 1f, "TanMaterial"); } }
    public static StandardMaterial Teal         { get { return new StandardMaterial(new Color3(0f, 0.5019608f, 0.5019608f), 1f, "TealMaterial"); } }
    public static StandardMaterial Thistle      { get { return new StandardMaterial(new Color3(0.84705883f, 0.7490196f, 0.84705883f), 1f, "ThistleMaterial"); } }
    public static StandardMaterial Tomato       { get { return new StandardMaterial(new Color3(1f, 0.3882353f, 0.2784314f), 1f, "TomatoMaterial"); } }
    /// <summary>
    /// Transparent is the only entry passing 0 as the second argument; every other getter passes 1.
    /// Its components (1, 1, 1) equal White's, so it differs from White only in that argument and
    /// in its name string. How it renders depends on what the StandardMaterial constructor does
    /// with that argument, since the getter itself treats it like any other entry.
    /// </summary>
    public static StandardMaterial Transparent  { get { return new StandardMaterial(new Color3(1f, 1f, 1f), 0f, "TransparentMaterial"); } }
    public static StandardMaterial Turquoise    { get { return new StandardMaterial(new Color3(0.2509804f, 0.8784314f, 0.8156863f), 1f, "TurquoiseMaterial"); } }
    public static StandardMaterial Violet       { get { return new StandardMaterial(new Color3(0.93333334f, 0.50980395f, 0.93333334f), 1f, "VioletMaterial"); } }
    public static StandardMaterial Wheat        { get { return new StandardMaterial(new Color3(0.9607843f, 0.87058824f, 0.7019608f), 1f, "WheatMaterial"); } }
    /// <summary>
    /// White passes 1 for every component and for the second argument, the highest value used
    /// anywhere here. No literal in this file falls outside the range 0 to 1.
    /// </summary>
    public static StandardMaterial White        { get { return new StandardMaterial(new Color3(1f, 1f, 1f), 1f, "WhiteMaterial"); } }
    public static StandardMaterial WhiteSmoke   { get { return new StandardMaterial(new Color3(0.9607843f, 0.9607843f, 0.9607843f), 1f, "WhiteSmokeMaterial"); } }
    /// <summary>
    /// Yellow sets the first two components to 1 and leaves the third at 0. Aqua and Fuchsia use
    /// the same pattern for the other two pairs of slots.
    /// </summary>
    public static StandardMaterial Yellow       { get { return new StandardMaterial(new Color3(1f, 1f, 0f), 1f, "YellowMaterial"); } }
    /// <summary>
    /// YellowGreen closes the list, and the entries run in alphabetical order of property name, so
    /// a new color belongs at its place by name. Its literals 0.6039216, 0.8039216 and 0.19607843
    /// are 154, 205 and 50 over 255. The name string is written out by hand in each getter and
    /// nothing derives it from the property name, so renaming a property means editing that string
    /// as well.
    /// </summary>
    public static StandardMaterial YellowGreen  { get { return new StandardMaterial(new Color3(0.6039216f, 0.8039216f, 0.19607843f), 1f, "YellowGreenMaterial"); } }
}
