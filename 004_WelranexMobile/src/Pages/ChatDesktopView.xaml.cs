/*
 * Connects the view's Loaded and Unloaded lifecycle and the host window's Activated and
 * Deactivated events to the view model, so it knows when the chat is attached, visible and in an
 * active window. Each tap or menu handler reads the row or bubble from the sender's
 * BindingContext. It does nothing when no view model is bound or the item has the wrong type. The
 * handlers that open a conversation, DM or channel await the view model and then scroll the
 * message list to its last item. The view model is read from BindingContext on every use, so it is
 * never cached.
 */
using System;
using System.Linq;
using Microsoft.Maui.Controls;
using Welranex.Mobile.ViewModels;

namespace Welranex.Mobile.Pages
{
    /// <summary>
    /// Code-behind handles view concerns only (lifecycle, window focus, scrolling,
    /// taps) and forwards them to ChatViewModel.
    /// </summary>
    public partial class ChatDesktopView : ContentView
    {
        /// <summary>
        /// The window whose events OnLoaded subscribed to, kept so OnUnloaded unsubscribes from
        /// that same instance.
        /// </summary>
        private Window _window;

        public ChatDesktopView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private ChatViewModel Vm => BindingContext as ChatViewModel;

        private void OnLoaded(object sender, EventArgs e)
        {
            Vm?.Attach();
            // When the view has no Window yet, this falls back to the application's first window;
            // if there is neither, activation is simply not tracked.
            _window = Window ?? Application.Current?.Windows.FirstOrDefault();
            if (_window != null)
            {
                _window.Activated += OnWindowActivated;
                _window.Deactivated += OnWindowDeactivated;
            }
            // Sends the starting visibility here, because OnPropertyChanged only reports later
            // changes.
            Vm?.SetViewVisible(IsVisible);
        }

        private void OnUnloaded(object sender, EventArgs e)
        {
            Vm?.Detach();
            // Visibility is reported as false on unload regardless of IsVisible.
            Vm?.SetViewVisible(false);
            if (_window != null)
            {
                _window.Activated -= OnWindowActivated;
                _window.Deactivated -= OnWindowDeactivated;
                // Clearing the reference makes a second Unloaded skip unsubscribing.
                _window = null;
            }
        }

        private void OnWindowActivated(object sender, EventArgs e)
        {
            Vm?.SetWindowActive(true);
        }

        private void OnWindowDeactivated(object sender, EventArgs e)
        {
            Vm?.SetWindowActive(false);
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // Only IsVisible changes go to the view model; every other property just runs the base
            // handling.
            if (propertyName == nameof(IsVisible))
            {
                Vm?.SetViewVisible(IsVisible);
            }
        }

        private async void OnConversationClicked(object sender, EventArgs e)
        {
            if (Vm == null)
            {
                return;
            }

            // Senders whose context is not a ChatRow, such as a header or placeholder, are
            // ignored.
            if (!((sender as BindableObject)?.BindingContext is ChatRow row))
            {
                return;
            }

            await Vm.OpenConversationAsync(row);
            // Runs after the open completes, so the list already holds the conversation's messages
            // when it scrolls.
            ScrollToNewest();
        }

        private void OnBackRequested(object sender, EventArgs e)
        {
            Vm?.BackCommand.Execute(null);
        }

        private void OnComposerCompleted(object sender, EventArgs e)
        {
            Vm?.SendCommand.Execute(null);
        }

        /// <summary>Tapping a person in the DM picker starts a direct message with them.</summary>
        private async void OnPickerRowClicked(object sender, EventArgs e)
        {
            if (Vm == null)
            {
                return;
            }

            if (!((sender as BindableObject)?.BindingContext is ChatPickerRow row))
            {
                return;
            }

            await Vm.StartDmAsync(row);
            ScrollToNewest();
        }

        /// <summary>
        /// Tapping a channel row joins and opens that channel via the view model.
        /// </summary>
        private async void OnJoinChannelClicked(object sender, EventArgs e)
        {
            if (Vm == null)
            {
                return;
            }

            if (!((sender as BindableObject)?.BindingContext is ChatChannelRow row))
            {
                return;
            }

            await Vm.JoinChannelAsync(row);
            ScrollToNewest();
        }

        /// <summary>Tapping an attachment card hands the bubble to the view model to open it.</summary>
        private void OnAttachmentTapped(object sender, TappedEventArgs e)
        {
            if ((sender as BindableObject)?.BindingContext is ChatBubble bubble)
            {
                Vm?.OnAttachmentTapped(bubble);
            }
        }

        /// <summary>Menu item that copies the bubble's message via the view model.</summary>
        private async void OnCopyMessageClicked(object sender, EventArgs e)
        {
            if ((sender as BindableObject)?.BindingContext is ChatBubble bubble && Vm != null)
            {
                await Vm.CopyMessageAsync(bubble);
            }
        }

        /// <summary>Tap gesture that copies the bubble's message via the view model.</summary>
        private async void OnCopyMessageTapped(object sender, TappedEventArgs e)
        {
            if ((sender as BindableObject)?.BindingContext is ChatBubble bubble && Vm != null)
            {
                await Vm.CopyMessageAsync(bubble);
            }
        }

        private void ScrollToNewest()
        {
            // Requires a non-null Messages with at least one item; with 5 messages it targets
            // index 4.
            if (Vm?.Messages is { Count: > 0 } messages)
            {
                // The null group argument and animate set to false jump straight to the last item,
                // aligned to the bottom.
                MessagesList.ScrollTo(messages[messages.Count - 1], null, ScrollToPosition.End, false);
            }
        }
    }
}
