/*
 * Holds one inventory reply: an optional nonce and section, plus collected facts.
 */
namespace ZennoRio.SecurityCheck.Collectors.Inventory;

/// <summary>
/// Record equality compares Facts by array reference, not by element contents.
/// </summary>
public sealed record InventoryReply(
    string? Nonce,
    string? Section,
    WindowsInventoryFact[] Facts
);
