// Stand-in for REPOLib's valuable registration (REPOLib.Modules): network prefabs by resource path,
// and the game's list of preset valuables.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace REPOLib.Modules
{
    public sealed class PrefabRef
    {
        public PrefabRef(string resourcePath) => ResourcePath = resourcePath;

        public string ResourcePath { get; }
    }

    public static class NetworkPrefabs
    {
        public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
    }

    public static class Valuables
    {
        /// <summary>
        /// The valuables that may spawn from the random valuable presets.
        /// </summary>
        public static readonly List<PrefabRef> RegisteredValuables = new List<PrefabRef>();

        public static void RegisterValuable(GameObject prefab)
        {
            var prefabRef = new PrefabRef("Valuables/" + prefab.name);
            NetworkPrefabs.Prefabs[prefabRef.ResourcePath] = prefab;
            RegisterValuableWithGame(prefabRef);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterValuableWithGame(PrefabRef prefabRef) => RegisteredValuables.Add(prefabRef);
    }
}
