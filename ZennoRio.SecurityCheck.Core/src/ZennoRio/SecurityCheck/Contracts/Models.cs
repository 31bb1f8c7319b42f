/*
 * Immutable results returned by request, draft save and confirmation calls, plus an upload
 * target's entry URL and method.
 */
namespace ZennoRio.SecurityCheck.Contracts;

public sealed record RequestResult(string Status, string Token, string Code, DateTimeOffset? ResendAvailableAt);
public sealed record DraftResult(long Version, DateTimeOffset UpdatedAt, bool Valid);
public sealed record ConfirmResult(bool Completed, long Version, DateTimeOffset ConfirmedAt);
public sealed record UploadTarget(string EntryUrl, string Method);
