/*
 * Maps a fixed table of five GTA control indices to the keyboard key and controller button named
 * for each, and maps a key name back to its control.
 */
namespace TelleRen.Utilities.Client
{
    using System;

    public class ControlKey
    {
        // GTA control index, keyboard key, controller button
        readonly Tuple<int, string, string>[] controls =
        {
            Tuple.Create(23, "F", "Y"),
            Tuple.Create(38, "E", "LB"),
            Tuple.Create(47, "G", "DPAD LEFT"),
            Tuple.Create(73, "X", "A"),
            Tuple.Create(74, "H", "DPAD RIGHT"),
        };

        public string GetKeyName(int control)
        {
            // A control that is not in the table falls back to its number as text, so 51 gives
            // "51".
            return Array.Find(controls, c => c.Item1 == control)?.Item2 ?? control.ToString();
        }

        public string GetKeyControllerButton(int control)
        {
            return Array.Find(controls, c => c.Item1 == control)?.Item3 ?? control.ToString();
        }

        public int FindKey(string key)
        {
            // Matching is case-sensitive, so "E" gives 38 and "e" gives -1.
            return Array.Find(controls, c => c.Item2 == key)?.Item1 ?? -1;
        }
    }
}
