/*
 * Immutable record of connection settings, in which every text field may be null.
 */
using System.Diagnostics.CodeAnalysis;

namespace NorveTix.Core.Models;

public sealed record CalrezoSanitizedConnectionMaterial(
    string? IpOrHost,
    int Port,
    string? Secret,
    string? Encrypt,
    int NodePort,
    string? RemoteDns,
    int Uid,
    string? Server);
