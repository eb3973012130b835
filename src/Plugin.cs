/*
 * BepInEx entry point that needs REPOLib. Awake applies the Harmony prefix from
 * CompanionBellRegistration and binds the one config value. SoulBell reads that value through
 * GuidanceGraceSeconds each time it authorizes a pulse, so a change takes effect on the next ring.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZombieTransportation
{
    [BepInPlugin(Guid, "Zombie Transportation", Version)]
    [BepInDependency("REPOLib", "4.2.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "EvneRio.ZombieTransportation";
        private const string Version = "0.1.2";
        private static ConfigEntry<float> guidanceGrace;
        /// <summary>
        /// Returns the default 0.15 until Awake has bound the entry.
        /// </summary>
        internal static float GuidanceGraceSeconds => guidanceGrace?.Value ?? 0.15f;

        private void Awake()
        {
            new Harmony(Guid + ".CompanionOnly").PatchAll(typeof(CompanionBellRegistration));
            Logger.LogInfo("Zombie Transportation " + Version + " companion-only spawn protection installed.");
            // The acceptable range limits the grace to between 0 and 0.4 seconds, which is added
            // to each ring's duration.
            guidanceGrace = Config.Bind("Soul Bell", "Guidance Grace Seconds", 0.15f,
                new ConfigDescription("Host only. Extra follow time after each pulse, in seconds. Applies on the next ring; releasing all grabs still stops guidance immediately.",
                    new AcceptableValueRange<float>(0f, 0.4f)));
            Logger.LogInfo("Zombie Transportation loaded. Swing a held Soul Bell left and right to guide zombies. All players must use the same DLL and bundle.");
        }
    }
}
