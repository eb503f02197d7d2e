/*
 * Starts the host and checks the plugin as the BepInEx loader sees it: registered under its GUID,
 * carrying a TransformationsMenu, and with its public static ConfigEntry fields at their defaults
 * and written to its cfg file. It then edits the file by hand and reloads it to check how each
 * kind of value is applied. Finally it checks that three buffs and five entity states are
 * registered. Every setting is reset to its default in a finally block.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using R2API;
using RoR2;
using UnityEngine;
using Xunit;

namespace CalvoTix.Tests
{
    public class PluginTests
    {
        [Fact]
        public void LoaderLoadsThePluginWithItsSettingsBuffsAndStates()
        {
            Host.Start();
            Assert.True(Chainloader.PluginInfos.ContainsKey(CalvoTixPlugin.PluginGUID));
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<CalvoTixPlugin>().GetComponent<TransformationsMenu>());

            // Reflection collects every public static field that holds a ConfigEntryBase; the test
            // expects exactly 27.
            var settings = typeof(CalvoTixPlugin).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType))
                .Select(f => (ConfigEntryBase)f.GetValue(null)).ToList();
            Assert.Equal(27, settings.Count);
            Assert.All(settings, s => Assert.Equal(s.DefaultValue, s.BoxedValue));
            string path = Path.Combine(Host.ConfigFolder, CalvoTixPlugin.PluginGUID + ".cfg"), file = File.ReadAllText(path);
            // Each key is written to the file as "Key = ".
            Assert.All(settings, s => Assert.Contains(s.Definition.Key + " = ", file));
            File.WriteAllText(path, file.Replace("Hold Time = 0.4", "Hold Time = 0.7"));
            // A fresh ConfigFile over the edited path reads back 0.7 rather than the bound default
            // of 0.4.
            Assert.Equal(0.7f, new ConfigFile(path, false).Bind("Flight", "Hold Time", 0.4f, "").Value); // read on the next start
            // A hand-edited file: letter keys apply, a mistyped value keeps its default with a warning, the rest applies.
            File.WriteAllText(path, file.Replace("Transform Key = F", "Transform Key = G").Replace("Ultimate Key = V", "Ultimate Key = Q")
                .Replace("Hold Time = 0.4", "Hold Time = fast").Replace("Ki Drain = true", "Ki Drain = false"));
            try
            {
                // Reload applies the edits to the live entries. G and Q take effect, "fast" fails
                // to parse so Hold Time stays 0.4 and one warning names "[Flight] Hold Time", and
                // Ki Drain becomes false.
                UnityEngine.Object.FindObjectOfType<CalvoTixPlugin>().Config.Reload();
                Assert.Equal((KeyCode.G, KeyCode.Q, 0.4f, false), (CalvoTixPlugin.TransformKey.Value, CalvoTixPlugin.UltimateKey.Value, CalvoTixPlugin.FlightHoldTime.Value, CalvoTixPlugin.KiDrain.Value));
                Assert.Single(BepInEx.StandIn.LogLines, l => l.Contains("Warning") && l.Contains("[Flight] Hold Time"));
                CharacterBody body = Host.StartRun();
                // The rebound G key now transforms.
                Host.Tap(KeyCode.G);
                UnityEngine.StandIn.StepSeconds(4f);
                Assert.Equal("SSJ", body.GetComponent<FormController>().CurrentForm.abbreviation);
            }
            finally { settings.ForEach(s => s.BoxedValue = s.DefaultValue); }

            // Each buff must be the same object the catalog returns for its index.
            foreach (BuffDef buff in new[] { FighterContent.SkillArmorBuff, FighterContent.SkillSlowBuff, FighterContent.MasteryProgressBuff })
                Assert.Same(buff, BuffCatalog.GetBuffDef(buff.buffIndex));
            Assert.Equal(new[] { "FighterSkillArmor", "FighterSkillSlow", "FighterMasteryProgress" },
                new[] { FighterContent.SkillArmorBuff.name, FighterContent.SkillSlowBuff.name, FighterContent.MasteryProgressBuff.name });
            foreach (var state in new[] { typeof(FighterMainState), typeof(FlightState), typeof(TransformState), typeof(PowerDownState), typeof(FighterDeathState) })
            {
                ContentAddition.AddEntityState(state, out bool added);
                Assert.False(added); // already registered by the plug-in
            }
        }
    }
}
