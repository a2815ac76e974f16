/*
 * Backs a sign-in panel that switches between password login, SMS-code login, QR-code login and a
 * register form with email or phone variants, and sends each one to the injected session service.
 * Input properties filter or store text and re-query the commands' CanExecute. The command
 * handlers set a busy flag, validate the input and call the service, then either raise
 * LoginSucceeded or show the service's error message. Three timers from the UI thread's dispatcher
 * queue drive the two resend-code countdowns and a one-shot QR poll that reschedules itself. A
 * version counter shared by the QR methods lets any stop or refresh invalidate QR work still
 * awaiting the service.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media.Imaging;
using QRCoder;
using Rennofen.WinUI.Services;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using Windows.Storage.Streams;

namespace Rennofen.WinUI.ViewModels;

public sealed class LoginWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Accepts exactly 11 digits whose first is 1 and whose second is 3 to 9; for example
    /// "12345678901" fails on its second digit. The digit setters already cap input at 11, so in
    /// practice this checks the length and the prefix.
    /// </summary>
    private static readonly Regex ChinaMobileRegex = new("^1[3-9]\\d{9}$", RegexOptions.Compiled);
    /// <summary>
    /// Four to eight digits. The code setters already cut input to 8 digits, so in practice this
    /// enforces the minimum of four.
    /// </summary>
    private static readonly Regex PhoneCodeRegex = new("^\\d{4,8}$", RegexOptions.Compiled);
    /// <summary>
    /// Loose shape check only: one @, no whitespace, and at least one dot after the @ with text on
    /// both sides of it.
    /// </summary>
    private static readonly Regex EmailRegex = new("^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$", RegexOptions.Compiled);

    private readonly IUserSessionService _sessionService;
    /// <summary>
    /// Ticks every second until its handler stops it at zero; the register timer below does the
    /// same for RegisterCodeCountdown.
    /// </summary>
    private readonly DispatcherQueueTimer _loginCodeTimer;
    private readonly DispatcherQueueTimer _registerCodeTimer;
    /// <summary>
    /// One-shot timer: each tick stops it, and it is rescheduled only after the poll request
    /// finishes, so two polls never overlap.
    /// </summary>
    private readonly DispatcherQueueTimer _qrPollTimer;

    private string _account = string.Empty;
    private string _password = string.Empty;
    private string _phoneNumber = string.Empty;
    private string _phoneCode = string.Empty;
    private string _registerEmail = string.Empty;
    private string _registerPhoneNumber = string.Empty;
    private string _registerPhoneCode = string.Empty;
    private string _registerPassword = string.Empty;
    private string _registerNickname = string.Empty;
    private string _errorText = string.Empty;
    private string _qrStatus = "pending";
    private BitmapImage? _qrCodeImage;
    private bool _isBusy;
    private bool _isRegisterMode;
    private bool _isPhoneMode;
    private bool _isQrMode;
    private bool _isRegisterPhoneMode;
    private bool _isSendingCode;
    private bool _isSendingRegisterCode;
    private bool _isQrLoading;
    private bool _qrExpired;
    private int _codeCountdown;
    private int _registerCodeCountdown;
    /// <summary>
    /// Bumped by every stop and refresh of the QR flow; async QR work captures it before awaiting
    /// and drops its result if it has changed since.
    /// </summary>
    private int _qrRequestVersion;
    private bool _disposed;
    /// <summary>
    /// An empty session id or poll token means there is no live QR session, and the poll tick then
    /// returns without calling the service.
    /// </summary>
    private string _qrSessionId = string.Empty;
    private string _qrPollToken = string.Empty;
    /// <summary>
    /// Delay between status checks, replaced by the session's clamped interval when a QR session is
    /// created.
    /// </summary>
    private int _qrPollIntervalMs = 1600;

    public LoginWindowViewModel(IUserSessionService sessionService)
    {
        _sessionService = sessionService;
        // GetForCurrentThread returns null off a UI thread. The timers come from this queue, so
        // their ticks run on the UI thread and can set bound properties directly.
        var queue = DispatcherQueue.GetForCurrentThread() ?? throw new InvalidOperationException("登录面板必须在 UI 线程创建。");
        _loginCodeTimer = queue.CreateTimer();
        _loginCodeTimer.Interval = TimeSpan.FromSeconds(1);
        _loginCodeTimer.Tick += OnLoginCodeTimerTick;
        _registerCodeTimer = queue.CreateTimer();
        _registerCodeTimer.Interval = TimeSpan.FromSeconds(1);
        _registerCodeTimer.Tick += OnRegisterCodeTimerTick;
        _qrPollTimer = queue.CreateTimer();
        _qrPollTimer.IsRepeating = false;
        _qrPollTimer.Tick += OnQrPollTimerTickAsync;

        // Every handler re-checks its own predicate first, so an invocation that arrives after the
        // state has changed does nothing.
        LoginCommand = new RelayCommand(LoginAsync, CanLogin);
        SendPhoneCodeCommand = new RelayCommand(SendPhoneCodeAsync, CanSendPhoneCode);
        UsePasswordLoginCommand = new RelayCommand(() => SetLoginMode(false), CanSwitchLoginMode);
        UsePhoneLoginCommand = new RelayCommand(() => SetLoginMode(true), CanSwitchLoginMode);
        UseQrLoginCommand = new RelayCommand(UseQrLogin, CanSwitchLoginMode);
        RefreshQrLoginCommand = new RelayCommand(RefreshQrLoginAsync, CanRefreshQrLogin);
        ShowLoginCommand = new RelayCommand(ShowLogin, CanSwitchPanelMode);
        ShowRegisterCommand = new RelayCommand(ShowRegister, CanSwitchPanelMode);
        UseEmailRegisterCommand = new RelayCommand(() => SetRegisterMode(false), CanSwitchRegisterMode);
        UsePhoneRegisterCommand = new RelayCommand(() => SetRegisterMode(true), CanSwitchRegisterMode);
        SendRegisterPhoneCodeCommand = new RelayCommand(SendRegisterPhoneCodeAsync, CanSendRegisterPhoneCode);
        RegisterCommand = new RelayCommand(RegisterAsync, CanRegister);
    }

    /// <summary>
    /// Raised after password login, phone login or registration completes without an exception, and
    /// after a QR poll reports confirmed with a login result.
    /// </summary>
    public event EventHandler? LoginSucceeded;

    public string Account
    {
        get => _account;
        set
        {
            if (SetProperty(ref _account, value))
            {
                // Account and Password feed only CanLogin, so only LoginCommand is re-queried.
                LoginCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string Password
    {
        get => _password;
        set
        {
            if (SetProperty(ref _password, value))
            {
                LoginCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string PhoneNumber
    {
        get => _phoneNumber;
        set
        {
            // Keeps only ASCII digits, capped at 11; for example typing "a1b2" stores "12". A
            // changed value refreshes every command because both LoginCommand and
            // SendPhoneCodeCommand depend on it.
            var normalized = NormalizeDigits(value, 11);
            if (SetProperty(ref _phoneNumber, normalized))
            {
                RefreshCommands();
            }
            else
            {
                // When the filtered text equals the stored value, no change is raised and the view
                // would keep showing the stray characters. Re-raising makes it read the filtered
                // value again; for example stored "12" and typed "12x" puts "12" back.
                RaiseIfNormalized(value, normalized);
            }
        }
    }

    public string PhoneCode
    {
        get => _phoneCode;
        set
        {
            // Capped at 8 digits to match the upper bound of PhoneCodeRegex.
            var normalized = NormalizeDigits(value, 8);
            if (SetProperty(ref _phoneCode, normalized))
            {
                LoginCommand.RaiseCanExecuteChanged();
            }
            else
            {
                RaiseIfNormalized(value, normalized);
            }
        }
    }

    public string RegisterEmail
    {
        get => _registerEmail;
        set
        {
            if (SetProperty(ref _registerEmail, value))
            {
                RegisterCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string RegisterPhoneNumber
    {
        get => _registerPhoneNumber;
        set
        {
            // Same filtering as PhoneNumber; refreshing all commands covers both RegisterCommand
            // and SendRegisterPhoneCodeCommand.
            var normalized = NormalizeDigits(value, 11);
            if (SetProperty(ref _registerPhoneNumber, normalized))
            {
                RefreshCommands();
            }
            else
            {
                RaiseIfNormalized(value, normalized);
            }
        }
    }

    public string RegisterPhoneCode
    {
        get => _registerPhoneCode;
        set
        {
            var normalized = NormalizeDigits(value, 8);
            if (SetProperty(ref _registerPhoneCode, normalized))
            {
                RegisterCommand.RaiseCanExecuteChanged();
            }
            else
            {
                RaiseIfNormalized(value, normalized);
            }
        }
    }

    public string RegisterPassword
    {
        get => _registerPassword;
        set
        {
            if (SetProperty(ref _registerPassword, value))
            {
                RegisterCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string RegisterNickname
    {
        get => _registerNickname;
        // Optional, so it takes no part in CanRegister and triggers no command refresh.
        set => SetProperty(ref _registerNickname, value);
    }

    public string ErrorText
    {
        get => _errorText;
        private set
        {
            if (SetProperty(ref _errorText, value))
            {
                RaisePropertyChanged(nameof(HasError));
            }
        }
    }

    /// <summary>
    /// Whitespace-only error text counts as no error.
    /// </summary>
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorText);

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Nearly every CanExecute predicate checks IsBusy, hence the full command refresh.
            if (SetProperty(ref _isBusy, value))
            {
                RaisePropertyChanged(nameof(LoginButtonText));
                RaisePropertyChanged(nameof(RegisterButtonText));
                RefreshCommands();
            }
        }
    }

    public bool IsRegisterMode
    {
        get => _isRegisterMode;
        private set
        {
            if (SetProperty(ref _isRegisterMode, value))
            {
                // Switching panels clears any error and re-raises every derived flag and title,
                // because each of them folds IsRegisterMode into its result.
                ErrorText = string.Empty;
                RaisePropertyChanged(nameof(IsLoginMode));
                RaisePropertyChanged(nameof(IsPhoneMode));
                RaisePropertyChanged(nameof(IsPasswordMode));
                RaisePropertyChanged(nameof(IsQrMode));
                RaisePropertyChanged(nameof(ShowLoginSubmitButton));
                RaisePropertyChanged(nameof(IsRegisterPhoneMode));
                RaisePropertyChanged(nameof(IsRegisterEmailMode));
                RaisePropertyChanged(nameof(PanelTitle));
                RaisePropertyChanged(nameof(PanelSubtitle));
                RefreshCommands();
            }
        }
    }

    public bool IsLoginMode => !IsRegisterMode;

    public bool IsPhoneMode
    {
        // The getter masks the raw flag while the register panel or QR mode is active, so leaving
        // the register panel shows the previous phone or password choice again.
        get => IsLoginMode && !_isQrMode && _isPhoneMode;
        private set
        {
            if (SetProperty(ref _isPhoneMode, value))
            {
                ErrorText = string.Empty;
                RaisePropertyChanged(nameof(IsPhoneMode));
                RaisePropertyChanged(nameof(IsPasswordMode));
                RaisePropertyChanged(nameof(IsQrMode));
                RaisePropertyChanged(nameof(ShowLoginSubmitButton));
                RaisePropertyChanged(nameof(LoginTitle));
                RaisePropertyChanged(nameof(LoginSubtitle));
                RaisePropertyChanged(nameof(PanelTitle));
                RaisePropertyChanged(nameof(PanelSubtitle));
                RaisePropertyChanged(nameof(LoginButtonText));
                RefreshCommands();
            }
        }
    }

    /// <summary>
    /// In login mode exactly one of IsPasswordMode, IsPhoneMode and IsQrMode is true; in register
    /// mode none is.
    /// </summary>
    public bool IsPasswordMode => IsLoginMode && !_isQrMode && !_isPhoneMode;

    public bool IsQrMode => IsLoginMode && _isQrMode;

    public bool ShowLoginSubmitButton => IsLoginMode && !_isQrMode;

    public bool IsRegisterPhoneMode
    {
        get => IsRegisterMode && _isRegisterPhoneMode;
        private set
        {
            if (SetProperty(ref _isRegisterPhoneMode, value))
            {
                ErrorText = string.Empty;
                RaisePropertyChanged(nameof(IsRegisterPhoneMode));
                RaisePropertyChanged(nameof(IsRegisterEmailMode));
                RaisePropertyChanged(nameof(PanelSubtitle));
                RefreshCommands();
            }
        }
    }

    public bool IsRegisterEmailMode => IsRegisterMode && !_isRegisterPhoneMode;

    public bool IsSendingCode
    {
        get => _isSendingCode;
        private set
        {
            if (SetProperty(ref _isSendingCode, value))
            {
                // Sending blocks the login command, the send command and panel switches, hence the
                // full refresh.
                RaisePropertyChanged(nameof(SendCodeButtonText));
                RefreshCommands();
            }
        }
    }

    public bool IsSendingRegisterCode
    {
        get => _isSendingRegisterCode;
        private set
        {
            if (SetProperty(ref _isSendingRegisterCode, value))
            {
                RaisePropertyChanged(nameof(RegisterCodeButtonText));
                RefreshCommands();
            }
        }
    }

    public int CodeCountdown
    {
        get => _codeCountdown;
        private set
        {
            // While above zero the countdown disables SendPhoneCodeCommand and replaces the button
            // caption with the remaining seconds.
            if (SetProperty(ref _codeCountdown, value))
            {
                RaisePropertyChanged(nameof(SendCodeButtonText));
                SendPhoneCodeCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public int RegisterCodeCountdown
    {
        get => _registerCodeCountdown;
        private set
        {
            if (SetProperty(ref _registerCodeCountdown, value))
            {
                RaisePropertyChanged(nameof(RegisterCodeButtonText));
                SendRegisterPhoneCodeCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public BitmapImage? QrCodeImage
    {
        get => _qrCodeImage;
        private set
        {
            if (SetProperty(ref _qrCodeImage, value))
            {
                RaisePropertyChanged(nameof(HasQrCode));
            }
        }
    }

    public bool HasQrCode => QrCodeImage is not null;

    public bool IsQrLoading
    {
        get => _isQrLoading;
        private set
        {
            if (SetProperty(ref _isQrLoading, value))
            {
                RaisePropertyChanged(nameof(QrStatusTitle));
                RaisePropertyChanged(nameof(QrStatusText));
                RefreshQrLoginCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool QrExpired
    {
        get => _qrExpired;
        private set
        {
            if (SetProperty(ref _qrExpired, value))
            {
                RaisePropertyChanged(nameof(QrStatusTitle));
                RaisePropertyChanged(nameof(QrStatusText));
                RaisePropertyChanged(nameof(QrMaskText));
                RaisePropertyChanged(nameof(HasQrMask));
                RefreshQrLoginCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string QrStatus
    {
        get => _qrStatus;
        private set
        {
            if (SetProperty(ref _qrStatus, value))
            {
                RaisePropertyChanged(nameof(QrStatusTitle));
                RaisePropertyChanged(nameof(QrStatusText));
                RaisePropertyChanged(nameof(QrMaskText));
                RaisePropertyChanged(nameof(HasQrMask));
            }
        }
    }

    public bool HasQrMask => !string.IsNullOrWhiteSpace(QrMaskText);

    public string QrMaskText
    {
        get
        {
            // Expiry outranks the status, so an expired code shows the expired mask even if the
            // last status was scanned. Pending and unknown statuses give an empty mask, and
            // HasQrMask is then false.
            if (QrExpired)
            {
                return "二维码已过期";
            }

            return QrStatus switch
            {
                "scanned" => "已扫描，请在手机端确认",
                "cancelled" => "手机端已取消",
                _ => string.Empty
            };
        }
    }

    public string QrStatusTitle
    {
        get
        {
            // Precedence is loading, then expired, then scanned, then the default scan prompt.
            if (IsQrLoading)
            {
                return "正在生成登录二维码";
            }

            if (QrExpired)
            {
                return "二维码已失效";
            }

            return QrStatus == "scanned" ? "等待手机确认" : "打开 RennoFen App 扫码登录";
        }
    }

    public string QrStatusText
    {
        get
        {
            if (QrExpired)
            {
                return "为保护账号安全，二维码有效期较短，请刷新后重新扫码。";
            }

            return QrStatus == "scanned"
                ? "请确认电脑端是你本人正在操作。"
                : "在 App 首页点击扫一扫，识别后确认即可登录。";
        }
    }

    public string PanelTitle => IsRegisterMode ? "注册账号" : LoginTitle;

    public string PanelSubtitle
    {
        get
        {
            if (!IsRegisterMode)
            {
                return LoginSubtitle;
            }

            return IsRegisterPhoneMode
                ? "使用手机号验证码创建账号。"
                : "使用邮箱创建账号。";
        }
    }

    public string LoginTitle => IsPhoneMode ? "验证码登录" : "密码登录";

    public string LoginSubtitle => IsPhoneMode
        ? "仅支持已注册并绑定手机号的账号。"
        : "支持邮箱或手机号输入密码登录。";

    public string LoginButtonText => IsBusy
        ? "登录中..."
        : IsPhoneMode ? "验证码登录" : "登录";

    public string RegisterButtonText => IsBusy ? "注册中..." : "注册并登录";

    /// <summary>
    /// Sending outranks the countdown; for example CodeCountdown 42 shows "42s", and 0 or less
    /// shows the default caption again.
    /// </summary>
    public string SendCodeButtonText => IsSendingCode
        ? "发送中"
        : CodeCountdown <= 0 ? "获取验证码" : $"{CodeCountdown}s";

    public string RegisterCodeButtonText => IsSendingRegisterCode
        ? "发送中"
        : RegisterCodeCountdown <= 0 ? "获取验证码" : $"{RegisterCodeCountdown}s";

    public RelayCommand LoginCommand { get; }

    public RelayCommand SendPhoneCodeCommand { get; }

    public RelayCommand UsePasswordLoginCommand { get; }

    public RelayCommand UsePhoneLoginCommand { get; }

    public RelayCommand UseQrLoginCommand { get; }

    public RelayCommand RefreshQrLoginCommand { get; }

    public RelayCommand ShowLoginCommand { get; }

    public RelayCommand ShowRegisterCommand { get; }

    public RelayCommand UseEmailRegisterCommand { get; }

    public RelayCommand UsePhoneRegisterCommand { get; }

    public RelayCommand SendRegisterPhoneCodeCommand { get; }

    public RelayCommand RegisterCommand { get; }

    public void Dispose()
    {
        // A second call returns here. Stopping and detaching the timers ends the countdowns and QR
        // polling.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _loginCodeTimer.Stop();
        _loginCodeTimer.Tick -= OnLoginCodeTimerTick;
        _registerCodeTimer.Stop();
        _registerCodeTimer.Tick -= OnRegisterCodeTimerTick;
        _qrPollTimer.Stop();
        _qrPollTimer.Tick -= OnQrPollTimerTickAsync;
    }

    /// <summary>
    /// Besides busy, panel switches wait for either code send and for QR creation to finish.
    /// </summary>
    private bool CanSwitchPanelMode() => !IsBusy && !IsSendingCode && !IsSendingRegisterCode && !IsQrLoading;

    private bool CanSwitchLoginMode() => !IsBusy && !IsSendingCode && !IsQrLoading;

    private bool CanSwitchRegisterMode() => !IsBusy && !IsSendingRegisterCode;

    private bool CanLogin()
    {
        // The state flags keep the button disabled during any request. The field check only tests
        // for non-blank text; the format is validated in LoginAsync.
        if (!IsLoginMode || IsQrMode || IsBusy || IsSendingCode)
        {
            return false;
        }

        return IsPhoneMode
            ? !string.IsNullOrWhiteSpace(PhoneNumber) && !string.IsNullOrWhiteSpace(PhoneCode)
            : !string.IsNullOrWhiteSpace(Account) && !string.IsNullOrWhiteSpace(Password);
    }

    private bool CanRegister()
    {
        if (!IsRegisterMode || IsBusy || IsSendingRegisterCode)
        {
            return false;
        }

        return IsRegisterPhoneMode
            ? !string.IsNullOrWhiteSpace(RegisterPhoneNumber) && !string.IsNullOrWhiteSpace(RegisterPhoneCode) && !string.IsNullOrWhiteSpace(RegisterPassword)
            : !string.IsNullOrWhiteSpace(RegisterEmail) && !string.IsNullOrWhiteSpace(RegisterPassword);
    }

    /// <summary>
    /// Requires the countdown to have reached zero, so a resend is possible only after the
    /// RetryAfterSeconds from the last send have passed.
    /// </summary>
    private bool CanSendPhoneCode() => IsLoginMode && !IsQrMode && !IsBusy && !IsSendingCode && CodeCountdown <= 0 && !string.IsNullOrWhiteSpace(PhoneNumber);

    private bool CanRefreshQrLogin() => IsQrMode && !IsBusy && !IsQrLoading;

    private bool CanSendRegisterPhoneCode() => IsRegisterMode && IsRegisterPhoneMode && !IsBusy && !IsSendingRegisterCode && RegisterCodeCountdown <= 0 && !string.IsNullOrWhiteSpace(RegisterPhoneNumber);

    private async void LoginAsync()
    {
        if (!CanLogin())
        {
            return;
        }

        // Validation sits inside the try, so the finally also resets IsBusy on its early returns.
        try
        {
            IsBusy = true;
            ErrorText = string.Empty;
            if (IsPhoneMode)
            {
                var phone = NormalizeDigits(PhoneNumber, 11);
                var code = PhoneCode.Trim();
                if (!ChinaMobileRegex.IsMatch(phone))
                {
                    ErrorText = "请输入正确的手机号";
                    return;
                }

                if (!PhoneCodeRegex.IsMatch(code))
                {
                    ErrorText = "请输入短信验证码";
                    return;
                }

                await _sessionService.PhoneLoginAsync(phone, code);
            }
            else
            {
                // Only the account is trimmed; the password is sent exactly as typed, including
                // spaces.
                var account = Account.Trim();
                if (string.IsNullOrWhiteSpace(account))
                {
                    ErrorText = "请输入邮箱或手机号";
                    return;
                }

                if (string.IsNullOrWhiteSpace(Password))
                {
                    ErrorText = "请输入密码";
                    return;
                }

                await _sessionService.LoginAsync(account, Password);
            }

            // Reached only when the service call completed without throwing; validation failures
            // return before it.
            LoginSucceeded?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // Service errors of the API exception type show their own message; any other exception
            // gets a generic failure text.
            ErrorText = ex is RennofenApiException apiException
                ? apiException.Message
                : "登录失败，请稍后再试。";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async void RegisterAsync()
    {
        if (!CanRegister())
        {
            return;
        }

        try
        {
            IsBusy = true;
            ErrorText = string.Empty;
            var password = RegisterPassword;
            var nickname = RegisterNickname.Trim();
            string email;
            string? phone = null;
            string? code = null;
            if (IsRegisterPhoneMode)
            {
                phone = NormalizeDigits(RegisterPhoneNumber, 11);
                code = RegisterPhoneCode.Trim();
                if (!ChinaMobileRegex.IsMatch(phone))
                {
                    ErrorText = "请输入正确的手机号";
                    return;
                }

                if (!PhoneCodeRegex.IsMatch(code))
                {
                    ErrorText = "请输入短信验证码";
                    return;
                }

                // Phone registration still passes an email argument, so one is built from the
                // validated digits and a fixed local domain, and the phone and code go along with
                // it.
                email = $"{phone}@rennofen.phone.local";
            }
            else
            {
                email = RegisterEmail.Trim();
                if (!EmailRegex.IsMatch(email))
                {
                    ErrorText = "请输入正确的邮箱";
                    return;
                }
            }

            // Runs after the identity checks, so an invalid phone or email is reported first. It
            // counts string characters.
            if (password.Length < 8)
            {
                ErrorText = "密码至少 8 位";
                return;
            }

            // In email mode phone and code stay null; the nickname may be an empty string after
            // trimming.
            await _sessionService.RegisterAsync(email, password, nickname, phone, code);
            LoginSucceeded?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            ErrorText = ex is RennofenApiException apiException
                ? apiException.Message
                : "注册失败，请稍后再试。";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async void SendPhoneCodeAsync()
    {
        if (!CanSendPhoneCode())
        {
            return;
        }

        // Validated before the try, so a bad number shows an error without toggling IsSendingCode.
        var phone = NormalizeDigits(PhoneNumber, 11);
        if (!ChinaMobileRegex.IsMatch(phone))
        {
            ErrorText = "请输入正确的手机号";
            return;
        }

        try
        {
            IsSendingCode = true;
            ErrorText = string.Empty;
            var result = await _sessionService.SendPhoneLoginCodeAsync(phone);
            if (!string.IsNullOrWhiteSpace(result.PhoneNumber))
            {
                // A number returned by the service goes through the setter, so it is
                // digit-filtered again and refreshes the commands.
                PhoneNumber = result.PhoneNumber;
            }

            // For example a RetryAfterSeconds of 0 is clamped to 1, so the button shows 1s for one
            // tick.
            StartLoginCodeCountdown(result.RetryAfterSeconds);
            if (!string.IsNullOrWhiteSpace(result.DebugCode))
            {
                // When the service returns a code, it is filled in so the form can be submitted
                // directly.
                PhoneCode = result.DebugCode;
            }
        }
        catch (Exception ex)
        {
            ErrorText = ex is RennofenApiException apiException
                ? apiException.Message
                : "验证码发送失败，请稍后再试。";
        }
        finally
        {
            IsSendingCode = false;
        }
    }

    private async void SendRegisterPhoneCodeAsync()
    {
        if (!CanSendRegisterPhoneCode())
        {
            return;
        }

        var phone = NormalizeDigits(RegisterPhoneNumber, 11);
        if (!ChinaMobileRegex.IsMatch(phone))
        {
            ErrorText = "请输入正确的手机号";
            return;
        }

        try
        {
            IsSendingRegisterCode = true;
            ErrorText = string.Empty;
            // Same flow as SendPhoneCodeAsync, applied to the register fields, flag and countdown.
            var result = await _sessionService.SendPhoneRegisterCodeAsync(phone);
            if (!string.IsNullOrWhiteSpace(result.PhoneNumber))
            {
                RegisterPhoneNumber = result.PhoneNumber;
            }

            StartRegisterCodeCountdown(result.RetryAfterSeconds);
            if (!string.IsNullOrWhiteSpace(result.DebugCode))
            {
                RegisterPhoneCode = result.DebugCode;
            }
        }
        catch (Exception ex)
        {
            ErrorText = ex is RennofenApiException apiException
                ? apiException.Message
                : "验证码发送失败，请稍后再试。";
        }
        finally
        {
            IsSendingRegisterCode = false;
        }
    }

    private async void RefreshQrLoginAsync()
    {
        if (!CanRefreshQrLogin())
        {
            return;
        }

        // The guard covers only the command path; ShowLogin and UseQrLogin call the core method
        // directly.
        await RefreshQrLoginCoreAsync();
    }

    public void StopQrLogin()
    {
        // Bumping the version makes any create or poll still awaiting the service discard its
        // result, and clearing the id and token makes a pending poll tick return early. The
        // current image is left in place.
        _qrRequestVersion++;
        _qrPollTimer.Stop();
        _qrSessionId = string.Empty;
        _qrPollToken = string.Empty;
        QrExpired = false;
        IsQrLoading = false;
        QrStatus = "pending";
    }

    private async Task RefreshQrLoginCoreAsync()
    {
        StopQrLogin();
        // StopQrLogin already bumped the version; this second bump is the one this request owns.
        // Trace: 4 becomes 5 in StopQrLogin and 6 here; a later stop or refresh makes it 7, and
        // this request stops touching state after its await.
        var requestVersion = ++_qrRequestVersion;
        try
        {
            IsQrLoading = true;
            QrExpired = false;
            QrStatus = "pending";
            QrCodeImage = null;
            ErrorText = string.Empty;

            // Sends a fixed client label together with the machine name.
            var session = await _sessionService.CreateQrLoginSessionAsync(
                "pc-web",
                Environment.MachineName);

            if (requestVersion != _qrRequestVersion)
            {
                return;
            }

            _qrSessionId = session.SessionId;
            _qrPollToken = session.PollToken;
            // The server's interval is clamped to 800 to 5000 ms; for example 300 becomes 800 and
            // 10000 becomes 5000.
            _qrPollIntervalMs = Math.Clamp(session.PollIntervalMs, 800, 5000);
            QrCodeImage = await CreateQrCodeImageAsync(session.QrPayload);
            // The first poll comes 350 ms after the image is set; later polls use the clamped
            // interval.
            ScheduleQrPolling(350);
        }
        catch (Exception ex)
        {
            // A superseded request stays silent, leaving the image and error text to the newer
            // request.
            if (requestVersion != _qrRequestVersion)
            {
                return;
            }

            QrCodeImage = null;
            ErrorText = ex is RennofenApiException apiException
                ? apiException.Message
                : "二维码生成失败，请稍后重试。";
        }
        finally
        {
            // Only the current request clears the loading flag; for a superseded one StopQrLogin
            // has already cleared it.
            if (requestVersion == _qrRequestVersion)
            {
                IsQrLoading = false;
            }
        }
    }

    private async void OnQrPollTimerTickAsync(DispatcherQueueTimer sender, object args)
    {
        // Stopped before the await, so the one-shot timer stays idle until one of the paths below
        // reschedules it.
        sender.Stop();
        // Captured before the await; if a stop or refresh happens during the request, the result
        // is ignored.
        var requestVersion = _qrRequestVersion;
        if (!IsQrMode || string.IsNullOrWhiteSpace(_qrSessionId) || string.IsNullOrWhiteSpace(_qrPollToken))
        {
            return;
        }

        try
        {
            var status = await _sessionService.GetQrLoginSessionAsync(_qrSessionId, _qrPollToken);
            if (requestVersion != _qrRequestVersion)
            {
                return;
            }

            // A blank status counts as pending.
            QrStatus = string.IsNullOrWhiteSpace(status.Status) ? "pending" : status.Status;
            // Confirmed without a login result falls through like any other non-final status and
            // keeps polling.
            if (status.LoginResult is not null && QrStatus == "confirmed")
            {
                StopQrLogin();
                LoginSucceeded?.Invoke(this, EventArgs.Empty);
                return;
            }

            // These statuses end polling. Expired and consumed mark the code expired; cancelled
            // leaves QrExpired false, and the cancelled mask text shows instead.
            if (QrStatus is "expired" or "cancelled" or "consumed")
            {
                QrExpired = QrStatus != "cancelled";
                return;
            }

            ScheduleQrPolling(_qrPollIntervalMs);
        }
        catch (RennofenApiException ex) when (ex.StatusCode == 410)
        {
            if (requestVersion == _qrRequestVersion)
            {
                QrExpired = true;
            }
        }
        catch
        {
            // Any other failure retries after 2200 ms instead of ending the session, as long as no
            // stop or refresh came in between.
            if (requestVersion == _qrRequestVersion)
            {
                ScheduleQrPolling(2200);
            }
        }
    }

    private void ScheduleQrPolling(int delayMs)
    {
        _qrPollTimer.Stop();
        // The 250 to 5000 ms bounds leave the 350 ms first poll, the 2200 ms retry and any clamped
        // session interval unchanged.
        _qrPollTimer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(delayMs, 250, 5000));
        _qrPollTimer.Start();
    }

    private static async Task<BitmapImage> CreateQrCodeImageAsync(string payload)
    {
        using var generator = new QRCodeGenerator();
        // Medium error correction. GetGraphic draws 12 pixels per module with the quiet-zone
        // border and returns PNG bytes.
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(12, drawQuietZones: true);
        var image = new BitmapImage();
        using var stream = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(png);
            await writer.StoreAsync();
            await writer.FlushAsync();
            // Detaching keeps the stream open when the writer is disposed at the end of this
            // block, so it can still be read below.
            writer.DetachStream();
        }

        // Rewinds so SetSourceAsync decodes from the first byte.
        stream.Seek(0);
        await image.SetSourceAsync(stream);
        return image;
    }

    private async void ShowLogin()
    {
        if (!CanSwitchPanelMode())
        {
            return;
        }
        // Clearing register mode raises the login flags before the QR restart, so IsQrMode is
        // already true when the refresh begins.
        IsRegisterMode = false;
        // ShowRegister stopped the QR session, so coming back to QR mode starts a new one.
        if (_isQrMode)
        {
            await RefreshQrLoginCoreAsync();
        }
    }

    private void ShowRegister()
    {
        if (!CanSwitchPanelMode())
        {
            return;
        }
        // Stopping first invalidates any QR request or poll still in flight. _isQrMode itself is
        // kept so that ShowLogin can restart the QR session.
        StopQrLogin();
        IsRegisterMode = true;
    }

    private void SetLoginMode(bool phoneMode)
    {
        // && binds tighter than ||: this returns when the requested non-QR mode is already active
        // or when switching is blocked. From QR mode the call always proceeds.
        if (!_isQrMode && _isPhoneMode == phoneMode || !CanSwitchLoginMode())
        {
            return;
        }
        StopQrLogin();
        _isQrMode = false;
        IsPhoneMode = phoneMode;
        // If _isPhoneMode already equals phoneMode, the setter raises nothing. The mode flags and
        // titles are raised as UseQrLogin raises them, and the commands re-queried, so leaving QR
        // mode still updates the view.
        RaisePropertyChanged(nameof(IsQrMode));
        RaisePropertyChanged(nameof(IsPhoneMode));
        RaisePropertyChanged(nameof(IsPasswordMode));
        RaisePropertyChanged(nameof(ShowLoginSubmitButton));
        RaisePropertyChanged(nameof(LoginTitle));
        RaisePropertyChanged(nameof(LoginSubtitle));
        RaisePropertyChanged(nameof(PanelTitle));
        RaisePropertyChanged(nameof(PanelSubtitle));
        RefreshCommands();
    }

    private async void UseQrLogin()
    {
        if (_isQrMode || !CanSwitchLoginMode())
        {
            return;
        }

        // The raw fields are set directly, bypassing the IsPhoneMode setter, so the dependent
        // notifications are raised by hand below.
        ErrorText = string.Empty;
        StopQrLogin();
        _isQrMode = true;
        // With the phone flag cleared, leaving QR mode lands on password mode unless phone mode is
        // chosen.
        _isPhoneMode = false;
        RaisePropertyChanged(nameof(IsQrMode));
        RaisePropertyChanged(nameof(IsPhoneMode));
        RaisePropertyChanged(nameof(IsPasswordMode));
        RaisePropertyChanged(nameof(ShowLoginSubmitButton));
        RaisePropertyChanged(nameof(LoginTitle));
        RaisePropertyChanged(nameof(LoginSubtitle));
        RaisePropertyChanged(nameof(PanelTitle));
        RaisePropertyChanged(nameof(PanelSubtitle));
        RefreshCommands();
        // The notifications go out before the await, so the view shows the QR panel while the
        // session is being created.
        await RefreshQrLoginCoreAsync();
    }

    private void SetRegisterMode(bool phoneMode)
    {
        // IsRegisterPhoneMode includes IsRegisterMode, so outside the register panel only a
        // request for phone mode gets past this check.
        if (IsRegisterPhoneMode == phoneMode || !CanSwitchRegisterMode())
        {
            return;
        }
        IsRegisterPhoneMode = phoneMode;
    }

    private void StartLoginCodeCountdown(int seconds)
    {
        // Clamped to 1 to 600 seconds. Restarting the timer resets its phase, so the first
        // decrement comes a full second after the send.
        CodeCountdown = Math.Clamp(seconds, 1, 600);
        _loginCodeTimer.Stop();
        _loginCodeTimer.Start();
    }

    private void StartRegisterCodeCountdown(int seconds)
    {
        RegisterCodeCountdown = Math.Clamp(seconds, 1, 600);
        _registerCodeTimer.Stop();
        _registerCodeTimer.Start();
    }

    private void OnLoginCodeTimerTick(DispatcherQueueTimer sender, object args)
    {
        // Stops at 1 instead of decrementing, so the count never goes below zero; for example 60
        // reaches 0 on the 60th tick.
        if (CodeCountdown <= 1)
        {
            sender.Stop();
            CodeCountdown = 0;
            return;
        }

        CodeCountdown--;
    }

    private void OnRegisterCodeTimerTick(DispatcherQueueTimer sender, object args)
    {
        if (RegisterCodeCountdown <= 1)
        {
            sender.Stop();
            RegisterCodeCountdown = 0;
            return;
        }

        RegisterCodeCountdown--;
    }

    /// <summary>
    /// Re-queries every command; used where one change feeds several predicates at once.
    /// </summary>
    private void RefreshCommands()
    {
        LoginCommand.RaiseCanExecuteChanged();
        SendPhoneCodeCommand.RaiseCanExecuteChanged();
        UsePasswordLoginCommand.RaiseCanExecuteChanged();
        UsePhoneLoginCommand.RaiseCanExecuteChanged();
        UseQrLoginCommand.RaiseCanExecuteChanged();
        RefreshQrLoginCommand.RaiseCanExecuteChanged();
        ShowLoginCommand.RaiseCanExecuteChanged();
        ShowRegisterCommand.RaiseCanExecuteChanged();
        UseEmailRegisterCommand.RaiseCanExecuteChanged();
        UsePhoneRegisterCommand.RaiseCanExecuteChanged();
        SendRegisterPhoneCodeCommand.RaiseCanExecuteChanged();
        RegisterCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so each setter raises its own
    /// property without passing the name.
    /// </summary>
    private void RaiseIfNormalized(string raw, string normalized, [CallerMemberName] string propertyName = "")
    {
        if (!string.Equals(raw, normalized, StringComparison.Ordinal))
        {
            RaisePropertyChanged(propertyName);
        }
    }

    /// <summary>
    /// Null or empty input returns empty. Otherwise ASCII 0 to 9 are kept in order and collection
    /// stops after maxLength digits; for example ("a1b2c3", 2) gives "12". Other Unicode digits,
    /// such as full-width ones, are dropped.
    /// </summary>
    private static string NormalizeDigits(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return new string(value.Where(c => c is >= '0' and <= '9').Take(maxLength).ToArray());
    }
}
