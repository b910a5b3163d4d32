using System;
using System.Linq;
using Welranex.Mobile.Services;
using Microsoft.Maui.Controls;

namespace Welranex.Mobile.ViewModels
{
    /// Hotkey interaction model for one row: record toggles capture, clear removes the gesture.
    /// Gestures and conflicts are resolved back through the parent `SettingsViewModel` by action.
    public sealed class HotkeyRowViewModel : ViewModelBase
    {
        private readonly SettingsViewModel _parent;
        private bool _isRecording;

        public HotkeyRowViewModel(SettingsViewModel parent, HotkeyAction action, string label, bool isFirst)
        {
            _parent = parent;
            Action = action;
            Label = label;
            // Stored inverted so the view binds straight to the divider's visibility.
            IsNotFirst = !isFirst;
            // The row passes itself to the parent, which owns all gesture state and decides what
            // recording or clearing does.
            RecordCommand = new Command(() => _parent.ToggleHotkeyRecording(this));
            ClearCommand = new Command(() => _parent.ClearHotkey(this));
        }

        /// Which action this row controls — `SettingsViewModel` looks up the gesture and conflicts
        /// through this rather than the row tracking its own value.
        public HotkeyAction Action { get; }
        public string Label { get; }
        /// `false` only for the first row, so it gets its top divider suppressed.
        public bool IsNotFirst { get; }
        public Command RecordCommand { get; }
        public Command ClearCommand { get; }
        /// <summary>
        /// Recording changes what the derived properties return, so they are re-raised only when
        /// the flag actually flips.
        /// </summary>
        public bool IsRecording { get => _isRecording; set { if (Set(ref _isRecording, value)) Refresh(); } }

        public string CapText
        {
            get
            {
                if (_isRecording) return "Press keys…";
                return _parent.GetHotkeyGesture(Action)?.DisplayText ?? "Not set";
            }
        }

        /// <summary>
        /// While recording, both this and HasConflict read false, so the old gesture does not show
        /// during capture.
        /// </summary>
        public bool HasGesture => !_isRecording && _parent.GetHotkeyGesture(Action) is not null;
        public bool HasConflict => !_isRecording && _parent.IsHotkeyConflicted(Action);

        /// Re-raises the properties derived from the recording state and the parent's gestures.
        public void Refresh()
        {
            OnPropertyChanged(nameof(CapText));
            OnPropertyChanged(nameof(HasGesture));
            OnPropertyChanged(nameof(HasConflict));
        }
    }
}
