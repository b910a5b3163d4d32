/*
 * Watches for headset HID interfaces on desktop, keeps one of them open as the active device,
 * turns its hook-switch and mute button reports into call actions, and drives its LEDs from the
 * call state. Device arrival, removal, settings changes and call events all feed into
 * ReevaluateActiveAsync and the LED senders. The _gate semaphore guards the watcher, candidate
 * sets and active-device fields, and it is released across the awaited device open, so the result
 * is checked again afterwards. Input reports arrive on a HID callback thread, and the actions they
 * produce are sent to the main thread.
 */
using System.ComponentModel;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Windows.Devices.Enumeration;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Storage;
using Welranex.Mobile.Services;

namespace Welranex.Mobile.WinUI;

// Headset/handset hook-switch + mute LED control on Windows, over WinRT HID.
internal sealed class HidHeadsetService : IHeadsetControls
{
    private readonly DesktopUiState _ui;
    private readonly TunnelSession _session;
    private readonly HotkeyDispatcher _dispatcher;
    /// <summary>
    /// Shared by the HID callback and the call-state handler, so each call into it is made under
    /// lock(_interpreter).
    /// </summary>
    private readonly HeadsetHookInterpreter _interpreter = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Device id to display name for every interface the watcher has reported and not yet removed.
    /// </summary>
    private readonly Dictionary<string, string> _candidates = new();
    /// <summary>
    /// Ids whose open failed. PickCandidate skips them until the device is removed or the service
    /// is stopped.
    /// </summary>
    private readonly HashSet<string> _unopenable = new();
    private DeviceWatcher? _watcher;
    private HidDevice? _device;
    private string? _deviceId;
    private string? _deviceName;
    private IReadOnlyList<HidBooleanControlDescription> _ledDescs = Array.Empty<HidBooleanControlDescription>();
    private HidBooleanControlDescription? _hookDesc;
    private HidBooleanControlDescription? _muteDesc;
    private bool _lastHook, _lastMute;
    private CancellationTokenSource? _muteSyncCts;
    private string? _statusText;
    private bool _initialized;

    public HidHeadsetService(DesktopUiState ui, TunnelSession session, HotkeyDispatcher dispatcher)
    {
        _ui = ui;
        _session = session;
        _dispatcher = dispatcher;
    }

    public bool IsSupported => DeviceInfo.Current.Idiom == DeviceIdiom.Desktop;
    public string? StatusText => _statusText;
    public event Action? StatusChanged;

    public void Initialize()
    {
        // The _initialized flag makes the event subscriptions happen once, even if Initialize is
        // called again.
        if (_initialized || !IsSupported) return;
        _initialized = true;
        _ui.PropertyChanged += OnUiChanged;
        _session.CallStateChanged += OnCallStateChanged;
        _dispatcher.CallControlsChanged += OnCallControlsChanged;
        if (_ui.HidControlsEnabled) _ = StartAsync();
    }

    private void OnUiChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(DesktopUiState.HidControlsEnabled):
                // Toggling the setting starts or stops the watcher. A speaker change only re-picks
                // among the known candidates.
                if (!_ui.HidControlsEnabled) _ = StopAsync();
                else _ = StartAsync();
                break;
            case nameof(DesktopUiState.SpeakerDeviceName):
                if (_ui.HidControlsEnabled) _ = ReevaluateActiveAsync();
                break;
        }
    }

    private async Task StartAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // A running watcher makes a repeated start a no-op.
            if (_watcher != null) return;
            const string Selector =
                "System.Devices.InterfaceClassGuid:=\"{4D1E55B2-F16F-11CF-88CB-001111000030}\" " +
                "AND System.DeviceInterface.Hid.UsagePage:=11 " +
                "AND System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True";
            var w = DeviceInformation.CreateWatcher(Selector);
            w.Added += OnDeviceAdded;
            w.Removed += OnDeviceRemoved;
            // The watcher raises Added and Removed after its first enumeration only while Updated
            // has a handler too.
            w.Updated += (_, _) => { };
            w.Start();
            _watcher = w;
            // Shown until an Added event leads to a successful attach. If CreateWatcher or Start
            // throws, _watcher stays null, so a later StartAsync tries again.
            SetStatus("No compatible headset detected");
        }
        catch
        {
            SetStatus("No compatible headset detected");
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task StopAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (_watcher != null)
            {
                try { _watcher.Stop(); } catch { /* best-effort */ }
                _watcher.Added -= OnDeviceAdded;
                _watcher.Removed -= OnDeviceRemoved;
                _watcher = null;
            }
            // Clearing _unopenable means a restart retries devices that failed to open before.
            _candidates.Clear();
            _unopenable.Clear();
            CloseActiveDevice();
            SetStatus(null);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void OnDeviceAdded(DeviceWatcher sender, DeviceInformation info)
    {
        // Runs off the watcher's callback thread so that waiting on _gate does not block it. A
        // repeated Added for the same id just overwrites the stored name.
        _ = Task.Run(async () =>
        {
            try
            {
                await _gate.WaitAsync();
                try { _candidates[info.Id] = info.Name; }
                finally { _gate.Release(); }
                await ReevaluateActiveAsync();
            }
            catch { /* swallow */ }
        });
    }

    private void OnDeviceRemoved(DeviceWatcher sender, DeviceInformationUpdate update)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await _gate.WaitAsync();
                try
                {
                    _candidates.Remove(update.Id);
                    _unopenable.Remove(update.Id);
                    // Closing under the gate clears _deviceId, so the reevaluation that follows
                    // picks a new device instead of keeping the removed one.
                    if (_deviceId == update.Id) CloseActiveDevice();
                }
                finally { _gate.Release(); }
                await ReevaluateActiveAsync();
            }
            catch { /* swallow */ }
        });
    }

    // Pick the best candidate (speaker name match preferred), open it via
    // HidDevice.FromIdAsync, attach if changed, or report that none is available.
    private async Task ReevaluateActiveAsync()
    {
        string? chosen;
        await _gate.WaitAsync();
        try
        {
            // Stopped or never started: nothing is picked or opened.
            if (_watcher == null) return;
            chosen = PickCandidate();
            // When both values are null there is no device and no candidate, so only the status
            // needs refreshing.
            if (chosen == _deviceId)
            {
                if (_device == null && chosen == null) SetStatus("No compatible headset detected");
                return;
            }
            CloseActiveDevice();
        }
        finally { _gate.Release(); }
        // The gate is not held during the open, because FromIdAsync can take a long time.
        if (chosen == null)
        {
            SetStatus("No compatible headset detected");
            return;
        }
        HidDevice? device = null;
        try
        {
            device = await HidDevice.FromIdAsync(chosen, FileAccessMode.ReadWrite);
            // Some devices refuse read-write access; fall back to read-only.
            device ??= await HidDevice.FromIdAsync(chosen, FileAccessMode.Read);
        }
        catch { /* open failed — marked unopenable below */ }
        // Re-check under the gate: we may have been replaced or torn down by Stop.
        await _gate.WaitAsync();
        try
        {
            // Discard the opened handle if the service stopped, if a concurrent pass already
            // attached a device, or if the chosen id was removed during the open.
            if (_watcher == null || _device != null || !_candidates.ContainsKey(chosen))
            {
                device?.Dispose();
                return;
            }
            if (device == null)
            {
                // Marking the id unopenable removes it from the next PickCandidate, so each retry
                // below has one fewer candidate and the recursion ends once none remain.
                _unopenable.Add(chosen);
            }
            else
            {
                AttachDevice(chosen, device);
                SetStatus($"Headset connected: {_deviceName}");
                return;
            }
        }
        finally { _gate.Release(); }
        // Unopenable: try the next candidate (if any) rather than dead-ending.
        if (device == null) await ReevaluateActiveAsync();
    }

    private string? PickCandidate()
    {
        // Dictionary enumeration order decides which usable candidate is cands[0] when no name
        // matches.
        var cands = _candidates.Where(c => !_unopenable.Contains(c.Key)).ToList();
        if (cands.Count == 0) return null;
        // Prefer the headset whose name matches the speaker device, restricted to usable candidates.
        var speaker = _ui.SpeakerDeviceName;
        if (!string.IsNullOrEmpty(speaker))
        {
            foreach (var (id, name) in cands)
            {
                // Empty names are skipped because every string contains the empty string, so they
                // would match any speaker.
                if (name.Length == 0) continue;
                // The match works in either direction. For example, speaker "Speakers (USB
                // Headset)" and candidate "USB Headset" match because the speaker text contains
                // the candidate name.
                if (speaker.Contains(name, StringComparison.OrdinalIgnoreCase) ||
                    name.Contains(speaker, StringComparison.OrdinalIgnoreCase)) return id;
            }
        }
        return cands[0].Key;
    }

    private void AttachDevice(string id, HidDevice device)
    {
        _device = device;
        _deviceId = id;
        // Falls back to a generic label when the watcher gave an empty name.
        _deviceName = _candidates.TryGetValue(id, out var n) && n.Length > 0 ? n : "HID headset";
        // Reset so that the first input report is compared against released controls.
        _lastHook = _lastMute = false;
        // Best-effort control discovery: a device that reports fine but exposes no matching
        // controls must not abort the attach — it degrades to status-only, no button actions.
        try
        {
            // FirstOrDefault leaves the description null when the device lacks that usage, and
            // OnInputReport then ignores that control.
            _hookDesc = device.GetBooleanControlDescriptions(HidReportType.Input, 0x000B, 0x0020).FirstOrDefault();
            _muteDesc = device.GetBooleanControlDescriptions(HidReportType.Input, 0x000B, 0x002F).FirstOrDefault();
            var offHookLeds = device.GetBooleanControlDescriptions(HidReportType.Output, 0x0008, 0x0017);
            var ringLeds = device.GetBooleanControlDescriptions(HidReportType.Output, 0x0008, 0x0018);
            var muteLeds = device.GetBooleanControlDescriptions(HidReportType.Output, 0x0008, 0x0009);
            // Concatenated in off-hook, ring, mute order. SendLedsToAsync chooses each state by
            // UsageId, so the order does not affect which value a control gets.
            var combined = new HidBooleanControlDescription[offHookLeds.Count + ringLeds.Count + muteLeds.Count];
            var j = 0;
            foreach (var led in offHookLeds) combined[j++] = led;
            foreach (var led in ringLeds) combined[j++] = led;
            foreach (var led in muteLeds) combined[j++] = led;
            _ledDescs = combined;
        }
        catch
        {
            _hookDesc = _muteDesc = null;
            _ledDescs = Array.Empty<HidBooleanControlDescription>();
        }
        device.InputReportReceived += OnInputReport;
        // Push the current call state so an attach mid-call shows correct LEDs.
        _ = SendLedsAsync(_session.HasActiveCall, _session.HasIncomingCall, _session.IsMuted);
    }

    private void CloseActiveDevice()
    {
        // Fields are cleared at once, while the caller usually holds the gate. Cleanup then runs
        // in the background on the captured device and LED list, so a device attached next is
        // unaffected.
        var device = _device;
        _device = null;
        _deviceId = _deviceName = null;
        _hookDesc = _muteDesc = null;
        var leds = _ledDescs;
        _ledDescs = Array.Empty<HidBooleanControlDescription>();
        if (device == null) return;
        try { device.InputReportReceived -= OnInputReport; } catch { /* best-effort */ }
        _ = Task.Run(async () =>
        {
            // LEDs are switched off before dispose so a detached headset does not stay lit.
            try { await SendLedsToAsync(device, leds, false, false, false); }
            catch { /* best-effort on disconnect */ }
            try { device.Dispose(); } catch { /* best-effort */ }
        });
    }

    private void OnInputReport(HidDevice sender, HidInputReportReceivedEventArgs args)
    {
        try
        {
            var report = args.Report; // snapshot; valid for this callback only
            // Starting from the last values means a report that carries only one of the two
            // controls leaves the other control's state unchanged.
            var hook = _lastHook;
            var mute = _lastMute;
            var hd = _hookDesc;
            // A control is read only when the report's Id matches the report that holds it.
            if (hd != null && report.Id == hd.ReportId) hook = report.GetBooleanControlByDescription(hd).IsActive;
            var md = _muteDesc;
            if (md != null && report.Id == md.ReportId) mute = report.GetBooleanControlByDescription(md).IsActive;
            // Reports that change neither control, such as repeats, produce no command.
            if (hook == _lastHook && mute == _lastMute) return;
            _lastHook = hook;
            _lastMute = mute;
            HeadsetCommand cmd;
            lock (_interpreter)
            {
                // The interpreter gets both current switch states, a millisecond timestamp and the
                // call flags, and returns one command or None.
                cmd = _interpreter.Interpret(hook, mute, Environment.TickCount64,
                    _session.HasIncomingCall, _session.HasActiveCall);
            }
            if (cmd == HeadsetCommand.None) return;
            // Any command other than Answer or HangUp is dispatched as Mute.
            var action = cmd switch
            {
                HeadsetCommand.Answer => HotkeyAction.AnswerCall,
                HeadsetCommand.HangUp => HotkeyAction.HangUp,
                _ => HotkeyAction.Mute
            };
            // Off the HID callback thread.
            MainThread.BeginInvokeOnMainThread(() => { _ = _dispatcher.DispatchAsync(action); });
        }
        catch { /* the callback thread must never throw */ }
    }

    private void OnCallStateChanged(CallState state, string? reason)
    {
        try
        {
            switch (state)
            {
                case CallState.Incoming:
                    // Ringing shows only the ring LED, with off-hook and mute cleared.
                    _ = SendLedsAsync(offHook: false, ring: true, mute: false);
                    break;
                case CallState.Answered:
                    _ = SendLedsAsync(offHook: true, ring: false, mute: _session.IsMuted);
                    StartMuteSync();
                    break;
                case CallState.Idle:
                case CallState.Ended:
                    StopMuteSync();
                    // Resets the interpreter's per-call state so the next call starts fresh.
                    lock (_interpreter) _interpreter.OnCallEnded();
                    _ = SendLedsAsync(false, false, false);
                    break;
            }
        }
        catch { /* best-effort */ }
    }

    private void OnCallControlsChanged()
    {
        // Refreshes off-hook and mute only while a call is active. Ringing and idle LEDs are left
        // to OnCallStateChanged.
        if (_session.HasActiveCall) _ = SendLedsAsync(true, false, _session.IsMuted);
    }

    // Mute state can change from several sources, so the headset LED syncs
    // on a 1s poll while a call is active.
    private void StartMuteSync()
    {
        // Cancels any earlier poll so at most one loop is tied to _muteSyncCts.
        StopMuteSync();
        var cts = new CancellationTokenSource();
        _muteSyncCts = cts;
        _ = Task.Run(async () =>
        {
            // Only changes relative to the value at start are sent, because the Answered handler
            // has already pushed the current mute state.
            var lastMute = _session.IsMuted;
            // The loop also ends on its own once the session no longer has an active call.
            while (!cts.Token.IsCancellationRequested && _session.HasActiveCall)
            {
                try { await Task.Delay(1000, cts.Token); }
                catch (OperationCanceledException) { return; }
                var mute = _session.IsMuted;
                if (mute != lastMute)
                {
                    lastMute = mute;
                    await SendLedsAsync(true, false, mute);
                }
            }
        }, CancellationToken.None);
    }

    private void StopMuteSync()
    {
        var cts = _muteSyncCts;
        _muteSyncCts = null;
        if (cts != null)
        {
            cts.Cancel();
            cts.Dispose();
        }
    }

    private Task SendLedsAsync(bool offHook, bool ring, bool mute)
    {
        var device = _device;
        var descs = _ledDescs;
        // With no device or no LED controls there is nothing to send, and a completed task is
        // returned.
        if (device == null || descs.Count == 0) return Task.CompletedTask;
        return SendLedsToAsync(device, descs, offHook, ring, mute);
    }

    private static async Task SendLedsToAsync(
        HidDevice device, IReadOnlyList<HidBooleanControlDescription> leds, bool offHook, bool ring, bool mute)
    {
        try
        {
            // Controls that share a report id go into one output report, so each report id takes
            // one send.
            foreach (var group in leds.GroupBy(d => d.ReportId))
            {
                var report = device.CreateOutputReport(group.Key);
                foreach (var desc in group)
                {
                    // Any LED usage other than off-hook, ring or mute is written as off.
                    var state = desc.UsageId switch { 0x17 => offHook, 0x18 => ring, 0x09 => mute, _ => false };
                    try { report.GetBooleanControlByDescription(desc).IsActive = state; }
                    catch { /* single control failure must not abort other LEDs */ }
                }
                await device.SendOutputReportAsync(report);
            }
        }
        catch { /* device gone / write failed — best-effort */ }
    }

    private void SetStatus(string? text)
    {
        // Repeated identical status text raises no event. Null clears the status.
        if (string.Equals(_statusText, text, StringComparison.Ordinal)) return;
        _statusText = text;
        try { StatusChanged?.Invoke(); } catch { /* best-effort */ }
    }
}
