using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Welranex.Mobile.Resources.Styles;

namespace Welranex.Mobile.Services;

/// <summary>
/// Follows the OS appearance (or an in-app override) by swapping the colour-token
/// ResourceDictionary at runtime — DynamicResource bindings pick it up immediately.
/// </summary>
public sealed class ThemeService
{
    private readonly ConfigStore _store;
    private bool _initialized;

    public ThemeService(ConfigStore store) => _store = store;

    public ThemeMode Mode { get; private set; }
    public bool IsDark { get; private set; }

    public event Action? Changed;

    public void Initialize()
    {
        // The parse is case-insensitive; a missing or unrecognised setting falls back to System.
        Mode = Enum.TryParse<ThemeMode>(_store.ThemeSetting, true, out var m) ? m : ThemeMode.System;
        var app = Application.Current;
        if (app is not null)
        app.RequestedThemeChanged += (_, _) => { if (Mode == ThemeMode.System) Apply(notify: true); };
        // IsDark starts false, so without this reset a light first apply would return before
        // setting the status bar.
        _initialized = false;   // the first Apply always runs
        Apply(notify: false);
        _initialized = true;
    }

    public void SetMode(ThemeMode mode)
    {
        if (mode == Mode) return;
        Mode = mode;
        _store.ThemeSetting = mode.ToString();
        Apply(notify: true);
    }

    private void Apply(bool notify)
    {
        var app = Application.Current;
        if (app is null) return;

        bool dark = Mode == ThemeMode.Dark ||
                    (Mode == ThemeMode.System && app.RequestedTheme == AppTheme.Dark);
        // After initialisation, an unchanged dark state skips the dictionary swap.
        if (_initialized && dark == IsDark) return;

        IsDark = dark;

        var merged = app.Resources.MergedDictionaries;
        // Removes every dark dictionary (copied via ToList before mutating), so at most one is
        // ever merged. Light uses the base tokens.
        foreach (var d in merged.Where(d => d is OperatorTokensDark).ToList())
        merged.Remove(d);
        if (dark) merged.Add(new OperatorTokensDark());

        ApplyStatusBar(dark);
        // The initial apply never raises Changed.
        if (notify && _initialized) Changed?.Invoke();
    }

    // ── Status bar ───────────────────────────────────────────────────────────
    // No-op on desktop (no system chrome to tint; the OS owns window chrome).
    public static void ApplyStatusBar(bool dark)
    {
    }
}
