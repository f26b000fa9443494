/*
 * Describes one node read from JSON, each property bound to the name in its attribute.
 */
using System.Text.Json.Serialization;

namespace NorveTix.Core.Models;

/// <summary>
/// Port may be null when absent, and Flag defaults to null when the constructor is called without
/// it.
/// </summary>
public sealed record CalrezoNode(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("areaId")] string AreaId,
    [property: JsonPropertyName("areaName")] string AreaName,
    [property: JsonPropertyName("port")] int? Port,
    [property: JsonPropertyName("usage")] string Usage,
    [property: JsonPropertyName("level")] string Level,
    [property: JsonPropertyName("flag")] string? Flag = null);
