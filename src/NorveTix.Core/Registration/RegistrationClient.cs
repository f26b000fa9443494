/*
 * Posts registration form requests (sending an email verification code and signing up) to an API,
 * trying the caller's base URI first and then each distinct fallback base in order. Each base
 * attempt goes through PostWithTransportFallbackAsync, which uses the primary HttpClient and may
 * retry once on the optional fallback HttpClient. PostWithTimeoutAsync caps every single request
 * at 15 seconds. ReadSuccessDataAsync turns a non-2xx status, a nonzero or missing errcode, or
 * malformed JSON into RegistrationApiException. Exception filters check the caller's token to tell
 * a per-attempt timeout apart from caller cancellation.
 */
using System.Net.Http;
using System.Text.Json;

namespace NorveTix.Core.Registration;

public sealed class RegistrationApiException(
    string message,
    string? errorCode = null,
    int? retryAfterSeconds = null) : Exception(message)
{
    public string? ErrorCode { get; } = errorCode;
    /// <summary>
    /// Set only from a positive integer retry_after in the failure body; SendEmailCodeAsync does
    /// not catch an exception carrying it, so it propagates at once.
    /// </summary>
    public int? RetryAfterSeconds { get; } = retryAfterSeconds;
}

/// <summary>
/// Thrown by SendEmailCodeAsync when a send attempt times out, because the server may already have
/// sent the email; no further bases are tried after it.
/// </summary>
public sealed class RegistrationCodeDeliveryUncertainException(string message) : Exception(message)
{
}

public sealed class RegistrationClient(
    HttpClient httpClient,
    string deviceId,
    string language,
    string version,
    IReadOnlyList<Uri>? fallbackApiBases = null,
    HttpClient? fallbackHttpClient = null) : IRegistrationClient
{
    private readonly string _deviceId = deviceId;
    private readonly string _language = language;
    private readonly string _version = version;
    private readonly HttpClient _httpClient = httpClient;
    /// <summary>
    /// Null becomes an empty list, so without fallbacks only the caller's base is tried.
    /// </summary>
    private readonly IReadOnlyList<Uri> _fallbackApiBases = fallbackApiBases ?? Array.Empty<Uri>();
    /// <summary>
    /// When null, failed transport attempts are not repeated on a second client.
    /// </summary>
    private readonly HttpClient? _fallbackHttpClient = fallbackHttpClient;

    public async Task SendEmailCodeAsync(string email, Uri apiBaseUri, CancellationToken cancellationToken)
    {
        var attemptedApiBases = new[] { apiBaseUri }
            .Concat(_fallbackApiBases)
            .DistinctBy(static x => x.AbsoluteUri.TrimEnd('/'));
        var fields = new Dictionary<string, string>
        {
            ["email"] = email.Trim(),
            ["type"] = "1",
            ["lang"] = _language,
            ["deviceid"] = _deviceId,
            ["platform"] = "w",
            ["version"] = _version
        };
        // Each failed base overwrites this, so if every base fails the last failure is rethrown.
        Exception? networkFailure = null;
        foreach (var candidateApiBase in attemptedApiBases)
        {
            try
            {
                // Timeouts are not retried on the fallback client here, so a slow send reaches the
                // TaskCanceledException filter below instead of causing a second send.
                await PostWithTransportFallbackAsync(
                    candidateApiBase,
                    "v1/sendEmailVcode",
                    fields,
                    cancellationToken,
                    retrySystemTransportAfterTimeout: false).ConfigureAwait(false);
                return;
            }
            catch (RegistrationApiException exception) when (!exception.RetryAfterSeconds.HasValue)
            {
                // An API error without a retry hint is treated like a network failure and the next
                // base is tried; one with a hint, for example retry_after 30, is not caught.
                networkFailure = exception;
            }
            catch (HttpRequestException exception)
            {
                networkFailure = exception;
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Reached only when the 15-second attempt limit fired; if the caller's own token
                // was cancelled, the exception propagates unchanged.
                throw new RegistrationCodeDeliveryUncertainException(
                    "Verification email delivery is still being confirmed. Check your inbox before requesting another code.");
            }
        }

        if (networkFailure is not null)
        {
            throw networkFailure;
        }
    }

    public async Task RegisterAsync(
        string email,
        string verificationCode,
        string password,
        string termsVersion,
        string privacyVersion,
        Uri apiBaseUri,
        CancellationToken cancellationToken)
    {
        var attemptedApiBases = new[] { apiBaseUri }
            .Concat(_fallbackApiBases)
            .DistinctBy(static x => x.AbsoluteUri.TrimEnd('/'));
        Exception? networkFailure = null;
        foreach (var candidateApiBase in attemptedApiBases)
        {
            try
            {
            // Unlike SendEmailCodeAsync, a timeout here is retried on the fallback client, and any
            // RegistrationApiException escapes at once without trying other bases. The code is
            // sent under both vcode and emalicode.
            await PostWithTransportFallbackAsync(
                candidateApiBase,
                "v1/signUp",
                new Dictionary<string, string>
                {
                    ["email"] = email.Trim(),
                    ["vcode"] = verificationCode.Trim(),
                    ["emalicode"] = verificationCode.Trim(),
                    ["password"] = password,
                    ["lang"] = _language,
                    ["deviceid"] = _deviceId,
                    ["platform"] = "w",
                    ["version"] = _version,
                    ["terms_version"] = termsVersion,
                    ["privacy_version"] = privacyVersion
                },
                cancellationToken,
                retrySystemTransportAfterTimeout: true).ConfigureAwait(false);
                return;
            }
            catch (HttpRequestException exception)
            {
                networkFailure = exception;
            }
            catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
            {
                // A timeout that persists after the fallback client is recorded, and the next base
                // is tried.
                networkFailure = exception;
            }
        }

        if (networkFailure is not null)
        {
            throw networkFailure;
        }
    }

    private async Task PostWithTransportFallbackAsync(
        Uri apiBaseUri,
        string path,
        Dictionary<string, string> fields,
        CancellationToken cancellationToken,
        bool retrySystemTransportAfterTimeout = true)
    {
        // Makes at most one attempt on each client; exceptions from the fallback attempt are not
        // caught here and go to the caller's loop over bases.
        try
        {
            await PostWithTimeoutAsync(_httpClient, apiBaseUri, path, fields, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException) when (_fallbackHttpClient is not null && !cancellationToken.IsCancellationRequested)
        {
            await PostWithTimeoutAsync(_fallbackHttpClient, apiBaseUri, path, fields, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (
            _fallbackHttpClient is not null &&
            !cancellationToken.IsCancellationRequested &&
            retrySystemTransportAfterTimeout)
        {
            await PostWithTimeoutAsync(_fallbackHttpClient, apiBaseUri, path, fields, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Applies per transport attempt, so one base can take about 15 + 15 = 30 seconds when the
    /// fallback client is also used.
    /// </summary>
    private static readonly TimeSpan TransportAttemptTimeout = TimeSpan.FromSeconds(15);

    private static async Task PostWithTimeoutAsync(
        HttpClient httpClient,
        Uri apiBaseUri,
        string path,
        Dictionary<string, string> fields,
        CancellationToken cancellationToken)
    {
        // Linked to the caller's token, so either the caller or the timer can cancel; upstream
        // filters check the caller's token to tell which one did.
        using var attemptTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        attemptTimeout.CancelAfter(TransportAttemptTimeout);
        await PostAsync(httpClient, apiBaseUri, path, fields, attemptTimeout.Token).ConfigureAwait(false);
    }

    private static async Task PostAsync(
        HttpClient httpClient,
        Uri apiBaseUri,
        string path,
        Dictionary<string, string> fields,
        CancellationToken cancellationToken)
    {
        // The fields are sent as a form-encoded body, and the response is disposed once its body
        // has been read.
        using var response = await httpClient.PostAsync(
            BuildUri(apiBaseUri, path),
            new FormUrlEncodedContent(fields),
            cancellationToken).ConfigureAwait(false);
        // allowMissingData lets a success reply without a data object pass, and the returned
        // element is discarded.
        await ReadSuccessDataAsync(response, cancellationToken, allowMissingData: true).ConfigureAwait(false);
    }

    private static async Task<JsonElement> ReadSuccessDataAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken,
        bool allowMissingData = false)
    {
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new RegistrationApiException("Registration response is invalid.", "RESPONSE_INCOMPLETE");
            }
            // errcode is compared as text, so the number 0 and the string "0" both pass, while a
            // missing errcode defaults to "1" and fails. Example: HTTP 200 with
            // {"errcode":5,"msg":"Code expired"} throws with the message "Code expired".
            string error = root.TryGetProperty("errcode", out var errCode) ? errCode.ToString() : "1";
            if (!response.IsSuccessStatusCode || error != "0")
            {
                var message = root.TryGetProperty("msg", out var msg) && msg.ValueKind == JsonValueKind.String
                    ? msg.GetString() ?? "Registration failed."
                    : "Registration failed.";
                string? errorCode = null;
                int? retryAfterSeconds = null;
                if (root.TryGetProperty("data", out var failureData) && failureData.ValueKind == JsonValueKind.Object)
                {
                    errorCode = failureData.TryGetProperty("error_code", out var code) && code.ValueKind == JsonValueKind.String
                        ? code.GetString()
                        : null;
                    // Only a positive Int32 number is kept: 30 gives 30, while 0, -1, 2.5 or "30"
                    // give null.
                    retryAfterSeconds = failureData.TryGetProperty("retry_after", out var retryAfter)
                        && retryAfter.ValueKind == JsonValueKind.Number
                        && retryAfter.TryGetInt32(out var seconds)
                        && seconds > 0
                        ? seconds
                        : null;
                }

                throw new RegistrationApiException(message, errorCode, retryAfterSeconds);
            }

            if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
            {
                // Cloned because the JsonDocument is disposed when this block exits.
                return data.Clone();
            }

            if (allowMissingData)
            {
                // A default JsonElement has ValueKind Undefined.
                return default;
            }

            throw new RegistrationApiException("Registration response is incomplete.", "RESPONSE_INCOMPLETE");
        }
        catch (JsonException exception)
        {
            // Empty or non-JSON bodies end here as INVALID_JSON; a RegistrationApiException thrown
            // above is not a JsonException, so it passes through.
            throw new RegistrationApiException("Registration response is invalid.", "INVALID_JSON")
            {
                Source = exception.Source
            };
        }
    }

    private static Uri BuildUri(Uri apiBase, string path, params (string Name, string Value)[] query)
    {
        var uri = new Uri(apiBase, path.TrimStart('/'));
        var builder = new UriBuilder(uri);
        if (query.Length > 0)
        {
            // Shown callers pass no query; when pairs are given, each name and value is escaped
            // and the result replaces any query already on the URI.
            builder.Query = string.Join("&", query.Select(x => $"{Uri.EscapeDataString(x.Name)}={Uri.EscapeDataString(x.Value)}"));
        }

        return builder.Uri;
    }
}
