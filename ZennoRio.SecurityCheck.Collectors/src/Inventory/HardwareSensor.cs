/*
 * Immutable record for one hardware sensor reading, possibly without value.
 */
namespace ZennoRio.SecurityCheck.Collectors.Inventory;
public sealed record HardwareSensor(string Hardware, string Name, string Kind, double? Value, string Unit, string Source = "librehardwaremonitor");
