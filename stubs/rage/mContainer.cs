// Stand-in for the rage tools library's .awc container builder (mContainerBuilder) and reader
// (mContainer). Own code, written from the calls in src/BankBuilder.cs.
//
// Layout, every number a uint32 in the byte order asked for: the magic, the packing type, the
// encrypted flag, the object count; per object its name hash and chunk count; per chunk its type
// hash, file offset, size and alignment. The chunks' bytes follow the header, each at an offset
// that is a multiple of its alignment.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace rage
{
    internal class mChunk
    {
        public uint TypeHash;
        public uint Offset;
        public uint Size;
        public uint Alignment;
        public byte[] Data;

        public uint AlignedSize => RoundUp(Size, Alignment);

        /// <summary>An alignment of 0 or 1 means none.</summary>
        public static uint RoundUp(uint value, uint alignment)
        {
            return alignment > 1 ? (value + alignment - 1) / alignment * alignment : value;
        }
    }

    internal class mObject
    {
        public uint NameHash;
        public readonly List<mChunk> Chunks = new List<mChunk>();
    }

    //=========================================================================================================

    public class mContainerBuilder
    {
        private readonly int m_packingType;
        private readonly List<mObject> m_objects = new List<mObject>();
        private bool m_isEncrypted;

        public mContainerBuilder(int packingType)
        {
            m_packingType = packingType;
        }

        public void SetEncryptedData(bool isEncrypted)
        {
            m_isEncrypted = isEncrypted;
        }

        public static uint ComputeObjectNameHash(string name)
        {
            return ComputeHash(name);
        }

        public static uint ComputeDataTypeHash(string name)
        {
            return ComputeHash(name);
        }

        // FNV-1a over the upper-cased name, so a name matches whatever its case.
        private static uint ComputeHash(string name)
        {
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(name.ToUpperInvariant()))
            {
                hash = (hash ^ b) * 16777619;
            }
            return hash;
        }

        /// <summary>The new object's id, in the order added; -1 when the hash is already here.</summary>
        public int AddObject(uint nameHash)
        {
            if (m_objects.Exists(o => o.NameHash == nameHash))
            {
                return -1;
            }
            m_objects.Add(new mObject { NameHash = nameHash });
            return m_objects.Count - 1;
        }

        /// <summary>The chunk's id within its object; -1 for an unknown object or a repeated type.</summary>
        public int AddDataChunk(int objectId, uint typeHash, byte[] data, uint alignment)
        {
            if (objectId < 0 || objectId >= m_objects.Count || m_objects[objectId].Chunks.Exists(c => c.TypeHash == typeHash))
            {
                return -1;
            }
            List<mChunk> chunks = m_objects[objectId].Chunks;
            chunks.Add(new mChunk { TypeHash = typeHash, Size = (uint)data.Length, Alignment = alignment, Data = data });
            return chunks.Count - 1;
        }

        public bool Serialize(string path, bool isBigEndian)
        {
            // NORMAL keeps each object's chunks together; the other packings put every non-DATA
            // chunk right after the header and all DATA chunks after those.
            var chunks = m_objects.SelectMany(o => o.Chunks).ToList();
            var order = m_packingType == mContainer.NORMAL ? chunks :
                chunks.Where(c => c.TypeHash != mContainer.DataTypeHash).Concat(chunks.Where(c => c.TypeHash == mContainer.DataTypeHash));

            uint offset = (uint)(16 + m_objects.Sum(o => 8 + 16 * o.Chunks.Count));
            foreach (mChunk chunk in order)
            {
                chunk.Offset = mChunk.RoundUp(offset, chunk.Alignment);
                offset = chunk.Offset + chunk.AlignedSize;
            }

            byte[] file = new byte[offset];
            int position = 0;
            void Put(uint value)
            {
                if (isBigEndian)
                {
                    BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(position), value);
                }
                else
                {
                    BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(position), value);
                }
                position += 4;
            }

            Put(mContainer.MAGIC);
            Put((uint)m_packingType);
            Put(m_isEncrypted ? 1u : 0u);
            Put((uint)m_objects.Count);
            foreach (mObject obj in m_objects)
            {
                Put(obj.NameHash);
                Put((uint)obj.Chunks.Count);
                foreach (mChunk chunk in obj.Chunks)
                {
                    Put(chunk.TypeHash);
                    Put(chunk.Offset);
                    Put(chunk.Size);
                    Put(chunk.Alignment);
                }
            }
            foreach (mChunk chunk in chunks)
            {
                chunk.Data.CopyTo(file, chunk.Offset);
            }

            try
            {
                File.WriteAllBytes(path, file);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    //=========================================================================================================

    public class mContainer
    {
        public const int NORMAL = 0;
        public const int OPTIMISED = 1;
        public const int STREAMING = 2;

        // "AWC1" as a big-endian number; the reader tells the byte order by it.
        internal const uint MAGIC = 0x41574331;
        internal static readonly uint DataTypeHash = mContainerBuilder.ComputeDataTypeHash("DATA");

        private readonly List<mObject> m_objects = new List<mObject>();
        private readonly uint m_headerSize;
        private readonly uint m_size;

        public mContainer(string path)
        {
            byte[] file = File.ReadAllBytes(path);
            bool isBigEndian = BinaryPrimitives.ReadUInt32BigEndian(file) == MAGIC;
            if (!isBigEndian && BinaryPrimitives.ReadUInt32LittleEndian(file) != MAGIC)
            {
                throw new InvalidDataException(path + " is not a container");
            }

            int position = 4;
            uint Next()
            {
                var span = file.AsSpan(position);
                position += 4;
                return isBigEndian ? BinaryPrimitives.ReadUInt32BigEndian(span) : BinaryPrimitives.ReadUInt32LittleEndian(span);
            }

            Next(); // packing type
            Next(); // encrypted flag
            uint objectCount = Next();
            for (uint i = 0; i < objectCount; i++)
            {
                var obj = new mObject { NameHash = Next() };
                uint chunkCount = Next();
                for (uint j = 0; j < chunkCount; j++)
                {
                    obj.Chunks.Add(new mChunk { TypeHash = Next(), Offset = Next(), Size = Next(), Alignment = Next() });
                }
                m_objects.Add(obj);
            }
            m_headerSize = (uint)position;
            m_size = (uint)file.Length;
        }

        public uint GetSize()
        {
            return m_size;
        }

        public uint GetHeaderSize()
        {
            return m_headerSize;
        }

        /// <summary>The header plus the bytes of every non-DATA chunk.</summary>
        public uint ComputeMetadataSize()
        {
            return m_headerSize + (uint)m_objects.SelectMany(o => o.Chunks).Where(c => c.TypeHash != DataTypeHash).Sum(c => c.Size);
        }

        /// <summary>From the start of the object's first chunk to the end of its last, padding included.</summary>
        public uint ComputeContiguousObjectSize(uint nameHash)
        {
            List<mChunk> chunks = m_objects.Find(o => o.NameHash == nameHash)?.Chunks;
            if (chunks == null || chunks.Count == 0)
            {
                return 0;
            }
            return chunks.Max(c => c.Offset + c.AlignedSize) - chunks.Min(c => c.Offset);
        }

        public uint ComputeObjectDataSize(uint nameHash)
        {
            return m_objects.Find(o => o.NameHash == nameHash)?.Chunks.Find(c => c.TypeHash == DataTypeHash)?.Size ?? 0;
        }

        public int FindObjectId(string name)
        {
            uint nameHash = mContainerBuilder.ComputeObjectNameHash(name);
            return m_objects.FindIndex(o => o.NameHash == nameHash);
        }

        public int FindDataChunkId(int objectId, string typeName)
        {
            uint typeHash = mContainerBuilder.ComputeDataTypeHash(typeName);
            return m_objects[objectId].Chunks.FindIndex(c => c.TypeHash == typeHash);
        }

        /// <summary>The chunk's file offset, its size rounded up to its alignment, and its own size.</summary>
        public void GetChunkData(int objectId, int chunkId, ref uint offset, ref uint size, ref uint realSize)
        {
            mChunk chunk = m_objects[objectId].Chunks[chunkId];
            offset = chunk.Offset;
            size = chunk.AlignedSize;
            realSize = chunk.Size;
        }
    }
}
