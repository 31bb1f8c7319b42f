/*
 * Plain records carry what an agent sends to join a company, what comes back, and plan choices
 * rendered as one display line.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZennoRio.Security.Agent;

public sealed record CompanyAssociationInput(
    string CompanyCode,
    string LocationName,
    bool CreateNew,
    bool ConfirmSimilar,
    string? SelectedPlan = null,
    string? SetupCode = null,
    AgentCompanyDetails? Company = null,
    bool ReadOnly = false)
{
    /// <summary>
    /// Returns fixed text instead of the generated member list, so printing the input never shows
    /// its codes or company details.
    /// </summary>
    public override string ToString() => "ZennoRio company association input";
}

public sealed record AgentCompanyDetails(
    string CompanyName,
    string TaxId,
    string City,
    string ContactName,
    string ContactEmail,
    string ContactPhone,
    string Country);

public sealed record CompanyAssociationResult(
    string Status,
    string? AgentId = null,
    string? AgentMode = null,
    bool HeartbeatConfirmed = false,
    string? CompanyCode = null,
    string? CompanyName = null,
    string? LocationName = null);

public sealed record CompanyMonitoringPlanOption(
    string Id,
    string Label,
    int Seats,
    decimal MonthlyPrice)
{
    /// <summary>
    /// Invariant culture and the "0.##" format give a dot separator and at most two decimals, so
    /// 19.5 prints as 19.5 and 20.00 as 20.
    /// </summary>
    public override string ToString() => $"{Label} · {MonthlyPrice.ToString("0.##", CultureInfo.InvariantCulture)} € / mesec · do {Seats} računara";
}
