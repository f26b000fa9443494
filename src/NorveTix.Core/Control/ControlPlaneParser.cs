using System.Text.Json;
using NorveTix.Core.Models;

namespace NorveTix.Core.Control;

public static class ControlPlaneParser
{
    public static CalrezoSession ParseLogin(string json, string email, Uri controlApiBaseUri)
    {
        var data = ReadData(json, "Sign-in failed.");
        var token = ReadString(data, "token") ?? throw new ControlApiException("Sign-in response is incomplete.");
        // The service's spelling of the address wins over the typed one.
        return new CalrezoSession(ReadString(data, "email") ?? email.Trim(), token, controlApiBaseUri);
    }

    /// <summary>
    /// Reads a {errcode, msg, data} answer. errcode is compared as text, so 0 and "0" both succeed;
    /// a missing data object reads as an empty one.
    /// </summary>
    internal static JsonElement ReadData(string json, string failureMessage)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new ControlApiException("The service response is invalid.");
            if (!root.TryGetProperty("errcode", out var code) || code.ToString() != "0")
                throw new ControlApiException(ReadString(root, "msg") ?? failureMessage);
            return root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object
                ? data.Clone()
                : JsonDocument.Parse("{}").RootElement.Clone();
        }
        catch (JsonException exception)
        {
            throw new ControlApiException("The service response is invalid.", exception);
        }
    }

    /// <summary>
    /// A non-blank string member of data, else null.
    /// </summary>
    internal static string? ReadString(JsonElement data, string name) =>
        data.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()) ? value.GetString() : null;
}
