/*
 * Stand-in for the engine's networking library: one process is host, server and owner, so RPCs
 * are plain local calls, Spawn marks an object spawned and Despawn unspawns (and destroys) it.
 */
using System;
using UnityEngine;

namespace Unity.Netcode
{
    [AttributeUsage(AttributeTargets.Method)] public class ClientRpcAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class ServerRpcAttribute : Attribute { public bool RequireOwnership = true; }

    public class NetworkManager : MonoBehaviour
    {
        static NetworkManager single;
        /// <summary>The host's manager; made on first use, since this process always hosts.</summary>
        public static NetworkManager Singleton
        {
            get
            {
                if (single) return single;
                var go = new GameObject("NetworkManager"); DontDestroyOnLoad(go);
                return single = go.AddComponent<NetworkManager>();
            }
        }
        public bool IsServer => true;
    }

    public class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; private set; }
        public void Spawn(bool destroyWithScene = false) => IsSpawned = true;
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) throw new InvalidOperationException("Object is not spawned");
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => NetworkManager.Singleton.IsServer;
        public bool IsOwner => true;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
    }

    public struct NetworkObjectReference
    {
        readonly NetworkObject obj;
        public NetworkObjectReference(NetworkObject networkObject) { obj = networkObject; }
        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
        /// <summary>Resolves only while the object is spawned, as a reference to a despawned object does not resolve.</summary>
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = obj && obj.IsSpawned ? obj : null;
            return networkObject != null;
        }
    }
}
