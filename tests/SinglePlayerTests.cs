/*
 * Plays single-player scenarios frame by frame through Host and Engine: swinging a held bell, the
 * configured ring grace, zombies following and queueing, the zombie hop and its reset, and bell
 * spawning after level generation. Most tests hold a bell via HeldBell and sample state through
 * Host.Swing's optional callback.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using ZombieTransportation.Example;

namespace ZombieTransportation.Tests
{
    public sealed class SinglePlayerTests : SceneTest
    {
        /// <summary>
        /// Bell and player both start at the origin, with the player turned by yaw degrees before
        /// grabbing.
        /// </summary>
        private (SoulBell bell, PhysGrabber player) HeldBell(float yaw)
        {
            SoulBell bell = Host.Spawn(bellPrefab, Vector3.zero).GetComponent<SoulBell>();
            PhysGrabber player = Host.AddPlayer(Vector3.zero, yaw);
            Host.Grab(player, bell.gameObject, true);
            return (bell, player);
        }

        [Fact]
        public void SwingingAHeldBellAcrossTheHoldersXRingsTheCommandThenRhythmUntilLetGo()
        {
            (SoulBell bell, PhysGrabber player) = HeldBell(90f);
            List<(AudioClip clip, float volume, float pitch)> played = bell.GetComponent<AudioSource>().Played;
            Transform visual = bell.transform.Find("Bell Visual");
            // With the holder turned 90 degrees, a swing along world forward rings nothing. A
            // swing along world right plays Command first, then Ring clips, with at least three
            // sounds in two seconds.
            Host.Swing(bell.gameObject, player, Vector3.forward, 2f);
            Assert.Empty(played);
            Assert.False(bell.IsRinging);
            Host.Swing(bell.gameObject, player, Vector3.right, 2f);
            Assert.True(bell.IsRinging);
            Assert.True(played.Count >= 3);
            Assert.Equal("Command", played[0].clip.name);
            Assert.All(played.Skip(1), sound => Assert.StartsWith("Ring", sound.clip.name));
            Assert.NotEqual(0f, Quaternion.Angle(Quaternion.identity, visual.localRotation));
            // Letting go and stepping once stops ringing and returns the visual to its rest
            // rotation.
            Host.Grab(player, bell.gameObject, false);
            Engine.Step();
            Assert.False(bell.IsRinging);
            Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, visual.localRotation));
        }

        [Fact]
        public void TheConfiguredGraceLengthensTheNextRing()
        {
            Host.LoadPlugin().Config.Bind("Soul Bell", "Guidance Grace Seconds", 0f).Value = 0.4f;
            (SoulBell bell, PhysGrabber player) = HeldBell(0f);
            List<(AudioClip clip, float volume, float pitch)> played = bell.GetComponent<AudioSource>().Played;
            double pulsed = double.NaN, ended = double.NaN;
            // NaN marks a time not yet taken, so each callback records only the first frame its
            // condition holds: first the first sound, then the first frame without ringing while
            // the bell is held still.
            Host.Swing(bell.gameObject, player, Vector3.right, 0.8f, () => pulsed = played.Count == 1 && double.IsNaN(pulsed) ? Time.timeAsDouble : pulsed);
            Host.Swing(bell.gameObject, player, Vector3.zero, 1.5f, () => ended = !bell.IsRinging && double.IsNaN(ended) ? Time.timeAsDouble : ended);
            // Ringing should end 0.65 seconds plus the 0.4 second grace after the first pulse,
            // within 0.021 seconds.
            Assert.Equal(0.65 + 0.4, ended - pulsed, 0.021);
        }

        [Fact]
        public void ZombiesInHearingRangeWaitTurnWalkAndQueueBehindTheBell()
        {
            GameObject first = Host.Spawn(zombiePrefab, new Vector3(0f, 0f, 6f));
            GameObject second = Host.Spawn(zombiePrefab, new Vector3(1f, 0f, 8f));
            // The zombies at 6 and about 8.1 respond. The one at about 4.5 is held by the player
            // and the one at 20 stays put. After one second the first zombie has only turned.
            GameObject grabbed = Host.Spawn(zombiePrefab, new Vector3(-2f, 0f, 4f));
            GameObject far = Host.Spawn(zombiePrefab, new Vector3(0f, 0f, 20f));
            (SoulBell bell, PhysGrabber player) = HeldBell(0f);
            Host.Grab(player, grabbed, true);
            Host.Swing(bell.gameObject, player, Vector3.right, 1f);
            Assert.Equal(new Vector3(0f, 0f, 6f), first.transform.position);
            Assert.NotEqual(0f, Quaternion.Angle(Quaternion.identity, first.transform.rotation));
            // Once walking, each new pulse stops the head of the queue for its response delay.
            Vector3 last = first.transform.position;
            int stoodForPulse = 0;
            Host.Swing(bell.gameObject, player, Vector3.right, 6f, () =>
            {
                // Counts frames where the first zombie stood still after leaving its start while
                // still more than 1.8 from the sound.
                if (first.transform.position.Equals(last) && !last.Equals(new Vector3(0f, 0f, 6f)) && Vector3.Distance(last, bell.SoundPosition) > 1.8f)
                    stoodForPulse++;
                last = first.transform.position;
            });
            Assert.True(stoodForPulse >= 3);

            // The head of the queue stops 1 to 1.7 from the sound and faces it within 20 degrees
            // on the horizontal. The second zombie stops 1 to 1.25 behind it, with 0.04 of slack.
            Vector3 toSound = bell.SoundPosition - first.transform.position;
            Assert.InRange(toSound.magnitude, 1f, 1.7f + 0.04f);
            toSound.y = 0f;
            Assert.InRange(Quaternion.Angle(first.transform.rotation, Quaternion.LookRotation(toSound)), 0f, 20f);
            Assert.InRange(Vector3.Distance(second.transform.position, first.transform.position), 1f, 1.25f + 0.04f);
            Assert.Equal(new Vector3(-2f, 0f, 4f), grabbed.transform.position);
            Assert.Equal(new Vector3(0f, 0f, 20f), far.transform.position);
            Vector3 stopped = first.transform.position;
            // Moving the player makes the queue follow. After the bell is released, a further
            // still second leaves the zombie where it was.
            player.transform.position = new Vector3(0f, 0f, -3f);
            Host.Swing(bell.gameObject, player, Vector3.right, 1f);
            Host.Grab(player, bell.gameObject, false);
            Engine.Step();
            Vector3 released = first.transform.position;
            Host.Swing(bell.gameObject, player, Vector3.zero, 1f);
            Assert.NotEqual(stopped, released);
            Assert.Equal(released, first.transform.position);
        }

        [Fact]
        public void AWalkingZombieHopsAtItsOwnSizeAndComesBackToRestWhenItStops()
        {
            GameObject zombie = Host.Spawn(zombiePrefab, new Vector3(0f, 0f, 5f));
            Transform visualRoot = zombie.transform.Find("Visual Root"), waist = visualRoot.Find("Waist"), talisman = waist.Find("Talisman");
            (SoulBell bell, PhysGrabber player) = HeldBell(0f);
            Engine.Step();
            // The height scale falls between 0.93 and 1.08. The peak hop of 0.1 to 0.12 and bends
            // above 5 degrees are sampled over three seconds of ringing.
            Vector3 size = visualRoot.localScale;
            Assert.InRange(size.y, 0.93f, 1.08f);
            float hop = 0f, bend = 0f, sway = 0f;
            Host.Swing(bell.gameObject, player, Vector3.right, 3f, () =>
            {
                hop = Mathf.Max(hop, visualRoot.localPosition.y);
                bend = Mathf.Max(bend, Quaternion.Angle(Quaternion.identity, waist.localRotation));
                sway = Mathf.Max(sway, Quaternion.Angle(Quaternion.identity, talisman.localRotation));
            });
            Assert.InRange(hop, 0.1f, 0.12f);
            Assert.True(bend > 5f && sway > 5f);
            // After 1.5 still seconds, the root, waist and talisman are back at rest and the scale
            // is unchanged.
            Host.Swing(bell.gameObject, player, Vector3.zero, 1.5f);
            Assert.Equal(Vector3.zero, visualRoot.localPosition);
            Assert.Equal(Quaternion.identity, waist.localRotation);
            Assert.Equal(Quaternion.identity, talisman.localRotation);
            Assert.Equal(size, visualRoot.localScale);
        }

        [Fact]
        public void OnceTheLevelIsGeneratedEachZombieGetsOneBellBesideIt()
        {
            LevelGenerator level = new GameObject("Level Generator").AddComponent<LevelGenerator>();
            GameObject[] zombies = { Host.Spawn(zombiePrefab, Vector3.zero), Host.Spawn(zombiePrefab, new Vector3(5f, 0f, 5f)) };
            // Ten frames before generation produce no bells. Once generated, 100 frames give each
            // zombie exactly one bell at an offset of (0.85, 0.25, 0).
            for (int frame = 0; frame < 10; frame++)
                Engine.Step();
            Assert.Empty(SoulBell.Active);
            level.Generated = true;
            for (int frame = 0; frame < 100; frame++)
                Engine.Step();
            Assert.Equal(2, SoulBell.Active.Count);
            foreach (GameObject zombie in zombies)
                Assert.Single(SoulBell.Active, bell => Vector3.Distance(bell.transform.position, zombie.transform.position + new Vector3(0.85f, 0.25f, 0f)) < 0.01f);
        }
    }
}
