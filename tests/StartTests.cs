/*
 * Checks, through Host.Start, that the example fighter is wired into the game: its body prefab,
 * model hierarchy, language tokens, skins, components, forms, skills and catalog entries. A
 * fighter with no model drives the failure path of FighterSurvivor.Initialize. Two tests cover the
 * mod settings page: one reads it from RiskOfOptions.StandIn and flips the cooldown option, and
 * the other takes the RiskOfOptions entry out of the Chainloader plugin table so
 * FighterSettings.AddModMenu finds nothing to register with. Every test calls Host.Start before
 * touching game state.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Xunit;

namespace CalvoTix.Tests
{
    /// <summary>
    /// Minimal fighter whose LoadModel returns null and whose stats, skills and forms are left
    /// empty, used only to drive Initialize down its missing-model path.
    /// </summary>
    class ModellessFighter : FighterSurvivor
    {
        public override string SurvivorId => "Nobody";
        public override string BodyName => "NobodyBody";
        public override string DisplayName => "Nobody";
        public override string Subtitle => "";
        public override string Description => "";
        protected override GameObject LoadModel() => null;
        protected override Texture LoadPortrait() => null;
        protected override void SetupStats(CharacterBody body) { }
        protected override void SetupSkills(SkillLocator locator, SkillFamily primary, SkillFamily secondary, SkillFamily utility, SkillFamily special) { }
        protected override System.Collections.Generic.List<FormDef> CreateForms() => null;
    }

    public class StartTests
    {
        [Fact]
        public void FighterIsRegisteredWithItsBodyTokensSkinsFormsAndSkills()
        {
            Host.Start();
            var tenka = Host.Tenka;
            GameObject body = tenka.BodyPrefab;
            // The model is reached through ModelLocator rather than by name. It must sit under the
            // body's ModelBase child, which CharacterDirection also turns, and its Animator must
            // be the one CharacterDirection drives.
            Transform model = body.GetComponent<ModelLocator>().modelTransform;
            Assert.Equal("TenkaBodyModel", model.name);
            Assert.Same(body.transform.Find("ModelBase"), model.parent);
            Assert.Same(model.parent, body.GetComponent<CharacterDirection>().targetTransform);
            Assert.Same(model.GetComponent<Animator>(), body.GetComponent<CharacterDirection>().modelAnimator);
            // The state machine named Body must start in FighterMainState; First throws if no
            // machine has that custom name.
            Assert.Equal(typeof(FighterMainState), body.GetComponents<EntityStateMachine>().First(m => m.customName == "Body").mainStateType.stateType);

            var characterBody = body.GetComponent<CharacterBody>();
            Assert.Equal("Tenka", Language.GetString(characterBody.baseNameToken));
            Assert.Equal("The Restless Student", Language.GetString(characterBody.subtitleNameToken));
            Assert.Equal(tenka.Description, Language.GetString(tenka.SurvivorDef.descriptionToken));
            Assert.Equal("...and so they left.", Language.GetString(tenka.SurvivorDef.outroFlavorToken));
            Assert.Equal("Saiyan Blood", Language.GetString(body.GetComponent<SkillLocator>().passiveSkill.skillNameToken));
            // Both the in-run model and the character-select display prefab must carry exactly one
            // skin, since Single throws on zero or several.
            foreach (GameObject owner in new[] { model.gameObject, tenka.DisplayPrefab })
                Assert.Equal("Default", Language.GetString(owner.GetComponent<ModelSkinController>().skins.Single().nameToken));

            foreach (var part in new[] { typeof(EnergyController), typeof(FormController), typeof(FlightController), typeof(MasteryController), typeof(FighterHud) })
                Assert.NotNull(body.GetComponent(part));
            // Form 0 has no buff, so only the later forms are looked up in BuffCatalog, which
            // proves each buff was registered under its own index. Every form, the first included,
            // gets a mastery buff named Tenka_Mastery_ plus its abbreviation.
            Assert.Null(tenka.Forms[0].buffDef);
            Assert.All(tenka.Forms.Skip(1), f => Assert.Same(f.buffDef, BuffCatalog.GetBuffDef(f.buffDef.buffIndex)));
            Assert.All(tenka.Forms, f => Assert.Equal("Tenka_Mastery_" + f.abbreviation, f.masteryBuff.name));

            // GenericSkill keeps its family in a field read here by reflection under the name
            // _skillFamily. The secondary slot must hold a single FighterSkillDef variant costing
            // 20 energy.
            var family = (SkillFamily)typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .GetValue(body.GetComponent<SkillLocator>().secondary);
            var skill = Assert.IsType<FighterSkillDef>(family.variants.Single().skillDef);
            Assert.Equal(20f, skill.energyCost);
            Assert.Same(tenka.SurvivorDef, SurvivorCatalog.FindSurvivorDef("Tenka"));
            Assert.Same(body, BodyCatalog.FindBodyPrefab("TenkaBody"));
        }

        [Fact]
        public void FighterWithoutAModelLogsAnErrorAndIsStillFound()
        {
            Host.Start();
            var nobody = new ModellessFighter();
            nobody.Initialize();
            // Initialize logs the missing model but still registers the fighter for
            // FighterSurvivor.Get. It leaves BodyPrefab null and adds nothing to SurvivorCatalog.
            Assert.True(Host.Logged("Nobody: no model was provided"));
            Assert.Same(nobody, FighterSurvivor.Get("Nobody"));
            Assert.Null(nobody.BodyPrefab);
            Assert.Null(SurvivorCatalog.FindSurvivorDef("Nobody"));
        }

        [Fact]
        public void SettingsPageListsTheModsEntriesThenTheSharedOnes()
        {
            Host.Start();
            var options = RiskOfOptions.StandIn.Page(CalvoTixExample.TenkaPlugin.GUID).Options;
            // The page holds 25 entries. The example plugin's own Rage Power-Up check box comes
            // first, followed by the shared ones, starting with the cutscene and voice settings.
            Assert.Equal(25, options.Count);
            Assert.Equal("Rage Power-Up", options[0].Name);
            Assert.Equal(new[] { "Transformation Cutscenes", "Cutscene Camera Distance", "Character Voices" }, options.Skip(1).Take(3).Select(o => o.Name));
            Assert.IsType<CheckBoxOption>(options[0]);
            // Voice Volume is a step slider from 0 to 150 in steps of 5, shown as a percentage,
            // and the Transformations Page entry asks for a restart.
            var volume = (StepSliderConfig)Assert.IsType<StepSliderOption>(options.Single(o => o.Name == "Voice Volume")).Config;
            Assert.Equal((0f, 150f, 5f, "{0}%"), (volume.min, volume.max, volume.increment, volume.formatString));
            Assert.True(options.Single(o => o.Name == "Transformations Page").Config.restartRequired);

            var cooldowns = (CheckBoxOption)options.Single(o => o.Name == "Skill Cooldowns");
            FighterSkillDef blast = Host.Tenka.Skills[3];
            // Writing through the menu option updates CalvoTixPlugin.SkillCooldowns and the live
            // skill together. With cooldowns off, the fourth skill recharges in 0 seconds, and
            // turning them back on restores its 4-second interval.
            cooldowns.Value = false;
            Assert.False(CalvoTixPlugin.SkillCooldowns.Value);
            Assert.Equal(0f, blast.baseRechargeInterval);
            cooldowns.Value = true;
            Assert.Equal(4f, blast.baseRechargeInterval);
        }

        [Fact]
        public void WithoutRiskOfOptionsNoPageIsAdded()
        {
            Host.Start();
            // The RiskOfOptions entry is removed only around the AddModMenu call and put back in
            // finally, so later tests still find it even if the call throws.
            var info = Chainloader.PluginInfos[FighterSettings.RiskOfOptionsGUID];
            Chainloader.PluginInfos.Remove(FighterSettings.RiskOfOptionsGUID);
            try { FighterSettings.AddModMenu("test.no-menu", "No Menu", "none", null); }
            finally { Chainloader.PluginInfos[FighterSettings.RiskOfOptionsGUID] = info; }
            Assert.Null(RiskOfOptions.StandIn.Page("test.no-menu"));
        }
    }
}
