/*
 * Pairs an agent id with an optional JSON packet.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZennoRio.Security.Agent;

public sealed record TelemetryPacketState(string AgentId, JsonObject? Packet = null);
