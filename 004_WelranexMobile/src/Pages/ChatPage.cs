using Welranex.Mobile.Controls;
using Welranex.Mobile.ViewModels;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls.Xaml;
using Path = System.IO.Path;

namespace Welranex.Mobile.Pages;

// Chat surface: plugs the ChatViewModel into the PhoneChatListView /
// PhoneChatThreadView subviews through a PhoneSubHeader back-navigation row.
public partial class ChatPage : ContentPage
{
   /// <summary>
   /// Held for the page's lifetime; the constructor subscribes to its PropertyChanged and nothing
   /// here unsubscribes.
   /// </summary>
   readonly ChatViewModel _vm;
   Microsoft.Maui.Controls.Window? _window;

   public ChatPage(ChatViewModel vm)
   {
      InitializeComponent();
      BindingContext = _vm = vm;
      _vm.PropertyChanged += OnVmPropertyChanged;
   }

   protected override async void OnAppearing()
   {
      base.OnAppearing();

      _vm.Attach();
      // Window is captured so OnDisappearing detaches from the same instance even if Window has
      // changed or gone null by then.
      _window = Window;
      if (_window != null)
      {
         _window.Activated += OnWindowActivated;
         _window.Deactivated += OnWindowDeactivated;
      }

      // Attach and the window handlers are set up before this await, so they are live even while
      // loading is still running.
      await _vm.LoadAsync(true);
   }

   protected override void OnDisappearing()
   {
      base.OnDisappearing();
      // The view is marked hidden before Detach, so the view model stops treating the chat as on
      // screen first.
      _vm.SetViewVisible(false);
      _vm.Detach();
      if (_window != null)
      {
         _window.Activated -= OnWindowActivated;
         _window.Deactivated -= OnWindowDeactivated;
         _window = null;
      }
   }

   void OnWindowActivated(object? sender, EventArgs e) => _vm.SetWindowActive(true);
   void OnWindowDeactivated(object? sender, EventArgs e) => _vm.SetWindowActive(false);

   async void OnRowActivated(object? sender, ChatRow row)
   {
      await _vm.OpenConversationAsync(row);
      // Scrolling waits for OpenConversationAsync to finish so the thread holds the opened
      // conversation's messages.
      ThreadView.ScrollToNewest();
   }

   // Drive the header title off the active-pane state — the list case
   // shows "Chat", the thread case shows the thread title.
   void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
   {
      switch (e.PropertyName)
      {
         case nameof(ChatViewModel.IsThreadPane):
         case nameof(ChatViewModel.ThreadTitle):
            // Both properties are watched because either one can change the title alone.
            Header.Title = _vm.IsThreadPane ? _vm.ThreadTitle : "Chat";
            break;
      }
   }

   /// <summary>Tapping a person in the picker opens (or starts) the direct conversation with them.</summary>
   async void OnPickerRowTapped(object? sender, TappedEventArgs e)
   {
      if ((sender as BindableObject)?.BindingContext is not ChatPickerRow row) return;
      await _vm.StartDmAsync(row);
      ThreadView.ScrollToNewest();
   }

   async void OnBackRequested(object? sender, EventArgs e)
   {
      // List view → navigate back out of this page. Thread view →
      // return to the inbox list.
      if (_vm.IsListPane)
         await Shell.Current.GoToAsync("..");
      else
         _vm.BackCommand.Execute(null);
   }

   protected override bool OnBackButtonPressed()
   {
      // Hardware back in thread view pops to the inbox list, matching
      // the in-page back arrow. Hardware back in list view falls
      // through to base, popping this page off the Navigation stack.
      if (_vm.IsListPane) return base.OnBackButtonPressed();
      // Returning true consumes the press so the page stays open while the thread closes.
      _vm.BackCommand.Execute(null);
      return true;
   }

}
