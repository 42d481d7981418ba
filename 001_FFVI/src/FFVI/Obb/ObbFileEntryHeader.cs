/*
 * Reads one 16-byte archive entry record from a BinaryReader: offset, size, a skipped 32-bit
 * field, then a hash.
 */
using System;
using System.IO;

namespace FFVI.Obb
{
    class ObbFileEntryHeader
    {
        public UInt32 Offset;
        public UInt32 Size;
        public UInt32 Hash;

        public static ObbFileEntryHeader Deserialize(BinaryReader reader)
        {
            var offset = reader.ReadUInt32();
            var size = reader.ReadUInt32();
            reader.ReadUInt32();
            UInt32 hash = reader.ReadUInt32();

            return new ObbFileEntryHeader() { Size = size, Offset = offset, Hash = hash };
        }
    }
}
