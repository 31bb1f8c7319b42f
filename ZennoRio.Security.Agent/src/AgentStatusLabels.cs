/*
 * Maps status and operation codes to Serbian display text. Several codes share one label, so PASS,
 * SUCCESS and COMPLETED all read the same.
 */
namespace ZennoRio.Security.Agent;

public static class AgentStatusLabels
{
    /// <summary>
    /// Null, UNKNOWN and NOT_COLLECTED share one label. Any code not listed falls through to a
    /// generic label that still shows the raw code, so an unknown value such as "X1" becomes
    /// "Potrebna provera · X1" instead of causing an error.
    /// </summary>
    public static string Text(string? value) => value switch
    {
        "PASS" or "SUCCESS" => "Provera završena",
        "ACCEPTED" => "Cloud je prihvatio podatke",
        "PARTIAL" => "Delimični podaci · potrebna provera",
        "FAILED" => "Provera nije uspela",
        "BLOCKED_SCOPE" or "SCOPE_UNAVAILABLE" => "Nema odobrenog mrežnog opsega",
        "UNSUPPORTED" => "Nije podržano",
        "TIMEOUT" => "Isteklo vreme provere",
        "CONFIG_INVALID" => "Podešavanja nisu ispravna",
        "COLLECTION_ERROR" => "Greška prikupljanja podataka",
        "NOT_CONFIGURED" => "Nije konfigurisano",
        "PAUSED" => "Lokalno isključeno",
        "STALE" => "Podaci su zastareli",
        "COMPLETED" => "Provera završena",
        "NETWORK_SERVICES" => "Provere mrežnih servisa",
        "HEARTBEAT" => "Kontakt sa Cloud-om",
        "INVENTORY" => "Inventar računara",
        "HEALTH" => "Stanje računara",
        null or "UNKNOWN" or "NOT_COLLECTED" => "Nema potvrđenih podataka",
        var other => $"Potrebna provera · {other}"
    };
}
