// Stand-in for the Unity engine's UNet layer (UnityEngine.Networking): one process, the local player hosts. Not the real product.
using System;
using System.IO;
namespace UnityEngine.Networking
{
    public static class NetworkServer { public static bool active => true; }

    public class NetworkIdentity : MonoBehaviour
    {
        public bool localPlayerAuthority;
    }

    // Values are written little-endian in order and read back in the same order.
    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream(); readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(stream); }
        public void Write(int value) => w.Write(value);
        public void Write(float value) => w.Write(value);
        public void Write(bool value) => w.Write(value);
        public byte[] ToArray() { w.Flush(); return stream.ToArray(); }
    }

    public class NetworkReader
    {
        readonly BinaryReader r;
        public NetworkReader(NetworkWriter writer) { r = new BinaryReader(new MemoryStream(writer.ToArray())); }
        public int ReadInt32() => r.ReadInt32();
        public float ReadSingle() => r.ReadSingle();
        public bool ReadBoolean() => r.ReadBoolean();
    }
}
