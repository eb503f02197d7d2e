// The title scene: the host loads it and CalvoTix places the fighters' title screen models on its ground.
using System.Linq;
using CalvoTix;
using UnityEngine;

namespace CalvoTixExample
{
    public static partial class Program
    {
        static partial void PlayTitle()
        {
            // The sound count is taken before the load, so the difference at the end counts only
            // voice lines played in the title scene.
            int sounds = RoR2.StandIn.Sounds.Count;
            var scene = RoR2.StandIn.LoadTitle();
            // One second of frames lets the scene's components start and place the models before
            // the search below.
            UnityEngine.StandIn.StepSeconds(1f);
            // Only models in the title scene are kept, leaving out any that sit in other scenes.
            var placed = Object.FindObjectsOfType<FighterMenuIntro>().Where(m => m.gameObject.scene == scene).ToArray();
            Say($"Title scene \"{scene.name}\": {placed.Length} fighter model(s) placed");
            foreach (FighterMenuIntro model in placed)
            {
                Transform t = model.transform;
                Say($"  {t.name} at {t.position}, facing {t.eulerAngles.y:0} degrees, scale {t.localScale.x:0.00}");
            }
            Say($"  menu voice lines played there: {RoR2.StandIn.Sounds.Count - sounds}");
        }
    }
}
