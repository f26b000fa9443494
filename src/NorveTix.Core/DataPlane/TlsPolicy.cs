using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace NorveTix.Core.DataPlane;

/// <summary>
/// The TLS versions a connection may use and the rule it applies to the server certificate.
/// </summary>
public sealed record TlsPolicy(SslProtocols EnabledProtocols, Func<X509Certificate?, X509Chain?, SslPolicyErrors, bool> ValidateServerCertificate)
{
    /// <summary>
    /// TLS 1.2 or 1.3, and a certificate that the system trusts for the host name.
    /// </summary>
    public static TlsPolicy SystemTrust { get; } = new(
        SslProtocols.Tls12 | SslProtocols.Tls13,
        static (_, _, errors) => errors == SslPolicyErrors.None);
}
