/*
 * Defines the agent's collection schedule with defaults, read from an optional schedule.json and
 * range-checked by Validate. Load returns defaults when the file is absent and reports size,
 * parse, access or range failures as one SCHEDULE_INVALID error.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZennoRio.Security.Agent;

public sealed record AgentCadence(
    int HeartbeatSeconds = 60,
    int HealthMinutes = 5,
    int InventoryMinutes = 60,
    int NetworkMinutes = 10,
    int ServiceMinutes = 10)
{
    /// <summary>
    /// With combined set and the default 60-second heartbeat this gives 240; any other value, such
    /// as 90, is returned unchanged.
    /// </summary>
    public int NegotiatedHeartbeatSeconds(bool combined) => combined && HeartbeatSeconds == 60 ? 240 : HeartbeatSeconds;

    public static AgentCadence Validate(AgentCadence value)
    {
        // Inclusive bounds: heartbeat 45–300 seconds, health 5–30, inventory 30–720, network and
        // service 10–60 minutes.
        if (value.HeartbeatSeconds is < 45 or > 300 || value.HealthMinutes is < 5 or > 30 || value.InventoryMinutes is < 30 or > 720 || value.NetworkMinutes is < 10 or > 60 || value.ServiceMinutes is < 10 or > 60)
            throw new InvalidDataException("SCHEDULE_INVALID");
        return value;
    }

    public static AgentCadence Load(string directory)
    {
        var path = Path.Combine(directory, "schedule.json");
        if (!File.Exists(path)) return new AgentCadence();
        try
        {
            var info = new FileInfo(path);
            if (info.Length > 4096) throw new InvalidDataException("SCHEDULE_INVALID");
            // Web defaults match camelCase names case-insensitively; unknown properties are
            // rejected, and a JSON null throws.
            var parsed = JsonSerializer.Deserialize<AgentCadence>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow }) ?? throw new InvalidDataException("SCHEDULE_INVALID");
            return Validate(parsed);
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { throw new InvalidDataException("SCHEDULE_INVALID"); }
    }
}
