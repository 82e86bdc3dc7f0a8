/*
 * Exception for purchase-session failures that carries a string error code, a failure category
 * that defaults to Business when omitted, and an optional HTTP status; message and inner exception
 * pass to the base unchanged.
 */
using System.Net;

namespace AlwaysAwake.App.Infrastructure.Network;

public class PurchaseSessionException : Exception
{
    public string ErrorCode { get; }
    public PurchaseFailureCategory Category { get; }
    public HttpStatusCode? StatusCode { get; }

    public PurchaseSessionException(
        string errorCode,
        string message,
        PurchaseFailureCategory category = PurchaseFailureCategory.Business,
        HttpStatusCode? statusCode = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        ErrorCode = errorCode;
        Category = category;
        StatusCode = statusCode;
    }
}
