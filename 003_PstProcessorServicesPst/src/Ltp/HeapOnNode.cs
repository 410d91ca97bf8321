namespace PstProcessor.Services.Pst.Ltp
{
    using PstProcessor.Services.Pst.Ndb;
    using System;
    using System.IO;

    /// <summary>
    /// Parses a standard subnode block's internal Heap-on-Node container structure.
    ///
    /// The HN block starts with a header holding the page map offset (2 bytes),
    /// the signature byte 0xEC and the user root HID (at offset 4).
    ///
    /// The decoded HID reference format (32 bits):
    ///   bits 0-4:   type (0 = heap-internal)
    ///   bits 5-15:  heap index (local to its 8K block, 1-indexed)
    ///   bits 16-31: block index of the 8K heap block (0 = HNHDR block, >0 = overflow blocks)
    /// </summary>
    internal class HeapOnNode
    {
        private const byte ExpectedSignature = 0xEC;
        /// <summary>
        /// Overflow heap blocks are assumed to be laid out at 8176-byte strides in the buffer, so
        /// block n starts at n * 8176.
        /// </summary>
        private const int StandardBlockSize = 8176;

        private readonly byte[] _block;
        private readonly ushort[] _allocationOffsets;

        /// <summary>
        /// The raw HID value pointing to the block containing the user root allocation.
        /// </summary>
        public uint UserRootHid { get; }

        /// <summary>
        /// Creates and validates a HeapOnNode wrapper from raw block bytes.
        /// </summary>
        public HeapOnNode(byte[] blockBytes)
        {
            _block = blockBytes ?? throw new ArgumentNullException(nameof(blockBytes));

            if (_block.Length < 8)
            {
                throw new InvalidDataException("Heap-on-Node block is too small to contain a valid header.");
            }

            // 1. Parse standard HNHDR header
            ushort ibHnpm = BitConverter.ToUInt16(blockBytes, 0);
            byte bSig = blockBytes[2];

            if (bSig != ExpectedSignature)
            {
                throw new InvalidDataException($"Expected Heap-on-Node signature 0x{ExpectedSignature:X2} but found 0x{bSig:X2}. " +
                    "The node may not contain a valid Property or Table Context.");
            }

            // The user root HID is read before the page map is checked, so a bad map still throws
            // before any object is returned.
            UserRootHid = BitConverter.ToUInt32(blockBytes, 4);

            // 2. Parse Page Map / Allocation Offset Table
            if (ibHnpm + 4 > blockBytes.Length)
            {
                throw new InvalidDataException("Heap-on-Node page map offset is outside block bounds.");
            }

            // Number of allocations is at the start of the page map
            ushort cAlloc = BitConverter.ToUInt16(blockBytes, ibHnpm);

            // The allocation array has cAlloc + 1 elements (the last represents end of allocations region)
            _allocationOffsets = new ushort[cAlloc + 1];
            for (int i = 0; i < _allocationOffsets.Length; i++)
            {
                int offset = ibHnpm + 4 + (i * 2);
                // Entries that fall past the block end stay zero, which makes their items fail the
                // length or bounds check later.
                if (offset + 2 <= blockBytes.Length)
                {
                    _allocationOffsets[i] = BitConverter.ToUInt16(blockBytes, offset);
                }
            }
        }

        /// <summary>
        /// Retrieves raw item bytes by HID. Supports local heap indexes and overflow cross-block block references.
        /// </summary>
        public byte[] GetItem(uint hid)
        {
            uint type = hid & 0x1Fu;
            uint index = (hid >> 5) & 0x7FFu;
            // For example, HID 0x00010040 has type 0, index 2 and block 1.
            uint blockIdx = hid >> 16;

            if (type != 0)
            {
                throw new NotSupportedException($"HID 0x{hid:X} has non-zero type bits ({type}), meaning it is a subnode reference (NID), " +
                    "not a heap-internal ID. Resolve this using the node's subnode tree instead.");
            }

            // Heap-internal index cannot be zero (Microsoft spec starts at index 1)
            if (index == 0)
            {
                // Return empty byte array if index is 0 (conventionally representing an empty or null value in heap)
                return Array.Empty<byte>();
            }

            if (blockIdx == 0)
            {
                // Case A: Item is local to the current block (block 0, containing the HNHDR header)
                if (index >= _allocationOffsets.Length)
                {
                    throw new InvalidDataException($"Heap index {index} is out of range for block 0.");
                }

                // The heap index is 1-based, so index 1 reads offsets 0 and 1.
                int startOffset = _allocationOffsets[index - 1];
                int endOffset = _allocationOffsets[index];
                int length = endOffset - startOffset;

                // Block 0 throws on corruption, whereas overflow blocks below return an empty
                // array.
                if (length < 0 || endOffset > _block.Length)
                {
                    throw new InvalidDataException("Corrupted heap allocation map: offsets out of range.");
                }

                var item = new byte[length];
                Array.Copy(_block, startOffset, item, 0, length);
                return item;
            }
            else
            {
                // Case B: Item resides in an overflow block page.
                // The buffer is expected to hold the concatenated heap blocks, each StandardBlockSize long.

                int globalBlockBase = (int)blockIdx * StandardBlockSize;
                // If the buffer is too short for that block, the caller did not load the overflow
                // segments into it, so the item is not found; no other block stands in for it.
                if (globalBlockBase + 4 > _block.Length)
                {
                    return Array.Empty<byte>();
                }

                ushort localIbHnpm = BitConverter.ToUInt16(_block, globalBlockBase);
                int localPageMapOffset = globalBlockBase + localIbHnpm;

                if (localPageMapOffset + 4 > _block.Length)
                {
                    return Array.Empty<byte>();
                }

                ushort localCAlloc = BitConverter.ToUInt16(_block, localPageMapOffset);
                // The index is 1-based, so an index equal to localCAlloc is still valid because it
                // reads the end offset.
                if (index > localCAlloc)
                {
                    return Array.Empty<byte>();
                }

                int allocTableOffset = localPageMapOffset + 4;
                int startOffsetPtr = allocTableOffset + (((int)index - 1) * 2);
                int endOffsetPtr = allocTableOffset + ((int)index * 2);

                if (endOffsetPtr + 2 > _block.Length)
                {
                    return Array.Empty<byte>();
                }

                ushort startOffset = BitConverter.ToUInt16(_block, startOffsetPtr);
                ushort endOffset = BitConverter.ToUInt16(_block, endOffsetPtr);
                int length = endOffset - startOffset;

                // Unlike block 0, a zero-length item here is treated as not found.
                if (length <= 0 || globalBlockBase + startOffset + length > _block.Length)
                {
                    return Array.Empty<byte>();
                }

                var item = new byte[length];
                Array.Copy(_block, globalBlockBase + startOffset, item, 0, length);
                return item;
            }
        }
    }
}
