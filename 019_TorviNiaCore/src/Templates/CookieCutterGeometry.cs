namespace TorviNia.Core.Templates;
/// <summary>Specifica tecnica del testo.</summary>
public sealed record CookieCutterTextSpec(bool On,string Text,int ScalarLength,bool TooLong,string Font,string FontFamily,double Height,double X,double Y,double Rotation,IReadOnlySet<string> Slots);
/// <summary>Specifica tecnica del tagliapasta.</summary>
public sealed record CookieCutterCutterSpec(double H,double Tw,double Te,double Hb,double G,double Hg){public double HbEffective=>Math.Min(Hb,H-Hg);public double StepThickness(int k)=>Te+((Tw-Te)*k/7d);}
/// <summary>Specifica tecnica dello stampo.</summary>
public sealed record CookieCutterStampSpec(double C,double Tb,double Hd,double Hh,double Rr);
/// <summary>Specifica tecnica del materiale.</summary>
public sealed record CookieCutterMaterialSpec(bool Use,string Source,bool Known,double D,double ErrorD,bool AutoB,double ManualB,double DiagnosticB,double DisplayD,bool DemoPosition);
