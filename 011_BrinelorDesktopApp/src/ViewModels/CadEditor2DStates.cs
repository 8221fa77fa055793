namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// The 2D apply outcomes and states of the other 2D canvases, numbered as NapkinRing's and
/// Stencil's in ViewModelStates.cs, with None as the zero default.
/// </summary>
enum Bookmark2DApplyOutcome{None=0,Refused=1,Unchanged=2,Adopted=3}
enum Bookmark2DState{None=0,Clean=1,Unadopted=2,Stroke=3}
enum Cookie2DApplyOutcome{None=0,Refused=1,Unchanged=2,Adopted=3}
enum Cookie2DState{None=0,Clean=1,Unadopted=2,Stroke=3}
enum EmbossTool2DApplyOutcome{None=0,Refused=1,Unchanged=2,Adopted=3}
enum EmbossTool2DState{None=0,Clean=1,Unadopted=2,Stroke=3}
enum HandStamp2DApplyOutcome{None=0,Refused=1,Unchanged=2,Adopted=3}
enum HandStamp2DState{None=0,Clean=1,Unadopted=2,Stroke=3}
