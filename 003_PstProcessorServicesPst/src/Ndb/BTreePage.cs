/*
 * Walks the node and block B-trees of a PST file page by page from a root reference and flattens
 * their leaf entries into lists. The two public readers pick entry and trailer sizes from the
 * encoding and give WalkPage a callback that decodes one leaf entry. WalkPage reads each page,
 * checks its type byte, reads the entry count, size and level, and then either feeds entries to
 * the callback or follows child references. One visited set per walk, keyed by file offset, and a
 * depth limit stop loops; a page that is out of range, short or of the wrong type is skipped
 * silently rather than failing the walk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PstProcessor.Core.Models;

namespace PstProcessor.Services.Pst.Ndb
{
    /// <summary>
    /// Pairs a block ID with the file offset it points at; both are read as 32-bit values in ANSI
    /// files and 64-bit values in Unicode ones, and widened into these fields.
    /// </summary>
    internal struct Bref
    {
        public ulong Bid;
        public ulong Ib;

        /// <summary>
        /// A reference with both fields zero counts as absent; WalkPage also skips any reference
        /// whose offset alone is zero.
        /// </summary>
        public bool IsEmpty => Bid == 0 && Ib == 0;

        public override string ToString() => $"BID=0x{Bid:X} @0x{Ib:X}";
    }

    internal static class BTreePage
    {
        /// <summary>
        /// The Node BTree (ptype 0x81) stores 32-byte NBTENTRYs in its leaf pages
        /// (cLevel 0) and bref children in its intermediate pages.
        /// </summary>
        public static List<NbtEntry> ReadAllNbtLeaves(Stream stream, Bref root, PstEncodingType encoding, int pageSize = 512)
        {
            var results = new List<NbtEntry>();
            var visited = new HashSet<ulong>();
            bool isAnsi = encoding == PstEncodingType.Ansi;
            // The ANSI leaf layout is four 32-bit fields, 16 bytes; the Unicode one is three
            // 64-bit fields plus a 32-bit parent NID, 28 bytes read within a 32-byte slot.
            int entrySize = isAnsi ? 16 : 32;
            int trailerSize = isAnsi ? 12 : 16;

            WalkPage(stream, root, expectedPtype: PstConstants.PtypeNodeBTree,
                     onLeafEntry: (buffer, offset) =>
                     {
                         if (isAnsi)
                         {
                             results.Add(new NbtEntry
                             {
                                 Nid       = BitConverter.ToUInt32(buffer, offset),
                                 BidData   = BitConverter.ToUInt32(buffer, offset + 4),
                                 BidSub    = BitConverter.ToUInt32(buffer, offset + 8),
                                 NidParent = BitConverter.ToUInt32(buffer, offset + 12),
                             });
                         }
                         else
                         {
                             results.Add(new NbtEntry
                             {
                                 Nid       = (uint)BitConverter.ToUInt64(buffer, offset),
                                 BidData   = BitConverter.ToUInt64(buffer, offset + 8),
                                 BidSub    = BitConverter.ToUInt64(buffer, offset + 16),
                                 NidParent = BitConverter.ToUInt32(buffer, offset + 24),
                             });
                         }
                     },
                     expectedEntrySize: entrySize,
                     isAnsi: isAnsi,
                     pageSize: pageSize,
                     trailerSize: trailerSize,
                     visited: visited,
                     depth: 0);

            return results;
        }

        /// <summary>
        /// The Block BTree (ptype 0x80) stores 24-byte BBTENTRYs in its leaf pages.
        /// </summary>
        public static List<BbtEntry> ReadAllBbtLeaves(Stream stream, Bref root, PstEncodingType encoding, int pageSize = 512)
        {
            var results = new List<BbtEntry>();
            var visited = new HashSet<ulong>();
            bool isAnsi = encoding == PstEncodingType.Ansi;
            // Each leaf is read as a BID, a file offset and a 16-bit data size, that is 4+4+2
            // bytes for ANSI and 8+8+2 for Unicode; the remaining bytes of the 12- or 24-byte slot
            // are not read.
            int entrySize = isAnsi ? 12 : 24;
            int trailerSize = isAnsi ? 12 : 16;

            WalkPage(stream, root, expectedPtype: PstConstants.PtypeBlockBTree,
                     onLeafEntry: (buffer, offset) =>
                     {
                         if (isAnsi)
                         {
                             results.Add(new BbtEntry { Bref = new Bref { Bid = BitConverter.ToUInt32(buffer, offset), Ib = BitConverter.ToUInt32(buffer, offset + 4) }, DataSize = BitConverter.ToUInt16(buffer, offset + 8) });
                         }
                         else
                         {
                             results.Add(new BbtEntry { Bref = new Bref { Bid = BitConverter.ToUInt64(buffer, offset), Ib = BitConverter.ToUInt64(buffer, offset + 8) }, DataSize = BitConverter.ToUInt16(buffer, offset + 16) });
                         }
                     },
                     expectedEntrySize: entrySize,
                     isAnsi: isAnsi,
                     pageSize: pageSize,
                     trailerSize: trailerSize,
                     visited: visited,
                     depth: 0);

            return results;
        }

        /// <summary>
        /// Bounds recursion so that a corrupt tree with a very long chain of intermediate pages
        /// cannot exhaust the stack.
        /// </summary>
        private const int MaxRecursionDepth = 32;

        /// <summary>
        /// Reads one page at pageRef.Ib and either reports its entries or recurses into its
        /// children, depth first in entry order, so leaves come out in tree order. The visited set
        /// is shared by the whole walk, so a page offset is never read twice, whether it is reached
        /// through a cycle or through two parents pointing at the same page.
        /// </summary>
        private static void WalkPage(
            Stream stream,
            Bref pageRef,
            byte expectedPtype,
            Action<byte[], int> onLeafEntry,
            int expectedEntrySize,
            bool isAnsi,
            int pageSize,
            int trailerSize,
            HashSet<ulong> visited,
            int depth)
        {
            if (pageRef.IsEmpty || pageRef.Ib == 0) return;
            if (depth > MaxRecursionDepth) return;
            // The offset is recorded before the page is read, so an offset that fails the checks
            // below is still treated as visited.
            if (!visited.Add(pageRef.Ib)) return; // cycle guard

            var buffer = new byte[pageSize];
            // A page that would run past the end of the stream is ignored instead of being read
            // short.
            if (pageRef.Ib + (ulong)pageSize > (ulong)stream.Length) return;

            stream.Seek((long)pageRef.Ib, SeekOrigin.Begin);
            if (stream.Read(buffer, 0, buffer.Length) < pageSize) return;

            // Example for a 512-byte Unicode page: the trailer starts at 496, so the type byte is
            // buffer[496]; for ANSI the trailer starts at 500.
            int trailerOffset = pageSize - trailerSize;
            byte ptype = buffer[trailerOffset];
            // A page of the wrong type ends this branch silently; neither its entries nor its
            // children are read.
            if (ptype != expectedPtype)
            {
                return;
            }

            // Entry-area header: offset0=rgEntries count, 1=cEntMax, 2=cbEntSize, 3=cLevel
            int entryAreaEnd = isAnsi ? pageSize - trailerSize - 4 : pageSize - trailerSize - 8;
            // For 512-byte Unicode pages entryAreaEnd is 512 - 16 - 8 = 488, so the count sits at
            // 488, the entry size at 490 and the level at 491; ANSI gives 512 - 12 - 4 = 496. The
            // entry size is taken from the page itself, not from expectedEntrySize.
            byte cEntries = buffer[entryAreaEnd];
            byte cbEntSize = buffer[entryAreaEnd + 2];
            byte cLevel = buffer[entryAreaEnd + 3];

            for (int i = 0; i < cEntries; i++)
            {
                int entryOffset = i * cbEntSize;
                // Entries are packed from offset 0, and the first entry that would spill into the
                // header stops the loop; with 32-byte entries and entryAreaEnd 488 at most 15 fit,
                // because a 16th would end at 512.
                if (entryOffset + cbEntSize > entryAreaEnd) break;

                // Level 0 marks a leaf; any other level is read as an intermediate page whose
                // entries each point to a child page one level down.
                if (cLevel == 0)
                {
                    onLeafEntry(buffer, entryOffset);
                }
                else
                {
                    // Intermediate node: child is a BREF (BID + IB)
                    Bref child;
                    // The child reference is read after skipping the first 4 bytes of an ANSI
                    // entry or the first 8 bytes of a Unicode entry.
                    if (isAnsi)
                    {
                        child = new Bref
                        {
                            Bid = BitConverter.ToUInt32(buffer, entryOffset + 4),
                            Ib = BitConverter.ToUInt32(buffer, entryOffset + 8)
                        };
                    }
                    else
                    {
                        child = new Bref
                        {
                            Bid = BitConverter.ToUInt64(buffer, entryOffset + 8),
                            Ib = BitConverter.ToUInt64(buffer, entryOffset + 16)
                        };
                    }
                    WalkPage(stream, child, expectedPtype, onLeafEntry, expectedEntrySize, isAnsi, pageSize, trailerSize, visited, depth + 1);
                }
            }
        }
    }
}
