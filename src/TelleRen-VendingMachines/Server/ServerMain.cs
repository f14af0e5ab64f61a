/*
 * Server side of the vending resource, with the price of a sale and the key check kept on the
 * server. A client that reports spawning receives the configured desync key and starts, and a
 * client that sends back a different key is told it is out of sync. A payment looks up the price
 * in Vending.json by machine model and item index, charges it through the ox_inventory RemoveItem
 * export, and replies IsPaid. A sound request from any client is rebroadcast to every client.
 */
namespace GalviRio.Server
{
    using CitizenFX.Core;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Linq;
    using static CitizenFX.Core.Native.API;

    public class ServerMain : BaseScript
    {
        Config.Reader.iniconfig config = new Config.Reader.iniconfig("TelleRen-VendingMachines", "settings.ini");
        /// <summary>
        /// Parsed once when the script is constructed, so later edits to Vending.json are not seen
        /// until the resource restarts.
        /// </summary>
        JArray vendingMachines = JArray.Parse(LoadResourceFile("TelleRen-VendingMachines", "Vending.json"));

        public ServerMain()
        {
            EventHandlers["TelleRen-VendingMachines:PlayerSpawned"] += new Action<Player>(PlayerSpawned);
            EventHandlers["TelleRen-VendingMachines:DesyncProtector"] += new Action<Player, string>(DesyncProtector);
            EventHandlers["TelleRen-VendingMachines:Pay"] += new Action<Player, string, int>(Pay);
            EventHandlers["TelleRen-VendingMachines-Server:SoundToCoords"] += new Action<float, float, float, float, string, float, bool>(SoundToCoords);
        }

        /// <summary>
        /// Read from settings.ini on every use; "111111111111" is used when the key is absent.
        /// </summary>
        string DesyncKey => config.GetStringValue("settings", "DesyncKey", "111111111111");

        private void PlayerSpawned([FromSource] Player player)
        {
            player.TriggerEvent("TelleRen-VendingMachines:StartScript", DesyncKey, true);
        }

        private void DesyncProtector([FromSource] Player player, string key)
        {
            // The client's own key is echoed back before the comparison, whether it matches or
            // not.
            player.TriggerEvent("TelleRen-VendingMachines:DesyncReturn", key);
            if (key != DesyncKey)
            {
                player.TriggerEvent("TelleRen-VendingMachines:Desync");
            }
        }

        // The price is the server's own, from Vending.json: index is the item's place in the machine's prices.
        private void Pay([FromSource] Player player, string model, int index)
        {
            // With prices "2,3,1" and index 1, Split gives "3" and the price is 3; an unknown
            // model or an index past the list throws here, and then no IsPaid reply is sent.
            double price = double.Parse(((string)vendingMachines.First(m => (string)m["model"] == model)["prices"]).Split(',')[index]);
            // Only an exact true result counts as paid; any other result is reported as unpaid.
            bool paid = Exports["ox_inventory"].RemoveItem(int.Parse(player.Handle), "money", price) == true;
            player.TriggerEvent("TelleRen-VendingMachines:IsPaid", paid);
        }

        private void SoundToCoords(float positionX, float positionY, float positionZ, float soundRadius, string soundFile, float soundVolume, bool loop)
        {
            // With no target player, TriggerClientEvent sends the event to every client, each of
            // which plays the sound at the given position.
            TriggerClientEvent("TelleRen-VendingMachines:SoundToCoords", positionX, positionY, positionZ, soundRadius, soundFile, soundVolume, loop);
        }
    }
}
