/*
 * Keeps any valuable prefab carrying a SoulBell out of REPOLib's valuable registration. Harmony
 * resolves the target through TargetMethod and then runs Prefix before each registration.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using System.Reflection;
using UnityEngine;

namespace ZombieTransportation
{
    [HarmonyPatch]
    internal static class CompanionBellRegistration
    {
        private static MethodBase TargetMethod()
        {
            // Throwing when the method cannot be found makes PatchAll fail during load, so bells
            // are never left registered without this check.
            return AccessTools.Method(typeof(Valuables), "RegisterValuableWithGame", new[] { typeof(PrefabRef) })
                ?? throw new MissingMethodException("REPOLib.Valuables.RegisterValuableWithGame(PrefabRef) changed; companion-only protection could not be installed.");
        }

        private static bool Prefix(PrefabRef __0)
        {
            // A null reference, a path missing from NetworkPrefabs, or a prefab without a SoulBell
            // returns true, which lets the original registration run.
            if (__0 == null
                || !NetworkPrefabs.Prefabs.TryGetValue(__0.ResourcePath, out var prefab)
                || prefab == null
                || !prefab.GetComponent<SoulBell>())
            {
                return true;
            }

            Debug.Log("[Zombie Transportation] Companion-only bell: excluded from all random valuable presets; network prefab retained: " + __0.ResourcePath);
            // Returning false skips the original registration only for bell prefabs.
            return false;
        }
    }
}
