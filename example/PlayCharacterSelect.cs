// The example's character select: the Transformations page shown for the fighter on the Overview tab.
using System.Linq;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CalvoTixExample
{
    public static partial class Program
    {
        /// <summary>
        /// Prints the Overview tab's label, then one line per row of the transformations list with
        /// the texts of the row's Name and Ball/Level children.
        /// </summary>
        static partial void PlayCharacterSelect(Tenka tenka)
        {
            CharacterSelectController select = RoR2.StandIn.OpenCharacterSelect(tenka.SurvivorDef);
            UnityEngine.StandIn.StepSeconds(0.6f);
            // The label is matched by its parent's name; First throws if no button with that name
            // exists under the panel.
            var tab = select.GetComponentsInChildren<HGTextMeshProUGUI>().First(t => t.transform.parent.name == "GenericMenuButton (Overview)");
            Say($"Character select on {tenka.DisplayName}: the Overview tab reads \"{tab.text}\"");
            Transform content = select.GetComponentsInChildren<Transform>().First(t => t.name == "FaintTransformationsList").Find("ListArea/Viewport/Content");
            // Rows are Content's direct children, so they are printed in sibling order.
            foreach (Transform row in content)
                Say($"  row {row.Find("Name").GetComponent<Text>().text}, mastery needed {row.Find("Ball/Level").GetComponent<Text>().text}");
        }
    }
}
