using BepInEx.Logging;

namespace CalvoTix
{
    /// <summary>
    /// Logging that's safe anywhere in the plugin, with nothing to pass around: the source is set once in
    /// the plugin's Awake() and everything after that can just log.
    /// </summary>
    internal static class Log
    {
        /// <summary>
        /// Null until Init, and the calls below do nothing while it is, so logging before Awake is
        /// silently dropped.
        /// </summary>
        static ManualLogSource logger;

        internal static void Init(ManualLogSource source) => logger = source;

        internal static void Info(object msg)    { logger?.LogInfo(msg); }
        internal static void Warning(object msg) { logger?.LogWarning(msg); }
        internal static void Error(object msg)   { logger?.LogError(msg); }
    }
}
