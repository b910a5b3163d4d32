/*
 * Builds the dialer screen in code: keypad styles, then a five-row grid bound to its binding
 * context.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace Welranex.Mobile.Views
{
    public partial class PhoneDialerView : ContentView
    {
        /// <summary>
        /// Res checks this view's resources before the application's.
        /// </summary>
        [MemberNotNull("Root")]
        [MemberNotNull("DisplayArea")]
        private void InitializeComponent()
        {
            bool isIos = DeviceInfo.Platform == DevicePlatform.iOS;

            object Res(string key) =>
                Resources.TryGetValue(key, out var value) ? value : Application.Current!.Resources[key];

            var keypadKey = new Style(typeof(Border));
            keypadKey.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = isIos ? 70d : 72d });
            keypadKey.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = isIos ? 70d : 72d });
            keypadKey.Setters.Add(new Setter { Property = Border.StrokeShapeProperty, Value = new RoundRectangle { CornerRadius = 36 } });
            keypadKey.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = isIos ? Res("OpControl") : Res("OpSurfaceAlt") });
            keypadKey.Setters.Add(new Setter { Property = Border.StrokeProperty, Value = isIos ? Brush.Transparent : Res("OpHairlineBrush") });
            keypadKey.Setters.Add(new Setter { Property = Border.StrokeThicknessProperty, Value = isIos ? 0d : 1d });
            keypadKey.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Center });
            keypadKey.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
            Resources.Add("KeypadKey", keypadKey);

            var keyDigit = new Style(typeof(Label));
            keyDigit.Setters.Add(new Setter { Property = Label.FontFamilyProperty, Value = "Poppins" });
            keyDigit.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = isIos ? 30d : 28d });
            keyDigit.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Res("OpInk") });
            keyDigit.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center });
            Resources.Add("KeyDigit", keyDigit);

            var keyLetters = new Style(typeof(Label));
            keyLetters.Setters.Add(new Setter { Property = Label.FontFamilyProperty, Value = "GeistMono" });
            keyLetters.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 9.5 });
            keyLetters.Setters.Add(new Setter { Property = Label.CharacterSpacingProperty, Value = 1d });
            keyLetters.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Res("OpMutedSoft") });
            keyLetters.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center });
            keyLetters.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0, -4, 0, 0) });
            Resources.Add("KeyLetters", keyLetters);

            Root = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                },
            };
            Root.SetValue(VisualElement.BackgroundColorProperty, Res("OpSurface"));

            // Header: line status and extension
            var header = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
                Padding = isIos ? new Thickness(16, 0, 16, 8) : new Thickness(16, 0, 16, 10),
            };
            Grid.SetRow(header, 0);
            header.SetValue(VisualElement.BackgroundColorProperty, Res("OpSurface"));

            var statusStack = new HorizontalStackLayout { Spacing = 5, VerticalOptions = LayoutOptions.Center };
            var statusBrush = new SolidColorBrush();
            statusBrush.SetBinding(SolidColorBrush.ColorProperty, new Binding("SipStatusColor"));
            var statusDot = new Ellipse
            {
                WidthRequest = 6,
                HeightRequest = 6,
                VerticalOptions = LayoutOptions.Center,
                Fill = statusBrush,
            };
            statusStack.Children.Add(statusDot);
            var statusLabel = new Label
            {
                FontFamily = "GeistMono",
                FontSize = 9.5,
                CharacterSpacing = 1,
                VerticalOptions = LayoutOptions.Center,
            };
            statusLabel.SetBinding(Label.TextProperty, new Binding("SipStatusShort"));
            statusLabel.SetBinding(Label.TextColorProperty, new Binding("SipStatusColor"));
            statusStack.Children.Add(statusLabel);
            header.Children.Add(statusStack);

            var extLabel = new Label
            {
                FontFamily = "GeistMono",
                FontSize = 11.5,
                VerticalOptions = LayoutOptions.Center,
            };
            Grid.SetColumn(extLabel, 2);
            extLabel.SetBinding(Label.TextProperty, new Binding("ExtSystemText"));
            extLabel.SetValue(Label.TextColorProperty, Res("OpMutedSoft"));
            header.Children.Add(extLabel);
            Root.Children.Add(header);

            // Display area: typed number, matches, own number and caller ID
            DisplayArea = new VerticalStackLayout
            {
                VerticalOptions = LayoutOptions.End,
                Padding = new Thickness(20, 0),
                Spacing = 0,
            };
            Grid.SetRow(DisplayArea, 1);

            var numberGrid = new Grid { MinimumHeightRequest = 46 };
            var numberLabel = new Label
            {
                FontFamily = "GeistMono",
                FontSize = 33,
                CharacterSpacing = -0.6,
                LineBreakMode = LineBreakMode.HeadTruncation,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            };
            numberLabel.SetBinding(Label.TextProperty, new Binding("Number"));
            numberLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasInput"));
            numberLabel.SetValue(Label.TextColorProperty, Res("OpInk"));
            numberGrid.Children.Add(numberLabel);

            var placeholderLabel = new Label
            {
                Text = "Name or number",
                FontSize = 19,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            };
            placeholderLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasNoInput"));
            placeholderLabel.SetValue(Label.TextColorProperty, Res("OpMutedSoft"));
            numberGrid.Children.Add(placeholderLabel);
            DisplayArea.Children.Add(numberGrid);

            var matchesStack = new VerticalStackLayout { MinimumHeightRequest = 22 };
            matchesStack.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("TopMatches"));
            var matchTemplate = new DataTemplate(() =>
            {
                var matchRow = new HorizontalStackLayout
                {
                    Spacing = 7,
                    HorizontalOptions = LayoutOptions.Center,
                };
                var matchTap = new TapGestureRecognizer();
                matchTap.Tapped += OnMatchTapped;
                matchRow.GestureRecognizers.Add(matchTap);

                var nameLabel = new Label
                {
                    FontFamily = "PoppinsMedium",
                    FontSize = 13.5,
                    VerticalOptions = LayoutOptions.Center,
                };
                nameLabel.SetBinding(Label.TextProperty, new Binding("DisplayName"));
                nameLabel.SetValue(Label.TextColorProperty, Res("OpAccentInk"));
                matchRow.Children.Add(nameLabel);

                var matchNumberLabel = new Label
                {
                    FontFamily = "GeistMono",
                    FontSize = 12,
                    VerticalOptions = LayoutOptions.Center,
                };
                matchNumberLabel.SetBinding(Label.TextProperty, new Binding("NumberText"));
                matchNumberLabel.SetValue(Label.TextColorProperty, Res("OpMuted"));
                matchRow.Children.Add(matchNumberLabel);
                return matchRow;
            });
            BindableLayout.SetItemTemplate(matchesStack, matchTemplate);
            DisplayArea.Children.Add(matchesStack);

            var callerIdGrid = new Grid
            {
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 2, 0, 0),
            };
            var myNumberLabel = new Label
            {
                FontFamily = "GeistMono",
                FontSize = 12,
            };
            myNumberLabel.SetBinding(Label.TextProperty, new Binding("MyNumberText"));
            myNumberLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasMyNumberText"));
            myNumberLabel.SetValue(Label.TextColorProperty, Res("OpMuted"));
            callerIdGrid.Children.Add(myNumberLabel);

            var callerIdPicker = new Picker
            {
                Title = "Caller ID",
                FontSize = 13,
                HorizontalTextAlignment = TextAlignment.Center,
            };
            callerIdPicker.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasCallerIdChoice"));
            callerIdPicker.SetBinding(Picker.ItemsSourceProperty, new Binding("CallerIdChoices"));
            callerIdPicker.SetBinding(Picker.SelectedIndexProperty, new Binding("CallerIdIndex"));
            callerIdPicker.SetValue(Picker.TextColorProperty, Res("OpAccentInk"));
            SemanticProperties.SetDescription(callerIdPicker, "Caller ID for this call");
            callerIdGrid.Children.Add(callerIdPicker);
            DisplayArea.Children.Add(callerIdGrid);
            Root.Children.Add(DisplayArea);

            // Keypad
            var keypad = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                },
                RowSpacing = isIos ? 11 : 10,
                Padding = new Thickness(22, 6, 22, 0),
            };
            Grid.SetRow(keypad, 2);

            void AddKey(int row, int column, string digit, string letters)
            {
                var key = new Border { Style = (Style)Resources["KeypadKey"] };
                Grid.SetRow(key, row);
                Grid.SetColumn(key, column);
                var keyTap = new TapGestureRecognizer { CommandParameter = digit };
                keyTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("AppendCommand"));
                key.GestureRecognizers.Add(keyTap);
                key.Content = new VerticalStackLayout
                {
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        new Label { Text = digit, Style = (Style)Resources["KeyDigit"] },
                        new Label { Text = letters, Style = (Style)Resources["KeyLetters"] },
                    },
                };
                keypad.Children.Add(key);
            }

            AddKey(0, 0, "1", " ");
            AddKey(0, 1, "2", "ABC");
            AddKey(0, 2, "3", "DEF");
            AddKey(1, 0, "4", "GHI");
            AddKey(1, 1, "5", "JKL");
            AddKey(1, 2, "6", "MNO");
            AddKey(2, 0, "7", "PQRS");
            AddKey(2, 1, "8", "TUV");
            AddKey(2, 2, "9", "WXYZ");
            AddKey(3, 0, "*", " ");
            AddKey(3, 1, "0", "+");
            AddKey(3, 2, "#", " ");
            Root.Children.Add(keypad);

            // Call and backspace
            var actionRow = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(44)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(new GridLength(44)),
                },
                Padding = new Thickness(22, 14, 22, 4),
            };
            Grid.SetRow(actionRow, 3);

            var callButton = new Border
            {
                WidthRequest = isIos ? 70 : 72,
                HeightRequest = isIos ? 70 : 72,
                StrokeShape = new RoundRectangle { CornerRadius = 36 },
                StrokeThickness = 0,
                HorizontalOptions = LayoutOptions.Center,
                Shadow = new Shadow
                {
                    Brush = new SolidColorBrush(Color.FromArgb("#26000000")),
                    Offset = new Point(0, 4),
                    Radius = 14f,
                },
            };
            Grid.SetColumn(callButton, 1);
            callButton.SetValue(VisualElement.BackgroundColorProperty, Res("OpSuccess"));
            var callTap = new TapGestureRecognizer();
            callTap.Tapped += OnCallTapped;
            callButton.GestureRecognizers.Add(callTap);

            var phoneIcon = new Microsoft.Maui.Controls.Shapes.Path
            {
                Stroke = Brush.White,
                StrokeThickness = 1.6,
                StrokeLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                WidthRequest = 30,
                HeightRequest = 30,
                Aspect = Stretch.Uniform,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            phoneIcon.SetValue(Microsoft.Maui.Controls.Shapes.Path.DataProperty, Res("IconPhone"));
            callButton.Content = phoneIcon;
            actionRow.Children.Add(callButton);

            var backspaceButton = new ContentView
            {
                VerticalOptions = LayoutOptions.Center,
                MinimumHeightRequest = 44,
                MinimumWidthRequest = 44,
            };
            Grid.SetColumn(backspaceButton, 2);
            backspaceButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasInput"));
            var backspaceTap = new TapGestureRecognizer();
            backspaceTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BackspaceCommand"));
            backspaceButton.GestureRecognizers.Add(backspaceTap);

            var backspaceIcon = new Microsoft.Maui.Controls.Shapes.Path
            {
                StrokeThickness = 1.6,
                StrokeLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                WidthRequest = 24,
                HeightRequest = 24,
                Aspect = Stretch.Uniform,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            backspaceIcon.SetValue(Microsoft.Maui.Controls.Shapes.Path.DataProperty, Res("IconBackspace"));
            backspaceIcon.SetValue(Shape.StrokeProperty, Res("OpMutedBrush"));
            backspaceButton.Content = backspaceIcon;
            actionRow.Children.Add(backspaceButton);
            Root.Children.Add(actionRow);

            // Hint
            var hintStack = new VerticalStackLayout
            {
                Spacing = 2,
                Margin = new Thickness(0, 0, 0, 8),
            };
            Grid.SetRow(hintStack, 4);
            var hintLabel = new Label
            {
                FontSize = 12,
                HorizontalOptions = LayoutOptions.Center,
            };
            hintLabel.SetBinding(Label.TextProperty, new Binding("Hint"));
            hintLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasHint"));
            hintLabel.SetValue(Label.TextColorProperty, Res("OpMutedSoft"));
            hintStack.Children.Add(hintLabel);
            Root.Children.Add(hintStack);

            Content = Root;
        }
    }
}
