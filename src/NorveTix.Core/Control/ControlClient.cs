/*
 * Talks to the service's control API and service API over HTTP, trying a list of base URIs in
 * turn. Each public call builds its request through a factory and hands it to SendAsync. SendAsync
 * picks a base for each attempt and may retry through a fallback client, then ControlPlaneParser
 * reads the JSON body and turns any errcode other than 0 into ControlApiException. Session calls
 * add the bearer token and put the base that issued the session first. Both base lists are checked
 * once in the constructor and do not change afterwards.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using NorveTix.Core.Models;

namespace NorveTix.Core.Control;

public sealed class ControlClient : IControlClient
{
    /// <summary>
    /// The control API (v1/...).
    /// </summary>
    public static IReadOnlyList<Uri> DefaultApiBases { get; } =
    [
        new("https://api.vpnapp.example/"),
        new("https://api2.vpnapp.example/")
    ];

    /// <summary>
    /// The service API (api/client/...): desktop sign-in, upgrade and plan.
    /// </summary>
    public static IReadOnlyList<Uri> DefaultUpgradeApiBases { get; } =
    [
        new("https://service.vpnapp.example/")
    ];

    private readonly HttpClient _httpClient;
    /// <summary>
    /// Used only after _httpClient throws HttpRequestException for an attempt; null turns that
    /// second try off.
    /// </summary>
    private readonly HttpClient? _fallbackHttpClient;
    private readonly IReadOnlyList<Uri> _controlApiBases;
    private readonly IReadOnlyList<Uri> _serviceApiBases;
    private readonly string _platform;
    private readonly string _locale;
    private readonly string _version;
    /// <summary>
    /// Counts attempts across all bases together, not per base.
    /// </summary>
    private readonly int _maxAttempts;

    /// <summary>
    /// apiBases is the configured override and, when set, serves both APIs. Every base must be
    /// https; plain http is accepted only for a loopback host and only with allowLoopbackHttp.
    /// </summary>
    public ControlClient(
        HttpClient httpClient,
        HttpClient? fallbackHttpClient,
        IReadOnlyList<Uri>? controlApiBases,
        IReadOnlyList<Uri>? apiBases,
        bool allowLoopbackHttp,
        string platform,
        string locale,
        string version,
        int maxAttempts)
    {
        _httpClient = httpClient;
        _fallbackHttpClient = fallbackHttpClient;
        // controlApiBases wins over apiBases for the control API, and the service API ignores
        // controlApiBases. For example, apiBases = [X] alone gives X for both APIs, while
        // controlApiBases = [C] with apiBases null gives C for control and the default service
        // base.
        _controlApiBases = RequireAllowed(controlApiBases ?? apiBases ?? DefaultApiBases, allowLoopbackHttp);
        _serviceApiBases = RequireAllowed(apiBases ?? DefaultUpgradeApiBases, allowLoopbackHttp);
        _platform = platform;
        _locale = locale;
        _version = version;
        // Zero or a negative count becomes 1, so SendAsync always makes at least one attempt, on
        // the first base.
        _maxAttempts = Math.Max(1, maxAttempts);
    }

    public async Task<Uri> SelectAvailableApiBaseAsync(CancellationToken cancellationToken)
    {
        // The first base that answers ends the search, and only then is errcode checked. A base
        // that answers with an error fails the call instead of moving on to the next base.
        var (apiBase, json) = await SendAsync(_controlApiBases, () => new HttpRequestMessage(HttpMethod.Get, "v1/ping"), cancellationToken).ConfigureAwait(false);
        ControlPlaneParser.ReadData(json, "The service is not available.");
        return apiBase;
    }

    public async Task<CalrezoSession> LoginAsync(string email, string password, string deviceId, Uri? preferredApiBase, CancellationToken cancellationToken)
    {
        // With a preferred base, the list becomes that base followed by the configured ones, with
        // duplicates dropped.
        var bases = preferredApiBase is null ? _controlApiBases : Prefer(preferredApiBase, _controlApiBases);
        // The request carries the trimmed email, while ParseLogin gets the untrimmed one and trims
        // it only if the service returns no email. The base that answered is stored in the
        // session.
        var (apiBase, json) = await SendAsync(bases, () => Form("v1/login",
            ("email", email.Trim()), ("password", password), ("lang", _locale), ("deviceid", deviceId), ("platform", _platform), ("version", _version)), cancellationToken).ConfigureAwait(false);
        return ControlPlaneParser.ParseLogin(json, email, apiBase);
    }

    public async Task<IReadOnlyList<CalrezoNode>> GetNodesAsync(CalrezoSession session, CancellationToken cancellationToken)
    {
        var data = await SendSessionAsync(session, () => new HttpRequestMessage(HttpMethod.Get, "v1/nodes"), "Nodes could not be loaded.", cancellationToken).ConfigureAwait(false);
        // ReadData returns an empty object when data is absent, so a missing list fails here
        // instead of coming back as an empty node list.
        if (!data.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array)
            throw new ControlApiException("The node list is invalid.");
        return Deserialize<List<CalrezoNode>>(nodes);
    }

    public async Task<CalrezoConnectionMaterial> GetConnectionMaterialAsync(CalrezoSession session, string nodeId, CancellationToken cancellationToken)
    {
        var data = await SendSessionAsync(session, () => Form("v1/connect", ("node_id", nodeId)), "The node could not be connected.", cancellationToken).ConfigureAwait(false);
        var material = Deserialize<CalrezoConnectionMaterial>(data);
        // Host must be non-blank, secret non-empty and port within 1 to 65535, so a partly filled
        // answer is refused here.
        if (string.IsNullOrWhiteSpace(material.IpOrHost) || string.IsNullOrEmpty(material.Secret) || material.NodePort is <= 0 or > IPEndPoint.MaxPort)
            throw new ControlApiException("The connection material is incomplete.");
        return material;
    }

    public async Task<CalrezoUpgradeCheckResult> CheckForUpgradeAsync(CancellationToken cancellationToken)
    {
        // Each value is escaped, so a version or locale containing '&' or spaces cannot break the
        // query string.
        var path = "api/client/upgrade?platform=" + Uri.EscapeDataString(_platform)
            + "&version=" + Uri.EscapeDataString(_version)
            + "&locale=" + Uri.EscapeDataString(_locale);
        // Goes to the service API bases and carries no bearer token.
        var (_, json) = await SendAsync(_serviceApiBases, () => new HttpRequestMessage(HttpMethod.Get, path), cancellationToken).ConfigureAwait(false);
        var data = ControlPlaneParser.ReadData(json, "The upgrade check failed.");
        // The status text names the enum member; a name it does not know cannot be acted on.
        if (!Enum.TryParse<CalrezoUpgradeStatus>(ControlPlaneParser.ReadString(data, "status"), ignoreCase: true, out var status))
            throw new ControlApiException("The upgrade response is invalid.");
        // A missing, blank or relative download_url becomes null instead of failing the check.
        var downloadUrl = Uri.TryCreate(ControlPlaneParser.ReadString(data, "download_url"), UriKind.Absolute, out var uri) ? uri : null;
        // Size is kept only when it is a JSON number that fits in a long; a string or a fraction
        // gives null.
        long? size = data.TryGetProperty("size", out var sizeElement) && sizeElement.TryGetInt64(out var bytes) ? bytes : null;
        // When latest_version is absent or blank, this client's own version is used.
        return new CalrezoUpgradeCheckResult(status, ControlPlaneParser.ReadString(data, "latest_version") ?? _version, downloadUrl, ControlPlaneParser.ReadString(data, "sha256"), size);
    }

    public async Task LogoutAsync(CalrezoSession session, CancellationToken cancellationToken)
    {
        // The returned data is discarded, but ReadData still throws on a non-zero errcode.
        await SendSessionAsync(session, () => Form("v1/logout"), "Sign-out failed.", cancellationToken).ConfigureAwait(false);
    }

    private async Task<JsonElement> SendSessionAsync(CalrezoSession session, Func<HttpRequestMessage> createRequest, string failureMessage, CancellationToken cancellationToken)
    {
        // A session's calls go to the base that issued its token first.
        var (_, json) = await SendAsync(Prefer(session.ControlApiBaseUri, _controlApiBases), () =>
        {
            var request = createRequest();
            // The header is set on each new request the factory returns, since SendAsync may call
            // the factory several times.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
            return request;
        }, cancellationToken).ConfigureAwait(false);
        return ControlPlaneParser.ReadData(json, failureMessage);
    }

    /// <summary>
    /// Tries the request up to maxAttempts times, moving through the bases in order. Only a
    /// transport failure or a timeout moves on; an answer from the service, even a refusal, ends
    /// the loop.
    /// </summary>
    private async Task<(Uri ApiBase, string Json)> SendAsync(IReadOnlyList<Uri> bases, Func<HttpRequestMessage> createRequest, CancellationToken cancellationToken)
    {
        // Keeps only the most recent failure, which becomes the inner exception.
        Exception? lastFailure = null;
        for (var attempt = 0; attempt < _maxAttempts; attempt++)
        {
            // Bases are cycled. With bases A and B and three attempts, the order is A, B, A; with
            // more bases than attempts, the later bases are not tried.
            var apiBase = bases[attempt % bases.Count];
            try
            {
                try
                {
                    // createRequest runs again for every send because a request message cannot be
                    // sent twice.
                    return (apiBase, await SendOnceAsync(_httpClient, apiBase, createRequest, cancellationToken).ConfigureAwait(false));
                }
                catch (HttpRequestException) when (_fallbackHttpClient is not null && !cancellationToken.IsCancellationRequested)
                {
                    // As in RegistrationClient: a transport failure is retried once through the
                    // system-proxy client before the next base.
                    return (apiBase, await SendOnceAsync(_fallbackHttpClient, apiBase, createRequest, cancellationToken).ConfigureAwait(false));
                }
            }
            catch (HttpRequestException exception) { lastFailure = exception; }
            catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested) { lastFailure = exception; }
        }
        // Reached only when every attempt failed in transport or timed out. Cancellation by the
        // caller is not caught and propagates instead.
        throw new ControlApiException("The NorveTix service could not be reached.", lastFailure);
    }

    private static async Task<string> SendOnceAsync(HttpClient httpClient, Uri apiBase, Func<HttpRequestMessage> createRequest, CancellationToken cancellationToken)
    {
        using var request = createRequest();
        request.RequestUri = new Uri(apiBase, request.RequestUri!.OriginalString.TrimStart('/'));
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A server error says nothing about the request, so the next base is tried.
        if ((int)response.StatusCode >= 500)
            throw new HttpRequestException($"The service answered {(int)response.StatusCode}.", null, response.StatusCode);
        // 4xx answers are read like a 200, so ReadData can report the service's own msg.
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The path stays relative until SendOnceAsync joins it to a base, so one factory can serve
    /// every attempt.
    /// </summary>
    private static HttpRequestMessage Form(string path, params (string Name, string Value)[] fields) =>
        new(HttpMethod.Post, path)
        {
            Content = new FormUrlEncodedContent(fields.Select(field => new KeyValuePair<string, string>(field.Name, field.Value)))
        };

    private static IReadOnlyList<Uri> Prefer(Uri first, IReadOnlyList<Uri> bases) =>
        new[] { first }.Concat(bases).DistinctBy(uri => uri.AbsoluteUri.TrimEnd('/')).ToArray();

    private static IReadOnlyList<Uri> RequireAllowed(IReadOnlyList<Uri> bases, bool allowLoopbackHttp)
    {
        // An empty list is refused because SendAsync computes attempt % bases.Count, which would
        // divide by zero.
        if (bases.Count == 0) throw new ArgumentException("At least one API base is required.", nameof(bases));
        foreach (var apiBase in bases)
        {
            // A relative URI is rejected before Scheme is read, since Uri.Scheme throws for
            // relative URIs.
            var allowed = apiBase.IsAbsoluteUri
                && (apiBase.Scheme == Uri.UriSchemeHttps || (allowLoopbackHttp && apiBase.Scheme == Uri.UriSchemeHttp && apiBase.IsLoopback));
            if (!allowed) throw new ArgumentException($"API base {apiBase} must use https.", nameof(bases));
        }
        return bases;
    }

    private static T Deserialize<T>(JsonElement element)
    {
        try
        {
            // A JSON null deserializes to null and is reported the same way as malformed JSON.
            return element.Deserialize<T>() ?? throw new ControlApiException("The service response is invalid.");
        }
        catch (JsonException exception)
        {
            throw new ControlApiException("The service response is invalid.", exception);
        }
    }
}
