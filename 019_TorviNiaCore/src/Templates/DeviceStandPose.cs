/*
 * Maps rectangle points and directions to centred (X, S) coordinates; landscape turns them a
 * quarter turn, swapping W and H.
 */
namespace TorviNia.Core.Templates;

public sealed record DeviceStandPose(double W,double H,double T,bool Landscape)
{
    public double X=>Landscape?H:W;
    public double S=>Landscape?W:H;
    public (double X,double S) Map(double u,double v)=>Landscape?(H/2-v,u):(u-W/2,v);
    public (double DU,double DV) MapDirection(double du,double dv)=>Landscape?(-dv,du):(du,dv);
}
