using UnityEngine;

namespace CalvoTix
{
    // A skin: its id, display name, icon and the voice data that goes with it.
    public class FighterSkin
    {
        public string id;
        public string name;
        public Sprite icon;
        public string menuIntroVoice; // voice line for the menu intro
        /// <summary>
        /// Appended to voice event names for this skin.
        /// </summary>
        public string voiceSuffix = ""; // e.g. _BAOH
    }
}
