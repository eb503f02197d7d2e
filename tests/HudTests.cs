/*
 * Drives a run through Host and Engine and reads the fighter's HUD back by object name. It checks
 * the Ki bar's text, rate, colour and fill, the form panel, the ultimate slot, mastery notices and
 * the portrait meter. Every lookup goes through Part, which matches a slash-separated path against
 * the tail of a component's parent chain under the HUD root, so the tests depend on those object
 * names. Plugin settings are static and shared with later tests, so any setting changed mid-test
 * is put back in a finally block.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Engine = UnityEngine.StandIn;

namespace CalvoTix.Tests
{
    public class HudTests
    {
        static Transform Hud => RoR2.StandIn.Hud.transform;
        /// <summary>
        /// Returns the one component of type T under the HUD, inactive ones included, whose own
        /// name and its parents' names end with the given path. For example, "FighterKiBar/Label"
        /// matches a Label whose parent is FighterKiBar, wherever that parent sits. Single throws
        /// when no component or more than one matches, so each path must be unambiguous.
        /// </summary>
        static T Part<T>(string path) where T : Component
        {
            string[] names = path.Split('/');
            return Hud.GetComponentsInChildren<T>(true).Single(c =>
            {
                Transform t = c.transform;
                // Walks from the last path name upward one parent per name. Running past the root
                // (t becomes null) or meeting a differing name rejects the component.
                for (int i = names.Length - 1; i >= 0; i--, t = t.parent) if (!t || t.name != names[i]) return false;
                return true;
            });
        }
        static string Text(string path) => Part<Text>(path).text;
        /// <summary>
        /// A bar's fill is read as the right anchor of its Fill child, so a half-full bar reads
        /// 0.5.
        /// </summary>
        static float Fill(string bar) => ((RectTransform)Part<Image>(bar + "/Fill").transform).anchorMax.x;
        /// <summary>
        /// The six steps after the tap give the HUD frames to pick up the change before the test
        /// reads it.
        /// </summary>
        static void Tap(KeyCode key) { Host.Tap(key); Engine.Step(6); }

        [Fact]
        public void KiBarAndFormPanelFollowTheFighterInARun()
        {
            CharacterBody body = Host.StartRun();
            // Waits 0.6 s so the HUD is built and holds its first values before anything is read.
            Engine.StepSeconds(0.6f);
            var energy = body.GetComponent<EnergyController>();
            Assert.Equal("100 / 100", Text("FighterKiBar/Label"));
            Assert.Equal("+1.0/s", Text("FighterKiBar/RightLabel"));
            Assert.Equal(Color.white, Part<Text>("FighterKiBar/RightLabel").color);
            Assert.Equal(1f, Fill("FighterKiBar"));
            Assert.Equal("1", Text("LevelNumber"));
            Assert.Equal("Base Form", Text("FormNameRow/FormName"));
            // The info row names the next locked form and the base mastery level it needs, which
            // is 2.
            Assert.Equal("Next: Super Tenka 2 (2 Lv)", Text("InfoRow/Label"));
            Assert.Equal("V", Text("UltimateKey"));
            // Untransformed, the ultimate has no cost text and its tooltip is switched off.
            Assert.Equal("", Text("UltimateCost"));
            Assert.False(Part<RoR2.UI.TooltipProvider>("UltimateSlot").enabled);

            // The power-up's portrait meter fills while the rage is on (hold Transform), and empties on Power Down.
            Image meter = Part<Image>("FighterPortraitMeter/Fill");
            Assert.Equal(0f, meter.fillAmount);
            Engine.Press(KeyCode.F); Engine.StepSeconds(0.4f); Engine.Release(KeyCode.F); Engine.Step(6);
            Assert.Equal(1f, meter.fillAmount);
            Tap(KeyCode.X);
            Assert.Equal(0f, meter.fillAmount);

            // Transformed: name in its colour, ultimate cost, colour icon and tooltip; the drain outruns regen.
            Tap(KeyCode.F);
            // Waits 3.5 s so the transformation is complete before the panel is read.
            Engine.StepSeconds(3.5f);
            FormDef ssj = Host.Tenka.Forms[1];
            Text name = Part<Text>("FormNameRow/FormName");
            Assert.Equal(("Super Tenka", ssj.color), (name.text, name.color));
            Assert.Equal("30", Text("UltimateCost"));
            Image icon = Part<Image>("UltimateIcon");
            Assert.Equal(ssj.color, icon.color);
            var tip = Part<RoR2.UI.TooltipProvider>("UltimateSlot");
            Assert.True(tip.enabled);
            Assert.Equal(("Super Wave", "A beam twice the size."), (tip.overrideTitleText, tip.overrideBodyText));
            Assert.Equal("-1.0/s", Text("FighterKiBar/RightLabel"));
            Assert.NotEqual(Color.white, Part<Text>("FighterKiBar/RightLabel").color);
            // The label rounds Current with the "0" format, so 87.4 Ki shows as "87 / 100".
            Assert.Equal($"{energy.Current:0} / 100", Text("FighterKiBar/Label"));
            Assert.Equal(energy.Ratio, Fill("FighterKiBar"), 2);
            Assert.Equal(body.GetComponent<MasteryController>().CurrentFormProgress, Fill("LevelBox/MasteryBar"));

            // Short of Ki for the ultimate: the icon dims.
            float drain = CalvoTixPlugin.FormEnergyDrainMult.Value;
            // A 40-fold drain for one second pulls Ki below the ultimate's cost of 30. The finally
            // restores the setting even if stepping throws.
            try { CalvoTixPlugin.FormEnergyDrainMult.Value = 40f; Engine.StepSeconds(1f); }
            finally { CalvoTixPlugin.FormEnergyDrainMult.Value = drain; }
            Engine.Step();
            Assert.True(energy.Current < 30f);
            // Dimming multiplies red, green and blue by 0.4 and keeps alpha, so a form colour of
            // (1, 0.8, 0, 1) shows as (0.4, 0.32, 0, 1).
            Assert.Equal(ssj.color * new Color(0.4f, 0.4f, 0.4f, 1f), icon.color);

            // Mastery levels up quickly: the notices show, then clear after their time; every form is unlocked.
            float exp = CalvoTixPlugin.MasteryExpMult.Value;
            // At 100 times the EXP rate, 0.6 s passes base mastery level 2, which unlocks the next
            // form and so fills the notice.
            try { CalvoTixPlugin.MasteryExpMult.Value = 100f; Engine.StepSeconds(0.6f); }
            finally { CalvoTixPlugin.MasteryExpMult.Value = exp; }
            Assert.Equal("Super Tenka 2 Unlocked!", Text("Notice"));
            Assert.Equal("All forms unlocked", Text("InfoRow/Label"));
            Assert.Equal(MasteryController.GetLevel(body, ssj).ToString(), Text("LevelNumber"));
            // The notice must be empty 3.6 s later, so its display time ends within that span.
            Engine.StepSeconds(3.6f);
            Assert.Equal("", Text("Notice"));

            // Show HUD off hides every part; on again shows them.
            GameObject[] parts = { Part<RectTransform>("FighterLeftBars").gameObject, Part<RectTransform>("FighterFormPanel").gameObject, Part<RectTransform>("FighterPortraitMeter").gameObject };
            // activeInHierarchy is checked, so a part counts as hidden when any of its parents is
            // inactive.
            try { CalvoTixPlugin.ShowHud.Value = false; Engine.Step(); Assert.All(parts, p => Assert.False(p.activeInHierarchy)); }
            finally { CalvoTixPlugin.ShowHud.Value = true; }
            // One step after re-enabling lets the HUD switch the parts back on.
            Engine.Step();
            Assert.All(parts, p => Assert.True(p.activeInHierarchy));
        }

        [Fact]
        public void NetRateCountsChargingFormUpkeepAndFlight()
        {
            CharacterBody body = Host.StartRun();
            var energy = body.GetComponent<EnergyController>();
            var bodyMachine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            Engine.StepSeconds(0.6f);
            Tap(KeyCode.F);
            Engine.StepSeconds(3.5f);
            try
            {
                // Charging Ki while transformed: the charge (16 % of 100, halved above 60 %) is added and the upkeep left out.
                Engine.Press(KeyCode.LeftShift); Engine.StepSeconds(0.3f);
                Assert.IsType<KiChargeState>(bodyMachine.state);
                // The 16 Ki charge (16 % of 100) is halved to 8 above 60 %, plus 1 of regen gives
                // +9; the 2 of form upkeep is not subtracted.
                Assert.Equal("+9.0/s", Text("FighterKiBar/RightLabel"));
                Engine.Release(KeyCode.LeftShift); Engine.StepSeconds(0.3f);
                // Flying while transformed: regen 1 - upkeep 2 - flight 2, as the Ki really goes.
                Engine.Press(KeyCode.Space); Engine.StepSeconds(0.6f);
                Assert.IsType<FlightState>(bodyMachine.state);
                float before = energy.Current;
                Assert.Equal("-3.0/s", Text("FighterKiBar/RightLabel"));
                Engine.StepSeconds(1f);
                // The Ki actually lost over one second must match the displayed −3 to one decimal.
                Assert.Equal(-3f, energy.Current - before, 1);
                // Boosting (sprint toggled while moving) drains flight Ki 2.5 times over.
                Engine.Press(KeyCode.W); Tap(KeyCode.LeftControl); Engine.StepSeconds(0.2f);
                Assert.IsType<FlightState>(bodyMachine.state);
                Assert.Equal("-6.0/s", Text("FighterKiBar/RightLabel"));
            }
            finally { foreach (KeyCode key in new[] { KeyCode.LeftShift, KeyCode.Space, KeyCode.W }) Engine.Release(key); }
            Engine.StepSeconds(0.5f);
            // Back on the ground, still transformed and idle, the rate is regen 1 minus upkeep 2,
            // giving −1.
            Assert.Equal("-1.0/s", Text("FighterKiBar/RightLabel"));
        }

        [Fact]
        public void HudIsHiddenForABodyThatIsNotTheHudsTarget()
        {
            CharacterBody body = Host.StartRun();
            // Adds a second fighter from the same body prefab, 3 m to the side.
            CharacterBody other = RoR2.StandIn.AddPlayer(Host.Tenka.BodyPrefab, new Vector3(3f, 1f, 0f));
            Engine.StepSeconds(1.2f);
            Tap(KeyCode.R);
            Engine.StepSeconds(0.5f);
            // Only the HUD's target builds into it: one Ki bar, showing the local fighter (who spent Ki on a blast).
            Text ki = Object.FindObjectsOfType<Text>().Single(t => t.name == "Label" && t.transform.parent.name == "FighterKiBar");
            Assert.Equal($"{body.GetComponent<EnergyController>().Current:0} / 100", ki.text);
            Assert.NotEqual("100 / 100", ki.text);
            // The HUD turns to follow the other player: the first fighter's parts hide until it follows it again.
            var viewer = RoR2.StandIn.Hud.localUserViewer;
            GameObject[] parts = { Part<RectTransform>("FighterLeftBars").gameObject, Part<RectTransform>("FighterFormPanel").gameObject };
            try
            {
                // Pointing the viewer at the other player's master makes that player the HUD's
                // target; the finally restores the viewer.
                RoR2.StandIn.Hud.localUserViewer = new LocalUser { cachedMaster = other.master };
                Engine.Step();
                Assert.All(parts, p => Assert.False(p.activeSelf));
            }
            finally { RoR2.StandIn.Hud.localUserViewer = viewer; }
            Engine.Step();
            Assert.All(parts, p => Assert.True(p.activeSelf));
        }

        [Fact]
        public void HudScaleSizesTheHud()
        {
            Host.Start();
            float scale = CalvoTixPlugin.HudScale.Value;
            try
            {
                // The scale is set after Host.Start and before StartRun, and it is restored in the
                // finally.
                CalvoTixPlugin.HudScale.Value = 2f;
                Host.StartRun();
                Engine.StepSeconds(0.6f);
                Assert.Equal(new Vector2(900f, 168f), Part<RectTransform>("FighterFormPanel").rect.size);
                Assert.Equal(52f, Part<RectTransform>("FighterKiBar").rect.height);
                Rect art = Part<Image>("FighterPortraitMeter/Silhouette").sprite.rect;
                // The portrait's height follows the silhouette sprite's aspect ratio while its
                // width stays 148. For a sprite 100 wide and 150 tall, the height is 2 × (68 × 1.5
                // + 6) = 216.
                Assert.Equal(new Vector2(148f, 2f * (68f * art.height / art.width + 6f)), Part<RectTransform>("FighterPortraitMeter").rect.size);
                Assert.Equal(80, Part<Text>("LevelNumber").fontSize);
            }
            finally { CalvoTixPlugin.HudScale.Value = scale; }
        }
    }
}
