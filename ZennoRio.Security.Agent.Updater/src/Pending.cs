/*
 * Carries the release and agent an update was authorized for, and when.
 */
using System;

namespace ZennoRio.Security.Agent.Updater;

internal sealed record Pending(string ReleaseId,string AgentId,DateTimeOffset AuthorizedAt);
