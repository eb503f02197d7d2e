/*
 * Drives the Transformations page that takes the Overview tab's place on character select. It
 * checks list rows, form details, stat lines, the ultimate tooltip, the preview model's dressing,
 * lineup edits through Remove and the extra list, tab switching, and the lineup a run starts with.
 * FormLineup keeps per-fighter lineups as static state shared by these tests, so each test resets
 * it in finally, along with any form fields or flags it changed. SpiritTenka is a second fighter
 * built once on demand, whose Broken flag drives the page's failure path. The helpers find UI
 * parts by name, strip rich-text tags and click buttons, stepping one frame after each click.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CalvoTixExample;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace CalvoTix.Tests
{
    // A second fighter from the example's: "Spirit" energy, no form in the default lineup, a calm form with
    // every energy boost, and a menu colour that can be made to throw.
    class SpiritTenka : Tenka
    {
        /// <summary>
        /// Read on each MenuAccentColor access; tests set it and clear it in finally.
        /// </summary>
        public static bool Broken;
        static SpiritTenka fighter;
        /// <summary>
        /// The fighter is created and initialized on first access only, after Host.Start, and
        /// reused by every later test.
        /// </summary>
        public static SpiritTenka Fighter { get { Host.Start(); if (fighter == null) { fighter = new SpiritTenka(); fighter.Initialize(); } return fighter; } }
        public override string SurvivorId => "SpiritTenka";
        public override string BodyName => "SpiritTenkaBody";
        public override string EnergyName => "Spirit";
        public override Color MenuAccentColor => Broken ? throw new System.InvalidOperationException("no colour") : base.MenuAccentColor;
        /// <summary>
        /// Starts from the example's forms and takes all of them out of the default lineup. The
        /// fourth form gets 1.5 energy regen and a 1.5 charge speed multiplier, which the CALM
        /// stats show as +1.5 per second and +50%.
        /// </summary>
        protected override List<FormDef> CreateForms()
        {
            var forms = base.CreateForms();
            foreach (var form in forms) form.inDefaultLineup = false;
            forms[3].energyRegenBonus = 1.5f;
            forms[3].chargeSpeedMult = 1.5f;
            return forms;
        }
    }

    public class TransformationsPageTests
    {
        /// <summary>
        /// Opens character select on the survivor and steps 0.6 seconds before returning, so the
        /// page is built when it is inspected.
        /// </summary>
        static CharacterSelectController Open(SurvivorDef survivor)
        {
            Host.Start();
            var select = RoR2.StandIn.OpenCharacterSelect(survivor);
            UnityEngine.StandIn.StepSeconds(0.6f);
            return select;
        }
        /// <summary>
        /// Only the first path segment is searched anywhere below root, inactive objects included.
        /// The rest is resolved from there with Transform.Find, and a missing first segment yields
        /// null.
        /// </summary>
        static Transform Find(Component root, string path)
        {
            string[] parts = path.Split('/');
            var found = root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == parts[0]);
            return found && parts.Length > 1 ? found.Find(string.Join("/", parts.Skip(1))) : found;
        }
        /// <summary>
        /// Strips rich-text tags such as colour markup, so texts compare as plain words.
        /// </summary>
        static string Plain(Text text) => Regex.Replace(text.text, "<[^>]*>", "");
        static string Tab(Component select) => Find(select, "GenericMenuButton (Overview)/ButtonText").GetComponent<HGTextMeshProUGUI>().text;
        /// <summary>
        /// A panel without a CanvasGroup counts as fully visible.
        /// </summary>
        static float OverviewAlpha(Component select) { var g = Find(select, "OverviewPanel").GetComponent<CanvasGroup>(); return g ? g.alpha : 1f; }
        static bool PageShown(Component select) { var page = Find(select, "FaintTransformationsList"); return page && page.gameObject.activeInHierarchy; }
        /// <summary>
        /// Each row reads as its plain name, a space, then the ball's level text. For example, name
        /// SUPER TENKA 2 with level 3 gives "SUPER TENKA 2 3".
        /// </summary>
        static string[] Rows(Component select, string list = "FaintTransformationsList") =>
            Find(select, list + "/ListArea/Viewport/Content").Cast<Transform>().Select(r => Plain(r.Find("Name").GetComponent<Text>()) + " " + r.Find("Ball/Level").GetComponent<Text>().text).ToArray();
        static string[] Stats(Component select) => Find(select, "Stats").Cast<Transform>().Select(s => Plain(s.Find("Text").GetComponent<Text>())).ToArray();
        static string Details(Component select, string name) => Plain(Find(select, name).GetComponent<Text>());
        static void Click(Component select, string path) { Find(select, path).GetComponent<Button>().onClick.Invoke(); UnityEngine.StandIn.Step(); }

        [Fact]
        public void PageListsTheLineupDressesTheModelEditsTheLineupAndSetsTheRunsOrder()
        {
            Host.Start();
            var tenka = Host.Tenka;
            // Form 2 is given a short-lived aura and animation variant 2 so the preview's dressing
            // can be checked; both are cleared in finally.
            var aura = UnityEngine.StandIn.NewPrefab("TestAura");
            aura.AddComponent<DestroyOnTimer>().duration = 0.1f;
            tenka.Forms[2].auraEffect = aura;
            tenka.Forms[2].animationVariant = 2f;
            try
            {
                var select = Open(tenka.SurvivorDef);
                Assert.Equal("Transformations", Tab(select));
                // The tab reads Transformations and the overview panel is hidden at alpha 0. The
                // first lineup form is selected, and only the stats it grants are listed.
                Assert.Equal(0f, OverviewAlpha(select));
                Assert.Equal(new[] { "SUPER TENKA 0", "SUPER TENKA 2 3" }, Rows(select));
                Assert.Equal("SUPER TENKA", Details(select, "FormName"));
                Assert.Equal(new[] { "Mastery Needed: 0", "Ki Drain: 2.0 per second", "Bonus Damage: +50%", "Bonus Armor: +20", "Bonus Attack Speed: +20%" }, Stats(select));
                Assert.Equal(("SUPER WAVE", "Costs 30 Ki"), (Details(select, "UltimateName"), Details(select, "UltimateCost")));
                var frame = Find(select, "IconFrame").gameObject;
                // Hovering the ultimate's icon frame shows its tooltip, and leaving the frame
                // hides it again.
                ExecuteEvents.Execute(frame, new PointerEventData(EventSystem.current), ExecuteEvents.pointerEnterHandler);
                Assert.Equal("A beam twice the size.", Details(select, "UltimateTooltip/Text"));
                Assert.True(Find(select, "UltimateTooltip").gameObject.activeSelf);
                ExecuteEvents.Execute(frame, new PointerEventData(EventSystem.current), ExecuteEvents.pointerExitHandler);
                Assert.False(Find(select, "UltimateTooltip").gameObject.activeSelf);

                Transform model = select.currentDisplay.GetComponentInChildren<CharacterModel>().transform;
                // The hair object starts hidden. Selecting SUPER TENKA 2 swaps the details to a
                // form with no ultimate. After 0.3 seconds the hair shows, the model scales by
                // 1.1, formVariant is set to 2 and one aura clone is added under the model.
                Transform hair = Find(model, "Form_SSJ+SSJ2");
                Vector3 scale = model.localScale;
                Assert.False(hair.gameObject.activeSelf);
                Click(select, "Form_SSJ2");
                Assert.Equal(("SUPER TENKA 2", "NONE"), (Details(select, "FormName"), Details(select, "UltimateName")));
                Assert.Equal(new[] { "Mastery Needed: 3", "Ki Drain: 4.0 per second", "Bonus Damage: +100%", "Bonus Armor: +30" }, Stats(select));
                UnityEngine.StandIn.StepSeconds(0.3f);
                Assert.True(hair.gameObject.activeSelf);
                Assert.Equal(scale.x * 1.1f, model.localScale.x, 4);
                Assert.Equal(2f, model.GetComponent<Animator>().GetFloat("formVariant"));
                Assert.Equal("TestAura(Clone)", Assert.Single(model.Cast<Transform>(), c => c.name.StartsWith("TestAura")).name);

                // Remove takes out the selected form and selects the remaining one. With one form
                // left, the button turns non-interactable, and a click leaves the lineup at [1].
                Click(select, "Remove");
                Assert.Equal(new[] { "SUPER TENKA 0" }, Rows(select));
                Assert.Equal("SUPER TENKA", Details(select, "FormName"));
                UnityEngine.StandIn.Step();
                Assert.False(Find(select, "Remove").GetComponent<Button>().interactable);
                Click(select, "Remove");
                Assert.Equal(new[] { 1 }, FormLineup.Get(tenka));
                // ToggleExtra lists the forms outside the lineup, and clicking one there appends
                // it and drops it from that list. SUPER TENKA is then selected and removed,
                // leaving CALM alone.
                Click(select, "ToggleExtra");
                Assert.Equal(new[] { "CALM TENKA 0", "SUPER TENKA 2 3" }, Rows(select, "FaintExtraTransformations"));
                Click(select, "FaintExtraTransformations/ListArea/Viewport/Content/Form_CALM");
                Assert.Equal(new[] { "SUPER TENKA 0", "CALM TENKA 0" }, Rows(select));
                Assert.Equal(new[] { "SUPER TENKA 2 3" }, Rows(select, "FaintExtraTransformations"));
                Click(select, "FaintTransformationsList/ListArea/Viewport/Content/Form_SSJ");
                Click(select, "Remove");
                Assert.Equal(new[] { "CALM TENKA 0" }, Rows(select));

                // Tab 1 restores the overview, hides the page and undresses the model; back on tab
                // 0 the page returns.
                RoR2.StandIn.ChooseTab(1);
                UnityEngine.StandIn.Step();
                Assert.Equal((1f, false), (OverviewAlpha(select), PageShown(select)));
                Assert.False(hair.gameObject.activeSelf);
                RoR2.StandIn.ChooseTab(0);
                UnityEngine.StandIn.Step();
                Assert.Equal(("Transformations", 0f, true), (Tab(select), OverviewAlpha(select), PageShown(select)));

                // A run started now uses the edited lineup: after tapping F and a second of steps,
                // the body's current form is Calm Tenka.
                var body = RoR2.StandIn.StartRun(tenka.SurvivorDef);
                UnityEngine.StandIn.Step(2);
                Host.Tap(KeyCode.F);
                UnityEngine.StandIn.StepSeconds(1f);
                Assert.Equal("Calm Tenka", body.GetComponent<FormController>().CurrentForm.displayName);

                // Reopening character select shows the two-form default again, and picking another
                // survivor gives back the Overview tab.
                select = Open(tenka.SurvivorDef);
                Assert.Equal(new[] { "SUPER TENKA 0", "SUPER TENKA 2 3" }, Rows(select));
                RoR2.StandIn.ChooseSurvivor(RoR2.StandIn.Survivor("Commando"));
                UnityEngine.StandIn.Step();
                Assert.Equal(("Overview", 1f, false), (Tab(select), OverviewAlpha(select), PageShown(select)));
            }
            finally
            {
                // Restores the form fields and the lineup so later tests see the example's
                // defaults.
                tenka.Forms[2].auraEffect = null;
                tenka.Forms[2].animationVariant = 0f;
                FormLineup.ResetAll();
            }
        }

        [Fact]
        public void LineupAddsRemovesAndResetsByItsRules()
        {
            Host.Start();
            var spirit = SpiritTenka.Fighter;
            try
            {
                // With none of its forms in the default lineup, SpiritTenka still gets [1], with
                // [3, 2] left over. Adding 0, 4 or the present 1 changes nothing, while 2 and 3
                // append in call order. Removals stop at one form: 1 and 3 go, but 2 stays.
                // ResetAll returns both fighters to their defaults.
                Assert.Equal(new[] { 1 }, FormLineup.Get(spirit));
                Assert.Equal(new[] { 3, 2 }, FormLineup.GetLeftovers(spirit));
                foreach (int index in new[] { 0, 4, 1 }) FormLineup.Add(spirit, index);
                Assert.Equal(new[] { 1 }, FormLineup.Get(spirit));
                FormLineup.Add(spirit, 2);
                FormLineup.Add(spirit, 3);
                Assert.Equal(new[] { 1, 3, 2 }, FormLineup.Get(spirit));
                Assert.Empty(FormLineup.GetLeftovers(spirit));
                FormLineup.Remove(spirit, 1);
                FormLineup.Remove(spirit, 3);
                FormLineup.Remove(spirit, 2);
                Assert.Equal(new[] { 2 }, FormLineup.Get(spirit));
                Assert.Equal(new[] { 1, 3 }, FormLineup.GetLeftovers(spirit));
                FormLineup.ResetAll();
                Assert.Equal(new[] { 1 }, FormLineup.Get(spirit));
                Assert.Equal(new[] { 1, 2 }, FormLineup.Get(Host.Tenka));
            }
            finally { FormLineup.ResetAll(); }
        }

        [Fact]
        public void StatsShowTheEnergyNameAndOnlyTheBoostsAFormGrants()
        {
            var spirit = SpiritTenka.Fighter;
            try
            {
                // SpiritTenka lists only the first form. Adding CALM from the extra list selects
                // it, showing no ultimate, stat labels using the Spirit energy name and only the
                // boosts this form has, so hovering its frame shows no tooltip.
                var select = Open(spirit.SurvivorDef);
                Assert.Equal(new[] { "SUPER TENKA 0" }, Rows(select));
                Click(select, "ToggleExtra");
                Click(select, "FaintExtraTransformations/ListArea/Viewport/Content/Form_CALM");
                Assert.Equal(("CALM TENKA", "NONE", "This form has no ultimate."), (Details(select, "FormName"), Details(select, "UltimateName"), Details(select, "UltimateCost")));
                Assert.Equal(new[] { "Mastery Needed: 0", "Spirit Drain: 0.0 per second", "Spirit Regen: +1.5 per second", "Spirit Charge Speed: +50%", "Health Regen: +50%" }, Stats(select));
                var frame = Find(select, "IconFrame").gameObject;
                ExecuteEvents.Execute(frame, new PointerEventData(EventSystem.current), ExecuteEvents.pointerEnterHandler);
                Assert.False(Find(select, "UltimateTooltip").gameObject.activeSelf);
            }
            finally { FormLineup.ResetAll(); }
        }

        [Fact]
        public void PageFailingIsTornDownAndTheGamesPageRestored()
        {
            var spirit = SpiritTenka.Fighter;
            // The menu is found before the failure so it can be re-enabled in finally.
            var menu = Object.FindObjectOfType<TransformationsMenu>();
            try
            {
                var select = Open(Host.Tenka.SurvivorDef);
                Assert.Equal(0f, OverviewAlpha(select));
                // With Broken set, switching to SpiritTenka makes the page throw while building.
                // The page logs this, disables its TransformationsMenu, restores the tab text,
                // overview alpha and raycast blocking, and removes its details panel.
                SpiritTenka.Broken = true;
                RoR2.StandIn.ChooseSurvivor(spirit.SurvivorDef);
                UnityEngine.StandIn.Step(2);
                Assert.True(Host.Logged("Transformations page failed and was turned off"));
                Assert.False(menu.enabled);
                Assert.Equal(("Overview", 1f, false), (Tab(select), OverviewAlpha(select), PageShown(select)));
                Assert.True(Find(select, "OverviewPanel").GetComponent<CanvasGroup>().blocksRaycasts);
                Assert.Null(Find(select, "FaintTransformationDetails"));
            }
            finally
            {
                SpiritTenka.Broken = false;
                menu.enabled = true;
                FormLineup.ResetAll();
            }
        }
    }
}
