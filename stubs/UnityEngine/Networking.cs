// Stand-in for the Unity engine's networking (UnityEngine.Networking): a one-process network in which the host and
// one optional client share the world, written for this project. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        private static readonly Dictionary<uint, GameObject> spawned = new Dictionary<uint, GameObject>();

        private static bool activeValue;

        // Which machine's code is running now: true while the server (the host) runs.
        public static bool active
        {
            get => activeValue;
            set
            {
                if (activeValue == value) return;
                activeValue = value;
                Replicas.Show(value);
            }
        }

        public static GameObject FindLocalObject(NetworkInstanceId id)
            => spawned.TryGetValue(id.Value, out GameObject go) && go ? go : null;

        internal static void Register(NetworkIdentity identity) => spawned[identity.netId.Value] = identity.gameObject;

        internal static void Unregister(NetworkIdentity identity) => spawned.Remove(identity.netId.Value);
    }

    public static class NetworkClient
    {
        public static bool active { get; set; }
    }

    // Stand-in only: the machines of the one-process network and a way to run code as one of them.
    public static class NetworkSides
    {
        public static bool RemoteClient { get; set; }

        public static NetworkConnection Client { get; } = new NetworkConnection(1);

        public static void OnServer(Action action) => As(true, action);

        public static void OnClient(Action action) => As(false, action);

        private static void As(bool server, Action action)
        {
            bool wasServer = NetworkServer.active, wasClient = NetworkClient.active;
            NetworkServer.active = server;
            NetworkClient.active = true;
            try
            {
                action();
            }
            finally
            {
                NetworkServer.active = wasServer;
                NetworkClient.active = wasClient;
            }
        }
    }

    public class NetworkConnection
    {
        public NetworkConnection(int connectionId) => this.connectionId = connectionId;

        public int connectionId { get; }
    }

    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public NetworkInstanceId(uint value) => Value = value;

        public uint Value { get; }

        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);

        public bool Equals(NetworkInstanceId other) => Value == other.Value;

        public override bool Equals(object obj) => obj is NetworkInstanceId other && Equals(other);

        public override int GetHashCode() => (int)Value;

        public override string ToString() => Value.ToString();

        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;

        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        private static uint nextId;

        public NetworkInstanceId netId { get; private set; } = NetworkInstanceId.Invalid;

        public NetworkConnection clientAuthorityOwner { get; private set; }

        // Only live objects get an id: a prefab under an inactive holder never wakes.
        private void Awake()
        {
            netId = new NetworkInstanceId(++nextId);
            NetworkServer.Register(this);
        }

        private void OnDestroy() => NetworkServer.Unregister(this);

        // The object moves to the client machine: from now on its code runs there.
        public bool AssignClientAuthority(NetworkConnection connection)
        {
            clientAuthorityOwner = connection;
            foreach (Transform part in gameObject.GetComponentsInChildren<Transform>(true)) part.gameObject.server = false;
            Replicas.Track(gameObject);
            return true;
        }
    }

    // Each machine holds its own replica of a client-owned object. The game keeps the host's parts of it (body, health,
    // motor, skills, states) in step between the two; a mod's own components are not, so here they keep one copy of
    // their fields per machine, swapped in as the running machine changes.
    internal static class Replicas
    {
        private sealed class Copy
        {
            internal MonoBehaviour owner;
            internal List<FieldInfo> fields;
            internal object[] other;
            internal bool server;
        }

        private static readonly List<Copy> copies = new List<Copy>();
        private static readonly HashSet<MonoBehaviour> tracked = new HashSet<MonoBehaviour>();

        internal static bool Tracks(MonoBehaviour mb) => tracked.Contains(mb);

        internal static void Track(GameObject go)
        {
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb.GetType().Assembly == typeof(Object).Assembly || !tracked.Add(mb)) continue;
                var fields = new List<FieldInfo>();
                for (Type at = mb.GetType(); at != typeof(MonoBehaviour); at = at.BaseType)
                    fields.AddRange(at.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                var other = new object[fields.Count];
                for (int i = 0; i < other.Length; i++) other[i] = Separate(fields[i].GetValue(mb));
                copies.Add(new Copy { owner = mb, fields = fields, other = other, server = NetworkServer.active });
            }
        }

        // A collection gets a copy of its own on the other machine; anything else is shared as a reference.
        private static object Separate(object value) => value switch
        {
            Array array => array.Clone(),
            ICollection collection => Activator.CreateInstance(value.GetType(), collection),
            _ => value,
        };

        internal static void Show(bool server)
        {
            copies.RemoveAll(copy => !copy.owner);
            foreach (Copy copy in copies)
            {
                if (copy.server == server) continue;
                copy.server = server;
                for (int i = 0; i < copy.fields.Count; i++)
                {
                    object shown = copy.fields[i].GetValue(copy.owner);
                    copy.fields[i].SetValue(copy.owner, copy.other[i]);
                    copy.other[i] = shown;
                }
            }
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;

        public NetworkWriter() => writer = new BinaryWriter(stream);

        public byte[] ToArray() => stream.ToArray();

        public void Write(bool value) => writer.Write(value);

        public void Write(byte value) => writer.Write(value);

        public void Write(int value) => writer.Write(value);

        public void Write(Vector3 value)
        {
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
        }

        public void Write(NetworkInstanceId value) => writer.Write(value.Value);
    }

    public class NetworkReader
    {
        private readonly BinaryReader reader;

        public NetworkReader(byte[] buffer) => reader = new BinaryReader(new MemoryStream(buffer));

        public bool ReadBoolean() => reader.ReadBoolean();

        public byte ReadByte() => reader.ReadByte();

        public int ReadInt32() => reader.ReadInt32();

        public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(reader.ReadUInt32());
    }
}
