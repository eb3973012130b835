/*
 * Runs a single-player scene from start to end and prints what happens. It builds the bell and
 * zombie prefabs, registers both as valuables, spawns two zombies and steps frames until just
 * after the level is marked generated, then pairs each zombie with its nearest bell. A player
 * grabs the first zombie's bell, swings it, holds it still and lets go. After every frame a
 * callback prints each one-shot played, the end of each ring and, twice a second, where the
 * zombies stand.
 */
using System;
using System.Linq;
using REPOLib.Modules;
using UnityEngine;

namespace ZombieTransportation.Example
{
    /// <summary>
    /// The start, in single player: loads the plugin, registers the bundle's valuables, spawns two
    /// zombies with their companion bells, and has a player swing the first zombie's bell.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            Host.LoadPlugin();
            // Both prefabs are assets outside the scene, so nothing on them wakes or steps until
            // Spawn copies them.
            GameObject bellPrefab = Host.BuildBellPrefab();
            GameObject zombiePrefab = Host.BuildZombiePrefab(bellPrefab);
            Valuables.RegisterValuable(bellPrefab);
            Valuables.RegisterValuable(zombiePrefab);
            Console.WriteLine("Valuable presets: " + string.Join(", ", Valuables.RegisteredValuables.Select(valuable => valuable.ResourcePath)));
            Console.WriteLine("Network prefabs: " + string.Join(", ", NetworkPrefabs.Prefabs.Keys));

            LevelGenerator level = new GameObject("Level Generator").AddComponent<LevelGenerator>();
            // Spawn names each copy "Zombie(Clone)", hence the renames; the two stand 2.5 apart
            // (1.5 across, 2 back).
            GameObject[] zombies = { Host.Spawn(zombiePrefab, Vector3.zero), Host.Spawn(zombiePrefab, new Vector3(-1.5f, 0f, -2f)) };
            zombies[0].name = "Zombie 1";
            zombies[1].name = "Zombie 2";
            for (int frame = 0; frame < 10; frame++)
                Engine.Step();
            // The bell prefab is an asset outside Engine.Scene, so only live bells are counted.
            Console.WriteLine("Bells before the level is generated: " + Bells().Length);
            level.Generated = true;
            Engine.Step();
            SoulBell[] bells = Bells();
            // Each zombie's companion is the live bell nearest to it; if there is no bell at all,
            // First throws.
            SoulBell[] companions = zombies.Select(zombie =>
                bells.OrderBy(bell => Vector3.Distance(bell.transform.position, zombie.transform.position)).First()).ToArray();
            for (int index = 0; index < zombies.Length; index++)
                Console.WriteLine(zombies[index].name + " at " + zombies[index].transform.position + ": companion bell at " + companions[index].transform.position);

            SoulBell held = companions[0];
            AudioSource audio = held.GetComponent<AudioSource>();
            // At z = 9 with yaw 180 the player faces the origin, so the hand at local (0, 1, 0.7)
            // lies at world (0, 1, 8.3) and the player's right axis points along world -x.
            PhysGrabber player = Host.AddPlayer(new Vector3(0f, 0f, 9f), 180f);
            Host.Grab(player, held.gameObject, true);
            Console.WriteLine("Player at " + player.transform.position + " grabs the first zombie's bell and swings it.");
            // heard counts the one-shots printed so far, so each is printed once; ringing keeps
            // the previous frame's IsRinging, so the end is printed only when it changes from true
            // to false.
            int heard = 0;
            bool ringing = false;
            int frames = 0;
            Action report = () =>
            {
                for (; heard < audio.Played.Count; heard++)
                {
                    (AudioClip clip, float volume, float pitch) = audio.Played[heard];
                    Console.WriteLine($"t={Time.time:F2} pulse {held.PulseSequence}: {clip.name}, volume {volume:F2}, pitch {pitch:F3}, sound at {held.SoundPosition}");
                }
                if (ringing && !held.IsRinging)
                    Console.WriteLine($"t={Time.time:F2} the ring ends");
                ringing = held.IsRinging;
                if (++frames % 25 == 0)
                    Console.WriteLine($"t={Time.time:F2} " + string.Join("; ", zombies.Select(zombie =>
                        zombie.name + " at " + zombie.transform.position + $" hop {zombie.transform.Find("Visual Root").localPosition.y:F3}")));
            };
            // Seven seconds of 0.02 s frames, with the bell swaying 0.3 to either side over a
            // period of about 1.26 s (2π / 5).
            Host.Swing(held.gameObject, player, Vector3.right, 7f, report);
            Host.Swing(held.gameObject, player, Vector3.zero, 1.5f, report);
            Host.Grab(player, held.gameObject, false);
            Console.WriteLine("Player lets go.");
            // After the release Swing still puts the bell at the hand each frame, but nobody is
            // grabbing it.
            Host.Swing(held.gameObject, player, Vector3.zero, 0.5f, report);

            Vector3 first = zombies[0].transform.position;
            Console.WriteLine($"{zombies[0].name} stopped at {first}, {Vector3.Distance(first, held.SoundPosition):F2} from the last pulse (stopDistance 1.7)");
            Console.WriteLine($"{zombies[1].name} stopped at {zombies[1].transform.position}, {Vector3.Distance(zombies[1].transform.position, first):F2} behind the first (spacing 1.25)");
        }

        /// <summary>
        /// The implicit bool test drops objects that have no SoulBell, and destroyed ones.
        /// </summary>
        private static SoulBell[] Bells() =>
            Engine.Scene.Select(item => item.GetComponent<SoulBell>()).Where(bell => bell).ToArray();
    }
}
