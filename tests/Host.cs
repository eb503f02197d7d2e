using System.IO;
using CalvoTix;

namespace CalvoTix.Tests
{
    // Starts the stand-in host once for the whole test run: BepInEx loads CalvoTix and the plug-ins it
    // depends on from a fresh config folder.
    static class Host
    {
        static bool started;
        public static string ConfigFolder { get; private set; }

        public static void Start()
        {
            if (started) return;
            started = true;
            ConfigFolder = Path.Combine(Path.GetTempPath(), "calvotix-tests-" + System.Guid.NewGuid().ToString("N"));
            BepInEx.StandIn.ConfigFolder = ConfigFolder;
            BepInEx.StandIn.EchoToConsole = false;
            BepInEx.StandIn.LoadPlugins(typeof(CalvoTixPlugin).Assembly, typeof(R2API.PrefabAPI).Assembly,
                typeof(RiskOfOptions.ModSettingsManager).Assembly);
        }
    }
}
