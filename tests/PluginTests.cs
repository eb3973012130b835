/*
 * Loads the plugin and checks three things: its log lines, its Harmony prefix on REPOLib's private
 * registration method, and the clamping of the guidance grace setting. It also checks that the
 * companion bell stays out of the registered valuables but keeps its network prefab.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using REPOLib.Modules;
using Xunit;
using ZombieTransportation.Example;

namespace ZombieTransportation.Tests
{
    public sealed class PluginTests : SceneTest
    {
        private static readonly MethodInfo RegisterWithGame = typeof(Valuables).GetMethod("RegisterValuableWithGame", BindingFlags.NonPublic | BindingFlags.Static);

        [Fact]
        public void LoadingInstallsThePatchLogsAndBindsTheGraceHeldToItsRange()
        {
            // Console output is redirected to capture the load log, and restored in finally even
            // if loading throws.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            Plugin plugin;
            try
            {
                plugin = Host.LoadPlugin();
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("companion-only spawn protection installed.", log.ToString());
            Assert.Contains("Zombie Transportation loaded.", log.ToString());
            Assert.Contains(Harmony.GetPatchInfo(RegisterWithGame).Prefixes, patch => patch.owner == Plugin.Guid + ".CompanionOnly");
            // Binding the same section and key returns the plugin's existing entry. Its 0.15
            // default reads through, 0.9 is clamped to 0.4, and -1 is clamped to 0.
            ConfigEntry<float> grace = plugin.Config.Bind("Soul Bell", "Guidance Grace Seconds", 0f);
            Assert.Equal(0.15f, Plugin.GuidanceGraceSeconds);
            grace.Value = 0.9f;
            Assert.Equal(0.4f, Plugin.GuidanceGraceSeconds);
            grace.Value = -1f;
            Assert.Equal(0f, Plugin.GuidanceGraceSeconds);
        }

        [Fact]
        public void OnlyTheCompanionBellIsKeptOutOfThePresetsAndKeepsItsNetworkPrefab()
        {
            Host.LoadPlugin();
            Valuables.RegisterValuable(bellPrefab);
            Valuables.RegisterValuable(zombiePrefab);
            // A path with no prefab behind it is still listed after the zombie, while the bell
            // alone is left out.
            RegisterWithGame.Invoke(null, new object[] { new PrefabRef("Valuables/Missing") });
            Assert.Equal(new[] { "Valuables/Zombie", "Valuables/Missing" }, Valuables.RegisteredValuables.Select(valuable => valuable.ResourcePath));
            Assert.Same(bellPrefab, NetworkPrefabs.Prefabs["Valuables/Soul Bell"]);
        }
    }
}
