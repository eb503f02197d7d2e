using System.Collections;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace CalvoTix
{
    // The model-select pose plus its skin voice line, played once whenever the screen opens
    // (the lobby profile view or the in-run skin menu both enable a model instance).
    public class FighterMenuIntro : MonoBehaviour
    {
        public string animationState;   // state for the pose, on the "Body" layer
        public float voiceDelay = 0.1f; // let the pose get going before the character speaks
        public string[] skinVoiceEvents = new string[0]; // per-skin line, same order as the skins

        /// <summary>
        /// Keyed by the whole "|"-joined string, so skins sharing the same line list share one
        /// rotation. Static, so the rotation carries over between menu openings for the life of the
        /// process.
        /// </summary>
        private static readonly Dictionary<string, int> nextLine = new Dictionary<string, int>();

        private uint playingVoice;

        private void OnEnable() => StartCoroutine(Play());

        private void OnDisable() => FighterUtil.StopSound(ref playingVoice);

        private IEnumerator Play()
        {
            yield return null; // let the model finish spawning and its animator initialise

            Animator animator = GetComponentInChildren<Animator>();
            if (animator && !string.IsNullOrEmpty(animationState))
            {
                // GetLayerIndex returns -1 when there is no "Body" layer, so this falls back to
                // layer 0.
                int layer = Mathf.Max(0, animator.GetLayerIndex("Body"));
                // The HasState check stops a crossfade to a state this controller does not have.
                if (animator.HasState(layer, Animator.StringToHash(animationState)))
                    animator.CrossFadeInFixedTime(animationState, 0.2f, layer);
            }

            if (voiceDelay > 0f)
                yield return new WaitForSeconds(voiceDelay);

            ModelSkinController skins = GetComponentInChildren<ModelSkinController>();
            // A negative skin index is treated as skin 0, and a skin past the end of the list
            // reuses the last entry.
            int skin = skins ? Mathf.Max(0, skins.currentSkinIndex) : 0;
            if (skinVoiceEvents.Length > 0)
                playingVoice = FighterUtil.PlayVoice(NextLine(skinVoiceEvents[Mathf.Min(skin, skinVoiceEvents.Length - 1)]), gameObject);
        }

        // One skin can hold several lines, "|"-separated; each time the menu opens the next one
        // plays, so a skin that only comes out occasionally still gets to say everything it has.
        private static string NextLine(string lines)
        {
            // A single line, or an empty or null entry, is returned unchanged and never recorded
            // in the dictionary.
            if (string.IsNullOrEmpty(lines) || lines.IndexOf('|') < 0)
                return lines;
            string[] options = lines.Split('|');
            int next;
            // A missing key leaves next at 0, so the first opening plays the first option. With
            // "a|b|c" the openings play a, b, c, a, and so on.
            nextLine.TryGetValue(lines, out next);
            nextLine[lines] = (next + 1) % options.Length;
            return options[next % options.Length];
        }
    }
}
