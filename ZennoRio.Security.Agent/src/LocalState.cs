/*
 * Holds the agent's server origin plus optional key name, agent id and mode.
 */
using System.Reflection;

namespace ZennoRio.Security.Agent;

[Obfuscation(Exclude = true)]
internal sealed record LocalState(string ServerOrigin, string KeyName = null, string AgentId = null, string AgentMode = null);
