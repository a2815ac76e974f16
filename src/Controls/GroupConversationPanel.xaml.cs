/*
 * Code-behind that slides a voice-channel side pane open and shut by animating its width and
 * opacity, driven by the channels button and the close button. Opening makes the pane visible,
 * asks the bound MainViewModel to refresh its voice channels when that command allows, and then
 * widens the pane. Closing narrows the pane to zero and collapses it. A shared transition counter
 * and the open flag let each storyboard's Completed handler detect that a newer transition has
 * begun, so a late completion never overwrites the state set by a later open or close.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Rennofen.WinUI.ViewModels;

namespace Rennofen.WinUI.Controls
{
    public sealed partial class GroupConversationPanel : UserControl
    {
        private const double VoicePaneExpandedWidth = 260;
        /// <summary>
        /// Incremented on every open and close; each storyboard captures its own value so its
        /// Completed handler can tell that it has been superseded.
        /// </summary>
        private int _voicePaneTransitionVersion;
        private bool _isVoicePaneOpen;
        /// <summary>
        /// The most recently started storyboard, stopped before a new one begins so that two
        /// animations never compete for Width and Opacity.
        /// </summary>
        private Storyboard? _voicePaneStoryboard;

        public GroupConversationPanel()
        {
            InitializeComponent();
        }

        private void OnVoiceChannelsButtonClick(object sender, RoutedEventArgs e)
        {
            if (_isVoicePaneOpen)
            {
                CloseVoicePane();
                return;
            }

            OpenVoicePane();
        }

        private void OnCloseVoicePaneClick(object sender, RoutedEventArgs e)
        {
            CloseVoicePane();
        }

        private void OpenVoicePane()
        {
            var version = ++_voicePaneTransitionVersion;
            _isVoicePaneOpen = true;
            _voicePaneStoryboard?.Stop();
            // The pane is made visible before animating, because a collapsed pane would not render
            // while its width grows.
            VoicePanePanel.Visibility = Visibility.Visible;
            if (DataContext is MainViewModel viewModel
                && viewModel.RefreshVoiceChannelsCommand.CanExecute(null))
            {
                viewModel.RefreshVoiceChannelsCommand.Execute(null);
            }

            var storyboard = new Storyboard();
            AddDoubleAnimation(storyboard, VoicePanePanel, "Width", VoicePaneExpandedWidth, TimeSpan.FromMilliseconds(230), enableEase: true);
            AddDoubleAnimation(storyboard, VoicePanePanel, "Opacity", 1, TimeSpan.FromMilliseconds(150));
            storyboard.Completed += (_, _) =>
            {
                // Example: an open followed quickly by a close takes versions 1 and 2; when the
                // open storyboard finishes, 1 != 2, so it leaves the closing pane alone.
                if (version != _voicePaneTransitionVersion || !_isVoicePaneOpen)
                {
                    return;
                }

                VoicePanePanel.Width = VoicePaneExpandedWidth;
                VoicePanePanel.Opacity = 1;
            };

            _voicePaneStoryboard = storyboard;
            storyboard.Begin();
        }

        private void CloseVoicePane()
        {
            // Returns early only when the pane is both marked closed and already invisible; a pane
            // left visible by an interrupted transition is closed again.
            if (!_isVoicePaneOpen && VoicePanePanel.Visibility != Visibility.Visible)
            {
                return;
            }

            var version = ++_voicePaneTransitionVersion;
            _isVoicePaneOpen = false;
            _voicePaneStoryboard?.Stop();
            var storyboard = new Storyboard();
            AddDoubleAnimation(storyboard, VoicePanePanel, "Width", 0, TimeSpan.FromMilliseconds(180), enableEase: true);
            AddDoubleAnimation(storyboard, VoicePanePanel, "Opacity", 0, TimeSpan.FromMilliseconds(100));
            storyboard.Completed += (_, _) =>
            {
                if (version != _voicePaneTransitionVersion || _isVoicePaneOpen)
                {
                    return;
                }

                VoicePanePanel.Visibility = Visibility.Collapsed;
                VoicePanePanel.Width = 0;
                VoicePanePanel.Opacity = 0;
            };

            _voicePaneStoryboard = storyboard;
            storyboard.Begin();
        }

        private static void AddDoubleAnimation(
            Storyboard storyboard,
            DependencyObject target,
            string property,
            double to,
            TimeSpan duration,
            bool enableEase = false)
        {
            // No From value is set, so each animation starts from the current width and opacity,
            // and an interrupted transition continues smoothly from wherever it stopped.
            var animation = new DoubleAnimation
            {
                To = to,
                Duration = duration,
                EnableDependentAnimation = true,
            };
            if (enableEase)
            {
                animation.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
            }

            Storyboard.SetTarget(animation, target);
            Storyboard.SetTargetProperty(animation, property);
            storyboard.Children.Add(animation);
        }
    }
}
