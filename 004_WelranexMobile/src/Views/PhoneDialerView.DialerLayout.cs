/*
 * Builds the dialer screen in code as one vertical stack: a status row, an extension label, a
 * number entry, a suggestion list, an idle panel and a digit keypad. Each binding names a
 * DialerViewModel property without a source, so it resolves against whatever BindingContext the
 * returned view inherits. Suggestion rows bind to each DialerSuggestion item instead. Typed digits
 * flow back through the two-way Number binding, and keypad taps reach the view model through
 * AppendCommand.
 */
using Welranex.Mobile.ViewModels;
using Microsoft.Maui.Controls;

namespace Welranex.Mobile.Views;

public partial class PhoneDialerView : ContentView
{
    private View BuildDialerLayout()
    {
        // A corner radius of half the 10-unit size makes the box a round status dot.
        var statusDot = new BoxView { WidthRequest = 10, HeightRequest = 10, CornerRadius = 5 };
        statusDot.SetBinding(BoxView.ColorProperty, nameof(DialerViewModel.SipStatusColor));

        var statusLabel = new Label();
        statusLabel.SetBinding(Label.TextProperty, nameof(DialerViewModel.SipStatusShort));
        statusLabel.SetBinding(Label.TextColorProperty, nameof(DialerViewModel.SipStatusColor));

        var extSystemLabel = new Label();
        extSystemLabel.SetBinding(Label.TextProperty, nameof(DialerViewModel.ExtSystemText));

        var numberEntry = new Entry { Keyboard = Keyboard.Telephone };
        numberEntry.SetBinding(Entry.TextProperty, nameof(DialerViewModel.Number), BindingMode.TwoWay);

        var matchesList = new CollectionView
        {
            ItemTemplate = new DataTemplate(() =>
            {
                var nameLabel = new Label();
                nameLabel.SetBinding(Label.TextProperty, nameof(DialerSuggestion.DisplayName));
                var numberLabel = new Label();
                numberLabel.SetBinding(Label.TextProperty, nameof(DialerSuggestion.NumberText));
                return new VerticalStackLayout { Children = { nameLabel, numberLabel } };
            })
        };
        // The list and the idle panel are shown by separate HasInput and HasNoInput properties, so
        // which one appears depends on the view model keeping both in step.
        matchesList.SetBinding(IsVisibleProperty, nameof(DialerViewModel.HasInput));
        matchesList.SetBinding(ItemsView.ItemsSourceProperty, nameof(DialerViewModel.TopMatches));

        var myNumberLabel = new Label();
        myNumberLabel.SetBinding(Label.TextProperty, nameof(DialerViewModel.MyNumberText));
        myNumberLabel.SetBinding(IsVisibleProperty, nameof(DialerViewModel.HasMyNumberText));

        var callerIdPicker = new Picker();
        callerIdPicker.SetBinding(IsVisibleProperty, nameof(DialerViewModel.HasCallerIdChoice));
        callerIdPicker.SetBinding(Picker.ItemsSourceProperty, nameof(DialerViewModel.CallerIdChoices));
        // The binding is two-way, so picking a caller ID writes its index back to CallerIdIndex.
        callerIdPicker.SetBinding(Picker.SelectedIndexProperty, nameof(DialerViewModel.CallerIdIndex), BindingMode.TwoWay);

        var idlePanel = new VerticalStackLayout { Children = { myNumberLabel, callerIdPicker } };
        idlePanel.SetBinding(IsVisibleProperty, nameof(DialerViewModel.HasNoInput));

        var keypad = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition(), new ColumnDefinition() },
            RowDefinitions = { new RowDefinition(), new RowDefinition() }
        };
        for (int i = 0; i < 6; i++)
        {
            string digit = (i + 1).ToString();
            // The digit is both the label and the command parameter, so AppendCommand receives the
            // same string the button shows.
            var key = new Button { Text = digit, CommandParameter = digit };
            key.SetBinding(Button.CommandProperty, nameof(DialerViewModel.AppendCommand));
            // Index i goes to column i % 3 and row i / 3; for example, i = 4 gives digit 5 at
            // column 1, row 1.
            keypad.Add(key, i % 3, i / 3);
        }

        return new VerticalStackLayout
        {
            Children =
            {
                new HorizontalStackLayout { Spacing = 6, Children = { statusDot, statusLabel } },
                extSystemLabel,
                numberEntry,
                matchesList,
                idlePanel,
                keypad
            }
        };
    }
}
