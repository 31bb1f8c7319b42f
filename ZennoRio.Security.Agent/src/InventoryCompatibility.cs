/*
 * Passes an inventory object to InventoryWireCompatibility.Apply with a fixed argument of zero.
 */
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Inventory;
namespace ZennoRio.Security.Agent;

public static class InventoryCompatibility {
    public static void Legacy(JsonObject inventory)
        => InventoryWireCompatibility.Apply(inventory, 0);
}
