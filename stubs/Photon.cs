// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon). One process stands
// for the room: the host sets the players, the master and the room, an RPC runs here at once, and a
// room object is made from REPOLib's network prefabs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        /// <summary>
        /// A missing key reads as null.
        /// </summary>
        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber) => ActorNumber = actorNumber;

        public int ActorNumber { get; }
        public bool IsMasterClient => this == Photon.Pun.PhotonNetwork.MasterClient;
    }

    public class Room
    {
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>
        /// Merges the given properties; a null value removes its key.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (KeyValuePair<object, object> property in propertiesToSet)
                if (property.Value == null)
                    CustomProperties.Remove(property.Key);
                else
                    CustomProperties[property.Key] = property.Value;
            return true;
        }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        MasterClient
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute
    {
    }

    public interface IPunObservable
    {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    public interface IPunInstantiateMagicCallback
    {
        void OnPhotonInstantiate(PhotonMessageInfo info);
    }

    public readonly struct PhotonMessageInfo
    {
        public readonly PhotonView photonView;

        public PhotonMessageInfo(Player sender, double sentServerTime, PhotonView view)
        {
            Sender = sender;
            SentServerTime = sentServerTime;
            photonView = view;
        }

        public Player Sender { get; }
        public double SentServerTime { get; }
    }

    public sealed class PhotonStream
    {
        private readonly List<object> data;
        private int readIndex;

        public PhotonStream(bool write, object[] incomingData)
        {
            IsWriting = write;
            data = new List<object>(incomingData ?? new object[0]);
        }

        public bool IsWriting { get; }
        public void SendNext(object obj) => data.Add(obj);
        public object ReceiveNext() => data[readIndex++];
        public object[] ToArray() => data.ToArray();
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public Player Owner;
        public object[] InstantiationData;

        /// <summary>
        /// Calls the [PunRPC] method on this view's GameObject with the calling player as sender; to
        /// the master it runs as the master, to all it runs once here.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Player caller = PhotonNetwork.LocalPlayer;
            object[] arguments = parameters.Append(new PhotonMessageInfo(caller, PhotonNetwork.Time, this)).ToArray();
            if (target == RpcTarget.MasterClient)
                PhotonNetwork.LocalPlayer = PhotonNetwork.MasterClient;
            try
            {
                foreach (MonoBehaviour behaviour in gameObject.components.OfType<MonoBehaviour>().ToList())
                {
                    MethodInfo method = behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (method != null && method.IsDefined(typeof(PunRPC)))
                        method.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, arguments, null);
                }
            }
            finally
            {
                PhotonNetwork.LocalPlayer = caller;
            }
        }
    }

    public static class PhotonNetwork
    {
        private static int lastViewId = 1000;

        public static double Time => UnityEngine.Time.unscaledTimeAsDouble;
        public static Player LocalPlayer { get; set; }
        public static Player MasterClient { get; set; }
        public static Room CurrentRoom { get; set; }
        public static bool IsMasterClient => LocalPlayer != null && LocalPlayer.IsMasterClient;

        /// <summary>
        /// Makes the registered network prefab with a new ViewID and the data, then calls each
        /// IPunInstantiateMagicCallback on it with the local player as sender.
        /// </summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            GameObject created = UnityEngine.Object.Instantiate(NetworkPrefabs.Prefabs[prefabName], position, rotation);
            PhotonView view = created.GetComponent<PhotonView>();
            view.ViewID = ++lastViewId;
            view.InstantiationData = data;
            foreach (IPunInstantiateMagicCallback callback in created.components.OfType<IPunInstantiateMagicCallback>().ToList())
                callback.OnPhotonInstantiate(new PhotonMessageInfo(LocalPlayer, Time, view));
            return created;
        }
    }
}
