/*
 * Signs HTTP requests. A canonical string is built from the agent id, a UTC timestamp, a random
 * nonce, the method, the path and the body hash, then signed, and the parts are sent as headers.
 */
using System.Security.Cryptography;
using System.Text;
namespace ZennoRio.Security.Agent;
public static class Signing {
  /// <summary>
  /// The lines are joined with newlines; the body hash is lowercase hex, so an empty body still
  /// hashes.
  /// </summary>
  public static byte[] Canonical(string id, string timestamp, string nonce, string method, string path, byte[] body) => Encoding.UTF8.GetBytes(string.Join('\n', "WP-AGENT-1", id, timestamp, nonce, method, path, Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant()));
  public static void Apply(HttpRequestMessage request, IDeviceSigner signer, string id, byte[] body) {
    string timestamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
    string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    request.Headers.Add("X-WP-Agent-Id", id); request.Headers.Add("X-WP-Timestamp", timestamp); request.Headers.Add("X-WP-Nonce", nonce);
    // AbsolutePath excludes the query string, so it is not covered by the signature.
    request.Headers.Add("X-WP-Signature", Convert.ToBase64String(signer.Sign(Canonical(id, timestamp, nonce, request.Method.Method, request.RequestUri!.AbsolutePath, body))));
  }
}
