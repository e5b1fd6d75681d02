// Stand-in for Unity.Netcode (network layer): the network manager with the roles and values the host sets.
#nullable disable
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; set; }
        public bool IsListening { get; set; }
        public bool IsHost { get; set; }
        public bool IsServer { get; set; }
        public bool IsClient { get; set; }
        public ulong LocalClientId { get; set; }
        public IReadOnlyList<ulong> ConnectedClientsIds { get; set; } = new List<ulong>();
        public NetworkSpawnManager SpawnManager { get; set; } = new();
        public NetworkConfig NetworkConfig { get; set; }
        public NetworkTime ServerTime { get; set; }
        public event System.Action<ulong> OnClientDisconnectCallback;
        CustomMessagingManager messaging;
        /// <summary>Setting a messaging manager makes this manager its sender.</summary>
        public CustomMessagingManager CustomMessagingManager
        {
            get => messaging;
            set { messaging = value; if (value != null) value.Manager = this; }
        }

        public NetworkManager() { CustomMessagingManager = new CustomMessagingManager(); }

        public void AddNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });

        /// <summary>Server and local client in one: listening, local id 0, itself the only connected client.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StartHost()
        {
            IsListening = IsServer = IsClient = IsHost = true; LocalClientId = ServerClientId;
            ConnectedClientsIds = new List<ulong> { ServerClientId };
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StartServer()
        {
            IsListening = IsServer = true; IsClient = IsHost = false; LocalClientId = ServerClientId;
            ConnectedClientsIds = new List<ulong>();
            return true;
        }

        /// <summary>The server drops a client: it leaves the connected clients, then the disconnect is raised.</summary>
        public void DisconnectClient(ulong clientId)
        {
            ConnectedClientsIds = ConnectedClientsIds.Where(id => id != clientId).ToList();
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        /// <summary>There is no server to reach in-process: the client listens, connected clients stay as set.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StartClient()
        {
            IsListening = IsClient = true; IsServer = IsHost = false;
            return true;
        }
    }

    public class NetworkSpawnManager
    {
        internal ulong NextId = 1;
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new();
    }

    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs { get; set; } = new();
    }

    public class NetworkPrefab
    {
        public GameObject Prefab { get; set; }
    }

    public class NetworkPrefabs
    {
        readonly List<NetworkPrefab> prefabs = new();
        public IReadOnlyList<NetworkPrefab> Prefabs => prefabs;
        public void Add(NetworkPrefab networkPrefab) => prefabs.Add(networkPrefab);
        public bool Contains(GameObject prefab) => prefabs.Exists(p => p.Prefab == prefab);
    }

    public struct NetworkTime
    {
        public double Time { get; }
        public float TimeAsFloat => (float)Time;
        public NetworkTime(double time) { Time = time; }
    }
}
