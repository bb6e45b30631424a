// Stand-in for Photon PUN 2 with one peer: room state that the host sets, network spawns that
// hand their instantiation data to the new object before it wakes, and RPCs that reach this peer
// (All) or are only recorded on the view (Others).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber) => ActorNumber = actorNumber;

        public int ActorNumber { get; }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute
    {
    }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender) => Sender = sender;

        public Player Sender { get; }
    }

    /// <summary>Prefabs by resource path, filled as they are loaded.</summary>
    public class DefaultPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();
    }

    public static class PhotonNetwork
    {
        private static int _lastViewId = 1000;

        /// <summary>Set by the host: in a room (multiplayer) or not (single player).</summary>
        public static bool InRoom { get; set; }

        public static Player LocalPlayer { get; set; } = new Player(1);

        /// <summary>
        /// These can be set here. In PUN, LocalPlayer and MasterClient are read-only and come from
        /// the connection and the room.
        /// </summary>
        public static Player MasterClient { get; set; }

        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;

        public static DefaultPool PrefabPool { get; set; } = new DefaultPool();

        /// <summary>
        /// Unlike PUN, which logs an error and returns null outside a room, this spawns whether or
        /// not InRoom is set. The group argument is ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            Spawn(prefabName, position, rotation, data);

        /// <summary>
        /// PUN lets only the master client create room objects. Here any caller can, and the call
        /// does the same as Instantiate.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            Spawn(prefabName, position, rotation, data);

        /// <summary>
        /// Only the local object is destroyed. PUN's Destroy also removes it on the other clients
        /// and checks that the caller may destroy it.
        /// </summary>
        public static void Destroy(GameObject targetGo) => UnityEngine.Object.Destroy(targetGo);

        private static GameObject Spawn(string path, Vector3 position, Quaternion rotation, object[] data)
        {
            if (!PrefabPool.ResourceCache.TryGetValue(path, out GameObject prefab) || !prefab)
            {
                prefab = Resources.Load<GameObject>(path);
                if (!prefab) throw new ArgumentException("No prefab at resource path " + path);
                PrefabPool.ResourceCache[path] = prefab;
            }
            return Engine.Clone(prefab, position, rotation, clone =>
            {
                PhotonView view = clone.GetComponent<PhotonView>();
                if (!view) return;
                view.ViewID = ++_lastViewId;
                view.InstantiationData = data;
            });
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public object[] InstantiationData;

        /// <summary>Every RPC sent through this view, whoever it reached.</summary>
        public readonly List<(string Method, RpcTarget Target, object[] Parameters)> Sent = new List<(string, RpcTarget, object[])>();

        private MonoBehaviour[] _rpcTargets;

        /// <summary>Re-reads the components that can receive RPCs; they are cached on first use.</summary>
        public void RefreshRpcMonoBehaviourCache() => _rpcTargets = GetComponents<MonoBehaviour>();

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Sent.Add((methodName, target, parameters));
            if (target == RpcTarget.Others) return;
            if (_rpcTargets == null) RefreshRpcMonoBehaviourCache();
            foreach (MonoBehaviour mb in _rpcTargets)
            {
                if (!mb) continue;
                foreach (MethodInfo m in mb.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // When no method matches, nothing happens here, whereas PUN logs an error.
                    if (m.Name != methodName || !m.IsDefined(typeof(PunRPC))) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    var args = new List<object>(parameters);
                    if (ps.Length == args.Count + 1 && ps[^1].ParameterType == typeof(PhotonMessageInfo))
                    {
                        args.Add(new PhotonMessageInfo(PhotonNetwork.LocalPlayer));
                    }
                    m.Invoke(mb, args.ToArray());
                }
            }
        }
    }
}
