/*
 * An exception that carries a failure message and, optionally, the HTTP status code that came with
 * it.
 */
using System.Net;

namespace VenomAI.Services;

public sealed class SupabaseAuthException : Exception
{
    public SupabaseAuthException(
        string message,
        HttpStatusCode? statusCode = null) : base(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode? StatusCode { get; }
}
