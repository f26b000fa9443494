namespace NorveTix.Core.Windows;

/// <summary>
/// The per-user Internet Settings that applying the local proxy changes; null means the value was
/// absent and is deleted again on restore.
/// </summary>
public sealed record WindowsProxySnapshot(int? ProxyEnable, string? ProxyServer, string? ProxyOverride, string? AutoConfigUrl);
