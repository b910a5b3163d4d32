/*
 * Builds the pad's detail panes in code as MAUI view trees. Each public method takes its data and
 * returns a new View with no state kept between calls. Empty gives a centered icon-and-text
 * placeholder. ContactDetail shows an avatar, name, number, a Call button and up to six recent
 * calls. VoicemailDetail shows the message header, a play toggle, an optional transcript and
 * action buttons. User actions leave the pane only through the callbacks passed in or through the
 * VoicemailViewModel methods.
 */
using Welranex.Mobile.Models;
using Welranex.Mobile.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Graphics;

namespace Welranex.Mobile.Views;

// The detail panes, built in code.
// Builders return a ready View the pad swaps in.
public static class PadDetailViews
{
    /// <summary>
    /// Looks up a color by key once, when the view is built; the result is stored as a plain value,
    /// not bound, so a pane already built keeps the colors it was given.
    /// </summary>
    static Color C(string key) => OperatorColors.Get(key);

    // Empty / centered placeholder for each pane.
    public static View Empty(string iconKey, string title, string sub)
    {
        var stack = new VerticalStackLayout
        {
            Spacing = 6,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            MaximumWidthRequest = 320,
            Children =
            {
                new Microsoft.Maui.Controls.Shapes.Path
                {
                    // Data comes from AppRes only when iconKey resolves to a Geometry; otherwise
                    // it is null and nothing is drawn, but the 44x44 size and bottom margin still
                    // reserve the icon's space.
                    StrokeThickness = 1.6, StrokeLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                    Stroke = new SolidColorBrush(C("OpMutedSoft")), Fill = Colors.Transparent,
                    WidthRequest = 44, HeightRequest = 44, Aspect = Stretch.Uniform,
                    HorizontalOptions = LayoutOptions.Center, Margin = new Thickness(0, 0, 0, 8),
                    Data = AppRes.TryGet<Geometry>(iconKey, out var g) ? g : null
                },
                new Label
                {
                    Text = title, FontFamily = "PoppinsMedium", FontSize = 16,
                    TextColor = C("OpInk2"), HorizontalTextAlignment = TextAlignment.Center
                },
                new Label
                {
                    Text = sub, FontSize = 13, TextColor = C("OpMuted"),
                    HorizontalTextAlignment = TextAlignment.Center, LineHeight = 1.4
                }
            }
        };
        // The Grid gives the pane its background across the whole area, and the stack's Center
        // options then place the capped 320-wide block in the middle of it.
        return new Grid { BackgroundColor = C("OpBg"), Children = { stack } };
    }

    // Contact detail.
    public static View ContactDetail(DirectoryRow row,
                                     IReadOnlyList<CallHistoryItem> recent,
                                     Action<string> onCall)
    {
        // With Spacing 0, the gaps between sections come only from each child's top Margin, so
        // change those margins to adjust vertical rhythm; content width is capped at 520.
        var stack = new VerticalStackLayout
        {
            Padding = new Thickness(36, 44),
            Spacing = 0,
            MaximumWidthRequest = 520
        };

        // Avatar with an optional presence dot.
        var avStack = new Grid { WidthRequest = 84, HeightRequest = 84, HorizontalOptions = LayoutOptions.Center };
        // All avatar children share the grid's single cell and stack in the order added: the
        // unsized ellipse fills the 84x84 cell at the back, the initials sit above it, and the
        // presence dot comes last so it is drawn on top.
        avStack.Add(new Microsoft.Maui.Controls.Shapes.Ellipse { Fill = new SolidColorBrush(row.AvatarColor) });
        avStack.Add(new Label
        {
            Text = row.Initials, FontFamily = "PoppinsSemiBold", FontSize = 28,
            TextColor = C("OpSurface"), HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        });
        if (row.HasPresence)
            avStack.Add(new Microsoft.Maui.Controls.Shapes.Ellipse
            {
                WidthRequest = 18, HeightRequest = 18, Fill = new SolidColorBrush(row.PresenceColor),
                Stroke = new SolidColorBrush(C("OpBg")), StrokeThickness = 3,
                HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.End
            });
        stack.Add(avStack);

        stack.Add(new Label
        {
            Text = row.DisplayName, FontFamily = "PoppinsSemiBold", FontSize = 23,
            TextColor = C("OpInk"), HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0)
        });
        stack.Add(new Label
        {
            Text = row.NumberText, FontFamily = "GeistMono", FontSize = 14,
            TextColor = C("OpMuted"), HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 3, 0, 0)
        });

        // The Call button.
        var call = new Border
        {
            BackgroundColor = C("OpAccentFill"), StrokeThickness = 0, HeightRequest = 48, WidthRequest = 190,
            StrokeShape = new RoundRectangle { CornerRadius = 13 },
            HorizontalOptions = LayoutOptions.Center, Margin = new Thickness(0, 22, 0, 0),
            Content = new Label
            {
                Text = "Call", FontFamily = "PoppinsMedium", FontSize = 16,
                TextColor = Colors.White, HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            }
        };
        // Tapping dials row.Number, while the label above shows row.NumberText, so the displayed
        // text and the dialed value can differ.
        call.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() => onCall(row.Number))
        });
        stack.Add(call);

        // Recent calls with this number.
        if (recent.Count > 0)
        {
            stack.Add(new Label
            {
                Text = "RECENT", FontFamily = "GeistMono", FontSize = 10.5, CharacterSpacing = 1,
                TextColor = C("OpMutedSoft"), Margin = new Thickness(2, 34, 0, 8)
            });
            var list = new Border
            {
                BackgroundColor = C("OpSurface"), StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 11 }
            };
            var rows = new VerticalStackLayout();
            // Only the first six entries are shown, however many are passed in; each one adds a
            // row followed by a divider.
            foreach (var r in recent.Take(6))
            {
                var inner = new Grid
                {
                    ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                    Padding = new Thickness(16, 11)
                };

                var lhs = new HorizontalStackLayout { Spacing = 8 };
                lhs.Add(new Label
                {
                    Text = r.Missed ? "Missed" : r.Direction == CallDirection.Outbound ? "Outgoing" : "Incoming",
                    FontSize = 13.5, TextColor = r.Missed ? C("OpErrorInk") : C("OpInk2"),
                    VerticalOptions = LayoutOptions.Center
                });
                // The pattern matches only a non-null, non-empty Route, so null or "" adds no
                // "via" badge.
                if (r.Route is { Length: > 0 } route)
                    lhs.Add(new Border
                    {
                        BackgroundColor = C("OpControl"), StrokeThickness = 0,
                        StrokeShape = new RoundRectangle { CornerRadius = 4 },
                        Padding = new Thickness(5, 1), VerticalOptions = LayoutOptions.Center,
                        Content = new Label
                        {
                            Text = "via " + route, FontFamily = "GeistMono", FontSize = 10.5, TextColor = C("OpMuted")
                        }
                    });
                // Column 0 is star-sized and takes the remaining width for the type and badge,
                // while the Auto column 1 holds the relative time.
                inner.Add(lhs, 0, 0);
                inner.Add(new Label
                {
                    Text = Format.Relative(r.When), FontFamily = "GeistMono", FontSize = 12,
                    TextColor = C("OpMuted"), VerticalOptions = LayoutOptions.Center
                }, 1, 0);
                rows.Add(inner);
                rows.Add(new BoxView
                {
                    HeightRequest = 1, Color = C("OpHairlineSoft"), Margin = new Thickness(16, 0, 0, 0)
                });
            }
            // Drops the divider after the last row so the card ends cleanly; three calls give six
            // children, trimmed to five.
            if (rows.Children.Count > 0) rows.Children.RemoveAt(rows.Children.Count - 1);
            list.Content = rows;
            stack.Add(list);
        }

        // The content is wrapped in a ScrollView so that long recent-call lists can scroll within
        // the pane.
        return new ScrollView { BackgroundColor = C("OpBg"), Content = stack };
    }

    // Voicemail detail. Play, save and delete go through VoicemailViewModel.
    public static View VoicemailDetail(VoicemailRow row, VoicemailViewModel vm, Action<string> onCallBack)
    {
        var stack = new VerticalStackLayout
        {
            Padding = new Thickness(36, 44),
            Spacing = 0,
            MaximumWidthRequest = 560
        };

        stack.Add(new Label
        {
            Text = row.DisplayName, FontFamily = "PoppinsSemiBold", FontSize = 22,
            TextColor = C("OpInk")
        });
        stack.Add(new Label
        {
            Text = row.MetaText, FontFamily = "GeistMono", FontSize = 13,
            TextColor = C("OpMuted"), Margin = new Thickness(0, 3, 0, 0)
        });

        // Play / stop.
        var playLabel = new Label
        {
            FontFamily = "PoppinsMedium", FontSize = 14, TextColor = C("OpAccentInk"),
            VerticalOptions = LayoutOptions.Center
        };
        // Refresh sets the toggle text from row.IsPlaying; it is run once right away so the label
        // is correct before any change event arrives.
        void Refresh() => playLabel.Text = row.IsPlaying ? "Stop" : "Play message";
        Refresh();
        row.PropertyChanged += (_, e) =>
        {
            // A null PropertyName means every property may have changed, so it triggers a refresh
            // just like an IsPlaying change does.
            if (e.PropertyName is null or nameof(VoicemailRow.IsPlaying)) Refresh();
        };
        var play = new Border
        {
            BackgroundColor = C("OpAccentSoft"), StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Padding = new Thickness(18, 10), HorizontalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 16, 0, 0),
            Content = playLabel
        };
        // The tap only asks the view model to toggle playback; the label changes later through the
        // PropertyChanged handler above, not in this command.
        play.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () => await vm.TogglePlayAsync(row))
        });
        stack.Add(play);

        // Transcript, when there is one.
        if (row.HasTranscript)
        {
            stack.Add(new Label
            {
                Text = "TRANSCRIPT", FontFamily = "GeistMono", FontSize = 10.5, CharacterSpacing = 1,
                TextColor = C("OpMutedSoft"), Margin = new Thickness(2, 26, 0, 8)
            });
            stack.Add(new Border
            {
                BackgroundColor = C("OpSurface"), StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 11 },
                Padding = new Thickness(18, 15),
                Content = new Label
                {
                    Text = row.Transcript, FontSize = 14, TextColor = C("OpInk2"), LineHeight = 1.45
                }
            });
        }

        // Actions.
        View Action(string text, string bg, string fg, Func<Task> act)
        {
            var b = new Border
            {
                BackgroundColor = C(bg), StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 9 },
                Padding = new Thickness(16, 9),
                Content = new Label { Text = text, FontFamily = "PoppinsMedium", FontSize = 13, TextColor = C(fg) }
            };
            // Wraps the supplied Func<Task> in an async Command so taps await the action, which
            // lets Action serve both the synchronous call-back action and the view model's async
            // ones.
            b.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await act()) });
            return b;
        }
        var actions = new HorizontalStackLayout { Spacing = 10, Margin = new Thickness(0, 24, 0, 0) };
        // Unlike ContactDetail, call back passes row.NumberText; the completed task lets this
        // synchronous callback fit the Func<Task> shape.
        actions.Add(Action("Call back", "OpAccentSoft", "OpAccentInk", () =>
        {
            onCallBack(row.NumberText);
            return Task.CompletedTask;
        }));
        // The Save/Unsave text is read from row.Saved once, at build time; unlike the play label,
        // it is not refreshed by PropertyChanged, so it changes only when the pane is rebuilt.
        actions.Add(Action(row.Saved ? "Unsave" : "Save", "OpControl", "OpInk2",
            () => vm.ToggleSavedAsync(row)));
        // Delete is handed to the view model; nothing shown here replaces or clears this pane
        // after the delete runs.
        actions.Add(Action("Delete", "OpErrorSoft", "OpErrorInk", () => vm.DeleteAsync(row)));
        stack.Add(actions);

        return new ScrollView { BackgroundColor = C("OpBg"), Content = stack };
    }
}
