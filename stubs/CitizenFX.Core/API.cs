// Stand-in for FiveM's natives (CitizenFX.Core.Native.API): only those the resource calls, over the small world.
namespace CitizenFX.Core.Native
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text.RegularExpressions;

    public static class API
    {
        static string text;
        static Vector3 drawOrigin;
        static readonly HashSet<string> loaded = new HashSet<string>(); // models and animation dictionaries

        static EntityState Of(int entity) => Runtime.Entities[entity];

        static string Name(int entity) => Runtime.Entities.TryGetValue(entity, out var state) ? state.Model : $"entity {entity}";

        static string Plain(string s) => Regex.Replace(s, "~[a-zA-Z]~", "");

        // The game's joaat hash of the lower-cased name.
        public static int GetHashKey(string model)
        {
            uint hash = 0;
            foreach (char c in model.ToLowerInvariant())
            {
                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            Runtime.ModelNames[(int)hash] = model;
            return (int)hash;
        }

        public static string LoadResourceFile(string resourceName, string fileName)
        {
            string path = Path.Combine(Runtime.ResourceFolder, fileName);
            // Ignores resourceName and reads from Runtime.ResourceFolder, whereas FiveM reads the
            // file out of the named resource.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        public static int GetGameTimer() => Runtime.GameTime;

        public static int GetRandomIntInRange(int startRange, int endRange) => Runtime.Random.Next(startRange, endRange);

        public static float Vdist(float x1, float y1, float z1, float x2, float y2, float z2) =>
            (new Vector3(x1, y1, z1) - new Vector3(x2, y2, z2)).Length();

        /// <summary>
        /// Always true here; the game reports whether the last input came from keyboard and mouse.
        /// </summary>
        public static bool IsUsingKeyboard(int padIndex) => true; // the host is played from a keyboard

        public static bool IsControlJustPressed(int padIndex, int control) => Runtime.PressedControl == control;

        /// <summary>
        /// Gives the same answer as IsControlJustPressed for the one frame the control is set; in
        /// the game, pressed and released are reported on different frames.
        /// </summary>
        public static bool IsControlJustReleased(int padIndex, int control) => Runtime.PressedControl == control;

        public static void RegisterNuiCallbackType(string callbackType) => Runtime.NuiCallbacks.Add(callbackType);

        public static void SendNuiMessage(string jsonString) => Runtime.Print($"NUI message: {jsonString}");

        public static void SetNuiFocus(bool hasFocus, bool hasCursor) => Runtime.Print($"NUI focus: {hasFocus}");

        /// <summary>
        /// Loads at once, so HasModelLoaded is true right away; the game streams models in over
        /// later frames.
        /// </summary>
        public static void RequestModel(uint model) => loaded.Add(model.ToString());

        public static bool HasModelLoaded(uint model) => loaded.Contains(model.ToString());

        public static void RequestAnimDict(string animDict) => loaded.Add(animDict);

        public static bool HasAnimDictLoaded(string animDict) => loaded.Contains(animDict);

        public static bool DoesEntityExist(int entity) => Runtime.Entities.ContainsKey(entity);

        public static Vector3 GetOffsetFromEntityInWorldCoords(int entity, float offsetX, float offsetY, float offsetZ)
        {
            EntityState e = Of(entity);
            double h = e.Heading * Math.PI / 180;
            return new Vector3(
                e.Position.X + (float)(offsetX * Math.Cos(h) - offsetY * Math.Sin(h)),
                e.Position.Y + (float)(offsetX * Math.Sin(h) + offsetY * Math.Cos(h)),
                e.Position.Z + offsetZ);
        }

        public static int CreateObject(int modelHash, float x, float y, float z, bool isNetwork, bool netMissionEntity, bool doorFlag)
        {
            int handle = Runtime.Entities.Count + 100;
            while (Runtime.Entities.ContainsKey(handle)) handle++;
            string model = Runtime.ModelNames.TryGetValue(modelHash, out var name) ? name : modelHash.ToString();
            Runtime.Entities[handle] = new EntityState { Model = model, Hash = modelHash, Position = new Vector3(x, y, z) };
            Runtime.Print($"Object created: {model} at {Runtime.Entities[handle].Position}");
            return handle;
        }

        public static void DeleteEntity(ref int entity)
        {
            Runtime.Print($"Object deleted: {Name(entity)}");
            Runtime.Entities.Remove(entity);
            entity = 0;
        }

        public static int GetPedBoneIndex(int ped, int boneId) => boneId; // bones are known by their ids here

        public static void AttachEntityToEntity(int entity1, int entity2, int boneIndex, float xPos, float yPos, float zPos,
            float xRot, float yRot, float zRot, bool p9, bool useSoftPinning, bool collision, bool isPed, int vertexIndex, bool fixedRot)
        {
            // Only records the parent and prints the bone; the offsets and rotation are ignored,
            // whereas the game places the entity at that offset from the bone.
            Of(entity1).AttachedTo = entity2;
            Runtime.Print($"Object attached: {Name(entity1)} to {Name(entity2)} at bone {boneIndex}");
        }

        public static void DetachEntity(int entity, bool dynamic, bool collision)
        {
            Of(entity).AttachedTo = 0;
            Runtime.Print($"Object detached: {Name(entity)}");
        }

        /// <summary>
        /// Does nothing here; the game switches the ped's weapon.
        /// </summary>
        public static void SetCurrentPedWeapon(int ped, uint weaponHash, bool bForceInHand) { }

        public static void TaskGoStraightToCoord(int ped, float x, float y, float z, float speed, int timeout, float targetHeading, float distanceToSlide)
        {
            // Moves the ped there at once; the game walks it there over time.
            Of(ped).Position = new Vector3(x, y, z);
            Runtime.Print($"Walks to {Of(ped).Position}");
        }

        public static void TaskStartScenarioInPlace(int ped, string scenarioName, int unkDelay, bool playEnterAnim)
        {
            Of(ped).Animation = scenarioName;
            Runtime.Print($"Scenario: {scenarioName}");
        }

        public static void TaskStartScenarioAtPosition(int ped, string scenarioName, float x, float y, float z, float heading, int duration, bool sittingScenario, bool teleport)
        {
            Of(ped).Animation = scenarioName;
            Runtime.Print($"Scenario: {scenarioName} for {duration} ms");
        }

        public static void TaskPlayAnim(int ped, string animDictionary, string animationName, float blendInSpeed, float blendOutSpeed,
            int duration, int flag, float playbackRate, bool lockX, bool lockY, bool lockZ)
        {
            Of(ped).Animation = $"{animDictionary} {animationName}";
            Runtime.Print($"Animation: {animDictionary} {animationName}");
        }

        public static bool IsEntityPlayingAnim(int entity, string animDict, string animName, int taskFlag) =>
            Of(entity).Animation == $"{animDict} {animName}";

        public static void SetDrawOrigin(float x, float y, float z, int p3) => drawOrigin = new Vector3(x, y, z);

        public static void ClearDrawOrigin() => drawOrigin = Vector3.Zero;

        public static void BeginTextCommandDisplayText(string text) => API.text = "";

        public static void BeginTextCommandThefeedPost(string text) => API.text = "";

        public static void AddTextComponentSubstringPlayerName(string text) => API.text += text;

        // 3D text is printed when it differs from what the last frame showed.
        public static void EndTextCommandDisplayText(float x, float y)
        {
            Runtime.TextShown = $"3D text at {drawOrigin}: {Plain(text)}";
            if (Runtime.TextShown != Runtime.TextShownBefore) Runtime.Print(Runtime.TextShown);
        }

        /// <summary>
        /// Returns 0 rather than the id of the notification the game posts.
        /// </summary>
        public static int EndTextCommandThefeedPostTicker(bool blink, bool p1)
        {
            Runtime.Print($"Notification: {Plain(text)}");
            return 0;
        }
    }
}
