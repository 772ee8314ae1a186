using System.IO;
using System.Text;

// Writes servers.dat: the uncompressed NBT the game reads for its multiplayer server list,
// holding a single entry.
namespace Keepsake.Launcher
{
    internal static class Nbt
    {
        private const byte TagEnd = 0;
        private const byte TagByte = 1;
        private const byte TagString = 8;
        private const byte TagList = 9;
        private const byte TagCompound = 10;

        /// <summary>
        /// Layout: a root compound holding the list "servers" of one compound, with string name,
        /// string ip and byte hidden = 0.
        /// </summary>
        public static byte[] ServerList(string name, string ip)
        {
            using (var ms = new MemoryStream())
            {
                var w = new BinaryWriter(ms);
                // root compound with an empty name
                w.Write(TagCompound); Str(w, "");
                // A list records its element type and then its count, here compound and 1.
                w.Write(TagList); Str(w, "servers"); w.Write(TagCompound); Int(w, 1);
                // the single server entry
                w.Write(TagString); Str(w, "name"); Str(w, name);
                w.Write(TagString); Str(w, "ip"); Str(w, ip);
                w.Write(TagByte); Str(w, "hidden"); w.Write((byte)0);
                // end of the server list and end of the root
                w.Write(TagEnd);
                // Closes the root. The end tag before it closes the server entry, since an NBT
                // list with a count has no end tag of its own.
                w.Write(TagEnd);
                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Big-endian, as NBT requires: 1 is written as 00 00 00 01.
        /// </summary>
        private static void Int(BinaryWriter w, int v)
        {
            w.Write((byte)(v >> 24)); w.Write((byte)(v >> 16));
            w.Write((byte)(v >> 8)); w.Write((byte)v);
        }

        private static void Str(BinaryWriter w, string s)
        {
            var b = Encoding.UTF8.GetBytes(s);
            // The length is the UTF-8 byte count in two big-endian bytes, not the character count:
            // "é" counts as 2.
            w.Write((byte)(b.Length >> 8)); w.Write((byte)b.Length);
            w.Write(b);
        }
    }
}
