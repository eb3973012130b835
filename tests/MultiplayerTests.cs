/*
 * Drives bell ringing and zombie pairing through a faked Photon room where player 1 is master and
 * player 2 a client. The first test has the client swing a held bell. It then sends ring RPCs,
 * swing RPCs and serialized state from different senders to see which are acted on, and finally
 * hands the master role away. The second test checks how each room zombie's identity and pair
 * entries in the room properties lead to at most one bell per zombie.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using Xunit;
using ZombieTransportation.Example;

namespace ZombieTransportation.Tests
{
    public sealed class MultiplayerTests : SceneTest
    {
        private readonly Player master = new Player(1);
        private readonly Player client = new Player(2);

        /// <summary>
        /// SceneTest.Dispose undoes game mode 1 and the room. Registering both prefabs lets them be
        /// instantiated by resource path as room objects.
        /// </summary>
        public MultiplayerTests()
        {
            GameManager.gameMode = 1;
            PhotonNetwork.MasterClient = PhotonNetwork.LocalPlayer = master;
            PhotonNetwork.CurrentRoom = new Room();
            Valuables.RegisterValuable(bellPrefab);
            Valuables.RegisterValuable(zombiePrefab);
        }

        /// <summary>
        /// Spawns at (0, 0, 1) in group 0. The optional array is passed as instantiation data,
        /// which the pairing test uses to give a bell its pair key.
        /// </summary>
        private static SoulBell RoomBell(object[] data = null) =>
            PhotonNetwork.InstantiateRoomObject("Valuables/Soul Bell", new Vector3(0f, 0f, 1f), Quaternion.identity, 0, data).GetComponent<SoulBell>();

        [Fact]
        public void AClientSwingRingsThroughTheMasterAndOnlyTheMastersStateIsTaken()
        {
            SoulBell bell = RoomBell();
            PhotonView view = bell.GetComponent<PhotonView>();
            PhysGrabber holder = Host.AddPlayer(Vector3.zero, 0f);
            PhotonView holderView = holder.GetComponent<PhotonView>();
            // View 2001, owned by the client, is the holder id named by the RequestSwing calls
            // below.
            holderView.ViewID = 2001;
            holderView.Owner = client;
            Host.Grab(holder, bell.gameObject, true);
            List<(AudioClip clip, float volume, float pitch)> played = bell.GetComponent<AudioSource>().Played;

            PhotonNetwork.LocalPlayer = client;
            Host.Swing(bell.gameObject, holder, Vector3.right, 1f);
            Assert.Equal("Command", Assert.Single(played).clip.name);
            Assert.True(bell.IsRinging);
            // A pulse stamped five seconds ahead and five sequences on adds no sound.
            view.RPC("RingPulseRPC", RpcTarget.All, 1f, -1, Vector3.one, PhotonNetwork.Time + 5, bell.PulseSequence + 5);
            Assert.Single(played);
            // Player 3 does not own the holder view, so its swing request plays nothing. The same
            // request from the client adds a second sound.
            PhotonNetwork.LocalPlayer = new Player(3);
            view.RPC("RequestSwing", RpcTarget.MasterClient, 2001, 0.5f, PhotonNetwork.Time);
            Assert.Single(played);
            PhotonNetwork.LocalPlayer = client;
            view.RPC("RequestSwing", RpcTarget.MasterClient, 2001, 0.5f, PhotonNetwork.Time);
            Assert.Equal(2, played.Count);

            PhotonNetwork.LocalPlayer = master;
            var stream = new PhotonStream(true, null);
            // The master writes its state. The copy, held by the same holder, first reads it as if
            // sent by the client, which leaves its sequence at 0. It then reads it as if sent by
            // the master, which it adopts without playing any sound.
            bell.OnPhotonSerializeView(stream, new PhotonMessageInfo(master, PhotonNetwork.Time, view));
            SoulBell copy = RoomBell();
            Host.Grab(holder, copy.gameObject, true);
            copy.OnPhotonSerializeView(new PhotonStream(false, stream.ToArray()), new PhotonMessageInfo(client, PhotonNetwork.Time, view));
            Assert.Equal(0, copy.PulseSequence);
            copy.OnPhotonSerializeView(new PhotonStream(false, stream.ToArray()), new PhotonMessageInfo(master, PhotonNetwork.Time, view));
            Assert.Equal(bell.PulseSequence, copy.PulseSequence);
            Assert.Equal(bell.SoundPosition, copy.SoundPosition);
            Assert.True(copy.IsRinging);
            Assert.Empty(copy.GetComponent<AudioSource>().Played);

            // After the master role passes to the client, one step stops ringing on both bells,
            // while the local player stays player 1.
            PhotonNetwork.MasterClient = client;
            Engine.Step();
            Assert.False(bell.IsRinging);
            Assert.False(copy.IsRinging);
        }

        [Fact]
        public void TheHostPairsEachRoomZombieWithOneBellThroughTheRoomProperties()
        {
            GameObject[] zombies = Enumerable.Range(0, 3).Select(index =>
                PhotonNetwork.InstantiateRoomObject("Valuables/Zombie", new Vector3(index * 4f, 0f, 0f), Quaternion.identity)).ToArray();
            Hashtable room = PhotonNetwork.CurrentRoom.CustomProperties;
            string[] identities = zombies.Select(zombie => "ZT.Identity.v1." + zombie.GetComponent<PhotonView>().ViewID).ToArray();
            // Each identity entry maps to a key beginning ZT.Pair.v1. The keys are set up three
            // ways: key 1 already has a bell carrying it, key 2 holds -5, and key 0 has nothing.
            string[] keys = identities.Select(identity => (string)room[identity]).ToArray();
            Assert.All(keys, key => Assert.StartsWith("ZT.Pair.v1.", key));
            SoulBell existing = RoomBell(new object[] { "ZT.Pair.v1", keys[1] });
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { keys[2], -5 } });
            foreach (GameObject zombie in zombies)
                zombie.GetComponent<PhysGrabObject>().spawned = true;
            new GameObject("Level Generator").AddComponent<LevelGenerator>().Generated = true;
            // Pairing waits for spawned zombies and a generated level. After one step, key 0 gets
            // a new bell whose view id is written back, key 1 keeps the existing bell, and key 2
            // gets none and keeps -5.
            Engine.Step();

            SoulBell paired = Assert.Single(SoulBell.Active, bell => bell.CompanionKey == keys[0]);
            Assert.Equal(paired.GetComponent<PhotonView>().ViewID, room[keys[0]]);
            Assert.Same(existing, Assert.Single(SoulBell.Active, bell => bell.CompanionKey == keys[1]));
            Assert.Equal(existing.GetComponent<PhotonView>().ViewID, room[keys[1]]);
            Assert.DoesNotContain(SoulBell.Active, bell => bell.CompanionKey == keys[2]);
            Assert.Equal(-5, room[keys[2]]);
            // Destroying a zombie clears both its identity entry and its pair entry from the room.
            Object.Destroy(zombies[0]);
            Assert.Null(room[keys[0]]);
            Assert.Null(room[identities[0]]);
        }
    }
}
