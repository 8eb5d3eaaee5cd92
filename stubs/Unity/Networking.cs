// Stand-in for Unity's networking layer (UNet) and for Addressables. The stand-in game is always
// the host: NetworkServer is active and messages come back to the host's own client. Addressables
// keys resolve to plain placeholders made by StandIn.Content.
using System;
using System.IO;
using System.Text;
using StandIn;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public uint Value { get; }
        public NetworkInstanceId(uint value) { Value = value; }
        public bool Equals(NetworkInstanceId other) => Value == other.Value;
        public override bool Equals(object o) => o is NetworkInstanceId n && Equals(n);
        public override int GetHashCode() => (int)Value;
        public override string ToString() => Value.ToString();
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        private static uint _next;
        public NetworkInstanceId netId
        {
            get
            {
                // Ids are handed out here on first read, counting up from 1; in UNet the id is
                // assigned when the object is spawned.
                if (gameObject.netIdValue == 0) gameObject.netIdValue = ++_next;
                return new NetworkInstanceId(gameObject.netIdValue);
            }
        }
    }

    public class NetworkIdentity : NetworkBehaviour { }

    public static class NetworkServer
    {
        public static bool active { get; set; } = true;
        /// <summary>
        /// Does nothing here; in UNet, Spawn registers the object with the server and creates it on
        /// connected clients.
        /// </summary>
        public static void Spawn(GameObject go) { }
        public static void Destroy(GameObject go) => Object.Destroy(go);
    }

    public class NetworkWriter
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _w;
        public NetworkWriter() { _w = new BinaryWriter(_stream, Encoding.UTF8); }
        public void Write(byte v) => _w.Write(v);
        public void Write(ushort v) => _w.Write(v);
        public void Write(uint v) => _w.Write(v);
        public void Write(int v) => _w.Write(v);
        public void Write(float v) => _w.Write(v);
        public void Write(string v) => _w.Write(v);
        public byte[] ToArray() { _w.Flush(); return _stream.ToArray(); }
    }

    public class NetworkReader
    {
        private readonly BinaryReader _r;
        public NetworkReader(byte[] data) { _r = new BinaryReader(new MemoryStream(data), Encoding.UTF8); }
        public byte ReadByte() => _r.ReadByte();
        public ushort ReadUInt16() => _r.ReadUInt16();
        public uint ReadUInt32() => _r.ReadUInt32();
        public int ReadInt32() => _r.ReadInt32();
        public float ReadSingle() => _r.ReadSingle();
        public string ReadString() => _r.ReadString();
    }
}

namespace UnityEngine.AddressableAssets
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T _result;
        internal AsyncOperationHandle(T result) { _result = result; }
        public T WaitForCompletion() => _result;
    }

    public class AssetReference
    {
        public object RuntimeKey { get; set; }
        public bool RuntimeKeyIsValid() => RuntimeKey is string s && s.Length > 0;
    }

    public static class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
            => new AsyncOperationHandle<T>(Content.Load(key as string) as T);
    }
}
