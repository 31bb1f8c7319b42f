using System;

using System.Text.Json.Nodes;
namespace ZennoRio.Security.Engine;

/// <summary>A count, setting, version or bounded fact safe for an MSP report.</summary>
public sealed record SafeInventoryFact(string EvidenceId, JsonNode Value, DateTimeOffset ObservedAt);
