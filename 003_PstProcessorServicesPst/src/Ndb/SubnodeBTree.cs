namespace PstProcessor.Services.Pst.Ndb
{
    using PstProcessor.Core.Models;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Descends the Subnode B-Tree tree structure rooted at a node's `bidSub` value,
    /// collecting all leaf entry records (child NID, child data BID, grandchild Subnode BID).
    /// </summary>
    internal static class SubnodeBTree
    {
        /// <summary>
        /// Blocks deeper than 16 levels are skipped silently, which bounds recursion on deep or
        /// looping trees.
        /// </summary>
        private const int MaxRecursionDepth = 16; // Safety guard against corrupted cyclical trees

        public static Dictionary<uint, SubnodeEntry> ReadAll(BlockReader blockReader, ulong rootBid, PstEncodingType encoding = PstEncodingType.Unicode)
        {
            var result = new Dictionary<uint, SubnodeEntry>();
            if (rootBid == 0)
            {
                return result;
            }

            // A BID is visited at most once, so a cycle or a shared child ends the walk at that
            // point.
            var visited = new HashSet<ulong>();
            WalkBlock(blockReader, rootBid, result, encoding, visited, 0);

            return result;
        }

        private static void WalkBlock(BlockReader blockReader, ulong bid, Dictionary<uint, SubnodeEntry> result, PstEncodingType encoding, HashSet<ulong> visited, int depth)
        {
            if (bid == 0 || depth > MaxRecursionDepth)
            {
                return;
            }

            // 1. Prevent cycles / duplicate visits
            if (!visited.Add(bid))
            {
                return;
            }

            // 2. Read raw block bytes
            byte[] buffer;
            // An unreadable block drops only its own subtree, and the walk continues with the
            // remaining siblings.
            try
            {
                buffer = blockReader.ReadBlockBytes(bid);
            }
            catch (Exception)
            {
                return;
            }

            // Four bytes are needed for the type, level and count header fields read next.
            if (buffer == null || buffer.Length < 4)
            {
                return;
            }

            // 3. Parse Subnode B-Tree block header
            // Offset 0:  block type (1 byte)
            // Offset 1:  cLevel (1 byte)  — 0 = leaf, > 0 = intermediate
            // Offset 2:  cEnt (2 bytes)
            byte cLevel = buffer[1];
            ushort cEnt = BitConverter.ToUInt16(buffer, 2);

            bool isUnicode = (encoding != PstEncodingType.Ansi);
            // A Unicode SLBLOCK/SIBLOCK has 4 bytes of padding after its header, so its first
            // entry is at offset 8; an ANSI one starts at 4.
            int firstRecordOffset = isUnicode ? 8 : 4;

            if (cLevel == 0)
            {
                // Leaf level: contains leaf records
                int recordSize = isUnicode ? 24 : 12;
                for (int i = 0; i < cEnt; i++)
                {
                    int recordOffset = firstRecordOffset + (i * recordSize);
                    // When cEnt claims more records than the buffer holds, the records that fit
                    // are kept and the rest are dropped.
                    if (recordOffset + recordSize > buffer.Length)
                    {
                        break;
                    }

                    var entry = new SubnodeEntry();
                    if (isUnicode)
                    {
                        // Unicode SLENTRY:
                        // NID (8 bytes with upper 32 bits MUST be 0)
                        // BID (data block super node or child block)
                        // BID (sub-node sub-sub-node BTree block)
                        entry.Nid = (uint)BitConverter.ToUInt64(buffer, recordOffset);
                        entry.BidData = BitConverter.ToUInt64(buffer, recordOffset + 8);
                        entry.BidSub = BitConverter.ToUInt64(buffer, recordOffset + 16);
                    }
                    else
                    {
                        // ANSI SLENTRY:
                        // NID (4 bytes)
                        // BID (4 bytes)
                        // BID (4 bytes)
                        entry.Nid = BitConverter.ToUInt32(buffer, recordOffset);
                        entry.BidData = BitConverter.ToUInt32(buffer, recordOffset + 4);
                        entry.BidSub = BitConverter.ToUInt32(buffer, recordOffset + 8);
                    }

                    // A duplicate NID overwrites the earlier entry, so the last one read wins.
                    result[entry.Nid] = entry;
                }
            }
            else
            {
                // Intermediate level: contains intermediate records pointing to child Subnode blocks
                int recordSize = isUnicode ? 16 : 8;
                for (int i = 0; i < cEnt; i++)
                {
                    int recordOffset = firstRecordOffset + (i * recordSize);
                    if (recordOffset + recordSize > buffer.Length)
                    {
                        break;
                    }

                    // Intermediate record:
                    // Unicode: NID (8 bytes), BID of child sub-node block (8 bytes)
                    // ANSI:    NID (4 bytes), BID of child sub-node block (4 bytes)
                    ulong childBid = isUnicode ? BitConverter.ToUInt64(buffer, recordOffset + 8) : BitConverter.ToUInt32(buffer, recordOffset + 4);

                    // Recursive step
                    WalkBlock(blockReader, childBid, result, encoding, visited, depth + 1);
                }
            }
        }
    }
}
