using System.Text.Json.Nodes;

namespace ZennoRio.SecurityCheck.Contracts;

/// <summary>
/// The full project contract as one transport abstraction: every step sends
/// <c>X-Request-Contract</c> and reads the JSON envelope, and failures surface
/// as <see cref="ApiFault"/>. Both the real HTTP client and any in-process
/// test double implement this, so the desktop flow is written once.
/// </summary>
public interface ICheckTransport
{
    /// <summary>Sends one contract request; throws <see cref="ApiFault"/> on any rejection.</summary>
    Task<JsonObject> SendAsync(
        string method,
        string path,
        string? token = null,
        string? body = null,
        string? key = null,
        CancellationToken cancellationToken = default);
}
