/*
 * Parses and strictly checks the monitoring-plan JSON object, and builds the activation link for a
 * chosen plan. Every check that fails throws InvalidDataException with the same code, so callers
 * cannot tell one bad field from another. Read returns a record whose Active and Current values
 * are derived from the parsed status and plan.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace ZennoRio.Security.Agent;

public sealed record CompanyMonitoringPlan(string Status, string? Plan, int? SeatLimit, IReadOnlyList<CompanyMonitoringPlanOption> AvailablePlans)
{
    public bool Active => Status is "ACTIVE";
    /// <summary>
    /// Null when Plan is null or when no listed option has that id.
    /// </summary>
    public CompanyMonitoringPlanOption? Current => AvailablePlans.FirstOrDefault(p => p.Id == Plan);
    public static bool ValidId(string? id) => id is "CYBER_START" or "CYBER_BUSINESS" or "CYBER_PRO";
    public static CompanyMonitoringPlan Read(JsonNode? node)
    {
        if (node is not JsonObject o) throw new InvalidDataException("MONITORING_PLAN_UNCONFIRMED");
        var status = o["status"]?.GetValue<string>();
        if (status is not ("NONE" or "ACTIVE" or "SUSPENDED" or "CANCELLED")) throw new InvalidDataException("MONITORING_PLAN_UNCONFIRMED");
        var plan = o["plan"]?.GetValue<string>(); var seats = o["seatLimit"]?.GetValue<int>();
        // With status NONE, both plan and seatLimit must be absent. With any other status, plan
        // must be one of the three ids and seats must lie in 1..10000, so ACTIVE with CYBER_PRO
        // and seatLimit 0 throws.
        if (status is "NONE" ? plan is not null || seats is not null : !ValidId(plan) || seats is null or < 1 or > 10000) throw new InvalidDataException("MONITORING_PLAN_UNCONFIRMED");
        // Exactly three entries are allowed. Each must carry a valid id and no id may repeat, so
        // each of the three ids appears once.
        if (o["availablePlans"] is not JsonArray arr || arr.Count != 3) throw new InvalidDataException("MONITORING_PLAN_UNCONFIRMED");
        var plans = new List<CompanyMonitoringPlanOption>();
        foreach (var n in arr)
        {
            var id = n?["id"]?.GetValue<string>(); var label = n?["label"]?.GetValue<string>(); var sn = n?["seats"]?.GetValue<int>(); var pn = n?["monthlyPrice"];
            // The price is accepted only as a JSON number, parsed from its raw text with the
            // invariant culture. A number 19.90 becomes 19.90m, while the string "19.90" gives
            // null and is rejected.
            decimal? price = pn?.GetValueKind() == System.Text.Json.JsonValueKind.Number && decimal.TryParse(pn.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
            if (!ValidId(id) || string.IsNullOrWhiteSpace(label) || label.Length > 60 || label.Any(char.IsControl) || sn is null or < 1 or > 10000 || price is null or <= 0 or > 100000 || n?["currency"]?.GetValue<string>() != "EUR" || plans.Any(p => p.Id == id)) throw new InvalidDataException("MONITORING_PLAN_UNCONFIRMED");
            plans.Add(new(id!, label!, sn.Value, price.Value));
        }
        return new(status!, plan, seats, plans);
    }
    public static Uri ActivationUri(string code, string plan)
    {
        // The code must be exactly eight ASCII digits, so "1234567" or "1234567a" throws before
        // any link is built.
        if (code.Length != 8 || code.Any(c => !char.IsAsciiDigit(c)) || !ValidId(plan)) throw new InvalidDataException("MONITORING_PLAN_UNCONFIRMED");
        return new("https://check.example/app/agent-setup?code=" + code + "&plan=" + plan);
    }
}
