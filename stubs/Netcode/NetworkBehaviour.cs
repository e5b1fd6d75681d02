// Stand-in for Unity.Netcode (network layer): behaviours that belong to a networked object.
#nullable disable
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Ownership and spawn state come from the NetworkObject on this object or a parent; without one the behaviour
    /// counts as owned by the server (client 0). Roles come from NetworkManager.Singleton.
    /// </summary>
    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => gameObject != null ? GetComponentInParent<NetworkObject>(true) : null;
        public ushort NetworkBehaviourId { get; set; }
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }
}
