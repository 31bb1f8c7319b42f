using System.Text.Json;using System.Text.Json.Nodes;

namespace ZennoRio.Security.Agent;

/// <summary>
/// Wraps the protected packet store around the proven heartbeat request.
/// Health completes only after its enclosing heartbeat request succeeds.
/// </summary>
