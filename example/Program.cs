// The start: the host's part (load the plug-ins, the title scene, character select, a run, the keys of a
// short play-through) done through the stand-ins' StandIn classes, printing what happens.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using CalvoTix;
using RoR2;
using UnityEngine;

namespace CalvoTixExample
{
    public static partial class Program
    {
        // Each part of the play-through lives beside this file; one left out is skipped.
        static partial void PlayTitle();
        static partial void PlayCharacterSelect(Tenka tenka);
        static partial void PlaySkills(CharacterBody body);
        static partial void PlayForms(CharacterBody body);
        static partial void PlayFlight(CharacterBody body);
        static partial void PlayMastery(CharacterBody body);
        static partial void PlayHud(CharacterBody body);
        static partial void PlayEffects(CharacterBody body);
        static partial void PlayModelAndSound(CharacterBody body);

        static void Main()
        {
            BepInEx.StandIn.ConfigFolder = Path.Combine(Path.GetTempPath(), "calvotix-example", "config");
            LoadPlugins();
            Tenka tenka = TenkaPlugin.Fighter;
            Say("Plug-ins loaded: " + string.Join(", ", Chainloader.PluginInfos.Keys));
            Say($"Registered {Language.GetString(tenka.SurvivorDef.displayNameToken)}: {Language.GetString(tenka.SurvivorDef.descriptionToken)}");
            foreach (FormDef form in tenka.Forms)
                Say($"  form {form.displayName}: buff {(form.buffDef ? form.buffDef.name : "none")}, mastery needed {form.MasteryNeeded}");
            foreach (FighterSkillDef skill in tenka.Skills)
                Say($"  skill {Language.GetString(skill.skillNameToken)}: {skill.energyCost} Ki");
            var page = RiskOfOptions.StandIn.Page(TenkaPlugin.GUID);
            Say($"Settings page \"{page.Description}\": " + string.Join(", ", page.Options.Select(o => o.Name)));

            PlayTitle();
            PlayCharacterSelect(tenka);
            CharacterBody body = RoR2.StandIn.StartRun(tenka.SurvivorDef);
            UnityEngine.StandIn.StepSeconds(1f);
            Say("Run started on " + SceneCatalog.mostRecentSceneDef.baseSceneName + ":");
            Report(body);
            PlaySkills(body);
            PlayForms(body);
            PlayFlight(body);
            PlayMastery(body);
            PlayHud(body);
            PlayEffects(body);
            PlayModelAndSound(body);
            Say("End of the play-through:");
            Report(body);
        }

        // BepInEx loads CalvoTix, what it depends on, Risk of Options and the character mod.
        public static void LoadPlugins() =>
            BepInEx.StandIn.LoadPlugins(typeof(CalvoTixPlugin).Assembly, typeof(R2API.PrefabAPI).Assembly,
                typeof(RiskOfOptions.ModSettingsManager).Assembly, typeof(TenkaPlugin).Assembly);

        static void Report(CharacterBody body)
        {
            var energy = body.GetComponent<EnergyController>();
            var forms = body.GetComponent<FormController>();
            Say($"  {forms.CurrentForm.displayName}, Ki {energy.Current:0.0} / {energy.Max:0.0}");
        }

        static void Say(string line) => Console.WriteLine(line);

        // Holds a key down for a while, then lets it go.
        static void Hold(KeyCode key, float seconds)
        {
            UnityEngine.StandIn.Press(key);
            UnityEngine.StandIn.StepSeconds(seconds);
            UnityEngine.StandIn.Release(key);
        }
    }
}
