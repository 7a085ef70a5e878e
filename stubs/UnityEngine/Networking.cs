// Stand-in for the engine's networking (UNet high-level API): one host that is both server and client; writer and reader really serialize.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine.Networking
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SyncVarAttribute : Attribute
    {
        public string hook;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerCallbackAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientCallbackAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
        public int channel;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute
    {
        public int channel;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class TargetRpcAttribute : Attribute
    {
        public int channel;
    }

    [AttributeUsage(AttributeTargets.Event)]
    public class SyncEventAttribute : Attribute
    {
        public int channel;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkSettingsAttribute : Attribute
    {
        public int channel;
        public float sendInterval = 0.1f;
    }

    [Serializable]
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        [SerializeField]
        private readonly uint m_Value;

        public NetworkInstanceId(uint value)
        {
            m_Value = value;
        }

        public uint Value => m_Value;

        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);

        internal static NetworkInstanceId Zero => new NetworkInstanceId(0);

        public bool IsEmpty() => m_Value == 0;

        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.m_Value == b.m_Value;

        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.m_Value != b.m_Value;

        public bool Equals(NetworkInstanceId o) => m_Value == o.m_Value;

        public override bool Equals(object o) => o is NetworkInstanceId n && Equals(n);

        public override int GetHashCode() => (int)m_Value;

        public override string ToString() => m_Value.ToString();
    }

    [Serializable]
    public struct NetworkHash128
    {
        public byte i0, i1, i2, i3, i4, i5, i6, i7, i8, i9, i10, i11, i12, i13, i14, i15;

        public bool IsValid() => ToBytes().Any(b => b != 0);

        private byte[] ToBytes() => new[] { i0, i1, i2, i3, i4, i5, i6, i7, i8, i9, i10, i11, i12, i13, i14, i15 };

        public static NetworkHash128 Parse(string text)
        {
            var h = new NetworkHash128();
            var bytes = new byte[16];
            for (int i = 0; i < 16 && i * 2 + 1 < (text ?? "").Length; i++)
            {
                bytes[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
            }
            h.i0 = bytes[0]; h.i1 = bytes[1]; h.i2 = bytes[2]; h.i3 = bytes[3];
            h.i4 = bytes[4]; h.i5 = bytes[5]; h.i6 = bytes[6]; h.i7 = bytes[7];
            h.i8 = bytes[8]; h.i9 = bytes[9]; h.i10 = bytes[10]; h.i11 = bytes[11];
            h.i12 = bytes[12]; h.i13 = bytes[13]; h.i14 = bytes[14]; h.i15 = bytes[15];
            return h;
        }

        public override string ToString() => string.Concat(ToBytes().Select(b => b.ToString("x2")));
    }

    public class NetworkConnection
    {
        public int connectionId;
        public string address = "localhost";
        public bool isReady = true;
        public bool isConnected = true;
        public int hostId;
        public readonly List<PlayerController> playerControllers = new List<PlayerController>();

        public virtual bool Send(short msgType, MessageBase msg) => true;

        public virtual bool SendByChannel(short msgType, MessageBase msg, int channelId) => true;

        public virtual void Disconnect()
        {
            isConnected = false;
        }
    }

    public class PlayerController
    {
        public short playerControllerId;
        public NetworkIdentity unetView;
        public GameObject gameObject;

        public bool IsValid => gameObject != null;
    }

    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer)
        {
        }

        public virtual void Deserialize(NetworkReader reader)
        {
        }
    }

    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;
        public int channelId;

        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            var m = new TMsg();
            m.Deserialize(reader);
            return m;
        }

        public void ReadMessage<TMsg>(TMsg msg) where TMsg : MessageBase
        {
            msg.Deserialize(reader);
        }
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public static class NetworkServer
    {
        internal static readonly Dictionary<uint, NetworkIdentity> s_Objects = new Dictionary<uint, NetworkIdentity>();
        internal static uint s_NextNetId = 1;
        private static readonly NetworkConnection s_Local = new NetworkConnection { connectionId = 0 };

        public static bool active { get; set; }
        public static bool localClientActive => active && NetworkClient.active;
        public static bool dontListen { get; set; } = true;
        public static Dictionary<NetworkInstanceId, NetworkIdentity> objects => s_Objects.Where(p => p.Value).ToDictionary(p => new NetworkInstanceId(p.Key), p => p.Value);
        public static List<NetworkConnection> connections => new List<NetworkConnection> { s_Local };
        public static List<NetworkConnection> localConnections => connections;
        internal static NetworkConnection LocalConnection => s_Local;

        public static void Spawn(GameObject obj)
        {
            if (!active || obj == null)
            {
                return;
            }
            NetworkIdentity id = obj.GetComponent<NetworkIdentity>();
            if (id == null)
            {
                Debug.LogError($"SpawnObject {obj.name} has no NetworkIdentity");
                return;
            }
            id.EnsureNetId();
            foreach (NetworkBehaviour nb in obj.GetComponentsInChildren<NetworkBehaviour>(true))
            {
                nb.OnStartServer();
                if (NetworkClient.active)
                {
                    nb.OnStartClient();
                }
            }
        }

        public static void Spawn(GameObject obj, NetworkHash128 assetId) => Spawn(obj);

        public static bool SpawnWithClientAuthority(GameObject obj, GameObject player)
        {
            Spawn(obj);
            return true;
        }

        public static bool SpawnWithClientAuthority(GameObject obj, NetworkConnection conn)
        {
            Spawn(obj);
            return true;
        }

        public static bool AddPlayerForConnection(NetworkConnection conn, GameObject player, short playerControllerId)
        {
            NetworkIdentity id = player != null ? player.GetComponent<NetworkIdentity>() : null;
            if (id == null)
            {
                return false;
            }
            id.isLocalPlayer = true;
            id.m_Connection = conn ?? s_Local;
            Spawn(player);
            foreach (NetworkBehaviour nb in player.GetComponents<NetworkBehaviour>())
            {
                nb.OnStartLocalPlayer();
            }
            return true;
        }

        public static void Destroy(GameObject obj)
        {
            if (obj != null)
            {
                Object.Destroy(obj);
            }
        }

        public static void UnSpawn(GameObject obj)
        {
            NetworkIdentity id = obj != null ? obj.GetComponent<NetworkIdentity>() : null;
            if (id != null)
            {
                s_Objects.Remove(id.netId.Value);
            }
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId)
        {
            return s_Objects.TryGetValue(netId.Value, out NetworkIdentity id) && id ? id.gameObject : null;
        }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler)
        {
        }

        public static void UnregisterHandler(short msgType)
        {
        }

        public static bool SendToAll(short msgType, MessageBase msg) => true;

        public static bool SendToClient(int connectionId, short msgType, MessageBase msg) => true;

        public static void SetClientReady(NetworkConnection conn)
        {
        }
    }

    public class NetworkClient
    {
        public static bool active { get; set; }

        public static List<NetworkClient> allClients => new List<NetworkClient>();

        public NetworkConnection connection => NetworkServer.LocalConnection;

        public bool isConnected => active;
    }

    public static class ClientScene
    {
        public static bool ready => NetworkClient.active;

        public static NetworkConnection readyConnection => NetworkClient.active ? NetworkServer.LocalConnection : null;

        public static List<PlayerController> localPlayers => new List<PlayerController>();

        public static Dictionary<NetworkInstanceId, NetworkIdentity> objects => NetworkServer.objects;

        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);

        public static void RegisterPrefab(GameObject prefab)
        {
        }

        public static void RegisterPrefab(GameObject prefab, NetworkHash128 newAssetId)
        {
        }
    }

    [DisallowMultipleComponent]
    public sealed class NetworkIdentity : MonoBehaviour
    {
        [SerializeField]
        private bool m_ServerOnly;

        [SerializeField]
        private bool m_LocalPlayerAuthority;

        [NonSerialized]
        private uint m_NetId;

        [NonSerialized]
        private bool m_IsLocalPlayer;

        [NonSerialized]
        internal NetworkConnection m_Connection;

        public bool serverOnly
        {
            get => m_ServerOnly;
            set => m_ServerOnly = value;
        }

        public bool localPlayerAuthority
        {
            get => m_LocalPlayerAuthority;
            set => m_LocalPlayerAuthority = value;
        }

        public NetworkInstanceId netId => new NetworkInstanceId(m_NetId);

        public NetworkHash128 assetId => default;

        public NetworkSceneId sceneId => default;

        public bool isServer => NetworkServer.active && m_NetId != 0;

        public bool isClient => NetworkClient.active;

        // The host plays both ends, so it holds authority over every object.
        public bool hasAuthority => NetworkServer.active || NetworkClient.active && (m_IsLocalPlayer || m_LocalPlayerAuthority);

        // Set by NetworkServer.AddPlayerForConnection, or by a host that makes an object its local player.
        public bool isLocalPlayer
        {
            get => m_IsLocalPlayer;
            set => m_IsLocalPlayer = value;
        }

        public short playerControllerId => 0;

        public NetworkConnection connectionToClient => m_Connection ?? (NetworkServer.active ? NetworkServer.LocalConnection : null);

        public NetworkConnection connectionToServer => NetworkClient.active ? NetworkServer.LocalConnection : null;

        public NetworkConnection clientAuthorityOwner => m_Connection;

        public ReadOnlyObservers observers => new ReadOnlyObservers();

        public bool AssignClientAuthority(NetworkConnection conn)
        {
            m_Connection = conn;
            return true;
        }

        public bool RemoveClientAuthority(NetworkConnection conn)
        {
            m_Connection = null;
            return true;
        }

        private void Awake()
        {
            // Active objects get their id at once on a host; prefabs keep 0, as unspawned objects do.
            if (NetworkServer.active)
            {
                EnsureNetId();
            }
        }

        internal void EnsureNetId()
        {
            if (m_NetId == 0)
            {
                m_NetId = NetworkServer.s_NextNetId++;
            }
            NetworkServer.s_Objects[m_NetId] = this;
        }

        internal static void Forget(GameObject go)
        {
            foreach (Component c in go.m_Components)
            {
                if (c is NetworkIdentity id && id.m_NetId != 0)
                {
                    NetworkServer.s_Objects.Remove(id.m_NetId);
                }
            }
        }

        public sealed class ReadOnlyObservers : List<NetworkConnection>
        {
        }
    }

    public struct NetworkSceneId
    {
        public uint Value => 0;
    }

    [RequireComponent(typeof(NetworkIdentity))]
    public class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized]
        private uint m_SyncVarDirtyBits;

        [NonSerialized]
        private NetworkIdentity m_Identity;

        public NetworkIdentity netIdentity
        {
            get
            {
                if (m_Identity == null)
                {
                    m_Identity = GetComponent<NetworkIdentity>() ?? GetComponentInParent<NetworkIdentity>(true);
                }
                return m_Identity;
            }
        }

        public bool isServer => NetworkServer.active;
        public bool isClient => NetworkClient.active;
        public bool isLocalPlayer => netIdentity != null && netIdentity.isLocalPlayer;
        public bool hasAuthority => netIdentity != null ? netIdentity.hasAuthority : NetworkServer.active;
        public bool localPlayerAuthority => netIdentity != null && netIdentity.localPlayerAuthority;
        public NetworkInstanceId netId => netIdentity != null ? netIdentity.netId : NetworkInstanceId.Zero;
        public NetworkConnection connectionToClient => netIdentity?.connectionToClient;
        public NetworkConnection connectionToServer => netIdentity?.connectionToServer;
        public short playerControllerId => 0;

        protected uint syncVarDirtyBits => m_SyncVarDirtyBits;

        protected bool syncVarHookGuard { get; set; }

        public void SetDirtyBit(uint dirtyBit)
        {
            m_SyncVarDirtyBits |= dirtyBit;
        }

        public void ClearAllDirtyBits()
        {
            m_SyncVarDirtyBits = 0;
        }

        protected void SetSyncVar<T>(T value, ref T fieldValue, uint dirtyBit)
        {
            if (!EqualityComparer<T>.Default.Equals(value, fieldValue))
            {
                SetDirtyBit(dirtyBit);
                fieldValue = value;
            }
        }

        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;

        public virtual void OnDeserialize(NetworkReader reader, bool initialState)
        {
        }

        public virtual void PreStartClient()
        {
        }

        public virtual void OnStartServer()
        {
        }

        public virtual void OnStartClient()
        {
        }

        public virtual void OnStartLocalPlayer()
        {
        }

        public virtual void OnStartAuthority()
        {
        }

        public virtual void OnStopAuthority()
        {
        }

        public virtual void OnNetworkDestroy()
        {
        }

        public virtual bool OnCheckObserver(NetworkConnection conn) => true;

        public virtual int GetNetworkChannel() => 0;

        public virtual float GetNetworkSendInterval() => 0.1f;
    }

    public class NetworkWriter
    {
        private readonly MemoryStream m_Stream;
        private readonly BinaryWriter m_Writer;

        public NetworkWriter()
        {
            m_Stream = new MemoryStream();
            m_Writer = new BinaryWriter(m_Stream, Encoding.UTF8);
        }

        public NetworkWriter(byte[] buffer)
            : this()
        {
        }

        public short Position => (short)m_Stream.Position;

        public byte[] ToArray()
        {
            m_Writer.Flush();
            return m_Stream.ToArray();
        }

        public byte[] AsArray() => ToArray();

        public void SeekZero()
        {
            m_Writer.Flush();
            m_Stream.SetLength(0);
        }

        public void StartMessage(short msgType)
        {
            SeekZero();
            m_Writer.Write((ushort)0);
            m_Writer.Write(msgType);
        }

        public void FinishMessage()
        {
        }

        public void Write(byte value) => m_Writer.Write(value);
        public void Write(sbyte value) => m_Writer.Write(value);
        public void Write(char value) => m_Writer.Write((ushort)value);
        public void Write(bool value) => m_Writer.Write(value);
        public void Write(short value) => m_Writer.Write(value);
        public void Write(ushort value) => m_Writer.Write(value);
        public void Write(int value) => m_Writer.Write(value);
        public void Write(uint value) => m_Writer.Write(value);
        public void Write(long value) => m_Writer.Write(value);
        public void Write(ulong value) => m_Writer.Write(value);
        public void Write(float value) => m_Writer.Write(value);
        public void Write(double value) => m_Writer.Write(value);
        public void Write(decimal value) => m_Writer.Write(value);

        public void Write(string value)
        {
            if (value == null)
            {
                m_Writer.Write((ushort)0);
                return;
            }
            byte[] b = Encoding.UTF8.GetBytes(value);
            m_Writer.Write((ushort)b.Length);
            m_Writer.Write(b);
        }

        public void Write(Vector2 v)
        {
            Write(v.x);
            Write(v.y);
        }

        public void Write(Vector3 v)
        {
            Write(v.x);
            Write(v.y);
            Write(v.z);
        }

        public void Write(Vector4 v)
        {
            Write(v.x);
            Write(v.y);
            Write(v.z);
            Write(v.w);
        }

        public void Write(Quaternion q)
        {
            Write(q.x);
            Write(q.y);
            Write(q.z);
            Write(q.w);
        }

        public void Write(Color c)
        {
            Write(c.r);
            Write(c.g);
            Write(c.b);
            Write(c.a);
        }

        public void Write(Color32 c)
        {
            Write(c.r);
            Write(c.g);
            Write(c.b);
            Write(c.a);
        }

        public void Write(Rect r)
        {
            Write(r.x);
            Write(r.y);
            Write(r.width);
            Write(r.height);
        }

        public void Write(Ray r)
        {
            Write(r.origin);
            Write(r.direction);
        }

        public void Write(Matrix4x4 m)
        {
            for (int i = 0; i < 16; i++)
            {
                Write(m[i]);
            }
        }

        public void Write(NetworkInstanceId value) => WritePackedUInt32(value.Value);

        public void Write(NetworkSceneId value) => WritePackedUInt32(value.Value);

        public void Write(NetworkHash128 h) => Write(h.ToString().PadRight(32, '0'));

        // Objects travel as the engine's instance id of their GameObject (0 for none); the reader resolves it among live objects.
        public void Write(GameObject go) => m_Writer.Write(Object.IsNull(go) ? 0 : go.GetInstanceID());

        public void Write(Transform t) => Write(Object.IsNull(t) ? null : t.gameObject);

        public void Write(NetworkIdentity id) => Write(Object.IsNull(id) ? null : id.gameObject);

        public void Write(MessageBase msg) => msg.Serialize(this);

        public void Write(byte[] buffer, int count) => m_Writer.Write(buffer, 0, count);

        public void Write(byte[] buffer, int offset, int count) => m_Writer.Write(buffer, offset, count);

        public void WriteBytesFull(byte[] buffer)
        {
            if (buffer == null)
            {
                Write((ushort)0);
                return;
            }
            Write((ushort)buffer.Length);
            m_Writer.Write(buffer);
        }

        public void WriteBytesAndSize(byte[] buffer, int count)
        {
            Write((ushort)count);
            if (count > 0)
            {
                m_Writer.Write(buffer, 0, count);
            }
        }

        public void WritePackedUInt32(uint value)
        {
            while (value >= 0x80)
            {
                m_Writer.Write((byte)(value | 0x80));
                value >>= 7;
            }
            m_Writer.Write((byte)value);
        }

        public void WritePackedUInt64(ulong value)
        {
            while (value >= 0x80)
            {
                m_Writer.Write((byte)(value | 0x80));
                value >>= 7;
            }
            m_Writer.Write((byte)value);
        }
    }

    public class NetworkReader
    {
        private readonly MemoryStream m_Stream;
        private readonly BinaryReader m_Reader;

        public NetworkReader()
            : this(new byte[0])
        {
        }

        public NetworkReader(byte[] buffer)
        {
            m_Stream = new MemoryStream(buffer ?? new byte[0], false);
            m_Reader = new BinaryReader(m_Stream, Encoding.UTF8);
        }

        public NetworkReader(NetworkWriter writer)
            : this(writer.ToArray())
        {
        }

        public uint Position => (uint)m_Stream.Position;

        public int Length => (int)m_Stream.Length;

        public void SeekZero()
        {
            m_Stream.Position = 0;
        }

        public byte ReadByte() => m_Reader.ReadByte();
        public sbyte ReadSByte() => m_Reader.ReadSByte();
        public char ReadChar() => (char)m_Reader.ReadUInt16();
        public bool ReadBoolean() => m_Reader.ReadBoolean();
        public short ReadInt16() => m_Reader.ReadInt16();
        public ushort ReadUInt16() => m_Reader.ReadUInt16();
        public int ReadInt32() => m_Reader.ReadInt32();
        public uint ReadUInt32() => m_Reader.ReadUInt32();
        public long ReadInt64() => m_Reader.ReadInt64();
        public ulong ReadUInt64() => m_Reader.ReadUInt64();
        public float ReadSingle() => m_Reader.ReadSingle();
        public double ReadDouble() => m_Reader.ReadDouble();
        public decimal ReadDecimal() => m_Reader.ReadDecimal();

        public string ReadString()
        {
            ushort n = m_Reader.ReadUInt16();
            return n == 0 ? "" : Encoding.UTF8.GetString(m_Reader.ReadBytes(n));
        }

        public Vector2 ReadVector2() => new Vector2(ReadSingle(), ReadSingle());

        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());

        public Vector4 ReadVector4() => new Vector4(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());

        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());

        public Color ReadColor() => new Color(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());

        public Color32 ReadColor32() => new Color32(ReadByte(), ReadByte(), ReadByte(), ReadByte());

        public Rect ReadRect() => new Rect(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());

        public Ray ReadRay() => new Ray(ReadVector3(), ReadVector3());

        public Matrix4x4 ReadMatrix4x4()
        {
            var m = new Matrix4x4();
            for (int i = 0; i < 16; i++)
            {
                m[i] = ReadSingle();
            }
            return m;
        }

        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());

        public NetworkSceneId ReadSceneId()
        {
            ReadPackedUInt32();
            return default;
        }

        public NetworkHash128 ReadNetworkHash128() => NetworkHash128.Parse(ReadString());

        public GameObject ReadGameObject()
        {
            int id = m_Reader.ReadInt32();
            return id == 0 ? null : Engine.FindById(id);
        }

        public Transform ReadTransform() => ReadGameObject()?.transform;

        public NetworkIdentity ReadNetworkIdentity() => ReadGameObject()?.GetComponent<NetworkIdentity>();

        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            var m = new TMsg();
            m.Deserialize(this);
            return m;
        }

        public byte[] ReadBytes(int count) => m_Reader.ReadBytes(count);

        public byte[] ReadBytesAndSize()
        {
            ushort n = m_Reader.ReadUInt16();
            return n == 0 ? new byte[0] : m_Reader.ReadBytes(n);
        }

        public uint ReadPackedUInt32()
        {
            uint v = 0;
            int shift = 0;
            while (true)
            {
                byte b = m_Reader.ReadByte();
                v |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    return v;
                }
                shift += 7;
            }
        }

        public ulong ReadPackedUInt64()
        {
            ulong v = 0;
            int shift = 0;
            while (true)
            {
                byte b = m_Reader.ReadByte();
                v |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    return v;
                }
                shift += 7;
            }
        }
    }
}
