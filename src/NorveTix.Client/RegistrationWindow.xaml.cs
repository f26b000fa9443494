/*
 * Runs the email sign-up dialog. Both actions, sending a code and registering, follow the same
 * path: they validate the form, copy the input, choose an API base once and cache it for the
 * window, then run the call on the thread pool under a time limit tied to the window's lifetime.
 * The shared _busy flag and a cooldown countdown decide which buttons are enabled. Each outcome is
 * written to UI Automation properties. On success the window exposes the email, password and API
 * base to its caller.
 */
using System.Diagnostics;
using System.Net.Mail;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Threading;
using NorveTix.Core.Control;
using NorveTix.Core.Registration;

namespace NorveTix.Client;

public partial class RegistrationWindow : Window
{
    private const double PreferredWindowHeight = 700;
    /// <summary>
    /// Used when the constructor gets no timeout, or one of zero or less.
    /// </summary>
    internal static readonly TimeSpan DefaultOperationTimeout = TimeSpan.FromSeconds(95);
    private const string TermsVersion = "terms-2026-09";
    private const string PrivacyVersion = "privacy-2026-09";
    private readonly IControlClient _controlClient;
    private readonly IRegistrationClient _registrationClient;
    /// <summary>
    /// Cancelled when the window closes, so a bounded call that is still running ends with
    /// OperationCanceledException instead of being reported as a timeout.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly DispatcherTimer _cooldownTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Stopwatch _cooldownClock = new();
    private readonly TimeSpan _operationTimeout;
    private Uri? _apiBase;
    private bool _busy;
    private bool _closed;
    /// <summary>
    /// Length of the current cooldown, counted from the last restart of _cooldownClock; the timer
    /// only refreshes the button text.
    /// </summary>
    private int _cooldownSeconds;
    private string _sendCodeLabel = "Send code";
    private string _invalidSendMessage = "Please enter a valid email address.";
    private string _codeSentMessage = "Verification code sent. It is valid for 10 minutes.";
    private string _codeDeliveryUncertainMessage = "Verification email delivery is still being confirmed. Check your inbox before requesting another code.";
    private string _invalidRegistrationMessage = "Check the email, 6-digit code, matching password (6+ characters), and legal consent.";
    /// <summary>
    /// Placeholder {0} takes the API error message and {1} takes the retry delay in seconds.
    /// </summary>
    private string _retryAfterFormat = "{0} Retry after {1} seconds.";

    public string RegisteredEmail { get; private set; } = "";
    public string RegisteredPassword { get; private set; } = "";

    public RegistrationWindow(IControlClient controlClient, IRegistrationClient registrationClient, string language, TimeSpan? operationTimeout = null)
    {
        InitializeComponent();
        // The height is capped to the work area minus a 32-pixel margin, but never below 420. A
        // 600-pixel work area gives MaxHeight 568 and Height 568. A 1040-pixel work area gives
        // MaxHeight 1008 and Height 700.
        var availableHeight = Math.Max(420, SystemParameters.WorkArea.Height - 32);
        MaxHeight = availableHeight;
        Height = Math.Min(PreferredWindowHeight, availableHeight);
        _controlClient = controlClient;
        _registrationClient = registrationClient;
        _operationTimeout = operationTimeout is { TotalMilliseconds: > 0 } configured ? configured : DefaultOperationTimeout;
        ApplyLanguage(language);
        // Read after ApplyLanguage, so the countdown suffix is added to the localized caption.
        _sendCodeLabel = SendCodeButton.Content?.ToString() ?? _sendCodeLabel;
        _cooldownTimer.Tick += (_, _) => UpdateSendButton();
        // Clears the password boxes so the typed secrets do not stay in the closed window's
        // controls.
        Closed += (_, _) =>
        {
            _closed = true;
            _cooldownTimer.Stop();
            _lifetime.Cancel();
            PasswordInput.Clear();
            ConfirmPasswordInput.Clear();
        };
    }

    public Uri? RegisteredApiBase => _apiBase;

    private async void SendCode_OnClick(object sender, RoutedEventArgs e)
    {
        // Returns silently while closed or cooling down; the button should already be disabled in
        // that state.
        if (_closed || RemainingCooldownSeconds > 0) return;
        SetCodeSendAutomationState("code-send-pending");
        if (_busy || !ValidEmail(EmailInput.Text))
        {
            StatusText.Text = _invalidSendMessage;
            SetCodeSendAutomationState("code-send-invalid-input");
            return;
        }
        try
        {
            var email = EmailInput.Text;
            SetBusy(true);
            // The base chosen here is kept for both handlers, so later sends and the register call
            // reuse it without selecting again.
            _apiBase ??= await ExecuteBoundedAsync(SelectApiBaseOffUiThreadAsync);
            await ExecuteBoundedAsync(cancellationToken => ExecuteRegistrationOffUiThreadAsync(
                requestToken => _registrationClient.SendEmailCodeAsync(email, _apiBase!, requestToken), cancellationToken));
            // Stops a send that finished after the window closed from restarting the cooldown or
            // writing status text.
            _lifetime.Token.ThrowIfCancellationRequested();
            StartCooldown(60);
            StatusText.Text = _codeSentMessage;
            StatusText.Foreground = Brushes.SeaGreen;
            SetCodeSendAutomationState("code-send-succeeded");
        }
        // Only a send that may have reached the server is uncertain; a timeout while choosing the
        // API base leaves _apiBase null and fails like any other error, with no cooldown.
        catch (Exception ex) when (ex is RegistrationCodeDeliveryUncertainException or TimeoutException && _apiBase is not null)
        {
            if (_closed) return;
            StartCooldown(60);
            StatusText.Foreground = Brushes.DarkGoldenrod;
            StatusText.Text = _codeDeliveryUncertainMessage;
            SetCodeSendAutomationState("code-send-uncertain");
        }
        catch (Exception ex)
        {
            if (_closed) return;
            // A server-supplied retry delay starts the countdown even though the send failed.
            if (ex is RegistrationApiException { RetryAfterSeconds: > 0 } retry) StartCooldown(retry.RetryAfterSeconds!.Value);
            StatusText.Foreground = Brushes.IndianRed;
            StatusText.Text = SafeMessage(ex);
            SetCodeSendAutomationState(CodeSendFailureAutomationState(ex));
        }
        finally { SetBusy(false); }
    }

    private async void Register_OnClick(object sender, RoutedEventArgs e)
    {
        // No status text is set here, because the running operation will report its own result.
        if (_busy) return;
        if (!ValidEmail(EmailInput.Text)
            || EmailCodeInput.Text.Length != 6
            || PasswordInput.Password.Length < 6
            || PasswordInput.Password != ConfirmPasswordInput.Password
            || LegalConsent.IsChecked != true)
        {
            StatusText.Foreground = Brushes.IndianRed;
            StatusText.Text = _invalidRegistrationMessage;
            SetRegistrationAutomationState("registration-submit-invalid-input");
            return;
        }
        try
        {
            // Snapshot mutable UI input at the start of the real request, never after an await boundary.
            var email = EmailInput.Text;
            var verificationCode = EmailCodeInput.Text;
            var password = PasswordInput.Password;
            SetBusy(true);
            SetRegistrationAutomationState("registration-submit-pending");
            // If this selection times out, the catch below reports it as a timeout and _apiBase
            // stays null, so the next attempt selects again.
            _apiBase ??= await ExecuteBoundedAsync(SelectApiBaseOffUiThreadAsync);
            await ExecuteBoundedAsync(token => ExecuteRegistrationOffUiThreadAsync(
                requestToken => _registrationClient.RegisterAsync(email, verificationCode, password, TermsVersion, PrivacyVersion, _apiBase!, requestToken), token));
            // Keeps the success path from setting DialogResult on a window that has already
            // closed.
            _lifetime.Token.ThrowIfCancellationRequested();
            // ValidEmail compares the parsed address with the trimmed input, so the stored email
            // is trimmed the same way.
            RegisteredEmail = email.Trim();
            RegisteredPassword = password;
            SetRegistrationAutomationState("registration-submit-succeeded");
            // Setting DialogResult closes a window shown with ShowDialog and makes that call
            // return true; the caller then reads the Registered properties.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            StatusText.Foreground = Brushes.IndianRed;
            StatusText.Text = SafeMessage(ex);
            SetRegistrationAutomationState(RegistrationSubmitFailureAutomationState(ex));
        }
        finally
        { SetBusy(false); }
    }

    private void BackToLogin_OnClick(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        Close();
    }

    private void SetBusy(bool value)
    {
        _busy = value;
        UpdateSendButton();
        // Once the window is closed both buttons stay disabled, whatever the busy state.
        RegisterButton.IsEnabled = !value && !_closed;
    }

    /// <summary>
    /// Whole elapsed seconds are subtracted. With a 60-second cooldown and 2.5 s elapsed, this
    /// gives 58; the result is never negative.
    /// </summary>
    private int RemainingCooldownSeconds => Math.Max(0, _cooldownSeconds - (int)_cooldownClock.Elapsed.TotalSeconds);
    private void StartCooldown(int seconds)
    {
        // Never shortens a running countdown. If 40 s remain and a new 30 s cooldown is requested,
        // 40 is kept, and the clock restarts from that value.
        _cooldownSeconds = Math.Max(RemainingCooldownSeconds, seconds);
        _cooldownClock.Restart();
        _cooldownTimer.Start();
        UpdateSendButton();
    }
    private void UpdateSendButton()
    {
        var remaining = RemainingCooldownSeconds;
        SendCodeButton.IsEnabled = !_busy && !_closed && remaining == 0;
        SendCodeButton.Content = remaining > 0 ? $"{_sendCodeLabel} ({remaining})" : _sendCodeLabel;
        // The one-second timer ends itself once the countdown reaches zero or the window has
        // closed.
        if (remaining == 0 || _closed) _cooldownTimer.Stop();
    }

    /// <summary>
    /// Cancels after _operationTimeout or when the window closes. WaitAsync stops waiting even if
    /// the operation ignores its token. Any cancellation while the window is still open is turned
    /// into TimeoutException, so callers can tell a timeout from a close.
    /// </summary>
    private async Task<T> ExecuteBoundedAsync<T>(Func<CancellationToken, Task<T>> operation)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        timeout.CancelAfter(_operationTimeout);
        try { return await operation(timeout.Token).WaitAsync(timeout.Token); }
        catch (OperationCanceledException) when (!_lifetime.IsCancellationRequested) { throw new TimeoutException("Registration request timed out."); }
    }

    /// <summary>
    /// Same as the generic overload, for operations without a result.
    /// </summary>
    private async Task ExecuteBoundedAsync(Func<CancellationToken, Task> operation)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        timeout.CancelAfter(_operationTimeout);
        try { await operation(timeout.Token).WaitAsync(timeout.Token); }
        catch (OperationCanceledException) when (!_lifetime.IsCancellationRequested) { throw new TimeoutException("Registration request timed out."); }
    }

    /// <summary>
    /// Task.Run keeps the API-base selection off the UI thread.
    /// </summary>
    private Task<Uri> SelectApiBaseOffUiThreadAsync(CancellationToken cancellationToken) => Task.Run(
        async () => await _controlClient.SelectAvailableApiBaseAsync(cancellationToken).ConfigureAwait(false),
        cancellationToken);

    private static Task ExecuteRegistrationOffUiThreadAsync(Func<CancellationToken, Task> operation, CancellationToken cancellationToken) => Task.Run(
        async () => await operation(cancellationToken).ConfigureAwait(false),
        cancellationToken);

    /// <summary>
    /// MailAddress throws on malformed text, which counts as invalid. Display-name forms such as
    /// "Name &lt;a@b&gt;" parse to a different Address and are also rejected.
    /// </summary>
    private static bool ValidEmail(string value) { try { return new MailAddress(value).Address == value.Trim(); } catch { return false; } }
    /// <summary>
    /// There is no TimeoutException case here, so a timeout while selecting the API base is
    /// reported as a transport failure.
    /// </summary>
    private static string CodeSendFailureAutomationState(Exception ex) => ex switch
    {
        RegistrationApiException { RetryAfterSeconds: > 0 } => "code-send-failed-cooldown",
        RegistrationApiException => "code-send-failed-api",
        OperationCanceledException => "code-send-failed-canceled",
        _ => "code-send-failed-transport"
    };
    /// <summary>
    /// TimeoutException is matched before OperationCanceledException, so a timed-out call is
    /// reported as a timeout and a close as a cancellation.
    /// </summary>
    private static string RegistrationSubmitFailureAutomationState(Exception ex) => ex switch
    {
        RegistrationApiException => "registration-submit-failed-api",
        TimeoutException => "registration-submit-failed-timeout",
        OperationCanceledException => "registration-submit-failed-canceled",
        _ => "registration-submit-failed-transport"
    };
    /// <summary>
    /// Writes the state both to the status text and to the button, so UI Automation can read the
    /// outcome from either element.
    /// </summary>
    private void SetCodeSendAutomationState(string state)
    {
        AutomationProperties.SetItemStatus(StatusText, state);
        AutomationProperties.SetHelpText(StatusText, state);
        AutomationProperties.SetItemStatus(SendCodeButton, state);
        AutomationProperties.SetHelpText(SendCodeButton, state);
    }
    private void SetRegistrationAutomationState(string state)
    {
        AutomationProperties.SetItemStatus(StatusText, state);
        AutomationProperties.SetHelpText(StatusText, state);
        AutomationProperties.SetItemStatus(RegisterButton, state);
        AutomationProperties.SetHelpText(RegisterButton, state);
    }
    /// <summary>
    /// Any retry delay the API supplies, even zero, is added to the message through the localized
    /// format.
    /// </summary>
    private string SafeMessage(Exception ex) => ex is RegistrationApiException { RetryAfterSeconds: int seconds } api ? string.Format(_retryAfterFormat, api.Message, seconds) : ex.Message;
    /// <summary>
    /// UseShellExecute lets the shell open the address with the default handler instead of treating
    /// it as an executable.
    /// </summary>
    private static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    private void Terms_OnClick(object sender, RoutedEventArgs e) => Open("https://portal.example/terms.html");
    private void Privacy_OnClick(object sender, RoutedEventArgs e) => Open("https://portal.example/privacy-policy.html");

    /// <summary>
    /// Only two language names are recognized. Any other value keeps the XAML captions and the
    /// English defaults from the field initializers.
    /// </summary>
    private void ApplyLanguage(string language)
    {
        if (language == "日本語")
        {
            TitleText.Text = "アカウント作成"; EmailLabel.Text = "メールアドレス"; EmailCodeLabel.Text = "メール認証コード"; PasswordLabel.Text = "パスワード"; ConfirmPasswordLabel.Text = "パスワード（確認）";
            SendCodeButton.Content = "コード送信"; RegisterButton.Content = "アカウント作成"; LegalConsent.Content = "利用規約とプライバシーポリシーに同意します。"; BackToLoginButton.Content = "ログインに戻る";
            TermsButton.Content = "利用規約"; PrivacyButton.Content = "プライバシーポリシー";
            _invalidSendMessage = "有効なメールアドレスを入力してください。";
            _codeSentMessage = "認証コードを送信しました。10分間有効です。";
            _codeDeliveryUncertainMessage = "認証メールの配信を確認中です。再送する前に受信トレイを確認してください。";
            _invalidRegistrationMessage = "メールアドレス、6桁の認証コード、6文字以上の一致するパスワード、および規約への同意を確認してください。";
            _retryAfterFormat = "{0} {1}秒後に再試行してください。";
            return;
        }
        if (language == "繁體中文")
        {
            TitleText.Text = "建立帳號"; EmailLabel.Text = "電子郵件"; EmailCodeLabel.Text = "郵件驗證碼"; PasswordLabel.Text = "密碼"; ConfirmPasswordLabel.Text = "確認密碼";
            SendCodeButton.Content = "傳送驗證碼"; RegisterButton.Content = "建立帳號"; LegalConsent.Content = "我同意使用條款與隱私政策。"; BackToLoginButton.Content = "返回登入";
            TermsButton.Content = "使用條款"; PrivacyButton.Content = "隱私政策";
            _invalidSendMessage = "請輸入有效的電子郵件。";
            _codeSentMessage = "驗證碼已寄出，10 分鐘內有效。";
            _codeDeliveryUncertainMessage = "正在確認驗證信是否送達。再次傳送前請先檢查收件匣。";
            _invalidRegistrationMessage = "請確認電子郵件、6 位數驗證碼、兩次一致且至少 6 個字元的密碼，以及條款同意。";
            _retryAfterFormat = "{0} 請在 {1} 秒後重試。";
        }
    }
}
