/*
 * Lists the step and status values that view models track, each numbered explicitly from zero. The
 * two 2D apply-outcome enums share member names and numbers, as do the two 2D state enums.
 */
namespace Brinelor.Desktop.App.ViewModels;

enum NapkinRing2DApplyOutcome{None=0,Refused=1,Unchanged=2,Adopted=3}
enum NapkinRing2DState{None=0,Clean=1,Unadopted=2,Stroke=3}
enum QuickPrintWizardStep{None=0,PickPrinter=1,PickModel=2,Confirm=3,Send=4,Done=5}
public enum ScribbleDraftState{Inactive=0,DraftReady=1,Drawing=2,Generating=3,Error=4}
public enum SendDialogPhase{Compose=0,Sending=1,Success=2,Failure=3}
public enum SlicingReadinessKind{Workspace=0,PrintProfile=1,SlicerRuntime=2,BuildVolume=3,ObjectCapabilities=4,BedContact=5,Overhang=6,MeshIntegrity=7,SlicingConfiguration=8}
enum SplitCollarLockTrigger{Rebuild=0,Finish=1,Footer=2}
enum Stencil2DApplyOutcome{None=0,Refused=1,Unchanged=2,Adopted=3}
enum Stencil2DState{None=0,Clean=1,Unadopted=2,Stroke=3}
