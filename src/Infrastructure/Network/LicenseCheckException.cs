/*
 * Exception for license-check failures that carries a failure kind and an optional HTTP status
 * code, so callers can branch on Kind or StatusCode instead of parsing the message.
 */
using System.Net;

namespace AlwaysAwake.App.Infrastructure.Network;

public sealed class LicenseCheckException : Exception
{
    public LicenseCheckException(
        LicenseCheckFailureKind kind,
        string message,
        HttpStatusCode? statusCode = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Kind = kind;
        StatusCode = statusCode;
    }

    public LicenseCheckFailureKind Kind { get; }

    public HttpStatusCode? StatusCode { get; }
}
