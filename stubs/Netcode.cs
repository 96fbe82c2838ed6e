// Stand-in for Unity's Netcode for GameObjects: NetworkManager with connection approval over a
// NetworkTransport, NetworkBehaviour, NetworkList replication from the server to its clients, and the
// RPCs that the build step in stubs/Weaver hands to NetworkBehaviour.__RpcPrologue.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// This stub never checks RequireOwnership: __RpcPrologue sends any ServerRpc to the server,
    /// whereas Netcode, when it is true, refuses a call from a client that does not own the object.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)] public class ServerRpcAttribute : Attribute { public bool RequireOwnership = true; }
    [AttributeUsage(AttributeTargets.Method)] public class ClientRpcAttribute : Attribute { }

    public struct ServerRpcReceiveParams { public ulong SenderClientId; }
    public struct ServerRpcParams { public ServerRpcReceiveParams Receive; }
    public struct ClientRpcSendParams { public IReadOnlyList<ulong> TargetClientIds; }
    public struct ClientRpcParams { public ClientRpcSendParams Send; }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public interface IReaderWriter
    {
        void SerializeValue(ref ulong value);
        void SerializeValue(ref string value);
    }

    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        private readonly TReaderWriter rw;
        public BufferSerializer(TReaderWriter rw) { this.rw = rw; }
        public void SerializeValue(ref ulong value) { rw.SerializeValue(ref value); }
        public void SerializeValue(ref FixedString64Bytes value) { string s = value.ToString(); rw.SerializeValue(ref s); value = s; }
        public void SerializeValue(ref FixedString128Bytes value) { string s = value.ToString(); rw.SerializeValue(ref s); value = s; }

        public void SerializeValue<TEnum>(ref TEnum value) where TEnum : unmanaged, Enum
        {
            ulong u = Convert.ToUInt64(value);
            rw.SerializeValue(ref u);
            value = (TEnum)Enum.ToObject(typeof(TEnum), u);
        }
    }

    /// <summary>Reads or writes one message: RPC arguments travel as their types need.</summary>
    internal class Wire : IReaderWriter
    {
        public readonly BinaryReader r;
        public readonly BinaryWriter w;
        public Wire(byte[] data) { r = new BinaryReader(new MemoryStream(data)); }
        public Wire(Stream output) { w = new BinaryWriter(output); }
        public void SerializeValue(ref ulong value) { if (r != null) value = r.ReadUInt64(); else w.Write(value); }
        public void SerializeValue(ref string value) { if (r != null) value = r.ReadString(); else w.Write(value ?? ""); }

        public void Write(object arg)
        {
            switch (arg)
            {
                case string s: w.Write(s); break;
                case Enum e: w.Write(Convert.ToUInt64(e)); break;
                case INetworkSerializable n: n.NetworkSerialize(new BufferSerializer<Wire>(this)); break;
            }
        }

        public object Read(Type type, ulong sender)
        {
            if (type == typeof(string)) return r.ReadString();
            if (type.IsEnum) return Enum.ToObject(type, r.ReadUInt64());
            if (type == typeof(ServerRpcParams)) return new ServerRpcParams { Receive = { SenderClientId = sender } };
            object value = Activator.CreateInstance(type);
            (value as INetworkSerializable)?.NetworkSerialize(new BufferSerializer<Wire>(this));
            return value;
        }
    }

    /// <summary>
    /// Carries no data in this stub; Netcode's event tells the kind of change, the index and the
    /// value.
    /// </summary>
    public struct NetworkListEvent<T> { }

    public abstract class NetworkListBase
    {
        internal NetworkManager manager;
        internal string key;
        internal abstract void Write(Wire wire);
        internal abstract void Read(Wire wire);
    }

    /// <summary>A list that the server owns: each change reaches every client.</summary>
    public class NetworkList<T> : NetworkListBase, IEnumerable<T> where T : struct, INetworkSerializable
    {
        private readonly List<T> items = new List<T>();
        public event Action<NetworkListEvent<T>> OnListChanged;
        public int Count => items.Count;

        public T this[int index]
        {
            get => items[index];
            set { items[index] = value; Changed(); }
        }

        public void Add(T item) { items.Add(item); Changed(); }
        public void RemoveAt(int index) { items.RemoveAt(index); Changed(); }
        public void Clear() { items.Clear(); Changed(); }
        public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        private void Changed()
        {
            // Each change resends the whole list to every client, where Netcode sends only the
            // change; on a client the change stays local, where Netcode rejects a client's write
            // to a list only the server may write.
            if (manager != null && manager.IsServer) manager.Replicate(this);
            OnListChanged?.Invoke(new NetworkListEvent<T>());
        }

        internal override void Write(Wire wire)
        {
            wire.w.Write(items.Count);
            foreach (var item in items) wire.Write(item);
        }

        internal override void Read(Wire wire)
        {
            items.Clear();
            for (int n = wire.r.ReadInt32(); n > 0; n--) items.Add((T)wire.Read(typeof(T), 0));
            OnListChanged?.Invoke(new NetworkListEvent<T>());
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [ThreadStatic] internal static bool incoming;

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }

        /// <summary>
        /// Runs before the body of every [ServerRpc] and [ClientRpc] method (put there by the weaver): sends the
        /// call to the side where it runs and says whether the body runs here.
        /// </summary>
        public static bool __RpcPrologue(NetworkBehaviour target, string method, object[] args)
        {
            if (incoming) { incoming = false; return true; }
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) return false;
            if (method.EndsWith("ServerRpc"))
            {
                if (nm.IsServer) return true;
                nm.SendRpc(nm.serverPeer, target, method, args);
                return false;
            }
            if (!nm.IsServer) return false;
            var targets = args.OfType<ClientRpcParams>().FirstOrDefault().Send.TargetClientIds ?? nm.ConnectedClientsIds;
            foreach (ulong id in targets)
            {
                if (nm.peers.TryGetValue(id, out ulong peer)) nm.SendRpc(peer, target, method, args);
            }
            return targets.Contains(nm.LocalClientId);
        }
    }

    /// <summary>Carries the manager's messages to a peer; peers are the transport's own addresses.</summary>
    public abstract class NetworkTransport : MonoBehaviour
    {
        public abstract ulong ServerClientId { get; }
        public abstract void Send(ulong peer, byte[] data);
        public abstract bool Poll(out ulong peer, out byte[] data);
    }

    public class NetworkConfig
    {
        public byte[] ConnectionData = Array.Empty<byte>();
    }

    public class NetworkManager : MonoBehaviour
    {
        private enum Msg : byte { Connect, Approved, Refused, List, Rpc, Disconnect }

        public struct ConnectionApprovalRequest { public ulong ClientNetworkId; public byte[] Payload; }

        public class ConnectionApprovalResponse
        {
            /// <summary>
            /// Pending and CreatePlayerObject are never read in this stub, so a pending answer is
            /// not awaited and no player object is made, unlike Netcode.
            /// </summary>
            public bool Approved, CreatePlayerObject, Pending;
            public string Reason;
        }

        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback, OnClientDisconnectCallback;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening => IsServer || IsClient;
        public ulong LocalClientId { get; private set; }

        internal readonly Dictionary<ulong, ulong> peers = new Dictionary<ulong, ulong>();
        internal ulong serverPeer;
        private ulong nextClientId = 1;
        private readonly Dictionary<string, NetworkListBase> lists = new Dictionary<string, NetworkListBase>();

        public IReadOnlyList<ulong> ConnectedClientsIds => new[] { ServerClientId }.Concat(peers.Keys).ToList();
        private NetworkTransport Transport => GetComponent<NetworkTransport>();

        private void Awake() { Singleton = this; }
        private void OnApplicationQuit() { Shutdown(); }

        public bool StartHost()
        {
            IsServer = IsClient = true;
            LocalClientId = ServerClientId;
            Spawn();
            if (Approve(ServerClientId, NetworkConfig.ConnectionData).Approved) OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        public bool StartClient()
        {
            IsClient = true;
            serverPeer = Transport.ServerClientId;
            Send(serverPeer, Msg.Connect, w => { w.w.Write(NetworkConfig.ConnectionData.Length); w.w.Write(NetworkConfig.ConnectionData); });
            // Always returns true without checking that the transport could reach the server,
            // where Netcode returns false when the start fails.
            return true;
        }

        public void Shutdown()
        {
            if (!IsListening) return;
            foreach (ulong peer in IsServer ? peers.Values.ToArray() : new[] { serverPeer }) Send(peer, Msg.Disconnect, null);
            Stop();
        }

        private void Stop()
        {
            IsServer = IsClient = false;
            peers.Clear();
            foreach (var b in PlayerLoop.components.OfType<NetworkBehaviour>().ToArray()) b.OnNetworkDespawn();
        }

        private void Spawn()
        {
            foreach (var b in PlayerLoop.components.OfType<NetworkBehaviour>().ToArray())
            {
                foreach (var f in b.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.GetValue(b) is NetworkListBase list) { list.manager = this; lists[list.key = b.GetType().Name + "." + f.Name] = list; }
                }
                b.OnNetworkSpawn();
            }
        }

        private ConnectionApprovalResponse Approve(ulong clientId, byte[] payload)
        {
            var response = new ConnectionApprovalResponse { Approved = ConnectionApprovalCallback == null };
            ConnectionApprovalCallback?.Invoke(new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = payload }, response);
            return response;
        }

        private void Send(ulong peer, Msg kind, Action<Wire> body)
        {
            var data = new MemoryStream();
            var wire = new Wire(data);
            wire.w.Write((byte)kind);
            body?.Invoke(wire);
            Transport.Send(peer, data.ToArray());
        }

        internal void Replicate(NetworkListBase list)
        {
            foreach (ulong peer in peers.Values) Send(peer, Msg.List, w => { w.w.Write(list.key); list.Write(w); });
        }

        internal void SendRpc(ulong peer, NetworkBehaviour target, string method, object[] args)
        {
            Send(peer, Msg.Rpc, w =>
            {
                w.w.Write(target.GetType().FullName);
                w.w.Write(method);
                foreach (object arg in args) w.Write(arg);
            });
        }

        private void Update()
        {
            var transport = Transport;
            while (transport != null && transport.Poll(out ulong peer, out byte[] data))
            {
                if (IsListening) Receive(peer, new Wire(data));
            }
        }

        private void Receive(ulong peer, Wire m)
        {
            var kind = (Msg)m.r.ReadByte();
            bool known = peers.ContainsValue(peer);
            ulong client = peers.FirstOrDefault(e => e.Value == peer).Key;
            if (IsServer && kind == Msg.Connect && !known)
            {
                Connect(peer, m.r.ReadBytes(m.r.ReadInt32()));
            }
            else if (IsServer && known && kind == Msg.Rpc)
            {
                InvokeRpc(m, client);
            }
            else if (IsServer && known && kind == Msg.Disconnect)
            {
                peers.Remove(client);
                OnClientDisconnectCallback?.Invoke(client);
            }
            else if (!IsServer && peer == serverPeer)
            {
                switch (kind)
                {
                    case Msg.Approved:
                        LocalClientId = m.r.ReadUInt64();
                        Spawn();
                        for (int n = m.r.ReadInt32(); n > 0; n--) ReadList(m);
                        OnClientConnectedCallback?.Invoke(LocalClientId);
                        break;
                    case Msg.Refused:
                        LocalClientId = m.r.ReadUInt64();
                        Stop();
                        OnClientDisconnectCallback?.Invoke(LocalClientId);
                        break;
                    case Msg.List: ReadList(m); break;
                    case Msg.Rpc: InvokeRpc(m, ServerClientId); break;
                    case Msg.Disconnect:
                        Stop();
                        OnClientDisconnectCallback?.Invoke(LocalClientId);
                        break;
                }
            }
        }

        private void Connect(ulong peer, byte[] payload)
        {
            ulong clientId = nextClientId++;
            var response = Approve(clientId, payload);
            if (!response.Approved)
            {
                // The reason stays in the server's log; the Refused message carries only the
                // client id, unlike Netcode, which hands the reason to the refused client.
                Debug.Log($"[Netcode] Connection of client {clientId} refused: {response.Reason}");
                Send(peer, Msg.Refused, w => w.w.Write(clientId));
                return;
            }
            peers[clientId] = peer;
            Send(peer, Msg.Approved, w =>
            {
                w.w.Write(clientId);
                w.w.Write(lists.Count);
                foreach (var e in lists) { w.w.Write(e.Key); e.Value.Write(w); }
            });
            OnClientConnectedCallback?.Invoke(clientId);
        }

        private void ReadList(Wire m)
        {
            lists[m.r.ReadString()].Read(m);
        }

        private static void InvokeRpc(Wire m, ulong sender)
        {
            string type = m.r.ReadString(), name = m.r.ReadString();
            // The call goes to the first live NetworkBehaviour of that type, not to one particular
            // spawned object as in Netcode.
            var target = PlayerLoop.components.OfType<NetworkBehaviour>().FirstOrDefault(b => b.GetType().FullName == type);
            var method = target?.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null) return;
            object[] args = method.GetParameters().Select(p => m.Read(p.ParameterType, sender)).ToArray();
            NetworkBehaviour.incoming = true;
            try { method.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            finally { NetworkBehaviour.incoming = false; }
        }
    }
}
