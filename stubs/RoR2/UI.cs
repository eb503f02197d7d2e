// Stand-in for Risk of Rain 2 (RoR2.UI): the game HUD, character select, header tabs, tooltips, TMP labels. Not the real game.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        public LocalUser localUserViewer;
        public CameraRigController cameraRigController;
        public GameObject mainContainer;
        public GameObject targetBodyObject => localUserViewer != null && localUserViewer.cachedBody ? localUserViewer.cachedBody.gameObject : null;
        // An override camera may hide the HUD (a cutscene): the main container follows the player's rig.
        void Update()
        {
            bool allowed = !cameraRigController || cameraRigController.isHudAllowed;
            if (mainContainer && mainContainer.activeSelf != allowed) mainContainer.SetActive(allowed);
        }
    }
    public class HGTextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; } = "";
    }
    public class TooltipProvider : MonoBehaviour
    {
        public string overrideTitleText = "", overrideBodyText = "";
        public Color titleColor = Color.clear, bodyColor = Color.clear;
    }
    public class HGHeaderNavigationController : MonoBehaviour
    {
        [Serializable] public struct Header { public Button headerButton; public GameObject headerRoot; }
        public List<Header> headers = new List<Header>();
        public int currentHeaderIndex { get; private set; }
        void Awake() { for (int i = 0; i < headers.Count; i++) { int k = i; if (headers[i].headerButton) headers[i].headerButton.onClick.AddListener(() => ChooseHeader(k)); } ChooseHeader(0); }
        // Shows the chosen tab's page and hides the others.
        public void ChooseHeader(int index)
        {
            if (index < 0 || index >= headers.Count) return;
            currentHeaderIndex = index;
            for (int i = 0; i < headers.Count; i++) if (headers[i].headerRoot) headers[i].headerRoot.SetActive(i == index);
        }
    }
    public class CharacterSelectController : MonoBehaviour
    {
        SurvivorDef currentSurvivorDef;
        public Transform characterDisplayPad;
        public GameObject currentDisplay;
        // Choosing a survivor shows its display model on the pad, wearing its first skin.
        public void SelectSurvivor(SurvivorDef survivorDef)
        {
            if (survivorDef == currentSurvivorDef) return;
            currentSurvivorDef = survivorDef;
            if (currentDisplay) Destroy(currentDisplay);
            currentDisplay = survivorDef && survivorDef.displayPrefab ? Instantiate(survivorDef.displayPrefab, characterDisplayPad ? characterDisplayPad : transform) : null;
            var skins = currentDisplay ? currentDisplay.GetComponentInChildren<ModelSkinController>() : null;
            if (skins) skins.ApplySkin(0);
        }
    }
}
