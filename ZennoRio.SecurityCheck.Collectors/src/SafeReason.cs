/*
 * Lists reason codes a collection result can carry: success, unsupported or inapplicable cases,
 * permission, timeout, cancellation, in-progress and error states.
 */
namespace ZennoRio.SecurityCheck.Collectors;

using System.Text.Json.Serialization;

/// <summary>
/// This converter writes and reads these values in JSON as their names, not numbers.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SafeReason
{
    NONE,
    NOT_SUPPORTED,
    PERMISSION_REQUIRED,
    PROVIDER_UNAVAILABLE,
    TIMEOUT,
    NOT_APPLICABLE,
    COLLECTION_ERROR,
    CANCELLED,
    TIMEOUT_PARTIAL,
    TIMEOUT_TOTAL,
    UNSUPPORTED_VERSION,
    INSUFFICIENT_RIGHTS,
    COLLECTION_IN_PROGRESS,
    OK
}
