/*
 * Holds a JSON reply from System.Text.Json: a success flag, an optional reason code and an
 * optional device list.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlwaysAwake.App.Infrastructure.Network;

/// <summary>
/// When the reply leaves out a JSON key, its nullable member is null and Success is false.
/// </summary>
public sealed record TransferDevicesResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("reason_code")] string? ReasonCode,
    [property: JsonPropertyName("devices")] IReadOnlyList<TransferDeviceItem>? Devices);
