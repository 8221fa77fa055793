/*
 * Gives the queue-delete confirmation a small bindable surface over the main window model. Every
 * property reads the workspace live, and the workspace's change events are relayed under the local
 * names so bindings refresh.
 */
using System;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// What the queue-delete confirmation (QueueDeleteConfirmationContent) binds: the window model's
/// open flag, the held job's name, and its keep and confirm commands.
/// </summary>
public sealed class QueueDeleteConfirmationViewModel : ObservableObject
{
    private readonly MainWindowViewModel _workspace;

    public QueueDeleteConfirmationViewModel(MainWindowViewModel workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        _workspace = workspace;
        // This subscription is what keeps IsOpen and Message current; the properties themselves
        // copy nothing.
        _workspace.PropertyChanged += OnWorkspacePropertyChanged;
    }

    public bool IsOpen => _workspace.IsQueueDeleteConfirmationOpen;

    public string Message => _workspace.QueueDeleteConfirmationName;

    /// <summary>
    /// Both commands are the workspace's own instances, so their CanExecute state is the
    /// workspace's.
    /// </summary>
    public IRelayCommand CancelCommand => _workspace.CloseQueueDeleteConfirmationCommand;

    public IAsyncRelayCommand ConfirmCommand => _workspace.ConfirmDeleteQueueJobCommand;

    /// <summary>
    /// Only these two names are relayed. Any other name, including null, raises nothing here.
    /// </summary>
    private void OnWorkspacePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.IsQueueDeleteConfirmationOpen))
        {
            OnPropertyChanged(nameof(IsOpen));
        }
        else if (e.PropertyName == nameof(MainWindowViewModel.QueueDeleteConfirmationName))
        {
            OnPropertyChanged(nameof(Message));
        }
    }
}
