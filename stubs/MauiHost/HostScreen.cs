// Part of the MAUI platform host stand-in: the text screen. It prints what the current page shows
// (numbered) and turns commands into the touches a person would make. It holds no app logic.
using System.Collections;
using System.Reflection;
using System.Text;
using Microsoft.Maui.Controls;

namespace MauiHost;

public sealed class HostScreen(HostApp host)
{
    const string Help = "screen | tap N | type N TEXT | toggle N | pick N ITEM | set N VALUE | back | scan TEXT | wait SECONDS | quit";
    readonly List<(object Target, object? Item)> _numbered = [];
    int _launchedSeen;
    Page? _shown;

    public void Run(TextReader input, TextWriter output)
    {
        output.Write(Screen());
        while (input.ReadLine() is { } line)
        {
            var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            if (parts[0] == "quit") break;
            try
            {
                output.Write(Execute(parts));
            }
            catch (Exception ex)
            {
                output.WriteLine("error: " + (ex.InnerException ?? ex).Message);
            }
        }
    }

    /// <summary>Runs one command and returns what it prints.</summary>
    public string Execute(string[] parts)
    {
        int N() => int.Parse(parts[1]) - 1;
        string Rest() => parts.Length > 2 ? parts[2] : "";
        switch (parts[0])
        {
            case "help": return Help + "\n";
            case "wait":
                Thread.Sleep(TimeSpan.FromSeconds(double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture)));
                return Screen();
            case "scan":
                return (BarcodeScanning.CameraView.Scan(string.Join(' ', parts[1..])) ? "" : "no camera is showing\n") + Settle();
            case "back":
                HostPlatform.RunOnMain(() =>
                {
                    if (!host.Window.Page!.SendBackButtonPressed() && Shell.Current is { } shell)
                        _ = shell.GoToAsync("..");
                });
                return Settle();
            case "screen": return Screen();
        }
        var (target, item) = _numbered[N()];
        if (target is Action<string?> answer)
        {
            HostPlatform.RunOnMain(() => answer(parts[0] == "type" ? Rest() : null));
            return Settle();
        }
        HostPlatform.RunOnMain(() =>
        {
            switch (parts[0], target)
            {
                case ("tap", ShellSection tab): ((IShellItemController)tab.Parent).ProposeSection(tab); break;
                case ("tap", Row row) when TappableIn(row.View) is { } tappable: Tap(tappable); break;
                case ("tap", Row { List: SelectableItemsView list }): list.SelectedItem = item; break;
                case ("tap", Button button): ((IButtonController)button).SendClicked(); break;
                case ("tap", ImageButton button): ((IButtonController)button).SendClicked(); break;
                case ("tap", View view): Tap(view); break;
                case ("type", InputView entry):
                    entry.Text = Rest();
                    if (entry is Entry e) e.SendCompleted();
                    break;
                case ("toggle", Switch toggle): toggle.IsToggled = !toggle.IsToggled; break;
                case ("toggle", CheckBox check): check.IsChecked = !check.IsChecked; break;
                case ("pick", Picker picker):
                    picker.SelectedIndex = picker.Items.IndexOf(Rest()) is >= 0 and var i ? i
                        : throw new ArgumentException($"'{Rest()}' is not one of: {string.Join(" | ", picker.Items)}");
                    break;
                case ("set", Slider slider): slider.Value = double.Parse(Rest(), System.Globalization.CultureInfo.InvariantCulture); break;
                default: throw new ArgumentException($"can't {parts[0]} that");
            }
        });
        return Settle();
    }

    /// <summary>A list row as built for reading: touching it touches what its template made tappable.</summary>
    sealed record Row(ItemsView List, Element? View);

    static bool TakesTap(Element element) => element is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

    static View? TappableIn(Element? element) => element switch
    {
        VisualElement { IsVisible: false } => null,
        View v when TakesTap(v) => v,
        IVisualTreeElement tree => tree.GetVisualChildren().OfType<Element>().Select(TappableIn).FirstOrDefault(t => t is not null),
        _ => null,
    };

    /// <summary>A touch on a view with tap gestures: the recognizer's command and its Tapped event.</summary>
    static void Tap(View view)
    {
        var taps = view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
        if (taps.Count == 0) throw new ArgumentException("that can't be tapped");
        // SendTapped runs the recognizer's command and raises Tapped, as a touch does.
        var send = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.NonPublic | BindingFlags.Instance)!;
        foreach (var tap in taps) send.Invoke(tap, [view, null]);
    }

    /// <summary>Lets the app react to a touch (until what is on screen stops changing, 5 s at most), then shows the screen.</summary>
    string Settle()
    {
        string? last = null;
        var until = DateTime.UtcNow.AddSeconds(5);
        for (int still = 0; still < 2 && DateTime.UtcNow < until;)
        {
            Thread.Sleep(250);
            var now = HostPlatform.RunOnMain(() =>
            {
                var root = host.Window.Page;
                return $"{root?.GetHashCode()} {(root as Shell)?.CurrentState?.Location} {root?.Navigation.ModalStack.Count} {host.PendingDialog?.Text}";
            });
            still = now == last ? still + 1 : 0;
            last = now;
        }
        return Screen();
    }

    public string Screen() => HostPlatform.RunOnMain(() =>
    {
        _numbered.Clear();
        var text = new StringBuilder();
        lock (HostPlatform.Launched)
        {
            foreach (var uri in HostPlatform.Launched.Skip(_launchedSeen)) text.AppendLine("(opened " + uri + ")");
            _launchedSeen = HostPlatform.Launched.Count;
        }
        if (host.PendingDialog is { } dialog)
        {
            text.AppendLine("** " + dialog.Text + (dialog.TakesText ? " (type N TEXT to answer)" : ""));
            foreach (var (label, answer) in dialog.Options) Add(text, answer, null, $"button '{label}'");
            return text.ToString();
        }
        var root = host.Window.Page;
        var page = root is Shell shell ? CurrentPage(shell) : root;
        var modal = root?.Navigation.ModalStack.LastOrDefault();
        Show(modal ?? page);
        text.AppendLine($"== {root?.GetType().Name} {(root as Shell)?.CurrentState?.Location} | {(modal ?? page)?.GetType().Name}"
                        + (root?.Navigation.ModalStack.Count > 0 ? $" (modal {root.Navigation.ModalStack.Count})" : ""));
        if ((modal ?? page) is { } shown) Walk(shown, text);
        // The shell's tab bar, as the platform draws it under a page that shows it.
        if (modal is null && root is Shell { CurrentItem: { Items.Count: > 1 } tabs } && page is not null && Shell.GetTabBarIsVisible(page))
            foreach (var tab in tabs.Items) Add(text, tab, null, $"tab '{tab.Title}'{(tab == tabs.CurrentItem ? " (shown)" : "")}");
        return text.ToString();
    });

    /// <summary>The shell's page, built from its content template the way a platform would on first show.</summary>
    static Page? CurrentPage(Shell shell)
        => shell.CurrentPage ?? (shell.CurrentItem?.CurrentItem?.CurrentItem as IShellContentController)?.GetOrCreateContent();

    /// <summary>Raises Disappearing on the page that left the screen and Appearing on the one now shown.</summary>
    void Show(Page? page)
    {
        if (ReferenceEquals(page, _shown)) return;
        static void Send(Page? p, string name)
            => typeof(Page).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes)?.Invoke(p, null);
        if (_shown is not null) Send(_shown, "SendDisappearing");
        _shown = page;
        if (page is null) return;
        // A page on a platform is "platform enabled": alerts it asks for are shown from then on.
        typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(page, true);
        Send(page, "SendAppearing");
    }

    void Walk(Element element, StringBuilder text)
    {
        if (element is VisualElement { IsVisible: false }) return;
        switch (element)
        {
            case Label label when Text(label) is { Length: > 0 } t:
                if (TakesTap(label)) Add(text, label, null, $"link '{t}'");
                else text.AppendLine("    " + t);
                return;
            case Button button: Add(text, button, null, $"button '{(string.IsNullOrEmpty(button.Text) ? Name(button) : button.Text)}'"); return;
            case ImageButton button: Add(text, button, null, $"button '{Name(button)}'"); return;
            case Entry or Editor:
                var input = (InputView)element;
                Add(text, input, null, $"entry '{input.Placeholder}': {(input is Entry { IsPassword: true } ? new string('*', input.Text?.Length ?? 0) : input.Text)}");
                return;
            case Switch toggle: Add(text, toggle, null, $"switch {(toggle.IsToggled ? "on" : "off")}"); return;
            case CheckBox check: Add(text, check, null, $"checkbox {(check.IsChecked ? "on" : "off")}"); return;
            case Picker picker: Add(text, picker, null, $"picker '{picker.Title}': {picker.SelectedItem} [{string.Join(" | ", picker.Items)}]"); return;
            case Slider slider: Add(text, slider, null, $"slider '{Name(slider)}': {slider.Value:0.#} [{slider.Minimum:0.#}..{slider.Maximum:0.#}]"); return;
            case ItemsView list:
                var items = list is GroupableItemsView { IsGrouped: true }
                    ? list.ItemsSource?.Cast<IEnumerable>().SelectMany(group => group.Cast<object>()) : list.ItemsSource;
                var structured = list as StructuredItemsView;
                HeaderOrFooter(list, structured?.Header, text);
                Rows(list, items, list.ItemTemplate, text);
                HeaderOrFooter(list, structured?.Footer, text);
                return;
            case View view when TakesTap(view):
                // A tappable container that holds controls is listed, then its controls each on their own.
                if (HoldsControls(view)) { Add(text, view, null, $"tap {(Name(view) is { Length: > 0 } name ? $"'{name}' " : "")}(around what follows)"); break; }
                Add(text, view, null, $"tap '{TapName(view)}'");
                return;
        }
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>()) Walk(child, text);
    }

    /// <summary>A list without a platform has no realised rows: each row is built from its template to be read.</summary>
    void Rows(ItemsView list, IEnumerable? items, DataTemplate? template, StringBuilder text)
    {
        foreach (var item in items ?? Array.Empty<object>())
        {
            var row = (template is DataTemplateSelector selector ? selector.SelectTemplate(item, list) : template)?.CreateContent();
            var summary = new StringBuilder();
            if (row is BindableObject bindable)
            {
                bindable.BindingContext = item;
                if (row is Element element) { element.Parent = list; Summary(element, summary); }
            }
            Add(text, new Row(list, row as Element), item, $"row '{(summary.Length > 0 ? summary.ToString().Trim() : item?.ToString())}'");
            if (row is Element e) foreach (var child in ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>()) Buttons(child, TappableIn(e), text);
        }
    }

    /// <summary>A list's header or footer view: the platform's list makes it its logical child, so it takes the list's binding context.</summary>
    void HeaderOrFooter(ItemsView list, object? part, StringBuilder text)
    {
        if (part is not Element view) return;
        if (view.Parent is null) list.AddLogicalChild(view);
        Walk(view, text);
    }

    static bool HoldsControls(Element element) => ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().Any(child
        => child is not VisualElement { IsVisible: false }
           && (child is Button or ImageButton or InputView or Switch or CheckBox or Picker or Slider or ItemsView
               || TakesTap(child) || HoldsControls(child)));

    /// <summary>A row's buttons, and each tappable part of it other than the one a tap on the row reaches.</summary>
    void Buttons(Element element, View? rowTap, StringBuilder text)
    {
        if (element is VisualElement { IsVisible: false }) return;
        if (element is Button button) { Add(text, button, null, $"    row button '{(string.IsNullOrEmpty(button.Text) ? Name(button) : button.Text)}'"); return; }
        if (element is View view && view != rowTap && TakesTap(view))
            Add(text, view, null, $"    row tap '{TapName(view)}'");
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>()) Buttons(child, rowTap, text);
    }

    static void Summary(Element element, StringBuilder text)
    {
        if (element is VisualElement { IsVisible: false }) return;
        if (element is Label label && Text(label) is { Length: > 0 } t) text.Append(t).Append(' ');
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>()) Summary(child, text);
    }

    /// <summary>A tappable view is called by the text it shows, else by its name.</summary>
    static string TapName(View view)
    {
        var inner = new StringBuilder();
        Summary(view, inner);
        return inner.Length > 0 ? inner.ToString().Trim() : Name(view);
    }

    /// <summary>What a control with no text of its own is called: its description, tooltip or id, or its container's.</summary>
    static string Name(Element element)
    {
        for (var e = element; e is not null; e = e.Parent)
        {
            var name = SemanticProperties.GetDescription(e) ?? ToolTipProperties.GetText(e) as string
                       ?? (e is VisualElement v ? v.ClassId ?? v.AutomationId : null);
            if (!string.IsNullOrEmpty(name)) return name;
        }
        return "";
    }

    static string Text(Label label) => label.FormattedText is { } formatted
        ? string.Concat(formatted.Spans.Select(s => s.Text)) : label.Text ?? "";

    void Add(StringBuilder text, object target, object? item, string description)
    {
        _numbered.Add((target, item));
        text.AppendLine($"[{_numbered.Count}] {description}");
    }
}
