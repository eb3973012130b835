/*
 * Base for scene tests: it builds fresh prefabs per test and resets the static Photon, game-mode
 * and REPOLib registration state. Parallel runs are off because these tests write that shared
 * static state.
 */
using System;
using System.Linq;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;
using ZombieTransportation.Example;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZombieTransportation.Tests
{
    /// <summary>
    /// Builds the bundle's prefabs as the start does, and clears the shared host state after each
    /// test.
    /// </summary>
    public abstract class SceneTest : IDisposable
    {
        protected readonly GameObject bellPrefab = Host.BuildBellPrefab();
        protected readonly GameObject zombiePrefab;

        /// <summary>
        /// Runs after the field initializers, so bellPrefab already exists when the zombie prefab
        /// is built from it.
        /// </summary>
        protected SceneTest() => zombiePrefab = Host.BuildZombiePrefab(bellPrefab);

        public void Dispose()
        {
            // Copies the scene first so that destroying objects does not change the collection
            // being walked.
            foreach (GameObject item in Engine.Scene.ToList())
                UnityEngine.Object.Destroy(item);
            GameManager.gameMode = 0;
            PhotonNetwork.LocalPlayer = PhotonNetwork.MasterClient = null;
            PhotonNetwork.CurrentRoom = null;
            NetworkPrefabs.Prefabs.Clear();
            Valuables.RegisteredValuables.Clear();
        }
    }
}
