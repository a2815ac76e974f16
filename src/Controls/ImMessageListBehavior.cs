/*
 * Keeps an instant-message ListView scrolled to its newest item and loads older pages when the
 * user reaches the top, without losing their place. It subscribes to the view model's ImMessages
 * collection, and each Add or Reset queues a scroll to the bottom. It finds the list's
 * ScrollViewer in the visual tree, and both its ViewChanged event and the mouse wheel call
 * TryLoadOlderMessagesAsync. The two shared flags make sure only one older-page load runs at a
 * time and that prepended items do not trigger the jump to the bottom. Callers pass the view model
 * through SetViewModel, call OnLoaded once the control is in the tree, and call Dispose to unhook
 * everything.
 */
using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Rennofen.WinUI.ViewModels;

namespace Rennofen.WinUI.Controls;

internal sealed class ImMessageListBehavior : IDisposable
{
    private readonly ListView _messagesListView;
    private readonly DispatcherQueue _dispatcherQueue;
    private readonly Func<MainViewModel?> _getViewModel;
    /// <summary>
    /// The delegate is kept in a field so that RemoveHandler receives the same instance that
    /// AddHandler registered.
    /// </summary>
    private readonly PointerEventHandler _pointerWheelHandler;
    private MainViewModel? _viewModel;
    private ScrollViewer? _messagesScrollViewer;
    private bool _loadingOlderMessages;
    private bool _suppressAutoScroll;
    private bool _pointerWheelHandlerAttached;
    private bool _disposed;

    public ImMessageListBehavior(ListView messagesListView, DispatcherQueue dispatcherQueue, Func<MainViewModel?> getViewModel)
    {
        _messagesListView = messagesListView;
        _dispatcherQueue = dispatcherQueue;
        _getViewModel = getViewModel;
        _pointerWheelHandler = OnMessagesPointerWheelChanged;
    }

    public void SetViewModel(MainViewModel? viewModel)
    {
        // Passing the same instance again is a no-op, which prevents a second CollectionChanged
        // subscription.
        if (ReferenceEquals(_viewModel, viewModel))
        {
            return;
        }

        if (_viewModel != null)
        {
            _viewModel.ImMessages.CollectionChanged -= OnMessagesChanged;
        }

        _viewModel = viewModel;

        if (_viewModel != null)
        {
            _viewModel.ImMessages.CollectionChanged += OnMessagesChanged;
            QueueScrollToLatestMessage();
        }
    }

    public void OnLoaded()
    {
        // The ScrollViewer may not exist yet when Loaded fires, so attachment is retried on later
        // low-priority turns, the last one after a forced layout; repeated calls are harmless
        // because attachment checks what is already hooked up.
        AttachMessageScrollHandlers();
        _dispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, AttachMessageScrollHandlers);
        _dispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            _messagesListView.UpdateLayout();
            AttachMessageScrollHandlers();
        });
        QueueScrollToLatestMessage();
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed)
        {
            return;
        }

        if (_viewModel != null)
        {
            _viewModel.ImMessages.CollectionChanged -= OnMessagesChanged;
        }

        if (_messagesScrollViewer != null)
        {
            _messagesScrollViewer.ViewChanged -= OnMessagesScrollViewChanged;
        }

        if (_pointerWheelHandlerAttached)
        {
            _messagesListView.RemoveHandler(UIElement.PointerWheelChangedEvent, _pointerWheelHandler);
            _pointerWheelHandlerAttached = false;
        }

        _viewModel = null;
        _messagesScrollViewer = null;
        _disposed = true;
    }

    private void OnMessagesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // While an older page is being prepended, its Add notifications must not pull the view to
        // the bottom.
        if (_suppressAutoScroll)
        {
            return;
        }

        // Only Add and Reset scroll the list; Remove, Replace and Move leave the position
        // unchanged.
        if (e.Action is System.Collections.Specialized.NotifyCollectionChangedAction.Add or
            System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
            QueueScrollToLatestMessage();
        }
    }

    /// <summary>
    /// The scroll is repeated on three successive low-priority dispatcher turns, each after
    /// UpdateLayout, so later layout passes that change the extent still end at the bottom.
    /// </summary>
    private void QueueScrollToLatestMessage() =>
        _dispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            _messagesListView.UpdateLayout();
            ScrollToLatestMessage();
            _dispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                _messagesListView.UpdateLayout();
                ScrollToLatestMessage();
                _dispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                {
                    _messagesListView.UpdateLayout();
                    ScrollToLatestMessage();
                });
            });
        });

    private void ScrollToLatestMessage()
    {
        var vm = _getViewModel();
        if (vm == null || vm.ImMessages.Count == 0)
        {
            return;
        }

        // ScrollIntoView brings the last item in, then ChangeView to ScrollableHeight without
        // animation pins the view to the true bottom.
        _messagesListView.ScrollIntoView(vm.ImMessages[^1], ScrollIntoViewAlignment.Leading);
        _messagesScrollViewer ??= FindDescendant<ScrollViewer>(_messagesListView);
        _messagesScrollViewer?.ChangeView(null, _messagesScrollViewer.ScrollableHeight, null, true);
    }

    private async void OnMessagesScrollViewChanged(object? sender, ScrollViewerViewChangedEventArgs e)
    {
        // Only settled positions are checked, not every step of a scroll in progress.
        if (!e.IsIntermediate)
        {
            await TryLoadOlderMessagesAsync();
        }
    }

    private async void OnMessagesPointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(_messagesListView);
        // A positive MouseWheelDelta is an upward turn; the event is marked handled only when a
        // load actually started.
        if (point.Properties.MouseWheelDelta > 0 && await TryLoadOlderMessagesAsync())
        {
            e.Handled = true;
        }
    }

    private async System.Threading.Tasks.Task<bool> TryLoadOlderMessagesAsync()
    {
        var vm = _getViewModel();
        // Skips when a load is already running, no view model exists, the view model reports no
        // more history, or the list is empty.
        if (_loadingOlderMessages || vm == null || !vm.HasMoreImMessages || vm.ImMessages.Count == 0)
        {
            return false;
        }

        AttachMessageScrollHandlers();
        // Loads only when the view is within 96 pixels of the top: an offset of 40 proceeds, an
        // offset of 120 returns false.
        if (_messagesScrollViewer == null || _messagesScrollViewer.VerticalOffset > 96)
        {
            return false;
        }

        _loadingOlderMessages = true;
        // The current first message and the scroll metrics are captured so the view can be
        // restored after the prepend.
        var anchor = vm.ImMessages[0];
        var oldExtentHeight = _messagesScrollViewer.ExtentHeight;
        var oldOffset = _messagesScrollViewer.VerticalOffset;
        try
        {
            _suppressAutoScroll = true;
            var loaded = await vm.LoadOlderImMessagesAsync();
            if (loaded > 0)
            {
                _dispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                {
                    _messagesListView.UpdateLayout();
                    var newExtentHeight = _messagesScrollViewer?.ExtentHeight ?? oldExtentHeight;
                    // With an old extent of 2000, an offset of 30 and a new extent of 2600, the
                    // delta is 600 and the view moves to 630, keeping the same content on screen;
                    // a shrinking extent gives a delta of 0.
                    var delta = Math.Max(0, newExtentHeight - oldExtentHeight);
                    _messagesScrollViewer?.ChangeView(null, oldOffset + delta, null, true);
                    _messagesListView.ScrollIntoView(anchor, ScrollIntoViewAlignment.Leading);
                    _dispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                    {
                        // Suppression is cleared one dispatcher turn after the restore, so the
                        // restore's own layout work cannot cause a jump to the bottom.
                        _suppressAutoScroll = false;
                    });
                });
                return true;
            }

            // When nothing was loaded, no restore is queued, so suppression is cleared
            // immediately.
            _suppressAutoScroll = false;
            return false;
        }
        finally
        {
            // Runs even if the load throws, so a later scroll can try again.
            _loadingOlderMessages = false;
        }
    }

    private void AttachMessageScrollHandlers()
    {
        var scrollViewer = FindDescendant<ScrollViewer>(_messagesListView);
        // A different ScrollViewer, for example after the template is reapplied, replaces the old
        // subscription; finding the same one adds nothing.
        if (scrollViewer != null && !ReferenceEquals(_messagesScrollViewer, scrollViewer))
        {
            if (_messagesScrollViewer != null)
            {
                _messagesScrollViewer.ViewChanged -= OnMessagesScrollViewChanged;
            }

            _messagesScrollViewer = scrollViewer;
            _messagesScrollViewer.ViewChanged += OnMessagesScrollViewChanged;
        }

        if (!_pointerWheelHandlerAttached)
        {
            // handledEventsToo is true, so the wheel handler still runs after the inner
            // ScrollViewer has marked the event handled.
            _messagesListView.AddHandler(UIElement.PointerWheelChangedEvent, _pointerWheelHandler, true);
            _pointerWheelHandlerAttached = true;
        }
    }

    /// <summary>
    /// Searches depth-first, checking each child before its descendants, and returns the first
    /// match or null.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T typed)
            {
                return typed;
            }

            var nested = FindDescendant<T>(child);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }
}
