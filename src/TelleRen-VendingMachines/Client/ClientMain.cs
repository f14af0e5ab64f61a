/*
 * Runs the client side of vending-machine use. The server must first confirm a start key; then the
 * code loads machine definitions from Vending.json, and either polls nearby props every second or
 * passes the model hashes to a target event. A purchase walks the ped to the machine and plays a
 * scenario. Machines with several items open an NUI menu. The code then asks the server to charge
 * and waits on the shared isPaid flag, which the IsPaid event sets. On success the machine may jam
 * at random; otherwise the item prop is spawned, attached to a hand bone and animated until
 * released. Sounds come from the server with a position and go to NUI, with distance updates every
 * 100 ms for 30 seconds.
 */
namespace GalviRio.Client
{
    using CitizenFX.Core;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using CitizenFX.Core.Native;
    using static CitizenFX.Core.Native.API;
    using TelleRen;
    using static TelleRen.Utilities.Client.CommonFunctions;
    using TelleRen.Utilities.Client;

    /// <summary>
    /// The constructor wires the network events, a one-shot spawn tick and the GetMachineData
    /// export; the machine logic itself starts only through StartScript.
    /// </summary>
    public class ClientMain : BaseScript
    {
        /// <summary>
        /// Maps control indices to key or controller-button names for prompts, and key letters to
        /// controls for AnimWatcher.
        /// </summary>
        ControlKey keys = new ControlKey();
        /// <summary>
        /// Model hashes of configured machines as decimal strings, built in StartVendingMachines;
        /// null until then, and the split leaves one trailing empty entry.
        /// </summary>
        string[] vmHashes = null;
        /// <summary>
        /// Set from the start of DoVending until the item is finished or dropped, the machine jams
        /// or the use is cancelled; the prompt and proximity watchers do nothing while it is set.
        /// </summary>
        bool isVending = false;
        /// <summary>
        /// Prompt anchor one metre above the nearest machine; Vector3.Zero means no machine is in
        /// range and no prompt is drawn.
        /// </summary>
        Vector3 VM = Vector3.Zero;
        /// <summary>
        /// Machine in use or nearest machine; DoVending takes its position, turn target and model
        /// from this field, so callers must set it first.
        /// </summary>
        Prop _vm = null;
        /// <summary>
        /// Handle of the spawned item prop, reset to -1 once it is deleted or dropped.
        /// </summary>
        int prop = -1;
        /// <summary>
        /// Payment state: -1 while waiting for the server, 0 refused, 1 paid; each purchase resets
        /// it to -1 when it ends.
        /// </summary>
        int isPaid = -1;
        /// <summary>
        /// True while the NUI item menu is open; the SelectionMade callback clears it, and so does
        /// the death or melee check in DoVending.
        /// </summary>
        bool waitingNui = false;
        /// <summary>
        /// Friendly item name returned by the NUI menu, matched against the givesFriendly list to
        /// find the item index.
        /// </summary>
        string selection = "";
        /// <summary>
        /// Keeps the EnsureAnim loop running while an item is held; AnimWatcher clears it.
        /// </summary>
        bool isAnim = false;
        CommonFunctions utils = new CommonFunctions();
        /// <summary>
        /// Settings and locale strings are read from settings.ini in this resource, each getter
        /// taking section, key and default.
        /// </summary>
        Config.Reader.iniconfig config = new Config.Reader.iniconfig("TelleRen-VendingMachines", "settings.ini");
        /// <summary>
        /// Empty until the server answers through DesyncReturn; StartScript polls it.
        /// </summary>
        string DesyncKey = "";
        /// <summary>
        /// Set after the first StartScript whether the key matched or not, so later start events
        /// are ignored.
        /// </summary>
        bool isStarted = false;
        /// <summary>
        /// Set by the Desync server event.
        /// </summary>
        bool desynced = false;
        /// <summary>
        /// Guards that keep the two tick handlers from being attached more than once.
        /// </summary>
        bool VendingWatcherRunning = false;
        bool ShowVendingPromptWatcherRunning = false;
        List<VendingMachine> vendingMachines = new List<VendingMachine>();
        /// <summary>
        /// Sound tracking state: radius and source position of the last sound in range, and the
        /// game-timer deadline after which PosUpdate detaches itself.
        /// </summary>
        float SoundRadius = 0.0f;
        Vector3 SoundPos = Vector3.Zero;
        int soundTimer = 0;

        public ClientMain()
        {
            EventHandlers["TelleRen-VendingMachines:StartScript"] += new Action<string, bool>(StartScript);
            EventHandlers["TelleRen-VendingMachines:DesyncReturn"] += new Action<string>(DesyncReturn);
            EventHandlers["TelleRen-VendingMachines:Desync"] += new Action(Desync);
            // One-shot tick: it removes itself after its first run, so the server is told once per
            // resource load.
            this.Tick += OnPlayerSpawned;
            EventHandlers["TelleRen-VendingMachines:IsPaid"] += new Action<bool>(IsPaid);
            EventHandlers["TelleRen-VendingMachines:SoundToCoords"] += new Action<float, float, float, float, string, float, bool>(SoundToCoords);
            EventHandlers["TelleRen-VendingMachines:DoVendingEvent"] += new Action<object>(DoVendingEvent);
            EventHandlers["TelleRen-VendingMachines:OutOfOrderEvent"] += new Action<object>(OutOfOrderEvent);
            // Lets other resources query a prop handle; see GetMachineData for the returned keys.
            Exports.Add("GetMachineData", new Func<int, IDictionary<string, object>>(GetMachineData));
        }

        /// <summary>
        /// Stores the key the server returns, which ends the wait loop in StartScript.
        /// </summary>
        private void DesyncReturn(string s)
        {
            DesyncKey = s;
        }

        /// <summary>
        /// Runs its body once. It sends the configured DesyncKey (or its default) to the server and
        /// waits each frame until DesyncReturn supplies a key. Machines start only when the
        /// prophandle string equals that key.
        /// </summary>
        private async void StartScript(string prophandle, bool hasPermissions)
        {
            if (!isStarted)
            {
                DesyncKey = "";

                TriggerServerEvent("TelleRen-VendingMachines:DesyncProtector", config.GetStringValue("settings", "DesyncKey", "111111111111"));
                // Yields one delay per pass until a non-empty key arrives from the server.
                while (DesyncKey == "")
                {
                    await Delay(1);
                }

                // On a mismatch isStarted is still set, so a later StartScript cannot retry.
                if ((prophandle != (DesyncKey))) // exit if doesn't pass the desync key
                {
                    isStarted = true;
                    Debug.WriteLine("Not started");
                    return;
                }

                // Not awaited, so isStarted is set and "Started" logged while setup continues
                // across its own delays.
                StartVendingMachines();

                isStarted = true;
                Debug.WriteLine("Started");
            }
        }

        /// <summary>
        /// Waits 1.2 s after the first tick, tells the server the player is ready and unregisters
        /// itself.
        /// </summary>
        async Task OnPlayerSpawned()
        {
            await Delay(1200);
            TriggerServerEvent("TelleRen-VendingMachines:PlayerSpawned");
            this.Tick -= OnPlayerSpawned;
        }

        private void Desync()
        {
            this.desynced = true;
        }

        /// <summary>
        /// Order matters. LoadMachines must fill vendingMachines before the hash list is built, and
        /// the hash list must exist before the watchers or the target setup use it. Target setup
        /// runs last, after two 500 ms delays.
        /// </summary>
        private async Task StartVendingMachines()
        {
            RegisterNuiCallbackType("SelectionMade");
            // The NUI callback stores the chosen entry and clears waitingNui, which releases the
            // menu loop in DoVending. A missing or non-string index leaves selection empty, which
            // DoVending treats as no choice.
            EventHandlers["__cfx_nui:SelectionMade"] += new Action<IDictionary<string, object>, CitizenFX.Core.CallbackDelegate>((data, cb) => {
                if (!data.TryGetValue("index", out var index))
                {
                    cb(new { error = "Selection not specified!" });
                }
                selection = index as string ?? "";
                waitingNui = false;
            });

            LoadMachines();
            string hashes = "";

            // Example: two machines with model hashes 123 and 456 give "123,456," which splits
            // into "123", "456" and "". The strings match Model.Hash.ToString() in
            // FindNearestVendingMachine.
            foreach (VendingMachine v in vendingMachines)
            {
                hashes += $"{GetHashKey(v.model)},";
            }

            vmHashes = hashes.Split(',');

            // Proximity polling is used only when UseOxTarget is false; its default is true.
            if (!VendingWatcherRunning && !config.GetBoolValue("settings", "UseOxTarget", true))
            {
                this.Tick += VendingWatcher;
                VendingWatcherRunning = true;
            }

            // Always attached; ShowVendingPromptWatcher itself returns early when UseOxTarget is
            // on.
            if (!ShowVendingPromptWatcherRunning)
            {
                this.Tick += ShowVendingPromptWatcher;
                ShowVendingPromptWatcherRunning = true;
            }

            // Passes the "use" and "outOfOrder" locale texts to a local listener.
            TriggerEvent("TelleRen-VendingMachines:SetLocales",
                config.GetStringValue("locales", "use", "Use Vending Machine"),
                config.GetStringValue("locales", "outOfOrder", "Out of Order")
                );
            // OX
            await Delay(500);
            // SetupOxTargetFromClient adds its own 500 ms wait, so the hashes go out about one
            // second after the locales.
            SetupOxTargetFromClient();
        }

        /// <summary>
        /// Prints only when the debug setting is on or force is passed.
        /// </summary>
        private void DebugWriteLine(string message, bool force = false)
        {
            if (config.GetBoolValue("settings", "debug", false) || force)
            {
                Debug.WriteLine($"[TelleRen-VendingMachines] " + message);
            }
        }

        /// <summary>
        /// JSON payload for NUI audio; Json.NET keeps the lower-case property names as keys.
        /// </summary>
        public class SoundNuiMessage
        {
            public string action { get; set; }
            public float submissionVolume { get; set; }
            public string submissionFile { get; set; }
            public float maxVolume { get; set; }
            public float radius { get; set; }
            public float distance { get; set; }
            public bool loop { get; set; }

            public SoundNuiMessage(
                string SubmissionType,
                float SubmissionVolume,
                string SubmissionFile,
                float MaxVolume,
                float Radius,
                float Distance,
                bool Loop = false
            )
            {
                action = SubmissionType;
                submissionVolume = SubmissionVolume;
                submissionFile = SubmissionFile;
                maxVolume = MaxVolume;
                radius = Radius;
                distance = Distance;
                loop = Loop;
            }
        }

        private async Task SetupOxTargetFromClient()
        {
            await Delay(500);
            // Sends the whole hash array, trailing empty entry included, to the local target-setup
            // event.
            TriggerEvent("TelleRen-VendingMachines:SetupOxTarget", vmHashes);
        }

        /// <summary>
        /// Returns isAlive for the given prop handle and the player's own isVending flag, which is
        /// not tied to that prop. A zero handle, a missing entity or any exception all return both
        /// values as false.
        /// </summary>
        public IDictionary<string, object> GetMachineData(int prop)
        {
            try
            {
                if (prop != 0)
                {
                    if (DoesEntityExist(prop))
                    {
                        Prop vendingMachine = new Prop(prop);
                        return new Dictionary<string, object>()
                        {
                            ["isAlive"] = vendingMachine.IsAlive,
                            ["isVending"] = isVending
                        };
                    }
                }
                DebugWriteLine($"GetCartData error: no prop found", false);
                return new Dictionary<string, object>()
                {
                    ["isAlive"] = false,
                    ["isVending"] = false
                };
            }
            catch (Exception e)
            {
                DebugWriteLine($"GetCartData error: {e.Message}", false);
                return new Dictionary<string, object>()
                {
                    ["isAlive"] = false,
                    ["isVending"] = false
                };
            }
        }

        /// <summary>
        /// Maps the server's answer onto isPaid, which releases the payment waits in DoVending.
        /// </summary>
        void IsPaid(bool success)
        {
            if (success)
            {
                isPaid = 1;
            }
            else
            {
                isPaid = 0;
            }
        }

        /// <summary>
        /// Runs every frame with no delay. It uses VM and _vm from VendingWatcher: a dead machine
        /// shows the out-of-order text, a live one shows the use prompt and starts DoVending on the
        /// action key (control 38 by default). While a use is under way it only checks for the
        /// player's death.
        /// </summary>
        private async Task ShowVendingPromptWatcher()
        {
            if (!isVending && VM != Vector3.Zero)
            {
                if (config.GetBoolValue("settings", "UseOxTarget", true))
                    return;

                if (!_vm.IsAlive)
                {
                    utils.DrawText3D(VM, $"~r~{config.GetStringValue("locales", "outOfOrder", "Out of order")}");
                    return;
                }

                // The prompt shows the keyboard key name or the controller button name, depending
                // on the current input device.
                string keytopress = API.IsUsingKeyboard(0) ? keys.GetKeyName(config.GetIntValue("keys", "actionKey", 38)) : keys.GetKeyControllerButton(config.GetIntValue("keys", "actionKey", 38));
                // The "$" in the locale text is replaced by the key name in green brackets.
                if (config.GetBoolValue("settings", "showPrompts", true)) utils.DrawText3D(VM, $"~w~{config.GetStringValue("locales", "pressToUse", "Press $ to use Vending Machine").Replace("$", $"[~g~{keytopress}~w~]")}");

                if (API.IsControlJustPressed(0, config.GetIntValue("keys", "actionKey", 38)))
                {
                    await DoVending(_vm);
                }
            }
            else if (isVending && Game.PlayerPed.IsDead)
            {
                // Death during a use cancels it through ExitVm.
                ExitVm();
            }
        }

        /// <summary>
        /// Target-system path. It resolves the entity from the target data, sets _vm because
        /// DoVending reads that field, and starts the purchase without awaiting it.
        /// </summary>
        private void DoVendingEvent(object data)
        {
            int obj = utils.GetEntityFromTargetData(data);
            Prop vendingMachine = new Prop(obj);
            _vm = vendingMachine;
            DoVending(vendingMachine);
        }

        /// <summary>
        /// Only shows the out-of-order notification; no state changes.
        /// </summary>
        private void OutOfOrderEvent(object data)
        {
            utils.Notify(
                config.GetStringValue("locales", "outOfOrder", "This vending machine is out of order"),
                "error");
        }

        /// <summary>
        /// Walks the ped to a point one metre in front of the machine (local Y -1), turns it and
        /// plays the ATM scenario, with waits of 1 s, 1.6 s, 1 s and 4.5 s and the pay sound
        /// between. It then takes the menu path when gives holds a comma list, else the single-item
        /// path.
        /// </summary>
        private async Task DoVending(Prop vendingMachine)
        {
            isVending = true;
            Game.PlayerPed.Task.ClearAllImmediately();
            // Drawn once per use; it decides later whether the machine jams.
            int randomNumber = GetRandomIntInRange(0, 100);
            // Also used later as the item's spawn point.
            Vector3 walkTo = GetOffsetFromEntityInWorldCoords(_vm.Handle, 0.0f, -1.0f, 0.0f);

            SetCurrentPedWeapon(Game.PlayerPed.Handle, (uint)GetHashKey("weapon_unarmed"), true);
            TaskGoStraightToCoord(
                Game.PlayerPed.Handle,
                walkTo.X, walkTo.Y, walkTo.Z,
                0.1f,
                -1,
                Game.PlayerPed.Heading,
                0.1f);

            await Delay(1000);

            Game.PlayerPed.Task.TurnTo(_vm, -1);

            await Delay(1600);

            // The first definition whose model hash equals the current machine's model supplies
            // every item field below.
            VendingMachine selected = vendingMachines.Find(v => GetHashKey(v.model) == _vm.Model.Hash);
            
            TaskStartScenarioInPlace(
                Game.PlayerPed.Handle,
                "PROP_HUMAN_ATM",
                -1,
                true);

            await Delay(1000);

            // The server relays the sound to clients: radius 20, volume 0.5.
            TriggerServerEvent("TelleRen-VendingMachines-Server:SoundToCoords", _vm.Position.X, _vm.Position.Y, _vm.Position.Z, 20.0f, "Pay", 0.5f, false);

            await Delay(4500);

            Game.PlayerPed.Task.ClearAllImmediately();
            // The ped stays frozen through the menu and payment; each later outcome unfreezes it.
            Game.PlayerPed.IsPositionFrozen = true;
            if (selected.gives.Contains(","))
            {
                string[] gives = null;
                string[] givesFriendly = null;
                string[] givesAnimDict = null;
                string[] givesAnim = null;
                string[] prices = null;

                // prices is split only when it holds a comma; otherwise it stays null and the
                // charge request sends index 0.
                if (selected.prices.Contains(',')) prices = selected.prices.Split(',');

                gives = selected.gives.Split(',');
                givesFriendly = selected.givesFriendly.Split(',');
                // Per-item anim dictionaries and names apply only when these fields are comma
                // lists; otherwise the single value is shared by every item.
                if (selected.givesAnimDict.Contains(",")) givesAnimDict = selected.givesAnimDict.Split(',');
                if (selected.givesAnim.Contains(",")) givesAnim = selected.givesAnim.Split(',');

                waitingNui = true;
                // The menu gets the raw comma list of friendly names as value and the machine type
                // as message.
                SendNuiMessage(JsonConvert.SerializeObject(new NuiMessage("OpenNui",selected.givesFriendly, false, selected.type)));
                SetNuiFocus(true, true);

                // Checked every frame; death or melee combat closes the menu and cancels the use.
                while (waitingNui)
                {
                    if (Game.PlayerPed.IsDead || Game.PlayerPed.IsInMeleeCombat)
                    {
                        waitingNui = false;
                        ExitVm();
                        return;
                    }
                    await Delay(0);
                };

                SetNuiFocus(false, false);

                // Selection is empty when the callback had no index or returned an empty string.
                if (selection == "")
                {
                    utils.Notify("No selection was made", "error");
                    ExitVm();
                    isPaid = -1;
                    return;
                }

                // Position of the chosen name in givesFriendly. Example: givesFriendly
                // "Cola,Sprunk" and selection "Sprunk" give 1, which indexes gives, prices and the
                // anim lists. It stays -1 if no name matches.
                int selectedIndex = -1;
                for (var i = 0; i < givesFriendly.Length; i++)
                {
                    if (givesFriendly[i] == selection)
                    {
                        selectedIndex = i;
                        break;
                    }
                }

                // With useMoney on, the server gets the model and item index to charge; with it
                // off the purchase counts as paid.
                if (config.GetBoolValue("settings", "useMoney", true))
                {
                    if (prices != null)
                    {
                        TriggerServerEvent("TelleRen-VendingMachines:Pay", selected.model, selectedIndex);
                    }
                    else
                    {
                        TriggerServerEvent("TelleRen-VendingMachines:Pay", selected.model, 0);
                    }

                    // Waits up to 5 s of game time; if no answer arrives, isPaid stays -1 and the
                    // not-paid branch runs.
                    int expireTimer = GetGameTimer() + 5000;
                    while (isPaid == -1)
                    {
                        if (GetGameTimer() > expireTimer) break;
                        await Delay(1);
                    }
                }
                else
                {
                    isPaid = 1;
                }

                if (isPaid == 1)
                {
                    // Snacks jam above 80 and every type except fridge jams above 95. Example: 90
                    // jams a snack but not a soda; 97 jams both; a fridge never jams.
                    if ((selected.type == "snack" && randomNumber > 80) || (randomNumber > 95 && selected.type != "fridge"))
                    {
                        TriggerServerEvent("TelleRen-VendingMachines-Server:SoundToCoords", _vm.Position.X, _vm.Position.Y, _vm.Position.Z, 20.0f, "Jammed", 0.5f, false);

                        Game.PlayerPed.IsPositionFrozen = false;

                        // A jam keeps isVending set for 10 s before the notice, so no new use can
                        // start in that time.
                        await Delay(10000);
                        utils.Notify(
                            config.GetStringValue("locales", "jammed", "The Machine Jammed"),
                            "error");

                        isVending = false;
                    }
                    else
                    {
                        // The success sound and its wait depend on type; other types go straight
                        // on.
                        if(selected.type == "snack" || selected.type == "cigarette")
                        {
                            TriggerServerEvent("TelleRen-VendingMachines-Server:SoundToCoords", _vm.Position.X, _vm.Position.Y, _vm.Position.Z, 20.0f, "SnackSuccess", 0.5f, false);
                            await Delay(4000);
                        }
                        else if(selected.type == "coffee")
                        {
                            TriggerServerEvent("TelleRen-VendingMachines-Server:SoundToCoords", _vm.Position.X, _vm.Position.Y, _vm.Position.Z, 20.0f, "CoffeeSuccess", 0.5f, false);
                            await Delay(3500);
                        }
                        else if(selected.type == "soda")
                        {
                            TriggerServerEvent("TelleRen-VendingMachines-Server:SoundToCoords", _vm.Position.X, _vm.Position.Y, _vm.Position.Z, 20.0f, "SodaSuccess", 0.5f, false);
                            await Delay(4000);
                        }


                        Game.PlayerPed.IsPositionFrozen = false;

                        // The item model is loaded by the name at the chosen index before the prop
                        // is created.
                        await utils.LoadModel(gives[selectedIndex]);

                        // Coffee first shows a cup at an offset inside the machine for 8.5 s,
                        // deletes it, then spawns the cup that is handed over.
                        if (selected.type == "coffee") // coffee spawns a cup inside vm
                        {
                            Vector3 offset = GetOffsetFromEntityInWorldCoords(_vm.Handle, -0.1f, -0.27f, 0.65f);
                            prop = CreateObject(GetHashKey(gives[selectedIndex]), offset.X, offset.Y, offset.Z, true, true, true);

                            await Delay(8500);

                            DeleteEntity(ref prop);
                        }

                        // The item is created 0.2 above the walk-to point and attached to the hand
                        // bone at once.
                        prop = CreateObject(GetHashKey(gives[selectedIndex]), walkTo.X, walkTo.Y, walkTo.Z + 0.2f, true, true, true);
                        // This path reads the bone from givesBoneIndex; the single-item path uses
                        // a fixed bone.
                        int boneIndex = GetPedBoneIndex(Game.PlayerPed.Handle, selected.givesBoneIndex);
                        // givesOffset holds six comma numbers: x, y, z position offset, then x, y,
                        // z rotation, e.g. "0.1,0,-0.02,0,0,90".
                        string[] offsetL = selected.givesOffset.Split(',');
                        Vector3 item_offset = new Vector3(float.Parse(offsetL[0]), float.Parse(offsetL[1]), float.Parse(offsetL[2]));
                        Vector3 item_rot = new Vector3(float.Parse(offsetL[3]), float.Parse(offsetL[4]), float.Parse(offsetL[5]));
                        AttachEntityToEntity(
                            prop,
                            Game.PlayerPed.Handle,
                            boneIndex,
                            item_offset.X, item_offset.Y, item_offset.Z,
                            item_rot.X, item_rot.Y, item_rot.Z,
                            true, true, false, true, 2, true);

                        string animDict = givesAnimDict != null ? givesAnimDict[selectedIndex] : selected.givesAnimDict;
                        string anim = givesAnim != null ? givesAnim[selectedIndex] : selected.givesAnim;
                        // A "SCENARIO:" prefix means the rest is a scenario name, and anim then
                        // holds a duration in ms. That value serves as the scenario time and as
                        // the wait before the prop is deleted and state cleared.
                        if (animDict.Contains("SCENARIO:"))
                        {
                            TaskStartScenarioAtPosition(
                                Game.PlayerPed.Handle,
                                animDict.Replace("SCENARIO:", ""),
                                Game.PlayerPed.Position.X,
                                Game.PlayerPed.Position.Y,
                                Game.PlayerPed.Position.Z,
                                Game.PlayerPed.Heading,
                                int.Parse(anim), false, false
                                );

                            await Delay(int.Parse(anim));
                            DeleteEntity(ref prop);
                            prop = -1;
                            Game.PlayerPed.Task.ClearAll();
                            Game.PlayerPed.IsPositionFrozen = false;
                            isVending = false;
                        }
                        else
                        {
                            // A normal animation needs its dictionary loaded before TaskPlayAnim.
                            await utils.LoadAnim(animDict);
                            TaskPlayAnim(
                                Game.PlayerPed.Handle,
                                animDict,
                                anim,
                                -1.0f,
                                -1.0f,
                                -1,
                                49,
                                0.0f, false, false, false
                                );

                            // Cigarettes end after 2 s: the prop is deleted and the ped released.
                            if (selected.type == "cigarette")
                            {
                                await Delay(2000);
                                DeleteEntity(ref prop);
                                prop = -1;
                                Game.PlayerPed.Task.ClearAll();
                                Game.PlayerPed.IsPositionFrozen = false;
                                isVending = false;
                            }
                            else
                            {
                                // Other items are held until AnimWatcher sees X released;
                                // EnsureAnim, not awaited, restarts the animation each second if
                                // it stops.
                                this.Tick += AnimWatcher;
                                isAnim = true;
                                EnsureAnim(animDict, anim);
                            }
                        }
                    }
                }
                else
                {
                    // Reached on a refusal or a payment timeout.
                    Game.PlayerPed.IsPositionFrozen = false;
                    isVending = false;
                    utils.Notify(
                        $"{config.GetStringValue("locales", "noMoney", "You don't have enough money to purchase ")} this item",
                        "error");
                }
                // Resets payment state for the next purchase; the jam path returns here too.
                isPaid = -1;
            }
            else // only one scenario
            {
                // Single-item path. It charges index 0 and waits with no deadline until the IsPaid
                // event arrives.
                if (config.GetBoolValue("settings", "useMoney", true))
                {
                    TriggerServerEvent("TelleRen-VendingMachines:Pay", selected.model, 0);
                    while (isPaid == -1)
                    {
                        await Delay(1);
                    }
                }
                else
                {
                    isPaid = 1;
                }

                if (isPaid == 1)
                {
                    if ((selected.type == "snack" && randomNumber > 80) || (randomNumber > 95 && selected.type != "fridge"))
                    {
                        TriggerServerEvent("TelleRen-VendingMachines-Server:SoundToCoords", _vm.Position.X, _vm.Position.Y, _vm.Position.Z, 20.0f, "Jammed", 0.5f, false);

                        Game.PlayerPed.IsPositionFrozen = false;

                        await Delay(10000);
                        utils.Notify("The Machine Jammed", "error");

                        isVending = false;
                    }
                    else
                    {
                        if(selected.type == "snack" || selected.type == "cigarette")
                        {
                            TriggerServerEvent("TelleRen-VendingMachines-Server:SoundToCoords", _vm.Position.X, _vm.Position.Y, _vm.Position.Z, 20.0f, "SnackSuccess", 0.5f, false);
                            await Delay(4000);
                        }
                        else if(selected.type == "coffee")
                        {
                            TriggerServerEvent("TelleRen-VendingMachines-Server:SoundToCoords", _vm.Position.X, _vm.Position.Y, _vm.Position.Z, 20.0f, "CoffeeSuccess", 0.5f, false);
                            // On this path coffee waits 12 s and spawns no cup inside the machine.
                            await Delay(12000);
                        }
                        else if(selected.type == "soda")
                        {
                            TriggerServerEvent("TelleRen-VendingMachines-Server:SoundToCoords", _vm.Position.X, _vm.Position.Y, _vm.Position.Z, 20.0f, "SodaSuccess", 0.5f, false);
                            await Delay(4000);
                        }

                        Game.PlayerPed.IsPositionFrozen = false;

                        await utils.LoadModel(selected.gives);

                        prop = CreateObject(GetHashKey(selected.gives), walkTo.X, walkTo.Y, walkTo.Z + 0.2f, true, true, true);
                        // Fixed hand bone here, unlike the configurable bone in the menu path.
                        int boneIndex = GetPedBoneIndex(Game.PlayerPed.Handle, 57005);
                        string[] offsetL =  selected.givesOffset.Split(',');
                        Vector3 item_offset = new Vector3(float.Parse(offsetL[0]), float.Parse(offsetL[1]), float.Parse(offsetL[2]));
                        Vector3 item_rot = new Vector3(float.Parse(offsetL[3]), float.Parse(offsetL[4]), float.Parse(offsetL[5]));
                        AttachEntityToEntity(
                            prop,
                            Game.PlayerPed.Handle,
                            boneIndex,
                            item_offset.X, item_offset.Y, item_offset.Z,
                            item_rot.X, item_rot.Y, item_rot.Z,
                            true, true, false, true, 2, true);

                        // The scenario starts with time -1; the wait that ends it comes from
                        // givesAnim parsed as ms.
                        if (selected.givesAnimDict.Contains("SCENARIO:"))
                        {
                            TaskStartScenarioAtPosition(
                                Game.PlayerPed.Handle,
                                selected.givesAnimDict.Replace("SCENARIO:", ""),
                                Game.PlayerPed.Position.X,
                                Game.PlayerPed.Position.Y,
                                Game.PlayerPed.Position.Z,
                                Game.PlayerPed.Heading,
                                -1, false, false
                                );

                            await Delay(int.Parse(selected.givesAnim));
                            DeleteEntity(ref prop);
                            prop = -1;
                            Game.PlayerPed.Task.ClearAll();
                            Game.PlayerPed.IsPositionFrozen = false;
                            isVending = false;
                        }
                        else
                        {
                            await utils.LoadAnim(selected.givesAnimDict);
                            TaskPlayAnim(
                                Game.PlayerPed.Handle,
                                selected.givesAnimDict,
                                selected.givesAnim,
                                -1.0f,
                                -1.0f,
                                -1,
                                49,
                                0.0f, false, false, false
                                );

                            // Held the same way as in the menu path, ended by X through
                            // AnimWatcher.
                            this.Tick += AnimWatcher;
                            isAnim = true;
                            EnsureAnim(selected.givesAnimDict, selected.givesAnim);

                        }
                    }
                }
                else
                {
                    Game.PlayerPed.IsPositionFrozen = false;
                    isVending = false;
                    // The default text includes the item name; a configured noMoney text is shown
                    // as written.
                    utils.Notify(
                        config.GetStringValue("locales", "noMoney", $"You don't have enough money to purchase {selected.givesFriendly}"),
                        "error");
                }
                isPaid = -1;
            }
        }

        /// <summary>
        /// Checked every frame while an item is held. On X release the prop is detached (left in
        /// the world, not deleted), the ped released, both flags cleared and the handler removed.
        /// Clearing isAnim ends EnsureAnim within a second.
        /// </summary>
        private async Task AnimWatcher()
        {
            if (IsControlJustReleased(0, keys.FindKey("X")))
            {
                DetachEntity(prop, false, false);
                prop = -1;
                Game.PlayerPed.Task.ClearAll();
                Game.PlayerPed.IsPositionFrozen = false;
                isVending = false;
                isAnim = false;
                Tick -= AnimWatcher;
            }
        }

        /// <summary>
        /// Re-applies the hold animation at most once a second whenever the ped stops playing it,
        /// until isAnim is cleared.
        /// </summary>
        private async Task EnsureAnim(string givesAnimDict, string givesAnim)
        {
            while (isAnim)
            {
                if (!IsEntityPlayingAnim(Game.PlayerPed.Handle, givesAnimDict, givesAnim, 3)) TaskPlayAnim(
                    Game.PlayerPed.Handle,
                    givesAnimDict,
                    givesAnim,
                    -1.0f,
                    -1.0f,
                    -1,
                    49,
                    0.0f, false, false, false
                    );
                await Delay(1000);
            }
        }

        /// <summary>
        /// Releases NUI focus, unfreezes and clears the ped's tasks. isVending stays set for 5 more
        /// seconds, so prompts and searches stay paused that long.
        /// </summary>
        async void ExitVm()
        {
            SetNuiFocus(false, false);
            Game.PlayerPed.IsPositionFrozen = false;
            Game.PlayerPed.Task.ClearAll();
            await Delay(5000);
            isVending = false;
        }

        /// <summary>
        /// Once a second while not vending, picks the nearest machine within 2 m for a live ped. It
        /// sets _vm and VM for the prompt watcher, or clears both.
        /// </summary>
        private async Task VendingWatcher()
        {
            if (!isVending)
            {
                Tuple<Prop, float, Vector3> vm = FindNearestVendingMachine();
                // A null result or a zero position means nothing is in range.
                if (vm != null && vm.Item3 != Vector3.Zero && vm.Item2 < 2.0f && Game.PlayerPed.IsAlive)
                {
                    _vm = vm.Item1;
                    VM = GetOffsetFromEntityInWorldCoords(vm.Item1.Handle, 0.0f, 0.0f, 1.0f);
                }
                else
                {
                    _vm = null;
                    VM = Vector3.Zero;
                }
            }
            await Delay(1000);
        }

        /// <summary>
        /// Scans every world prop and keeps the closest one whose hash string is in vmHashes. The
        /// starting tuple's 2.0 distance acts as the cap, so only props nearer than 2 m replace it,
        /// and the placeholder Prop(0) is never returned.
        /// </summary>
        public Tuple<Prop, float, Vector3> FindNearestVendingMachine()
        {
            Tuple<Prop, float, Vector3> existingEntity = new Tuple<Prop, float, Vector3>(new Prop(0), 2.0f, Vector3.Zero);

            Vector3 myPos = Game.PlayerPed.Position;

            foreach (Prop currentEntity in World.GetAllProps())
            {
                if (vmHashes.Contains(currentEntity.Model.Hash.ToString()))
                {
                    float distance = (myPos - currentEntity.Position).Length();
                    if (distance < existingEntity.Item2)
                        existingEntity = new Tuple<Prop, float, Vector3>(currentEntity, distance, currentEntity.Position);
                }
            }
            if (existingEntity.Item2 < 2.0f)
            {
                return existingEntity;
            }
            return null;
        }

        /// <summary>
        /// Reads Vending.json from this resource and deserializes it into the machine list; any
        /// exception is logged and the list becomes null.
        /// </summary>
        private void LoadMachines()
        {
            string data = "";
            try
            {
                // Grab file contents
                string content = LoadResourceFile("TelleRen-VendingMachines", "Vending.json");

                if (content != null && content != "")
                {
                    using (StringReader reader = new StringReader(content))
                    {
                        data = reader.ReadToEnd();
                    }
                }

                vendingMachines = JsonConvert.DeserializeObject<List<VendingMachine>>(data);
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message + e.StackTrace);
                vendingMachines = null;
            }
        }

        /// <summary>
        /// Detaches the distance updater.
        /// </summary>
        private void StopSoundUpdate()
        {
            this.Tick -= PosUpdate;
        }

        /// <summary>
        /// Every 100 ms while a sound is active, sends NUI the player's current distance from the
        /// source, inside or outside the radius. It detaches itself once the 30 s timer passes.
        /// </summary>
        private async Task PosUpdate()
        {
            if (SoundRadius > 0 && SoundPos != Vector3.Zero)
            {
                float distance = Vdist(Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y, Game.PlayerPed.Position.Z, SoundPos.X, SoundPos.Y, SoundPos.Z);
                if (distance <= SoundRadius)
                {
                    SoundNuiMessage o = new SoundNuiMessage(
                        "updateDistance",
                        0.0f,
                        "",
                        0.0f,
                        SoundRadius,
                        distance,
                        false
                        );
                    SendNuiMessage(JsonConvert.SerializeObject(o));
                }
                else
                {
                    SoundNuiMessage o = new SoundNuiMessage(
                        "updateDistance",
                        0.0f,
                        "",
                        0.0f,
                        SoundRadius,
                        distance,
                        false
                        );
                    SendNuiMessage(JsonConvert.SerializeObject(o));
                }
            }
            if (GetGameTimer() > soundTimer)
                Tick -= PosUpdate;
            await Delay(100);
        }

        /// <summary>
        /// Volume falls linearly with distance: vol = volume - distance * volume / radius. Example:
        /// volume 0.5, radius 20, distance 10 gives 0.25; at 30 m it gives -0.25. Sounds within
        /// radius + 1000 are sent; otherwise the tracking state is cleared.
        /// </summary>
        void SoundToCoords(float positionX, float positionY, float positionZ, float soundRadius, string soundFile, float soundVolume, bool loop = false)
        {
            if (soundFile == "")
                Tick -= PosUpdate;

            Vector3 myPos = Game.Player.Character.Position;

            float distance = Vdist(myPos.X, myPos.Y, myPos.Z, positionX, positionY, positionZ);
            float mod = soundVolume / soundRadius;
            float vol = soundVolume - (distance * mod);

            if (distance <= soundRadius + 1000.0f)
            {
                SoundNuiMessage o = new SoundNuiMessage(
                        "sendSound",
                        vol,
                        soundFile,
                        soundVolume,
                        soundRadius,
                        distance,
                        loop
                    );
                SendNuiMessage(JsonConvert.SerializeObject(o));

                SoundPos = new Vector3(positionX, positionY, positionZ);
                SoundRadius = soundRadius;

                // Distance updates run for 30 s after each sound in range.
                soundTimer = GetGameTimer() + 30000;

                Tick += PosUpdate;
            }
            else
            {
                SoundPos = Vector3.Zero;
                SoundRadius = 0.0f;
            }
        }


        /// <summary>
        /// Payload for opening the item menu: action, friendly-name list, toggle flag and machine
        /// type.
        /// </summary>
        private class NuiMessage
        {
            public string action { get; set; }
            public string value { get; set; }
            public bool toggle { get; set; }
            public string message { get; set; }
            public NuiMessage(string action,string value,bool toggle, string message){
                this.action = action;
                this.value = value;
                this.toggle = toggle;
                this.message = message;
            }
        }

        /// <summary>
        /// One Vending.json entry. gives, givesFriendly, prices, givesAnimDict and givesAnim may be
        /// comma lists aligned by index. givesOffset holds six numbers, and type chooses sounds,
        /// timings and jam odds.
        /// </summary>
        public class VendingMachine
        {
            public string model { get; set; }
            /// <summary>
            /// The code also branches on "cigarette" and "fridge".
            /// </summary>
            public string type { get; set; } // snack, coffee, soda
            public string gives { get; set; }
            public string givesFriendly { get; set; }
            public string givesOffset { get; set; }
            public int givesBoneIndex { get; set; }
            public string givesAnimDict { get; set; }
            public string givesAnim { get; set; }
            public string prices { get; set; }
        }
    }
}
