using System;
using System.Net;

namespace Galvoto.Client.Api;

/// <summary>
/// A failed backend call. StatusCode is null when no response arrived; ErrorCode is the
/// server's <c>error.code</c>, when the body carried one.
/// </summary>
public sealed class GalvotoApiException : Exception
{
    public GalvotoApiException(string message)
        : base(message)
    {
    }

    public GalvotoApiException(string message, HttpStatusCode? statusCode, string? errorCode = null, Exception? innerException = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
    }

    public HttpStatusCode? StatusCode { get; }

    public string? ErrorCode { get; }
}
