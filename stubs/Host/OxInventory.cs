// Stand-in for the ox_inventory resource: the player's money (none at first) and the RemoveItem export.
using CitizenFX.Core;

class OxInventory : BaseScript
{
    public int Money;

    public OxInventory()
    {
        Exports.Add("RemoveItem", new Func<int, string, int, bool>(RemoveItem));
    }

    bool RemoveItem(int inventory, string item, int count)
    {
        // Only money can be taken here, whereas ox_inventory removes any item the inventory holds.
        bool taken = item == "money" && Money >= count;
        if (taken) Money -= count;
        Runtime.Print($"ox_inventory: RemoveItem {item} {count}: {(taken ? "taken" : "refused")}, {Money} money left");
        return taken;
    }
}
