using Welranex.Mobile.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace Welranex.Mobile.ViewModels;

/// <summary>
/// Drives the enrollment flow: ① System URL → ② sign in (password + optional SSO providers) → optional
/// security-code step, or pairing-code redeem → ④ provision.
///
/// The immediate failure surface is an <i>inline notice</i> on the current screen, not an alert dialog.
/// </summary>
public sealed class EnrollmentViewModel : ViewModelBase
{
    private readonly EnrollmentClient _client;
    private readonly ConfigStore _store;
    private readonly TunnelSession _session;

    public EnrollmentViewModel(EnrollmentClient client, ConfigStore store, TunnelSession session)
    {
        _client = client;
        _store = store;
        _session = session;

        // Sign-in, verify, redeem and try-again are disabled while Busy, so a second tap during an
        // await cannot start a parallel request; the Busy setter re-queries each of these.
        ContinueCommand = new Command(async () => await ContinueAsync(), () => !Busy);
        SignInCommand = new Command(async () => await SignInAsync(), () => !Busy);
        // Verify runs the same sign-in path; it is enabled only at exactly six digits, and
        // SecurityCode's setter re-queries it on every change.
        VerifyCommand = new Command(async () => await SignInAsync(), () => !Busy && SecurityCode.Length == 6);
        OpenPairingCommand = new Command(async () => await Shell.Current.GoToAsync("pairingcode"));
        OpenAuthorizePageCommand = new Command(async () => await OpenAuthorizeAsync());
        RedeemCommand = new Command(async () => await RedeemAsync(), () => !Busy);
        TryAgainCommand = new Command(async () => await TryAgainAsync(), () => !Busy);
        BackCommand = new Command(async () => await Shell.Current.GoToAsync(".."));
        BackToCredentialsCommand = new Command(() =>
        {
            TwoFactorStep = false;
            SecurityCode = "";
            SignInError = null;
        });
        // The length check keeps the code at six characters at most; input is ignored while a
        // request is in flight.
        AppendCodeDigitCommand = new Command<string>(d =>
        {
            if (!Busy && SecurityCode.Length < 6) SecurityCode += d;
        });
        CodeBackspaceCommand = new Command(() =>
        {
            if (!Busy && SecurityCode.Length > 0) SecurityCode = SecurityCode[..^1];
        });
    }

    public Command ContinueCommand { get; }
    public Command SignInCommand { get; }
    public Command VerifyCommand { get; }
    public Command OpenPairingCommand { get; }
    public Command OpenAuthorizePageCommand { get; }
    public Command RedeemCommand { get; }
    public Command TryAgainCommand { get; }
    public Command BackCommand { get; }
    /// <summary>Abandons the security-code step and returns to the username/password form (secondary text link).</summary>
    public Command BackToCredentialsCommand { get; }
    /// <summary>Appends one digit to <see cref="SecurityCode"/>, capped at 6.</summary>
    public Command<string> AppendCodeDigitCommand { get; }
    /// <summary>Removes the last digit from <see cref="SecurityCode"/>.</summary>
    public Command CodeBackspaceCommand { get; }

    /// <summary>True on a desktop form factor; false on a phone or tablet.</summary>
    public bool IsDesktop => Microsoft.Maui.Devices.DeviceInfo.Current.Idiom == Microsoft.Maui.Devices.DeviceIdiom.Desktop;
    /// <summary>The flags-chip label matching <see cref="IsDesktop"/>.</summary>
    public string IdiomLabel => IsDesktop ? "DESKTOP" : "MOBILE";

    /// <summary>App version + build, shown small at the form's bottom edge so a screenshot identifies what's running.</summary>
    public string AppVersion => $"v{Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString} ({Microsoft.Maui.ApplicationModel.AppInfo.Current.BuildString})";

    public bool Busy
    {
        get;
        private set
        {
            // Commands are re-queried only on a real change, since Set returns false when the
            // value is unchanged.
            if (!Set(ref field, value)) return;
            ContinueCommand.ChangeCanExecute();
            SignInCommand.ChangeCanExecute();
            VerifyCommand.ChangeCanExecute();
            RedeemCommand.ChangeCanExecute();
            TryAgainCommand.ChangeCanExecute();
        }
    }

    /// <summary>
    /// Returns the view model to a clean step-1 state. Clearing Password matters: a stale password would
    /// otherwise be pre-filled on the next sign-in attempt.
    /// </summary>
    public void Reset()
    {
        BaseUrl = "";
        SystemUrl = "";
        UrlError = null;
        SystemName = "";
        Username = "";
        Password = "";
        SecurityCode = "";
        TwoFactorStep = false;
        SignInError = null;
        Providers = [];
        PasswordEnabled = true;
        PairingCode = "";
        PairingError = null;
        FailedUrl = "";
        FetchErrorText = "";
        ErrorChipText = "";
        ProvisioningStage = 0;
        Busy = false;
        // HasProviders and ShowOrDivider are computed and have no setter of their own, so they are
        // raised explicitly after Providers is replaced.
        OnPropertyChanged(nameof(HasProviders));
        OnPropertyChanged(nameof(ShowOrDivider));
    }

    private int _provisioningStage;

    /// <summary>Device name reported to the system when this device is enrolled.</summary>
    private static string DeviceLabel => Microsoft.Maui.Devices.DeviceInfo.Current.Name;

    private static string PlatformName => Microsoft.Maui.Devices.DeviceInfo.Current.Platform.ToString();

    private string _systemUrl = "";
    /// <summary>Bound to the URL entry; normalized by <see cref="EnrollmentClient.TryNormalizeBaseUrl"/> on Continue.</summary>
    public string SystemUrl { get => _systemUrl; set => Set(ref _systemUrl, value); }

    /// <summary>The normalized system URL whose sign-in options were fetched successfully.</summary>
    public string BaseUrl { get; private set; } = "";

    private string? _urlError;
    /// <summary>Inline message under the URL field — never an alert dialog (<see cref="HasUrlError"/> gates visibility).</summary>
    public string? UrlError { get => _urlError; private set { if (Set(ref _urlError, value)) OnPropertyChanged(nameof(HasUrlError)); } }
    public bool HasUrlError => !string.IsNullOrEmpty(UrlError);

    private async Task ContinueAsync()
    {
        UrlError = null;
        // A malformed URL is reported inline and no network request is made.
        if (!EnrollmentClient.TryNormalizeBaseUrl(SystemUrl, out var normalized, out var problem))
        {
            UrlError = problem;
            return;
        }

        Busy = true;
        try
        {
            // Shell.Current is captured before the await so navigation uses the same shell that
            // started the fetch.
            var shell = Shell.Current;
            var ok = await FetchOptionsAsync(normalized);
            await shell.GoToAsync(ok ? "signin" : "connecterror");
        }
        finally { Busy = false; }
    }

    private async Task<bool> FetchOptionsAsync(string baseUrl)
    {
        var options = await _client.GetAuthOptionsAsync(baseUrl);
        if (!options.Ok)
        {
            FailedUrl = baseUrl;
            FetchErrorText = options.Error ?? "Something unexpected went wrong. Try again.";
            // The chip is chosen by matching the error text: a message naming "Welranex system"
            // means the server answered but not as expected; anything else is treated as
            // unreachable.
            ErrorChipText = FetchErrorText.Contains("Welranex system", StringComparison.Ordinal) ? "BAD RESPONSE" : "UNREACHABLE";
            return false;
        }

        // BaseUrl changes only on success, so a failed fetch leaves the previous working URL in
        // place while FailedUrl holds the one to retry.
        BaseUrl = baseUrl;
        SystemName = options.Options!.SystemName;
        PasswordEnabled = options.Options.Password;
        Providers = options.Options.Providers.Select(p => new ProviderButton(p, this)).ToList();
        OnPropertyChanged(nameof(HasProviders));
        OnPropertyChanged(nameof(ShowOrDivider));
        SignInError = null;
        // A fresh fetch always starts at the credentials form, dropping any half-finished
        // security-code step.
        TwoFactorStep = false;
        SecurityCode = "";
        return true;
    }

    public string FailedUrl { get; private set => Set(ref field, value); } = "";
    public string FetchErrorText { get; private set => Set(ref field, value); } = "";
    public string ErrorChipText { get; private set => Set(ref field, value); } = "";

    private async Task TryAgainAsync()
    {
        Busy = true;
        try
        {
            if (await FetchOptionsAsync(FailedUrl))
            {
                // The error page sits on top of the stack, so ".." pops it before pushing sign-in;
                // on failure the page stays and shows the refreshed error text.
                await Shell.Current.GoToAsync("../signin");
            }
        }
        finally { Busy = false; }
    }

    public string SystemName { get; private set => Set(ref field, value); } = "";

    public string Username { get => _username; set => Set(ref _username, value); }
    public string Password { get => _password; set => Set(ref _password, value); }
    /// <summary>Digits are appended/truncated through <see cref="AppendCodeDigitCommand"/> and
    /// <see cref="CodeBackspaceCommand"/>; the CodeCharN/CodeActiveN properties below render it one cell each.</summary>
    public string SecurityCode
    {
        get => _securityCode;
        set
        {
            if (!Set(ref _securityCode, value)) return;
            // Every cell's character and active flag is raised because one append or backspace can
            // change two cells at once.
            for (var cell = 1; cell <= 6; cell++)
            {
                OnPropertyChanged($"CodeChar{cell}");
                OnPropertyChanged($"CodeActive{cell}");
            }
            VerifyCommand.ChangeCanExecute();
        }
    }

    // One property per cell rather than a converter keyed off a single string property.
    public string CodeChar1 => CodeCharAt(0);
    public string CodeChar2 => CodeCharAt(1);
    public string CodeChar3 => CodeCharAt(2);
    public string CodeChar4 => CodeCharAt(3);
    public string CodeChar5 => CodeCharAt(4);
    public string CodeChar6 => CodeCharAt(5);
    /// <summary>
    /// Exactly one cell is active, the next one to fill; with all six digits entered none is
    /// active.
    /// </summary>
    public bool CodeActive1 => SecurityCode.Length == 0;
    public bool CodeActive2 => SecurityCode.Length == 1;
    public bool CodeActive3 => SecurityCode.Length == 2;
    public bool CodeActive4 => SecurityCode.Length == 3;
    public bool CodeActive5 => SecurityCode.Length == 4;
    public bool CodeActive6 => SecurityCode.Length == 5;

    private string _username = "";
    private string _password = "";
    private string _securityCode = "";

    private string CodeCharAt(int i) => SecurityCode.Length > i ? SecurityCode[i].ToString() : "";

    private bool _twoFactorStep;
    /// <summary>True once sign-in returns TwoFactorRequired — the page swaps the username/password form for a bare numeric code box.</summary>
    public bool TwoFactorStep { get => _twoFactorStep; private set { if (Set(ref _twoFactorStep, value)) OnPropertyChanged(nameof(CredentialsStep)); } }
    /// <summary>Inverse of <see cref="TwoFactorStep"/>, notified together so the page only ever binds to one source of truth.</summary>
    public bool CredentialsStep => !TwoFactorStep;

    private string? _signInError;
    /// <summary>Inline sign-in error under the form.</summary>
    public string? SignInError { get => _signInError; private set { if (Set(ref _signInError, value)) OnPropertyChanged(nameof(HasSignInError)); } }
    public bool HasSignInError => !string.IsNullOrEmpty(SignInError);

    private List<ProviderButton> _providers = [];
    public List<ProviderButton> Providers { get => _providers; private set => Set(ref _providers, value); }
    public bool HasProviders => Providers.Count > 0;

    private bool _passwordEnabled = true;
    /// <summary>Whether the password form is rendered at all — the server-reported `password` flag.</summary>
    public bool PasswordEnabled { get => _passwordEnabled; private set { if (Set(ref _passwordEnabled, value)) OnPropertyChanged(nameof(ShowOrDivider)); } }
    /// <summary>The "— or —" divider only makes sense when password and provider buttons both exist.</summary>
    public bool ShowOrDivider => PasswordEnabled && HasProviders;

    private async Task SignInAsync()
    {
        SignInError = null;
        // The password is still required on the code step because the code is sent along with the
        // same username and password.
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrEmpty(Password))
        {
            SignInError = "Enter your username and password.";
            return;
        }
        // A code shorter than six digits can still get here through SignInCommand; only a blank
        // code is stopped.
        if (TwoFactorStep && string.IsNullOrWhiteSpace(SecurityCode))
        {
            SignInError = "Enter the 6-digit code from your authenticator app.";
            return;
        }

        Busy = true;
        // The provisioning page is shown before the request so the checklist is visible while it
        // runs; every non-Ok outcome pops back with "..".
        ProvisioningStage = 1;
        await Shell.Current.GoToAsync("provisioning");
        try
        {
            var result = await _client.SignInAsync(BaseUrl, Username.Trim(), Password, TwoFactorStep ? SecurityCode.Trim() : null, DeviceLabel, PlatformName);
            switch (result.Status)
            {
                case SignInStatus.Success:
                    ProvisioningStage = 2;
                    // A short pause lets the checklist visibly advance before the slower
                    // completion steps start.
                    await Task.Delay(250);
                    await CompleteAsync(result.Config!);
                    break;
                case SignInStatus.TwoFactorRequired:
                    TwoFactorStep = true;
                    SecurityCode = "";
                    await Shell.Current.GoToAsync("..");
                    break;
                case SignInStatus.EnrollmentRequired:
                    SignInError = "Two-factor setup is required for your account. Finish setting it up in the Welranex web client, then sign in here again.";
                    await Shell.Current.GoToAsync("..");
                    break;
                case SignInStatus.InvalidCredentials:
                    // An invalid code returns to the credentials form rather than retrying the
                    // code, so the user signs in again from scratch.
                    TwoFactorStep = false;
                    SecurityCode = "";
                    SignInError = result.Error;
                    await Shell.Current.GoToAsync("..");
                    break;
                default:
                    SignInError = result.Error;
                    await Shell.Current.GoToAsync("..");
                    break;
            }
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// System-authorized SSO: open the system's authorize page in the browser, then move on to the
    /// enter-the-pairing-code step.
    /// </summary>
    public async Task StartSsoAsync()
    {
        await OpenAuthorizeAsync();
        await Shell.Current.GoToAsync("pairingcode");
    }

    private async Task OpenAuthorizeAsync()
    {
        try
        {
            await Launcher.Default.OpenAsync(BaseUrl + "/app/authorize");
        }
        catch
        {
            // A launch failure is shown as a pairing error, so StartSsoAsync still moves on to the
            // pairing-code page where the message appears.
            PairingError = "Couldn't open the browser. Visit " + BaseUrl + "/app/authorize on any device instead.";
        }
    }

    public string PairingCode { get => _pairingCode; set => Set(ref _pairingCode, value); }

    private async Task RedeemAsync()
    {
        PairingError = null;
        if (string.IsNullOrWhiteSpace(PairingCode))
        {
            PairingError = "Enter the pairing code.";
            return;
        }

        Busy = true;
        ProvisioningStage = 1;
        await Shell.Current.GoToAsync("provisioning");
        try
        {
            var result = await _client.RedeemCodeAsync(BaseUrl, PairingCode, DeviceLabel, PlatformName);
            if (!result.Ok)
            {
                PairingError = result.Error;
                await Shell.Current.GoToAsync("..");
                return;
            }
            ProvisioningStage = 2;
            await Task.Delay(250);
            await CompleteAsync(result.Config!);
        }
        finally { Busy = false; }
    }

    /// <summary>Redeems a pairing code read from a scanned code, which also carries the system URL.</summary>
    public async Task RedeemScannedAsync(string baseUrl, string code)
    {
        PairingError = null;
        // A scanned code supplies its own system URL, so BaseUrl is set here without the options
        // fetch and is then used by CompleteAsync to save the config.
        BaseUrl = baseUrl;
        PairingCode = code;

        Busy = true;
        ProvisioningStage = 1;
        await Shell.Current.GoToAsync("provisioning");
        try
        {
            var result = await _client.RedeemCodeAsync(baseUrl, code, DeviceLabel, PlatformName);
            if (!result.Ok)
            {
                PairingError = result.Error;
                await Shell.Current.GoToAsync("..");
                return;
            }
            ProvisioningStage = 2;
            await Task.Delay(250);
            await CompleteAsync(result.Config!);
        }
        finally { Busy = false; }
    }

    private string _pairingCode = "";
    private string? _pairingError;
    /// <summary>Error from the authorize/redeem step — cleared on every (re)submission.</summary>
    public string? PairingError { get => _pairingError; private set { if (Set(ref _pairingError, value)) OnPropertyChanged(nameof(HasPairingError)); } }
    public bool HasPairingError => !string.IsNullOrEmpty(PairingError);

    /// <summary>Current provisioning checklist step (1–4); 5 means every step is done.</summary>
    public int ProvisioningStage
    {
        get => _provisioningStage;
        private set
        {
            if (!Set(ref _provisioningStage, value)) return;
            // Every step's three flags are raised on each change, since moving from stage n to n+1
            // changes both step n and step n+1.
            for (var step = 1; step <= 4; step++)
            {
                OnPropertyChanged($"Step{step}Done");
                OnPropertyChanged($"Step{step}Active");
                OnPropertyChanged($"Step{step}Pending");
            }
        }
    }

    public bool Step1Done => ProvisioningStage > 1;
    public bool Step2Done => ProvisioningStage > 2;
    public bool Step3Done => ProvisioningStage > 3;
    /// <summary>
    /// Step 4 shows as done only at stage 5, which CompleteAsync sets just before opening the main
    /// app.
    /// </summary>
    public bool Step4Done => ProvisioningStage > 4;
    public bool Step1Active => ProvisioningStage == 1;
    public bool Step2Active => ProvisioningStage == 2;
    public bool Step3Active => ProvisioningStage == 3;
    public bool Step4Active => ProvisioningStage == 4;
    public bool Step1Pending => ProvisioningStage < 1;
    public bool Step2Pending => ProvisioningStage < 2;
    public bool Step3Pending => ProvisioningStage < 3;
    public bool Step4Pending => ProvisioningStage < 4;

    private async Task CompleteAsync(DevConfig config)
    {
        // Settings are saved and microphone access requested before the secrets are cleared and
        // the connection starts; a throw here leaves the provisioning page showing.
        await _store.SaveAsync(config, BaseUrl);
        await MicrophoneAccess.EnsureAsync();
        Password = "";
        SecurityCode = "";
        PairingCode = "";
        ProvisioningStage = 3;
        App.KickOffConnect(_session, config);
        // A registration that does not arrive within 10 seconds does not block: the main app still
        // opens.
        await WaitForRegistrationAsync(TimeSpan.FromSeconds(10));
        ProvisioningStage = 4;
        await Task.Delay(250);
        ProvisioningStage = 5;
        ((App)Application.Current!).ShowMainApp();
    }

    /// <summary>Waits until the session reports it is registered, or until <paramref name="timeout"/> passes.</summary>
    private async Task WaitForRegistrationAsync(TimeSpan timeout)
    {
        // The status is checked before subscribing, then again after subscribing, so a
        // registration that lands between the two is not missed.
        if (_session.IsRegistered) return;

        // Continuations run asynchronously so the StatusChanged raiser does not run this method's
        // remainder inline.
        var registered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnStatusChanged(string _)
        {
            if (_session.IsRegistered) registered.TrySetResult();
        }

        _session.StatusChanged += OnStatusChanged;
        try
        {
            if (_session.IsRegistered) return;
            // WhenAny never throws on timeout; the handler is always removed in finally.
            await Task.WhenAny(registered.Task, Task.Delay(timeout));
        }
        finally { _session.StatusChanged -= OnStatusChanged; }
    }
}
