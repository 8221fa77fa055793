namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// What asked for the member-lock check of the bearing housing and bushing hosts, numbered as
/// SplitCollarLockTrigger in ViewModelStates.cs.
/// </summary>
enum BearingHousingLockTrigger{Rebuild=0,Finish=1,Footer=2}
enum BushingLockTrigger{Rebuild=0,Finish=1,Footer=2}
