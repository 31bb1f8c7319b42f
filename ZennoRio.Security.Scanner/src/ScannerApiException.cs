/*
 * Defines an exception that carries an error code, an optional HTTP status and an optional request
 * id, and passes its message to InvalidOperationException.
 */
using System.Net;
using System.Net.Http.Json;
using System.ComponentModel.DataAnnotations;

namespace ZennoRio.Security.Scanner;

internal sealed class ScannerApiException(string code, string message, HttpStatusCode? status = null, string? requestId = null) : InvalidOperationException(message)
{
    internal string Code { get; } = code;

    internal HttpStatusCode? Status { get; } = status;

    internal string? RequestId { get; } = requestId;
}
