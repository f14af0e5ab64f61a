/*
 * Client helpers that draw text at a world point, post feed notifications, wait until a model or
 * animation dictionary has loaded, and read the entity handle from a target event's data; each
 * helper stands alone and they share no state.
 */
namespace TelleRen.Utilities.Client
{
    using CitizenFX.Core;
    using System;
    using System.Threading.Tasks;
    using static CitizenFX.Core.Native.API;

    public class CommonFunctions
    {
        public void DrawText3D(Vector3 position, string text)
        {
            // The origin makes the 0,0 passed below mean the world point, and it is cleared
            // afterwards so later text is not placed relative to it.
            SetDrawOrigin(position.X, position.Y, position.Z, 0);
            BeginTextCommandDisplayText("STRING");
            AddTextComponentSubstringPlayerName(text);
            EndTextCommandDisplayText(0.0f, 0.0f);
            ClearDrawOrigin();
        }

        public void Notify(string message, string type)
        {
            BeginTextCommandThefeedPost("STRING");
            // Only the type "error" adds the ~r~ prefix, which colours the text red; any other
            // type posts the message unchanged.
            AddTextComponentSubstringPlayerName(type == "error" ? $"~r~{message}" : message);
            EndTextCommandThefeedPostTicker(false, true);
        }

        public async Task LoadModel(string model)
        {
            uint hash = (uint)GetHashKey(model);
            RequestModel(hash);
            while (!HasModelLoaded(hash))
            {
                await BaseScript.Delay(0);
            }
        }

        public async Task LoadAnim(string animDict)
        {
            RequestAnimDict(animDict);
            while (!HasAnimDictLoaded(animDict))
            {
                await BaseScript.Delay(0);
            }
        }

        // ox_target hands its event the data table of the target: { entity = handle, ... }
        public int GetEntityFromTargetData(dynamic data)
        {
            return Convert.ToInt32(data.entity);
        }
    }
}
