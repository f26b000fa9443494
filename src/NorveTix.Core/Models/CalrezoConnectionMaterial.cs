/*
 * Holds connection details bound from JSON by camelCase names and derives from them an id, a
 * server address and a redacted copy. Sanitized carries both raw and derived values with host and
 * secret masked.
 */
using System.Text.Json.Serialization;
using NorveTix.Core.Security;

namespace NorveTix.Core.Models;

public sealed record CalrezoConnectionMaterial(
    [property: JsonPropertyName("ipOrHost")] string IpOrHost,
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("secret")] string Secret,
    [property: JsonPropertyName("encrypt")] string Encrypt,
    [property: JsonPropertyName("nodePort")] int NodePort,
    [property: JsonPropertyName("remoteDns")] string RemoteDns = "8.8.8.8")
{
    /// <summary>
    /// Uid is not stored separately; it is the same number as Port.
    /// </summary>
    public int Uid => Port;
    /// <summary>
    /// Uses NodePort, not Port: host h with NodePort 443 gives h:443.
    /// </summary>
    public string Server => $"{IpOrHost}:{NodePort}";
    /// <summary>
    /// Built anew on each read; its server string is rebuilt from the redacted host rather than
    /// taken from Server.
    /// </summary>
    public CalrezoSanitizedConnectionMaterial Sanitized => new(
        Redactor.Host(IpOrHost),
        Port,
        Redactor.Secret(Secret),
        Encrypt,
        NodePort,
        RemoteDns,
        Uid,
        $"{Redactor.Host(IpOrHost)}:{NodePort}");
}
