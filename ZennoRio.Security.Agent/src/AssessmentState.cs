/*
 * Persisted between ticks: the owner, the time to try next, the failure count and any payload
 * still awaiting upload.
 */
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Inventory;

namespace ZennoRio.Security.Agent;

public sealed record AssessmentState(string AgentId, DateTimeOffset NextAttempt,
    DateTimeOffset? LastSuccess = null, int Failures = 0, JsonObject? Pending = null,
    bool InitialRequested = false, EndpointPresentation? Presentation = null,
    CollectionDiagnostics? Diagnostics = null, int ObservationPolicy = 0);
