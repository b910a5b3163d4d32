/*
 * Builds the whole settings page in code. It adds two label styles to the page resources, builds
 * each setting as a padded grid row, and stacks the rows into bordered groups under section
 * headings. Those groups sit in a scroll view below a header. Subtitles, the connection dot colour
 * and the visibility of the push rows are bound by property path to the binding context. The three
 * switches and the tappable rows are wired to the page's handler methods.
 */
using System.Diagnostics.CodeAnalysis;
using Welranex.Mobile.Controls;
using Welranex.Mobile.ViewModels;
using Microsoft.Maui.Controls.Shapes;
using Path = Microsoft.Maui.Controls.Shapes.Path;

namespace Welranex.Mobile.Pages;

// Settings — grouped tables: calls, notifications and system rows
// (connection, push, keep-connected, pairing, version), then sign-out.
public partial class SettingsPage : ContentPage
{
    static bool IsIOS => DeviceInfo.Platform == DevicePlatform.iOS;

    /// <summary>
    /// Tells nullable analysis that these three switch properties are assigned by the time this
    /// method returns.
    /// </summary>
    [MemberNotNull(nameof(MobileDataSwitch))]
    [MemberNotNull(nameof(TranscriptSwitch))]
    [MemberNotNull(nameof(KeepConnectedSwitch))]
    void InitializeComponent()
    {
        Title = "Settings";
        Shell.SetNavBarIsVisible(this, false);

        Resources.Add("SettingTitle", new Style(typeof(Label))
        {
            Setters =
            {
                new Setter { Property = Label.FontSizeProperty, Value = IsIOS ? 16d : 15.5 },
                new Setter { Property = Label.TextColorProperty, Value = Res("OpInk") },
            },
        });
        Resources.Add("SettingSub", new Style(typeof(Label))
        {
            Setters =
            {
                new Setter { Property = Label.FontSizeProperty, Value = 12.5 },
                new Setter { Property = Label.TextColorProperty, Value = Res("OpMuted") },
            },
        });

        // Calls
        var audioRow = SettingRow(13);
        audioRow.Children.Add(new VerticalStackLayout
        {
            Spacing = 1,
            Children =
            {
                TitleLabel("Audio devices"),
                BoundSub(nameof(SettingsViewModel.AudioDeviceSummary)),
            },
        });
        audioRow.Children.Add(InColumn(RowIcon("IconChevronRight"), 1));
        AddTap(audioRow, OnAudioDevicesTapped);

        var forwardingRow = SettingRow(13, GridLength.Auto);
        forwardingRow.ColumnSpacing = 8;
        forwardingRow.Children.Add(Centered(TitleLabel("Call forwarding")));
        forwardingRow.Children.Add(InColumn(Centered(MutedMono("Off")), 1));
        forwardingRow.Children.Add(InColumn(RowIcon("IconChevronRight"), 2));

        MobileDataSwitch = AccentSwitch();
        MobileDataSwitch.Toggled += OnMobileDataToggled;
        var mobileDataRow = SettingRow(10);
        mobileDataRow.Children.Add(new VerticalStackLayout
        {
            Spacing = 1,
            VerticalOptions = LayoutOptions.Center,
            Children = { TitleLabel("Use mobile data for calls"), SubLabel("Wi-Fi only when off") },
        });
        mobileDataRow.Children.Add(InColumn(MobileDataSwitch, 1));

        // Notifications
        var incomingRow = SettingRow(13);
        incomingRow.Children.Add(new VerticalStackLayout
        {
            Spacing = 1,
            Children = { TitleLabel("Incoming calls"), SubLabel("Ringtone, vibration") },
        });
        incomingRow.Children.Add(InColumn(RowIcon("IconChevronRight"), 1));
        AddTap(incomingRow, OnIncomingCallsTapped);

        TranscriptSwitch = AccentSwitch();
        TranscriptSwitch.Toggled += OnTranscriptToggled;
        var transcriptRow = SettingRow(10);
        transcriptRow.Children.Add(Centered(TitleLabel("Voicemail transcripts")));
        transcriptRow.Children.Add(InColumn(TranscriptSwitch, 1));

        // System
        var urlLabel = MutedMono(null);
        urlLabel.LineBreakMode = LineBreakMode.TailTruncation;
        urlLabel.SetBinding(Label.TextProperty, nameof(SettingsViewModel.SystemUrl));

        var dotBrush = new SolidColorBrush();
        dotBrush.SetBinding(SolidColorBrush.ColorProperty, nameof(SettingsViewModel.ConnectionDotColor));
        var connectionLine = new Label
        {
            FontFamily = "GeistMono",
            FontSize = 9.5,
            CharacterSpacing = 1,
            VerticalOptions = LayoutOptions.Center,
        };
        connectionLine.SetBinding(Label.TextProperty, nameof(SettingsViewModel.ConnectionLine));
        connectionLine.SetBinding(Label.TextColorProperty, nameof(SettingsViewModel.ConnectionDotColor));

        var connectedRow = SettingRow(13);
        connectedRow.ColumnSpacing = 8;
        connectedRow.Children.Add(new VerticalStackLayout
        {
            Spacing = 1,
            Children = { TitleLabel("Connected to"), urlLabel },
        });
        connectedRow.Children.Add(InColumn(new HorizontalStackLayout
        {
            Spacing = 5,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Ellipse
                {
                    WidthRequest = 6,
                    HeightRequest = 6,
                    VerticalOptions = LayoutOptions.Center,
                    Fill = dotBrush,
                },
                connectionLine,
            },
        }, 1));

        var reconnectRow = SettingRow(13);
        reconnectRow.Children.Add(new VerticalStackLayout
        {
            Spacing = 1,
            Children = { TitleLabel("Reconnect"), BoundSub(nameof(SettingsViewModel.ConnectionStatus)) },
        });
        reconnectRow.Children.Add(InColumn(AccentIcon("IconRefresh", 20), 1));
        AddTap(reconnectRow, OnReconnectTapped);

        var pushDivider = Hairline();
        pushDivider.SetBinding(VisualElement.IsVisibleProperty, nameof(SettingsViewModel.PushSupported));
        var pushRow = SettingRow(13);
        pushRow.SetBinding(VisualElement.IsVisibleProperty, nameof(SettingsViewModel.PushSupported));
        pushRow.Children.Add(new VerticalStackLayout
        {
            Spacing = 1,
            Children = { TitleLabel("Calls when the app is closed"), BoundSub(nameof(SettingsViewModel.PushStatus)) },
        });
        pushRow.Children.Add(InColumn(AccentIcon("IconRefresh", 20), 1));
        AddTap(pushRow, OnPushTapped);

        var keepConnectedDivider = Hairline();
        keepConnectedDivider.SetBinding(VisualElement.IsVisibleProperty, nameof(SettingsViewModel.PushSupported));
        KeepConnectedSwitch = AccentSwitch();
        KeepConnectedSwitch.Toggled += OnKeepConnectedToggled;
        var keepConnectedRow = SettingRow(10);
        keepConnectedRow.SetBinding(VisualElement.IsVisibleProperty, nameof(SettingsViewModel.PushSupported));
        keepConnectedRow.Children.Add(new VerticalStackLayout
        {
            Spacing = 1,
            VerticalOptions = LayoutOptions.Center,
            Children = { TitleLabel("Keep connected"), SubLabel("Calls ring instantly · uses more battery") },
        });
        keepConnectedRow.Children.Add(InColumn(KeepConnectedSwitch, 1));

        var pairRow = SettingRow(13);
        pairRow.Children.Add(new VerticalStackLayout
        {
            Spacing = 1,
            Children = { TitleLabel("Pair another device"), SubLabel("Show a QR code") },
        });
        pairRow.Children.Add(InColumn(AccentIcon("IconQr", 20), 1));
        AddTap(pairRow, OnPairTapped);

        var appNameLabel = Centered(TitleLabel());
        appNameLabel.SetBinding(Label.TextProperty, nameof(SettingsViewModel.AppName));
        var versionLabel = Centered(MutedMono(null));
        versionLabel.SetBinding(Label.TextProperty, nameof(SettingsViewModel.AppVersion));
        var versionRow = SettingRow(13);
        versionRow.Children.Add(appNameLabel);
        versionRow.Children.Add(InColumn(versionLabel, 1));

        // Sign out
        var signOut = new Border
        {
            Margin = new Thickness(16, 20, 16, 0),
            BackgroundColor = IsIOS ? Res("OpControl") as Color : Colors.Transparent,
            Stroke = IsIOS ? Brush.Transparent : Res("OpHairlineBrush") as Brush,
            StrokeThickness = IsIOS ? 0 : 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(IsIOS ? 13 : 25) },
            HeightRequest = IsIOS ? 48 : 50,
            Content = new HorizontalStackLayout
            {
                Spacing = 8,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    AccentIcon("IconSignOut", 19),
                    new Label
                    {
                        Text = "Sign out",
                        FontFamily = "PoppinsMedium",
                        FontSize = IsIOS ? 16.5 : 15,
                        TextColor = Res("OpAccentInk") as Color,
                        VerticalOptions = LayoutOptions.Center,
                    },
                },
            },
        };
        AddTap(signOut, OnSignOutTapped);

        var header = new PhoneSubHeader();
        header.SetValue(PhoneSubHeader.TitleProperty, "Settings");
        Grid.SetRow(header, 0);

        var scroll = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(0, 0, 0, 26),
                Children =
                {
                    SectionHeading("CALLS", "Calls"),
                    Group(audioRow, Hairline(), forwardingRow, Hairline(), mobileDataRow),
                    SectionHeading("NOTIFICATIONS", "Notifications"),
                    Group(incomingRow, Hairline(), transcriptRow),
                    SectionHeading("SYSTEM", "System"),
                    Group(connectedRow, Hairline(), reconnectRow, pushDivider, pushRow,
                        keepConnectedDivider, keepConnectedRow, Hairline(), pairRow,
                        Hairline(), versionRow),
                    signOut,
                },
            },
        };
        Grid.SetRow(scroll, 1);

        var root = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            BackgroundColor = Res("OpBg") as Color,
        };
        root.Children.Add(header);
        root.Children.Add(scroll);
        Content = root;
    }

    // Page resources first, then the app's shared dictionary.
    object? Res(string key)
    {
        if (Resources.TryGetValue(key, out var value)) return value;
        // Falls back to the application dictionary, giving null when there is no current
        // application or neither dictionary has the key.
        return Application.Current?.Resources.TryGetValue(key, out value) == true ? value : null;
    }

    /// <summary>
    /// iOS shows the upper-case heading text.
    /// </summary>
    Label SectionHeading(string iOSText, string text) => new Label
    {
        Text = IsIOS ? iOSText : text,
        Style = Res("OpSettingsSectionHeading") as Style,
    };

    Border Group(params View[] rows)
    {
        var stack = new VerticalStackLayout();
        foreach (var row in rows) stack.Children.Add(row);
        return new Border { Style = Res("OpSettingsGroup") as Style, Content = stack };
    }

    /// <summary>
    /// Column 0 takes the remaining width and column 1 sizes to its content. Extra columns are
    /// appended, so SettingRow(13, GridLength.Auto) gives the three columns used by the forwarding
    /// row.
    /// </summary>
    static Grid SettingRow(double verticalPadding, params GridLength[] extraColumns)
    {
        var row = new Grid
        {
            Padding = new Thickness(16, verticalPadding),
            MinimumHeightRequest = 44,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
        };
        foreach (var column in extraColumns) row.ColumnDefinitions.Add(new ColumnDefinition(column));
        return row;
    }

    /// <summary>
    /// Uses the indexer rather than Res, so the SettingTitle style must already be in the page
    /// resources, as InitializeComponent arranges, or the lookup throws.
    /// </summary>
    Label TitleLabel(string? text = null) => new Label
    {
        Text = text,
        Style = Resources["SettingTitle"] as Style,
    };

    Label SubLabel(string? text = null) => new Label
    {
        Text = text,
        Style = Resources["SettingSub"] as Style,
    };

    Label BoundSub(string path)
    {
        var label = SubLabel();
        label.SetBinding(Label.TextProperty, path);
        return label;
    }

    Label MutedMono(string? text) => new Label
    {
        Text = text,
        FontFamily = "GeistMono",
        FontSize = 12.5,
        TextColor = Res("OpMuted") as Color,
    };

    /// <summary>
    /// The 16-unit left inset lines up with the rows' horizontal padding.
    /// </summary>
    BoxView Hairline() => new BoxView
    {
        HeightRequest = 1,
        Color = Res("OpHairlineSoft") as Color,
        Margin = new Thickness(16, 0, 0, 0),
    };

    Switch AccentSwitch() => new Switch
    {
        OnColor = Res("OpAccent") as Color,
        VerticalOptions = LayoutOptions.Center,
    };

    Path RowIcon(string dataKey) => new Path
    {
        Data = Res(dataKey) as Geometry,
        Style = Res("OpRowChevron") as Style,
    };

    Path AccentIcon(string dataKey, double size)
    {
        var icon = RowIcon(dataKey);
        // Values set directly on the icon override the chevron style's stroke and size.
        icon.Stroke = Res("OpAccentInkBrush") as Brush;
        icon.WidthRequest = size;
        icon.HeightRequest = size;
        return icon;
    }

    /// <summary>
    /// Returns the view so it can be placed in a column inline inside Children.Add.
    /// </summary>
    static T InColumn<T>(T view, int column) where T : BindableObject
    {
        Grid.SetColumn(view, column);
        return view;
    }

    static T Centered<T>(T view) where T : View
    {
        view.VerticalOptions = LayoutOptions.Center;
        return view;
    }

    static void AddTap(View view, EventHandler<TappedEventArgs> handler)
    {
        var tap = new TapGestureRecognizer();
        tap.Tapped += handler;
        view.GestureRecognizers.Add(tap);
    }
}
