// The host's play-through, the HUD part: the fighter's Ki bar and form panel in the game's own HUD.
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.UI;

namespace CalvoTixExample
{
    public static partial class Program
    {
        /// <summary>
        /// Prints the texts of the Ki bar, the form panel and the ultimate slot, each label found
        /// by its own name together with its parent's name.
        /// </summary>
        static partial void PlayHud(CharacterBody body)
        {
            UnityEngine.StandIn.Step(2);
            // Passing true includes Text on inactive objects, so labels that are currently hidden
            // are still read.
            Text[] texts = RoR2.StandIn.Hud.GetComponentsInChildren<Text>(true);
            // Read gives null when no label matches, and the interpolation then prints nothing in
            // its place.
            string Read(string parent, string name) => texts.FirstOrDefault(t => t.name == name && t.transform.parent.name == parent)?.text;
            string cost = Read("UltimateSlot", "UltimateCost");
            Say("HUD:");
            Say($"  Ki bar: {Read("FighterKiBar", "Label")}  {Read("FighterKiBar", "RightLabel")}");
            Say($"  Form panel: Level {Read("LevelBox", "LevelNumber")} | {Read("FormNameRow", "FormName")} | {Read("InfoRow", "Label")}");
            // A null or empty cost means the slot has nothing to show, printed as no ultimate.
            Say($"  Ultimate [{Read("FighterFormPanel", "UltimateKey")}]: " + (string.IsNullOrEmpty(cost) ? "none in this form" : cost + " Ki"));
        }
    }
}
