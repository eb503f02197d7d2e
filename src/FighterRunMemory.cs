using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace CalvoTix
{
    // Memory that only lasts for the current run, dropped with the master when the run ends.
    // Used by voice lines that should play once per run rather than once per character forever.
    public class FighterRunMemory : MonoBehaviour
    {
        private readonly HashSet<string> done = new HashSet<string>();

        // True the first time this happens in the current run, false every time after.
        public static bool FirstTime(CharacterBody body, string key)
        {
            CharacterMaster master = body ? body.master : null;
            if (!master)
                return false;
            FighterRunMemory memory = master.GetComponent<FighterRunMemory>();
            // Dies with the master rather than being destroyed by us.
            if (!memory)
                memory = master.gameObject.AddComponent<FighterRunMemory>();
            // HashSet.Add returns false for a key already present. With no body or no master, this
            // always reports false, so the line doesn't play.
            return memory.done.Add(key);
        }
    }
}
