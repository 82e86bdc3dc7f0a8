using System.Text.Json.Serialization;

namespace AlwaysAwake.App.Infrastructure.Network;

/// <summary>Reply to installation registration; the support id identifies this device to support.</summary>
public sealed record RegisterInstallationResponse(
    [property: JsonPropertyName("support_id")] string SupportId);
