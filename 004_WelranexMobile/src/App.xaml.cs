using Welranex.Mobile.Controls;
using Welranex.Mobile.Services;
using Welranex.Mobile.Services.Push;
using Welranex.Mobile.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Devices;

namespace Welranex.Mobile;

public partial class App : Application
{
    private readonly IServiceProvider _services;
    private readonly ConfigStore _store;
    private readonly TunnelSession _session;
    private readonly TunnelReconnectSupervisor _supervisor;
    private readonly ICallAudio _audio;
    private readonly ISystemTray _tray;
    private readonly DesktopUiState _desktopUi;
    private readonly INativeCallUi _nativeCallUi;
    private readonly PushCallTracker _pushCalls;
    private readonly PushRegistrations _push;
    private DesktopTitleBar? _titleBar;

    public App(IServiceProvider services, ConfigStore store, TunnelSession session,
        TunnelReconnectSupervisor supervisor, ICallAudio audio, ThemeService theme,
        IGlobalHotkeys hotkeys, CrmLaunchService crm, IHeadsetControls headset, ISystemTray tray, DesktopUiState desktopUi, INativeCallUi nativeCallUi, ICallKeepAlive keepAlive, PushCallTracker pushCalls, PushRegistrations push)
    {
        _services = services;
        _pushCalls = pushCalls;
        _push = push;
        _store = store;
        _session = session;
        _supervisor = supervisor;
        _audio = audio;
        _tray = tray;
        _desktopUi = desktopUi;
        _nativeCallUi = nativeCallUi;

        InitializeComponent();
        hotkeys.Initialize();
        crm.Initialize();
        headset.Initialize();
        keepAlive.Initialize();
        // Show audio device errors to the operator, at most once per minute for the same message.
        string? lastAudioError = null;
        DateTime lastAudioErrorAt = DateTime.MinValue;
        _audio.DeviceError += msg => MainThread.BeginInvokeOnMainThread(async () =>
        {
            // The same message is dropped only if it arrives within one minute of the last one
            // shown; a different message always shows and resets the timer.
            if (msg == lastAudioError && DateTime.UtcNow - lastAudioErrorAt < TimeSpan.FromMinutes(1)) return;
            lastAudioError = msg;
            lastAudioErrorAt = DateTime.UtcNow;
            var page = Windows.Count > 0 ? Windows[0].Page : null;
            if (page is not null) await page.DisplayAlertAsync("Audio device", msg, "OK");
        });
        _tray.Initialize();
        _tray.ExitRequested += OnTrayExitRequested;
        theme.Initialize();
        theme.Changed += OnThemeChanged;

        _session.IncomingCall += OnIncomingCall;
        _session.CallStateChanged += (state, _) =>
        {
            // Any state other than inbound ringing stops the local ring.
            if (state != CallState.Incoming) _audio.StopRingingAsync();
            if (state == CallState.Ended) _nativeCallUi.ReportEnded();
            else if (state == CallState.Answered) _nativeCallUi.ReportAnswered();
        };
    }

    private void OnThemeChanged() => MainThread.BeginInvokeOnMainThread(RebuildMainPage);

    // Recreates the current root page so theme resources apply; skipped while a call page is showing.
    private void RebuildMainPage()
    {
        if (Windows.Count == 0) return;
        var page = Windows[0].Page;
        var location = (page as Shell)?.CurrentState?.Location?.OriginalString ?? "";
        // Rebuilding here would drop the live call or incoming-call page, so the theme applies on
        // the next rebuild instead.
        if (location.Contains("incall", StringComparison.OrdinalIgnoreCase)
            || location.Contains("incomingcall", StringComparison.OrdinalIgnoreCase))
            return;
        // The onboarding shell is rebuilt as onboarding, so a theme change during enrolment never
        // jumps into the main app.
        Windows[0].Page = page is OnboardingShell ? new OnboardingShell() : CreateMainRoot();
    }

    private void OnIncomingCall(IncomingCallInfo info)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // A call already declined from the push notification: decline it and don't surface it.
            if (_pushCalls.WasDeclined(info))
            {
                await _session.DeclineAsync();
                return;
            }

            // A push-launched call: adopt the push wish when it names this very call.
            var pushed = _pushCalls.TakeFor(info);
            if (pushed is not null)
            {
                // When the push did not ask to answer, the call is left ringing with no ringtone
                // and no incoming-call page.
                if (pushed.AnswerOnArrival) await _session.AnswerAsync();
                return;
            }

            // The platform's native incoming-call surface owns the call when it accepts it.
            if (_nativeCallUi.TryReportIncoming(info)) return;

            _audio.StartRingingAsync();

            // Bring the window forward on desktop when the setting is on.
            if (DeviceInfo.Current.Idiom == DeviceIdiom.Desktop && _desktopUi.BringToFrontOnRing)
                _tray.RestoreMainWindow();

            var shell = Shell.Current;
            if (shell is null)
            {
                // No UI to present the call: don't leave it ringing with nothing able to answer it.
                await _session.DeclineAsync();
                return;
            }

            // Ordinal match here, unlike the case-insensitive check in RebuildMainPage; a second
            // IncomingCall while the page is up must not push a duplicate.
            if (shell.CurrentState.Location.OriginalString.Contains("incomingcall", StringComparison.Ordinal))
                return; // already presented

            try
            {
                await shell.GoToAsync("incomingcall");
            }
            catch (Exception)
            {
                // A failed navigation leaves nothing able to answer, so the call is declined
                // rather than left ringing.
                await _session.DeclineAsync();
            }
        });
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        Page root = _store.HasConfig ? CreateMainRoot() : new OnboardingShell();
        // Only a stored config starts a connection; without one the wizard drives the first
        // connect through KickOffConnect.
        if (_store.HasConfig) KickOffStoredConnect();
        // Ask for microphone access at launch whenever a config exists.
        if (_store.HasConfig) MicrophoneAccess.EnsureAsync();

        if (DeviceInfo.Current.Idiom == DeviceIdiom.Desktop)
        {
            var (width, height) = DesktopWindowSize.Load();
            var window = new Window(root)
            {
                Width = width, Height = height,
                MinimumWidth = 380, MaximumWidth = 1000, MinimumHeight = 520
            };
            // Every resize is persisted, so the next launch opens at the last size.
            window.SizeChanged += (_, _) => DesktopWindowSize.Save(window.Width, window.Height);

            _titleBar = new DesktopTitleBar(_store);
            window.TitleBar = _titleBar;

            // Tray item only once a config exists. The "start minimized" setting, the
            // --minimized argument and startup-task launches start the app in the tray.
            if (_store.HasConfig && _tray.IsSupported)
            {
                _tray.Show();
                if (_desktopUi.StartMinimizedToTray || Environment.GetCommandLineArgs()
                        .Contains("--minimized", StringComparer.OrdinalIgnoreCase)
                    || WinUI.WindowsAppContext.IsStartupTaskActivation)
                {
                    // Minimize to the tray on the first activation.
                    EventHandler? once = null;
                    // Unsubscribes itself, so later activations, such as restoring from the tray,
                    // don't send the window straight back.
                    once = (_, _) =>
                    {
                        window.Activated -= once;
                        _tray.MinimizeToTray();
                    };
                    window.Activated += once;
                }
            }

            return window;
        }

        return new Window(root);
    }

    private static Page CreateMainRoot()
    {
        if (DeviceInfo.Current.Idiom == DeviceIdiom.Desktop) return new DesktopShell();
        if (DeviceInfo.Current.Idiom == DeviceIdiom.Tablet) return new PadShell();
        return new AppShell();
    }

    /// <summary>
    /// Onboarding's "connected" destination. Swaps in the main app.
    /// </summary>
    public void ShowMainApp()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (Windows.Count > 0)
                Windows[0].Page = CreateMainRoot();
            _titleBar?.RefreshHost();
            if (_tray.IsSupported) _tray.Show();
        });
    }

    /// <summary>
    /// Factory reset: tear the UI back to the first-run wizard and hide the tray item.
    /// </summary>
    public void ShowFirstRun()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // The enrolment view model is reset before the wizard is shown so it opens without the
            // previous enrolment's state.
            _services.GetRequiredService<EnrollmentViewModel>().Reset();
            if (Windows.Count > 0)
                Windows[0].Page = new OnboardingShell();
            _titleBar?.RefreshHost();
            _tray.Hide();
        });
    }

    private void OnTrayExitRequested()
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            _tray.Hide();
            // Each teardown step swallows its own failure so Quit is always reached; the
            // supervisor stops first so it cannot reconnect the session being disposed.
            try { await _supervisor.StopAsync(); } catch (Exception) { }
            try { await _session.DisposeAsync(); } catch (Exception) { }
            Quit();
        });
    }

    /// <summary>
    /// Onboarding/connection settings save path uses this.
    /// </summary>
    public static void KickOffConnect(TunnelSession session, DevConfig config)
    {
        if (Current is App app)
        {
            // force is true here because a fresh or changed config must register for push; the
            // stored-config path passes false.
            app._supervisor.Start(config);
            app._push.EnsureAsync(force: true);
        }
        else Task.Run(async () => { try { await session.ConnectAsync(config); } catch (Exception) { } });
    }

    // Loads the stored config and starts the supervised connection.
    private void KickOffStoredConnect() => Task.Run(async () =>
    {
        StoredConfig? stored;
        // A load that throws is treated like no config, so a corrupt store resets to first run
        // instead of crashing startup.
        try { stored = await _store.LoadAsync(); }
        catch (Exception) { stored = null; } // unreadable blob - fall through to a fresh wizard below
        if (stored is null)
        {
            // No readable config: start over with the first-run wizard.
            await _store.ClearAsync();
            ShowFirstRun();
            return;
        }
        (IPlatformApplication.Current?.Services.GetService(typeof(IPbxData)) as RealPbxData)?.Prefetch();
        // Skipped when onboarding or a settings save already started supervision, so a second
        // start is never made.
        if (!_supervisor.IsSupervising) _supervisor.Start(stored.Config);
        _push.EnsureAsync(force: false);
    });
}
