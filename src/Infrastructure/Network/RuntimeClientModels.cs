/*
 * Records that map snake_case JSON bodies (purchase-session status, API errors, activation
 * requests and transfer info) onto C# types through JsonPropertyName attributes. It also has one
 * helper that pulls a cancellation reason out of a raw JSON element.
 */
using System.Text.Json.Serialization;

namespace AlwaysAwake.App.Infrastructure.Network;

/// <summary>
/// The last four parameters default to null, so code building this record can leave them out.
/// </summary>
public sealed record PurchaseSessionStatusResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("license_state")] string? LicenseState,
    [property: JsonPropertyName("signed_lease")] string? SignedLease,
    [property: JsonPropertyName("lease_expires_at")] DateTimeOffset? LeaseExpiresAt,
    [property: JsonPropertyName("payment_method")] string? PaymentMethod,
    [property: JsonPropertyName("cancellation_details")] System.Text.Json.JsonElement? CancellationDetails,
    [property: JsonPropertyName("purchase_kind")] string? PurchaseKind,
    [property: JsonPropertyName("licensed_seat_count")] int? LicensedSeatCount,
    [property: JsonPropertyName("activated_seats")] int? ActivatedSeats,
    [property: JsonPropertyName("reason_code")] string? ReasonCode = null,
    [property: JsonPropertyName("user_message")] string? UserMessage = null,
    [property: JsonPropertyName("purchase_result_kind")] string? PurchaseResultKind = null,
    [property: JsonPropertyName("purchased_email")] string? PurchasedEmail = null);

/// <summary>
/// CancellationDetails stays an untyped JsonElement, and this helper reads its reason field without
/// binding the whole object to a type.
/// </summary>
public static class PurchaseSessionStatusResponseHelper
{
    /// <summary>
    /// Extracts the <c>reason</c> field from cancellation_details, if present.
    /// </summary>
    public static string? TryGetCancellationReason(System.Text.Json.JsonElement? cancellationDetails)
    {
        // A missing element, or any kind other than an object (array, string, JSON null), returns
        // null instead of throwing from TryGetProperty.
        if (cancellationDetails is not { ValueKind: System.Text.Json.JsonValueKind.Object } details)
        {
            return null;
        }

        // A reason that is absent or is not a string, such as a number, also gives null, so
        // GetString is called only on string values.
        return details.TryGetProperty("reason", out var reason) && reason.ValueKind == System.Text.Json.JsonValueKind.String
            ? reason.GetString()
            : null;
    }
}

public sealed record ApiErrorResponse(
    [property: JsonPropertyName("detail")] string? Detail,
    [property: JsonPropertyName("error_code")] string? ErrorCode);

/// <summary>
/// Email and LicenseKey default to null, so a caller can pass only the fields it has.
/// </summary>
public sealed record ActivateExistingRequest(
    [property: JsonPropertyName("installation_id")] Guid InstallationId,
    [property: JsonPropertyName("device_token")] string DeviceToken,
    [property: JsonPropertyName("activation_method")] ActivationMethod ActivationMethod,
    [property: JsonPropertyName("email")] string? Email = null,
    [property: JsonPropertyName("license_key")] string? LicenseKey = null);

/// <summary>
/// Each flag is a non-nullable bool, so a field missing from the response becomes false.
/// </summary>
public sealed record ActivateExistingTransferInfo(
    [property: JsonPropertyName("requires_transfer")] bool RequiresTransfer,
    [property: JsonPropertyName("transfer_supported")] bool TransferSupported,
    [property: JsonPropertyName("devices_available")] bool DevicesAvailable);
