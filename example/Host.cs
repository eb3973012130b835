using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace ZombieTransportation.Example
{
    /// <summary>
    /// The host's part that the game, its loader and the asset bundle play: the plugin object, the
    /// prefabs as the bundle holds them, spawning, and a player who holds and swings an item.
    /// </summary>
    public static class Host
    {
        public static Plugin LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        // Components in RequireComponent order; clips and art are blank, named placeholders.
        public static GameObject BuildBellPrefab()
        {
            var prefab = new GameObject("Soul Bell", true);
            prefab.AddComponent<PhysGrabObject>();
            prefab.AddComponent<PhotonView>();
            AudioSource audio = prefab.AddComponent<AudioSource>();
            audio.clip = new AudioClip("Bell");
            SoulBell bell = prefab.AddComponent<SoulBell>();
            SetField(bell, "ringAudio", audio);
            SetField(bell, "bellVisual", AddChild(prefab.transform, "Bell Visual", new Vector3(0f, -0.1f, 0f)));
            SetField(bell, "ringClips", new[] { new AudioClip("Ring Low"), new AudioClip("Ring Mid"), new AudioClip("Ring High") });
            SetField(bell, "commandClip", new AudioClip("Command"));
            return prefab;
        }

        public static GameObject BuildZombiePrefab(GameObject bellPrefab)
        {
            var prefab = new GameObject("Zombie", true);
            prefab.AddComponent<PhysGrabObject>();
            prefab.AddComponent<Rigidbody>();
            prefab.AddComponent<PhotonView>();
            ZombieValuable zombie = prefab.AddComponent<ZombieValuable>();
            Transform visualRoot = AddChild(prefab.transform, "Visual Root", Vector3.zero);
            Transform waist = AddChild(visualRoot, "Waist", new Vector3(0f, 0.9f, 0f));
            SetField(zombie, "visualRoot", visualRoot);
            SetField(zombie, "waist", waist);
            SetField(zombie, "talisman", AddChild(waist, "Talisman", new Vector3(0f, 0.8f, 0.15f)));
            SetField(zombie, "pairedBell", bellPrefab);
            return prefab;
        }

        // As the bundle's loader fills a private serialized field.
        public static void SetField(object target, string name, object value) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

        private static Transform AddChild(Transform parent, string name, Vector3 localPosition)
        {
            Transform child = new GameObject(name, true).transform;
            child.SetParent(parent);
            child.localPosition = localPosition;
            return child;
        }

        // As the game spawns a valuable in the level.
        public static GameObject Spawn(GameObject prefab, Vector3 position)
        {
            GameObject spawned = Object.Instantiate(prefab, position, Quaternion.identity);
            spawned.GetComponent<PhysGrabObject>().spawned = true;
            return spawned;
        }

        public static PhysGrabber AddPlayer(Vector3 position, float yaw)
        {
            var player = new GameObject("Player");
            player.transform.position = position;
            player.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            player.AddComponent<PhotonView>();
            PhysGrabber grabber = player.AddComponent<PhysGrabber>();
            grabber.isLocal = true;
            grabber.playerAvatar = player.AddComponent<PlayerAvatar>();
            return grabber;
        }

        public static void Grab(PhysGrabber grabber, GameObject item, bool grabbing)
        {
            PhysGrabObject grab = item.GetComponent<PhysGrabObject>();
            if (grabbing)
                grab.playerGrabbing.Add(grabber);
            else
                grab.playerGrabbing.Remove(grabber);
            grab.grabbed = grab.playerGrabbing.Count > 0;
        }

        /// <summary>
        /// Holds the item in the holder's hand, swinging it to and fro along the holder's own axis
        /// (zero holds it still), one frame a step.
        /// </summary>
        public static void Swing(GameObject item, PhysGrabber holder, Vector3 axis, float seconds, System.Action afterFrame = null)
        {
            for (float time = 0f; time < seconds; time += Time.fixedDeltaTime)
            {
                Vector3 hand = new Vector3(0f, 1f, 0.7f) + axis * (0.3f * Mathf.Sin(time * 5f));
                item.transform.position = holder.playerAvatar.transform.TransformPoint(hand);
                Engine.Step();
                afterFrame?.Invoke();
            }
        }
    }
}
