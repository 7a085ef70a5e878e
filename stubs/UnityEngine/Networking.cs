// Stand-in for the engine's networking (UNet high-level API): one host that is both server and client; writer and reader really serialize.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        internal static readonly Dictionary<uint, NetworkIdentity> s_Objects = new Dictionary<uint, NetworkIdentity>();
        internal static uint s_NextNetId = 1;

        public static bool active { get; set; }
    }

    public class NetworkClient
    {
        public static bool active { get; set; }
    }

    [DisallowMultipleComponent]
    public sealed class NetworkIdentity : MonoBehaviour
    {
        [SerializeField]
        private bool m_LocalPlayerAuthority;

        [NonSerialized]
        private uint m_NetId;

        [NonSerialized]
        private bool m_IsLocalPlayer;

        // The host plays both ends, so it holds authority over every object.
        public bool hasAuthority => NetworkServer.active || NetworkClient.active && (m_IsLocalPlayer || m_LocalPlayerAuthority);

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

        public void Write(byte value) => m_Writer.Write(value);
        public void Write(bool value) => m_Writer.Write(value);
        public void Write(float value) => m_Writer.Write(value);

        public void Write(Vector3 v)
        {
            Write(v.x);
            Write(v.y);
            Write(v.z);
        }

        // Objects travel as the engine's instance id of their GameObject (0 for none); the reader resolves it among live objects.
        public void Write(GameObject go) => m_Writer.Write(Object.IsNull(go) ? 0 : go.GetInstanceID());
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

        public byte ReadByte() => m_Reader.ReadByte();
        public bool ReadBoolean() => m_Reader.ReadBoolean();
        public float ReadSingle() => m_Reader.ReadSingle();

        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());

        public GameObject ReadGameObject()
        {
            int id = m_Reader.ReadInt32();
            return id == 0 ? null : Engine.FindById(id);
        }
    }
}
