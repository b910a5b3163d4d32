using Welranex.Mobile.ViewModels;
using Microsoft.Maui.Controls;

namespace Welranex.Mobile.Pages
{
    public partial class InCallPage
    {
        /// <summary>
        /// Row-major phone layout. The order fixes each key's cell through the row and column
        /// arithmetic in the loop below.
        /// </summary>
        static readonly string[] DtmfKeys = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "*", "0", "#" };

        View BuildCallLayout()
        {
            var callerPanel = new VerticalStackLayout();
            // The caller panel shows on IsKeypadClosed and the keypad panel on IsKeypadOpen. The
            // two swap cleanly only if the view model keeps these properties opposite.
            callerPanel.SetBinding(VisualElement.IsVisibleProperty, static (InCallViewModel source) => source.IsKeypadClosed);

            var initialsLabel = new Label();
            initialsLabel.SetBinding(Label.TextProperty, static (InCallViewModel source) => source.Initials);
            callerPanel.Children.Add(initialsLabel);

            var displayNameLabel = new Label();
            displayNameLabel.SetBinding(Label.TextProperty, static (InCallViewModel source) => source.DisplayName);
            callerPanel.Children.Add(displayNameLabel);

            var numberLabel = new Label();
            numberLabel.SetBinding(Label.TextProperty, static (InCallViewModel source) => source.NumberText);
            callerPanel.Children.Add(numberLabel);

            var timerLabel = new Label();
            // String-path bindings like this one resolve by name at runtime, unlike the lambda
            // bindings, so renaming the property breaks them silently.
            timerLabel.SetBinding(Label.TextProperty, nameof(InCallViewModel.TimerText));
            timerLabel.SetBinding(Label.TextColorProperty, static (InCallViewModel source) => source.TimerColor);
            callerPanel.Children.Add(timerLabel);

            var keypadPanel = new VerticalStackLayout();
            keypadPanel.SetBinding(VisualElement.IsVisibleProperty, nameof(InCallViewModel.IsKeypadOpen));

            var dtmfDisplayLabel = new Label();
            dtmfDisplayLabel.SetBinding(Label.TextProperty, nameof(InCallViewModel.DtmfDisplay));
            keypadPanel.Children.Add(dtmfDisplayLabel);

            // Three star columns by four star rows split the space evenly for the twelve keys.
            var keypadGrid = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition(), new ColumnDefinition() },
                RowDefinitions = { new RowDefinition(), new RowDefinition(), new RowDefinition(), new RowDefinition() }
            };
            for (int i = 0; i < DtmfKeys.Length; i++)
            {
                // The parameter equals the label, so DtmfCommand receives the key's own string.
                var keyButton = new Button { Text = DtmfKeys[i], CommandParameter = DtmfKeys[i] };
                keyButton.SetBinding(Button.CommandProperty, static (InCallViewModel source) => source.DtmfCommand);
                // Index 9 "*" gives row 3, column 0, and index 11 "#" gives row 3, column 2.
                Grid.SetRow(keyButton, i / 3);
                Grid.SetColumn(keyButton, i % 3);
                keypadGrid.Children.Add(keyButton);
            }
            keypadPanel.Children.Add(keypadGrid);

            var transferPanel = new VerticalStackLayout();
            transferPanel.SetBinding(VisualElement.IsVisibleProperty, nameof(InCallViewModel.IsTransferOpen));

            var transferEntry = new Entry();
            // TwoWay lets the typed target flow back into TransferTarget.
            transferEntry.SetBinding(Entry.TextProperty, static (InCallViewModel source) => source.TransferTarget, BindingMode.TwoWay);
            transferPanel.Children.Add(transferEntry);

            return new VerticalStackLayout
            {
                Children = { callerPanel, keypadPanel, transferPanel }
            };
        }
    }
}
