using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace CalvoTix
{
    // Child objects named "Skin_<SKIN_ID>" are shown only while that skin is equipped - letting
    // each model carry the parts its skins change on a real body mesh.
    public class FighterSkinParts : MonoBehaviour
    {
        public string[] skinIds = new string[0]; // index matches the skin list order

        private readonly List<GameObject> parts = new List<GameObject>();
        private ModelSkinController skins;
        private int shown = -1;

        private void Awake()
        {
            skins = GetComponent<ModelSkinController>();
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith("Skin_"))
                    parts.Add(t.gameObject);
            // Shows skin 0 at once so the model never appears with every skin's parts active.
            Show(0);
        }

        private void LateUpdate()
        {
            // Polled rather than hooked: the model is recreated per screen at times (the lobby
            // profile model), so a cached controller reference from where the skin was applied
            // would be watching a model that no longer exists.
            int current = skins ? Mathf.Max(0, skins.currentSkinIndex) : 0;
            if (current != shown)
                Show(current);
        }

        private void Show(int index)
        {
            shown = index;
            if (skinIds.Length == 0)
                return; // nothing declared - every mesh part stays active
            string wanted = "Skin_" + skinIds[Mathf.Min(index, skinIds.Length - 1)];
            foreach (GameObject part in parts)
                if (part)
                    part.SetActive(part.name == wanted);
        }
    }
}
