/*
 * Keeps the page subscribed to the redraw request of whichever design studio view model is its
 * data context, and answers each request by queuing a repaint of the model tree. The subscription
 * moves when the data context changes and is dropped on unload. Static helpers build tree row
 * parts: a horizontal panel and a resource-driven indent.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Brinelor.Desktop.App.ViewModels.DesignStudio;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.Views.Pages
{
    public sealed partial class DesignPage : ContentPage
    {
        private DesignStudioViewModel? _vm;

        /// <summary>
        /// Detaches from the previous view model first, so a replaced context stops triggering
        /// redraws here.
        /// </summary>
        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            if (_vm is not null)
                _vm.RequestModelTreeRedrawRequested -= OnRequestModelTreeRedraw;

            _vm = DataContext as DesignStudioViewModel;
            if (_vm is not null)
                _vm.RequestModelTreeRedrawRequested += OnRequestModelTreeRedraw;
        }

        protected override void OnUnloaded(RoutedEventArgs e)
        {
            if (_vm is not null)
                _vm.RequestModelTreeRedrawRequested -= OnRequestModelTreeRedraw;

            base.OnUnloaded(e);
            _vm = null;
        }

        /// <summary>
        /// Posting marshals the repaint onto the UI thread at render priority, whatever thread
        /// raised the request.
        /// </summary>
        private void OnRequestModelTreeRedraw(object? sender, EventArgs e) =>
            Dispatcher.UIThread.Post(() => ModelTree.InvalidateVisual(), DispatcherPriority.Render);

        private static Control BuildTreeRowPanel()
        {
            var panel = new StackPanel();
            // Template priority lets a local value still override this orientation.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        private static Control BuildTreeIndent()
        {
            var border = new Border();
            // The margin follows the resource observable, so it updates when the resource value
            // changes.
            border.Bind(Layoutable.MarginProperty, border.GetResourceObservable("Pp.Native.TreeIndent"));
            return border;
        }
    }
}
