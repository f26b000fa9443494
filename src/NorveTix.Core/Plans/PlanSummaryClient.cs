/*
 * Fetches the signed-in account's current plan from the service API. It walks the service bases
 * once each, in order, without retries or a fallback client, and reads the answer with
 * ControlPlaneParser.
 */
using System.Globalization;
using System.Net.Http.Headers;
using NorveTix.Core.Control;

namespace NorveTix.Core.Plans;

public sealed class PlanSummaryClient(HttpClient httpClient, IReadOnlyList<Uri>? serviceBases) : IPlanSummaryClient
{
    /// <summary>
    /// A null or empty list falls back to the default service bases, so the loop always has at
    /// least one base.
    /// </summary>
    private readonly IReadOnlyList<Uri> _serviceBases = serviceBases is { Count: > 0 } ? serviceBases : ControlClient.DefaultUpgradeApiBases;

    /// <summary>
    /// Tries the service bases in order; a transport failure moves on to the next, an answer from
    /// the service ends the search.
    /// </summary>
    public async Task<CalrezoPlanSummary> GetCurrentAsync(string token, string language, CancellationToken cancellationToken)
    {
        Exception? lastFailure = null;
        foreach (var serviceBase in _serviceBases)
        {
            string json;
            try
            {
                // The language is escaped into the query. The path has no leading '/', so it
                // resolves under the base's own path.
                using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(serviceBase, "api/client/plan?lang=" + Uri.EscapeDataString(language)));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                // A 5xx answer is treated like a transport failure and moves on; any other status
                // is read, and errcode decides the result.
                if ((int)response.StatusCode >= 500) throw new HttpRequestException($"The service answered {(int)response.StatusCode}.");
                json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException exception) { lastFailure = exception; continue; }
            catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested) { lastFailure = exception; continue; }

            var data = ControlPlaneParser.ReadData(json, "The plan could not be loaded.");
            var name = ControlPlaneParser.ReadString(data, "name") ?? throw new ControlApiException("The plan response is incomplete.");
            // A missing or unparsable expiry gives null, and a time without an offset is read as
            // UTC.
            var expiresAt = DateTimeOffset.TryParse(ControlPlaneParser.ReadString(data, "expires_at"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var expiry) ? expiry : (DateTimeOffset?)null;
            return new CalrezoPlanSummary(name, ControlPlaneParser.ReadString(data, "summary") ?? string.Empty, expiresAt);
        }
        // Reached only after every base failed; the exception carries the last failure.
        throw new ControlApiException("The NorveTix service could not be reached.", lastFailure);
    }
}
