using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    #region Properties
    #endregion
}
