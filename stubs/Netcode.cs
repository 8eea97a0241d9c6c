// Stand-in for Netcode for GameObjects (Unity.Netcode) and its Unity Transport: one process, the
// host only. Each start makes a new scene manager, as a session does. Starting the host spawns the
// loaded scenes' network objects and connects client 0; an RPC method called on the host simply
// runs; the network scene manager loads through SceneManagement and raises the Load scene event
// with its AsyncOperation.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsListening { get; private set; }
        public readonly List<ulong> ConnectedClientsIds = new();
        public NetworkSceneManager SceneManager { get; private set; }
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        void Awake()
        {
            Singleton = this;
            DontDestroyOnLoad(gameObject);
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) => { if (IsListening) Spawn(scene); };
        }

        void OnDestroy() { if (Singleton == this) Singleton = null; }

        public bool StartHost()
        {
            if (IsListening) { Debug.LogWarning("Cannot start host while an instance is already running"); return false; }
            IsServer = IsHost = IsListening = true;
            SceneManager = new NetworkSceneManager();
            for (int i = 0; i < UnityEngine.SceneManagement.SceneManager.sceneCount; i++) Spawn(UnityEngine.SceneManagement.SceneManager.GetSceneAt(i));
            ConnectedClientsIds.Add(0);
            OnClientConnectedCallback?.Invoke(0);
            return true;
        }

        /// No other process hosts here, so a client start only marks this peer as a client.
        public bool StartClient()
        {
            if (IsListening) { Debug.LogWarning("Cannot start client while an instance is already running"); return false; }
            IsListening = true;
            SceneManager = new NetworkSceneManager();
            return true;
        }

        public void Shutdown()
        {
            foreach (var id in ConnectedClientsIds.ToList()) OnClientDisconnectCallback?.Invoke(id);
            ConnectedClientsIds.Clear();
            IsServer = IsHost = IsListening = false;
            SceneManager = null;
            GetComponent<Transports.UTP.UnityTransport>()?.Shutdown();
        }

        static void Spawn(Scene scene)
        {
            foreach (var nb in Host.components.OfType<NetworkBehaviour>().Where(b => b.gameObject.scene == scene && b.NetworkObject != null).ToList())
                nb.OnNetworkSpawn();
        }
    }

    public enum SceneEventType { Load }

    public class SceneEvent
    {
        public SceneEventType SceneEventType;
        public AsyncOperation AsyncOperation;
    }

    public enum SceneEventProgressStatus { Started, ServerOnlyAction }

    public class NetworkSceneManager
    {
        public event Action<SceneEvent> OnSceneEvent;

        public SceneEventProgressStatus LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (!NetworkManager.Singleton.IsServer) return SceneEventProgressStatus.ServerOnlyAction;
            var op = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(sceneName, mode);
            // Only the Load event is raised here. Netcode also raises LoadComplete and
            // LoadEventCompleted once the scene has loaded, which this stub never does.
            OnSceneEvent?.Invoke(new SceneEvent { SceneEventType = SceneEventType.Load, AsyncOperation = op });
            return SceneEventProgressStatus.Started;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public bool DestroyWithScene;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsOwner => IsServer;
        public virtual void OnNetworkSpawn() { }
        public virtual void OnDestroy() { }
    }

    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    public class NetworkVariable<T>
    {
        public T Value;
        /// <summary>
        /// Both permission arguments are ignored and Value is a plain field, so assigning it raises
        /// no change notification. In Netcode, the Value setter checks write permission and fires
        /// OnValueChanged.
        /// </summary>
        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server) => Value = value;
    }

    [AttributeUsage(AttributeTargets.Method)] public class ServerRpcAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class ClientRpcAttribute : Attribute { }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : MonoBehaviour
    {
        public string Address;
        public ushort Port;
        /// <summary>
        /// Only the address and port are kept; the allocation id, key, connection data and secure
        /// flag are ignored. Unity Transport stores them all as relay server data.
        /// </summary>
        public void SetHostRelayData(string ip, ushort port, byte[] allocationId, byte[] key, byte[] connectionData, bool isSecure = false) { Address = ip; Port = port; }
        public void SetClientRelayData(string ip, ushort port, byte[] allocationId, byte[] key, byte[] connectionData, byte[] hostConnectionData, bool isSecure = false) { Address = ip; Port = port; }
        public void Shutdown() { Address = null; Port = 0; }
    }
}
