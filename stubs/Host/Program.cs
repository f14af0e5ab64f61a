// stubs/Host does FiveM's part: it starts the resource's server and client scripts and Client/target.lua, holds
// small stand-ins for ox_inventory and ox_target, puts the player at the origin, then plays the commands read
// from standard input until it ends. Arguments: the resource folder, and the client's copy of it (default: the same).
using CitizenFX.Core;
using CitizenFX.Core.Native;
using Newtonsoft.Json;
using System.Dynamic;

string folder = args.Length > 0 ? args[0] : "src/TelleRen-VendingMachines";
string clientFolder = args.Length > 1 ? args[1] : folder;

// The server's scripts read their files from the server's folder, the client's from the client's copy.
Runtime.ResourceFolder = folder;
Runtime.Start(new GalviRio.Server.ServerMain(), "TelleRen-VendingMachines", true);
var inventory = new OxInventory();
Runtime.Start(inventory, "ox_inventory", true);
Runtime.ResourceFolder = clientFolder;
Runtime.Start(new GalviRio.Client.ClientMain(), "TelleRen-VendingMachines", false);
var target = new OxTarget();
Runtime.Start(target, "ox_target", false);
Lua.Start(Path.Combine(clientFolder, "Client", "target.lua"));

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Trim().Split(' ', 2);
    string argument = words.Length > 1 ? words[1].Trim() : "";
    Runtime.Print($"> {line.Trim()}");
    switch (words[0])
    {
        case "wait": Runtime.Run(int.Parse(argument)); break;
        case "money": inventory.Money = int.Parse(argument); break;
        case "seed": Runtime.Random = new Random(int.Parse(argument)); break;
        case "press": Runtime.PressedControl = int.Parse(argument); Runtime.Frame(); break;
        case "spawn": Spawn(argument.Split(' ')); break;
        case "nui": Nui(argument.Split(' ', 2)); break;
        case "target": target.Select(argument); break;
        default: Runtime.Print("Commands: wait MS, money N, spawn MODEL [broken], press CONTROL, nui CALLBACK JSON, target LABEL, seed N"); break;
    }
}

// The prop stands 1 m in front of the player, its front (local -Y) facing the player.
static void Spawn(string[] words)
{
    Vector3 at = API.GetOffsetFromEntityInWorldCoords(Runtime.PlayerPedHandle, 0.0f, 1.0f, 0.0f);
    int handle = API.CreateObject(API.GetHashKey(words[0]), at.X, at.Y, at.Z, true, true, false);
    Runtime.Entities[handle].Heading = Game.PlayerPed.Heading;
    Runtime.Entities[handle].Dead = words.Contains("broken");
}

// What the NUI page posts to https://TelleRen-VendingMachines/CALLBACK reaches the client as __cfx_nui:CALLBACK.
static void Nui(string[] words)
{
    if (!Runtime.NuiCallbacks.Contains(words[0]))
    {
        Runtime.Print($"No NUI callback {words[0]} is registered");
        return;
    }
    var data = JsonConvert.DeserializeObject<ExpandoObject>(words.Length > 1 ? words[1] : "{}");
    BaseScript.TriggerEvent($"__cfx_nui:{words[0]}", data, new CallbackDelegate(reply =>
    {
        Runtime.Print($"NUI callback answered: {JsonConvert.SerializeObject(reply[0])}");
        return null;
    }));
}
