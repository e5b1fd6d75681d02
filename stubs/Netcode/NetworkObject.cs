// Stand-in for Unity.Netcode (network layer): the networked object identity and references to it.
#nullable disable
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        private uint GlobalObjectIdHash;
        public ulong NetworkObjectId { get; set; }
        public ulong OwnerClientId { get; set; }
        public bool IsSpawned { get; set; }
        public bool AutoObjectParentSync { get; set; } = true;
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        /// <summary>Gives the object the next id, the server as owner, and lists it in SpawnManager.SpawnedObjects.</summary>
        public void Spawn(bool destroyWithScene = false)
        {
            var spawn = NetworkManager.Singleton.SpawnManager;
            // Spawning here needs no listening server and throws no NotServerException, unlike
            // Netcode, where only the server may spawn.
            NetworkObjectId = spawn.NextId++; OwnerClientId = NetworkManager.ServerClientId; IsSpawned = true;
            spawn.SpawnedObjects[NetworkObjectId] = this;
        }

        public void Despawn(bool destroy = true)
        {
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }

        /// <summary>
        /// Any caller changes the owner here, with no server check and no ownership callbacks,
        /// unlike Netcode.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId) { OwnerClientId = newOwnerClientId; }
    }

    /// <summary>Refers to a spawned object by id; a reference to nothing holds ulong.MaxValue.</summary>
    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; set; }
        public NetworkObjectReference(NetworkObject networkObject) { NetworkObjectId = networkObject != null ? networkObject.NetworkObjectId : ulong.MaxValue; }
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            return (networkManager ?? NetworkManager.Singleton)?.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject) == true;
        }
        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new(networkObject);
        public static implicit operator NetworkObject(NetworkObjectReference reference) => reference.TryGet(out var o) ? o : null;
    }
}
