using System.IO;
using System.Linq;
using CalvoTixExample;
using RoR2;
using UnityEngine;

namespace CalvoTix.Tests
{
    // Starts the stand-in host once for the whole test run, as the example does: BepInEx loads CalvoTix,
    // what it depends on, Risk of Options and the example's character mod from a fresh config folder.
    static class Host
    {
        static bool started;
        public static string ConfigFolder { get; private set; }
        public static Tenka Tenka => TenkaPlugin.Fighter;

        public static void Start()
        {
            if (started) return;
            started = true;
            ConfigFolder = Path.Combine(Path.GetTempPath(), "calvotix-tests-" + System.Guid.NewGuid().ToString("N"));
            BepInEx.StandIn.ConfigFolder = ConfigFolder;
            BepInEx.StandIn.EchoToConsole = false;
            Program.LoadPlugins();
        }

        // A fresh run with the example's fighter, stepped a little so its parts have started. Keys a
        // test left held are let go first.
        public static CharacterBody StartRun(string stage = "golemplains")
        {
            Start();
            ReleaseKeys();
            // Every run starts where frames and fixed steps line up (each 0.1 s), so key timings repeat.
            for (int i = 0; i < 6 && System.Math.Abs(Time.time * 10.0 - System.Math.Round(Time.time * 10.0)) > 0.02; i++)
                UnityEngine.StandIn.Step(1);
            CharacterBody body = RoR2.StandIn.StartRun(Tenka.SurvivorDef, 0, stage);
            UnityEngine.StandIn.Step(2);
            return body;
        }

        public static void Tap(KeyCode key) { UnityEngine.StandIn.Press(key); UnityEngine.StandIn.Step(3); UnityEngine.StandIn.Release(key); }
        public static void ReleaseKeys() { foreach (KeyCode key in System.Enum.GetValues(typeof(KeyCode))) UnityEngine.StandIn.Release(key); }
        public static EntityStates.EntityState State(CharacterBody body, string machine = "Body") => EntityStateMachine.FindByCustomName(body.gameObject, machine).state;

        public static bool Logged(string text) => BepInEx.StandIn.LogLines.Any(l => l.Contains(text));
    }
}
