/*
 * Builds PST test files in memory and saves each one in a single pass. AddFolder and AddMessage
 * turn a node's properties into a heap or table byte image and store it through AddDataBlock. They
 * record nodes and blocks with NIDs and BIDs taken from two counters that every helper shares.
 * Write then sorts both lists and lays out the BTree pages after a 1024-byte header area. It
 * places every block after those pages with its trailer, encrypts the data blocks, fills in the
 * header and its CRC, and saves the file. Props describes the typed values that each builder
 * consumes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PstProcessor.Services.Pst.Ndb;

namespace OutlookPstRecoveryTool.Tests
{
    /// <summary>
    /// Writes small PST files laid out per ../shared/ms-pst-facts.md section 4: a header, Node and
    /// Block BTree pages, then the blocks (data blocks encrypted by the crypt method, internal ones
    /// never), each node's data a Heap-on-Node holding a property context (a recipient table's, a
    /// table context).
    /// </summary>
    internal sealed class PstFileWriter
    {
        /// <summary>
        /// NID of the root folder. The constructor adds this folder as its own parent, and the
        /// other folders hang under it.
        /// </summary>
        public const uint RootFolderNid = 0x122;

        private readonly bool _unicode;
        private readonly byte _crypt;
        /// <summary>
        /// One entry per node: its NID, the BID of its data, the BID of its subnode block (0 when
        /// it has none) and its parent NID. Write sorts these by NID into the Node BTree.
        /// </summary>
        private readonly List<(uint Nid, ulong Data, ulong Sub, uint Parent)> _nodes = new List<(uint, ulong, ulong, uint)>();
        /// <summary>
        /// Holds every block, data and internal alike, unencrypted until Write.
        /// </summary>
        private readonly List<(ulong Bid, byte[] Bytes)> _blocks = new List<(ulong, byte[])>();
        /// <summary>
        /// Counter behind NewBid. Starting at 1 makes the first BID 4, which leaves 0 free to mean
        /// "no block".
        /// </summary>
        private ulong _nextBid = 1;
        /// <summary>
        /// Counter behind NewNid. The first index, 0x400, gives the first folder NID 0x8002, above
        /// the fixed NIDs used here (0x122, 0x692, 0x7FE2).
        /// </summary>
        private uint _nextIndex = 0x400;

        /// <summary>Points the header's Node BTree root at an offset past the end of the file.</summary>
        public bool BreakNodeBTreeRoot { get; set; }

        public PstFileWriter(bool unicode, byte cryptMethod = 0, string rootName = "Top of Personal Folders")
        {
            _unicode = unicode;
            _crypt = cryptMethod;
            // The root folder's name is its only property. The root is its own parent and has no
            // subnodes.
            _nodes.Add((RootFolderNid, AddDataBlock(BuildPropertyContext(new Props().Str(0x3001, rootName), null)), 0, RootFolderNid));
        }

        /// <summary>
        /// Largest payload of one data block: an 8192-byte span, which is 64-byte aligned, minus
        /// the 16-byte Unicode or 12-byte ANSI trailer.
        /// </summary>
        private int MaxDataBlock => _unicode ? 8176 : 8180;

        public uint AddFolder(uint parentNid, string name)
        {
            // Type 0x02 goes in the low five bits. For example, index 0x400 gives (0x400 << 5) | 2
            // = 0x8002.
            uint nid = NewNid(0x02);
            _nodes.Add((nid, AddDataBlock(BuildPropertyContext(new Props().Str(0x3001, name), null)), 0, parentNid));
            return nid;
        }

        /// <summary>Adds a message node; each attachment becomes an attachment subnode (NID type 0x05).</summary>
        public uint AddMessage(uint parentNid, Props props, params Props[] attachments) => AddMessage(parentNid, props, attachments, new Props[0]);

        /// <summary>The same, with a recipient table subnode (NID 0x692, type 0x12) of one row per recipient when there are any.</summary>
        public uint AddMessage(uint parentNid, Props props, Props[] attachments, Props[] recipients)
        {
            // The message's NID is taken first. Its property context is built next and may add
            // 0x1F subnodes to the same list that later receives the recipient table and the
            // attachments.
            uint nid = NewNid(0x04);
            var subnodes = new List<(uint Nid, ulong Data, ulong Sub)>();
            ulong data = AddDataBlock(BuildPropertyContext(props, subnodes));
            // With no recipients, the 0x692 subnode is left out rather than written empty.
            if (recipients.Length > 0)
                subnodes.Add((0x692, AddDataBlock(BuildTableContext(recipients)), 0));
            foreach (var attachment in attachments)
            {
                // Each attachment has its own subnode list, so a value marked InSubnode ends up in
                // a nested subnode block under that attachment, not under the message.
                var attachmentSubnodes = new List<(uint, ulong, ulong)>();
                ulong attachmentData = AddDataBlock(BuildPropertyContext(attachment, attachmentSubnodes));
                subnodes.Add((NewNid(0x05), attachmentData, AddSubnodeBlock(attachmentSubnodes)));
            }
            // An empty subnode list yields BID 0, which is recorded as having no subnode tree.
            _nodes.Add((nid, data, AddSubnodeBlock(subnodes), parentNid));
            return nid;
        }

        /// <summary>
        /// Every call uses up a counter index, so NIDs are unique across nodes and subnodes alike.
        /// </summary>
        private uint NewNid(uint type) => (_nextIndex++ << 5) | type;

        /// <summary>
        /// The counter is shifted left by two bits, and 0x2 is set for internal blocks (XBLOCKs and
        /// subnode blocks). Write relies on that bit to leave internal blocks unencrypted. For
        /// example, the third call gives 12, or 14 when internal.
        /// </summary>
        private ulong NewBid(bool isInternal) => (_nextBid++ << 2) | (isInternal ? 2u : 0u);

        /// <summary>Stores a value in one data block, or in data blocks listed by an XBLOCK when it is too large.</summary>
        private ulong AddDataBlock(byte[] bytes)
        {
            // A value that fits becomes one data block. For example, 12,000 bytes in Unicode
            // exceeds 8176 and becomes two children of 8176 and 3824 bytes.
            if (bytes.Length <= MaxDataBlock)
            {
                ulong bid = NewBid(false);
                _blocks.Add((bid, bytes));
                return bid;
            }
            var children = new List<ulong>();
            // Children go through this same method, each within the limit, so their BIDs are taken
            // before the XBLOCK's own.
            for (int offset = 0; offset < bytes.Length; offset += MaxDataBlock)
                children.Add(AddDataBlock(bytes.Skip(offset).Take(MaxDataBlock).ToArray()));
            var xblock = new BinaryWriterEx();
            // XBLOCK header: two bytes 0x01, the child count, then the total byte count. In the
            // 12,000-byte example that is count 2 and size 12000, followed by two BIDs.
            xblock.U8(0x01).U8(0x01).U16(children.Count).U32((uint)bytes.Length);
            foreach (var child in children) xblock.Bid(child, _unicode);
            ulong xbid = NewBid(true);
            _blocks.Add((xbid, xblock.ToArray()));
            return xbid;
        }

        private ulong AddSubnodeBlock(List<(uint Nid, ulong Data, ulong Sub)> entries)
        {
            // 0 tells the node or subnode entry that stores it that there is no subnode tree.
            if (entries.Count == 0) return 0;
            var sl = new BinaryWriterEx();
            // Subnode block header: 0x02, level 0 and the entry count, plus four padding bytes in
            // the Unicode layout only.
            sl.U8(0x02).U8(0x00).U16(entries.Count);
            if (_unicode) sl.U32(0);
            // Entries are sorted by NID, so they come out in NID order whatever order they were
            // added in.
            foreach (var e in entries.OrderBy(e => e.Nid))
                sl.Bid(e.Nid, _unicode).Bid(e.Data, _unicode).Bid(e.Sub, _unicode);
            ulong bid = NewBid(true);
            _blocks.Add((bid, sl.ToArray()));
            return bid;
        }

        /// <summary>
        /// A Heap-on-Node whose user root is a BTH header (item 1), then the sorted 8-byte records
        /// (item 2), then one heap item per variable-size value; values marked for a subnode get a
        /// NID of type 0x1F in <paramref name="subnodes"/> instead.
        /// </summary>
        private byte[] BuildPropertyContext(Props props, List<(uint Nid, ulong Data, ulong Sub)> subnodes)
        {
            // Slots 0 and 1 are reserved for the BTH header and the record array, which are only
            // known after the loop. Variable values are appended from slot 2 onward and get HID
            // Count << 5; the first one gets 3 << 5 = 0x60.
            var items = new List<byte[]> { null, null };
            var records = new BinaryWriterEx();
            // The BTH records are kept in key order, and the key here is the property ID.
            foreach (var p in props.Values.OrderBy(p => p.Id))
            {
                uint hnid;
                if (p.Inline != null)
                {
                    // Fixed 4-byte values (Int, Bool) sit directly in the record's four HNID bytes
                    // instead of in a heap item.
                    hnid = BitConverter.ToUInt32(p.Inline, 0);
                }
                else if (p.InSubnode)
                {
                    // A 0x1F NID differs from a HID in its low five bits, which a HID keeps at
                    // zero. The value's bytes get their own data block, or an XBLOCK if they are
                    // large.
                    hnid = NewNid(0x1F);
                    subnodes.Add((hnid, AddDataBlock(p.Bytes), 0));
                }
                else
                {
                    items.Add(p.Bytes);
                    hnid = (uint)items.Count << 5;
                }
                // Each record is 8 bytes: a 2-byte key (the property ID) and 6 bytes of data (the
                // type and the HNID), matching the sizes in the BTH header.
                records.U16(p.Id).U16(p.Type).U32(hnid);
            }
            // BTH header: 0xB5, key size 2, data size 6, zero index levels, and root HID 2 << 5,
            // which points at the record array in item 2.
            items[0] = new BinaryWriterEx().U8(0xB5).U8(2).U8(6).U8(0).U32(2 << 5).ToArray();
            items[1] = records.ToArray();
            return BuildHeap(items, 0xBC);
        }

        /// <summary>
        /// A table context: the TCINFO (item 1, the user root), the row matrix (item 2), then one heap
        /// item per variable-size cell. A column is the union of the rows' properties; 8-byte types
        /// are held in the row, and a row's cell existence bitmap marks, from the most significant
        /// bit of each byte, the columns that row has.
        /// </summary>
        public static byte[] BuildTableContext(IList<Props> rows)
        {
            // A column is the first occurrence of each property ID across all rows, in ID order.
            // If a later row gives the same ID a different type, that type is ignored.
            var columns = rows.SelectMany(r => r.Values).GroupBy(v => v.Id).Select(g => g.First()).OrderBy(v => v.Id).ToList();
            int Size(Props.Value v) => v.Type == 0x0040 || v.Type == 0x0005 ? 8 : 4;
            // A row holds its cells, then one bitmap bit per column rounded up to whole bytes. For
            // example, an Int column and a Str column give cellsEnd 8 and rowSize 8 + 1 = 9.
            int cellsEnd = columns.Sum(Size), rowSize = cellsEnd + (columns.Count + 7) / 8;
            var items = new List<byte[]> { null, null };
            var matrix = new BinaryWriterEx();
            foreach (var row in rows)
            {
                var mask = new byte[rowSize - cellsEnd];
                for (int c = 0; c < columns.Count; c++)
                {
                    var cell = row.Values.FirstOrDefault(v => v.Id == columns[c].Id);
                    // A missing cell still takes its full width, zero-filled, so every row keeps
                    // the same column offsets. Only its bitmap bit stays clear.
                    if (cell == null)
                    {
                        matrix.Raw(new byte[Size(columns[c])]);
                        continue;
                    }
                    // Column 0 sets 0x80, column 1 sets 0x40, and column 8 sets 0x80 in the second
                    // byte. A row with both columns of the example gets mask 0xC0; a row with only
                    // column 0 gets 0x80.
                    mask[c / 8] |= (byte)(0x80 >> (c % 8));
                    // Inline 4-byte values and the 8-byte Time or Double bytes go straight into
                    // the row. Strings and binaries become heap items referenced by HID.
                    if (cell.Inline != null || Size(cell) == 8) matrix.Raw(cell.Inline ?? cell.Bytes);
                    else
                    {
                        items.Add(cell.Bytes);
                        matrix.U32((uint)items.Count << 5);
                    }
                }
                matrix.Raw(mask);
            }
            // TCINFO layout: 0x7C and the column count. Next come three row offsets, all equal to
            // cellsEnd because there are no 2-byte or 1-byte columns, then the row size. Last are
            // 0 as the row index HID, the row matrix HID 2 << 5, and a final 0.
            var info = new BinaryWriterEx().U8(0x7C).U8((byte)columns.Count)
                .U16(cellsEnd).U16(cellsEnd).U16(cellsEnd).U16(rowSize).U32(0).U32(2 << 5).U32(0);
            int offset = 0;
            for (int c = 0; c < columns.Count; c++)
            {
                // Each column descriptor holds the tag (ID << 16 | type), cell offset, cell width
                // and bitmap bit c. An Int with ID 0x0C15 in column 0 gets tag 0x0C150003 and
                // offset 0, and offsets accumulate in the order the cells were written.
                info.U32((uint)columns[c].Id << 16 | columns[c].Type).U16(offset).U8((byte)Size(columns[c])).U8((byte)c);
                offset += Size(columns[c]);
            }
            items[0] = info.ToArray();
            items[1] = matrix.ToArray();
            return BuildHeap(items, 0x7C);
        }

        /// <summary>A Heap-on-Node of the given items, item 1 its user root; the HID of item i is i &lt;&lt; 5.</summary>
        public static byte[] BuildHeap(IList<byte[]> items, byte clientSig)
        {
            var heap = new BinaryWriterEx();
            // The page map offset is the 12-byte header plus every item. For example, items of 1
            // and 2 bytes give 15.
            int ibHnpm = 12 + items.Sum(i => i.Length);
            // Header fields: the page map offset, 0xEC, the client signature, user root HID 1 << 5
            // (the first item), then four zero bytes.
            heap.U16(ibHnpm).U8(0xEC).U8(clientSig).U32(1 << 5).U32(0);
            // The list holds each item's start offset and, last, the end of the final item, so
            // item i spans offsets[i-1] to offsets[i]. The 1- and 2-byte example gives 12, 13, 15.
            var offsets = new List<int> { 12 };
            foreach (var item in items)
            {
                heap.Raw(item);
                offsets.Add(offsets[offsets.Count - 1] + item.Length);
            }
            // Page map: the item count, 0 freed items, then Count + 1 offsets.
            heap.U16(items.Count).U16(0);
            foreach (var offset in offsets) heap.U16(offset);
            return heap.ToArray();
        }

        public void Write(string path)
        {
            int headerSize = _unicode ? 564 : 512;
            // Entry sizes follow the BID width. A Unicode node entry is three 8-byte fields, a
            // 4-byte parent and 4 padding bytes; ANSI uses 4-byte fields and no padding.
            int nbtEntry = _unicode ? 32 : 16, bbtEntry = _unicode ? 24 : 12, innerEntry = _unicode ? 24 : 12;
            // The bytes of each 512-byte page available for entries, before the page metadata and
            // trailer.
            int entryArea = _unicode ? 488 : 496;
            var nodes = _nodes.OrderBy(n => n.Nid).ToList();
            var blocks = _blocks.OrderBy(b => b.Bid).ToList();
            // Ceiling division. In Unicode, 488 / 32 = 15 nodes fit in each leaf, so 16 nodes need
            // 2 leaves.
            int nbtLeaves = (nodes.Count + entryArea / nbtEntry - 1) / (entryArea / nbtEntry);
            int bbtLeaves = (blocks.Count + entryArea / bbtEntry - 1) / (entryArea / bbtEntry);
            // A tree with more than one leaf gets one extra root page. The layout never has more
            // than one level above the leaves.
            int pageCount = nbtLeaves + bbtLeaves + (nbtLeaves > 1 ? 1 : 0) + (bbtLeaves > 1 ? 1 : 0);

            // Blocks follow the pages, each at a 64-byte boundary with its trailer at the end.
            int trailerSize = _unicode ? 16 : 12;
            // Rounds the payload plus trailer up to a multiple of 64. For example, 100 bytes in
            // Unicode takes 100 + 16 = 116, which rounds to 128.
            int Span(int length) => (length + trailerSize + 63) / 64 * 64;
            // Pages fill the space from offset 1024 up to the first block. Block offsets are fixed
            // before any page is written, so the Block BTree entries can record them.
            long offset = 1024 + pageCount * 512L;
            var blockOffsets = new Dictionary<ulong, long>();
            foreach (var block in blocks)
            {
                blockOffsets[block.Bid] = offset;
                offset += Span(block.Bytes.Length);
            }
            // The array is sized to the end of the last block. The header and pages then fill the
            // zeroed area below the blocks.
            var file = new byte[offset];
            foreach (var block in blocks)
            {
                // Encrypting a clone keeps _blocks in plain form, so calling Write again does not
                // encrypt twice.
                var bytes = (byte[])block.Bytes.Clone();
                // Only data blocks (BID bit 0x2 clear) are encrypted, using their BID as the key.
                if ((block.Bid & 0x02) == 0) Encrypt(bytes, block.Bid);
                long at = blockOffsets[block.Bid];
                Array.Copy(bytes, 0, file, at, bytes.Length);
                // The trailer occupies the last trailerSize bytes of the span. Only the byte count
                // and the BID are written; the other trailer bytes stay zero.
                int trailer = (int)at + Span(bytes.Length) - trailerSize;
                BitConverter.GetBytes((ushort)bytes.Length).CopyTo(file, trailer);
                if (_unicode) BitConverter.GetBytes(block.Bid).CopyTo(file, trailer + 8);
                else BitConverter.GetBytes((uint)block.Bid).CopyTo(file, trailer + 4);
            }

            int nextPage = 1024;
            // Page BIDs start at 0x10000 and step by 4. They stay apart from block BIDs while
            // fewer than 0x4000 blocks have been handed out.
            ulong pageBid = 0x10000;
            (ulong Bid, long Ib) WriteTree<T>(List<T> entries, int entrySize, byte ptype, Func<T, ulong> key, Action<BinaryWriterEx, T> writeEntry)
            {
                int perPage = entryArea / entrySize;
                var leaves = new List<(ulong Key, ulong Bid, long Ib)>();
                for (int i = 0; i < entries.Count; i += perPage)
                {
                    var page = new BinaryWriterEx();
                    var slice = entries.Skip(i).Take(perPage).ToList();
                    foreach (var e in slice) writeEntry(page, e);
                    // Each leaf's first key becomes its key in the root page. Entries arrive
                    // sorted, so the root's keys ascend.
                    leaves.Add((key(slice[0]), pageBid, nextPage));
                    WritePage(file, nextPage, page.ToArray(), slice.Count, perPage, entrySize, 0, ptype, pageBid);
                    nextPage += 512;
                    pageBid += 4;
                }
                // When there is a single leaf, that leaf is the root, at level 0.
                if (leaves.Count == 1) return (leaves[0].Bid, leaves[0].Ib);
                var root = new BinaryWriterEx();
                // Each root entry holds the key, the page BID and the page offset, each at BID
                // width.
                foreach (var leaf in leaves) root.Bid(leaf.Key, _unicode).Bid(leaf.Bid, _unicode).Bid((ulong)leaf.Ib, _unicode);
                WritePage(file, nextPage, root.ToArray(), leaves.Count, entryArea / innerEntry, innerEntry, 1, ptype, pageBid);
                var result = (pageBid, (long)nextPage);
                nextPage += 512;
                pageBid += 4;
                return result;
            }

            // The Node tree is written first, so its pages come before the Block tree's. The
            // parent NID stays 4 bytes in both layouts.
            var nbtRoot = WriteTree(nodes, nbtEntry, 0x81, n => n.Nid, (w, n) =>
            {
                w.Bid(n.Nid, _unicode).Bid(n.Data, _unicode).Bid(n.Sub, _unicode).U32(n.Parent);
                if (_unicode) w.U32(0);
            });
            // Each block entry holds the BID, the file offset, the payload size without the
            // trailer, and a reference count of 1.
            var bbtRoot = WriteTree(blocks, bbtEntry, 0x80, b => b.Bid, (w, b) =>
            {
                w.Bid(b.Bid, _unicode).Bid((ulong)blockOffsets[b.Bid], _unicode).U16(b.Bytes.Length).U16(1);
                if (_unicode) w.U32(0);
            });
            // Only the offset changes; the root BID still names the real page.
            if (BreakNodeBTreeRoot) nbtRoot.Ib = file.Length + 4096;

            // Header fields at fixed offsets. The values written are constants, except the version
            // word, which selects the layout (23 for Unicode, 14 for ANSI).
            Encoding.ASCII.GetBytes("!BDN").CopyTo(file, 0);
            BitConverter.GetBytes((ushort)0x4D53).CopyTo(file, 8);
            BitConverter.GetBytes((ushort)(_unicode ? 23 : 14)).CopyTo(file, 10);
            BitConverter.GetBytes((ushort)19).CopyTo(file, 12);
            file[14] = 1;
            file[15] = 1;
            if (_unicode)
            {
                // Writes the file size, then the BID and offset of each tree root. The byte after
                // 0x80 holds the crypt method applied to the data blocks.
                BitConverter.GetBytes((ulong)file.Length).CopyTo(file, 184);
                BitConverter.GetBytes(nbtRoot.Bid).CopyTo(file, 216);
                BitConverter.GetBytes((ulong)nbtRoot.Ib).CopyTo(file, 224);
                BitConverter.GetBytes(bbtRoot.Bid).CopyTo(file, 232);
                BitConverter.GetBytes((ulong)bbtRoot.Ib).CopyTo(file, 240);
                file[512] = 0x80;
                file[513] = _crypt;
            }
            else
            {
                BitConverter.GetBytes((uint)file.Length).CopyTo(file, 168);
                BitConverter.GetBytes((uint)nbtRoot.Bid).CopyTo(file, 184);
                BitConverter.GetBytes((uint)nbtRoot.Ib).CopyTo(file, 188);
                BitConverter.GetBytes((uint)bbtRoot.Bid).CopyTo(file, 192);
                BitConverter.GetBytes((uint)bbtRoot.Ib).CopyTo(file, 196);
                file[460] = 0x80;
                file[461] = _crypt;
            }
            // The CRC covers the 471 bytes from offset 8 to 478. That includes the ANSI root
            // fields and the bytes at 460/461, but not the Unicode bytes at 512/513.
            BitConverter.GetBytes(Crc(file, 8, 471)).CopyTo(file, 4);
            File.WriteAllBytes(path, file);
        }

        private void WritePage(byte[] file, int at, byte[] entries, int count, int max, int entrySize, byte level, byte ptype, ulong bid)
        {
            Array.Copy(entries, 0, file, at, entries.Length);
            // Page metadata after the entry area: entry count, maximum entries, entry size, and
            // level (0 for a leaf, 1 for the root above the leaves).
            int meta = at + (_unicode ? 488 : 496);
            file[meta] = (byte)count;
            file[meta + 1] = (byte)max;
            file[meta + 2] = (byte)entrySize;
            file[meta + 3] = level;
            // Page trailer: the page type byte, written twice, then the page BID at +8 in Unicode
            // or +4 in ANSI.
            int trailer = at + (_unicode ? 496 : 500);
            file[trailer] = ptype;
            file[trailer + 1] = ptype;
            if (_unicode) BitConverter.GetBytes(bid).CopyTo(file, trailer + 8);
            else BitConverter.GetBytes((uint)bid).CopyTo(file, trailer + 4);
        }

        /// <summary>
        /// Encodes a data block: permute is mpbbR[b]; cyclic applies the decode rule of section 1,
        /// which is its own inverse.
        /// </summary>
        private void Encrypt(byte[] data, ulong bid)
        {
            byte[] r = PstConstants.CryptCyclicHigh1Table, s = PstConstants.CryptCyclicHigh2Table, inv = PstConstants.CryptPermuteTable;
            uint key = (uint)bid;
            // The per-byte key starts as the low 32 bits of the BID folded to 16 bits; BID 4 gives
            // 4 ^ 0 = 4. The key grows by one for each byte.
            uint w = (key ^ (key >> 16)) & 0xFFFF;
            for (int i = 0; i < data.Length; i++)
            {
                // Method 1 is a single table lookup per byte and ignores the key.
                if (_crypt == 1)
                {
                    data[i] = r[data[i]];
                    continue;
                }
                // Methods other than 1 and 2 leave the block unchanged.
                if (_crypt != 2) return;
                byte b = data[i];
                // Method 2: add the key's low byte and look up, add its high byte and look up,
                // subtract the high byte and look up in the third table, then subtract the low
                // byte.
                b += (byte)w; b = r[b];
                b += (byte)(w >> 8); b = s[b];
                b -= (byte)(w >> 8); b = inv[b];
                b -= (byte)w;
                data[i] = b;
                w++;
            }
        }

        /// <summary>CRC-32 of section 2, bit by bit: reflected 0xEDB88320, seed 0, no final inversion.</summary>
        public static uint Crc(byte[] bytes, int offset, int length)
        {
            // Seed 0 with no final inversion, so the result differs from a standard CRC-32 routine
            // that uses the same polynomial.
            uint crc = 0;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= bytes[i];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return crc;
        }

        private sealed class BinaryWriterEx
        {
            private readonly MemoryStream _stream = new MemoryStream();
            public BinaryWriterEx U8(byte v) { _stream.WriteByte(v); return this; }
            /// <summary>
            /// Values go through BitConverter, so they come out in the machine's byte order.
            /// </summary>
            public BinaryWriterEx U16(int v) => Raw(BitConverter.GetBytes((ushort)v));
            public BinaryWriterEx U32(uint v) => Raw(BitConverter.GetBytes(v));
            /// <summary>
            /// BIDs and NIDs take 8 bytes in Unicode and are truncated to 4 bytes in ANSI.
            /// </summary>
            public BinaryWriterEx Bid(ulong v, bool unicode) => unicode ? Raw(BitConverter.GetBytes(v)) : U32((uint)v);
            public BinaryWriterEx Raw(byte[] bytes) { _stream.Write(bytes, 0, bytes.Length); return this; }
            public byte[] ToArray() => _stream.ToArray();
        }
    }

    /// <summary>The properties of one property context, with their MS-PST types.</summary>
    internal sealed class Props
    {
        /// <summary>
        /// The Props builders set exactly one of Inline or Bytes: Inline for 4-byte values, Bytes
        /// for strings, binaries and 8-byte values.
        /// </summary>
        internal sealed class Value
        {
            public ushort Id, Type;
            public byte[] Inline, Bytes;
            /// <summary>
            /// BuildPropertyContext honours this only for values without Inline; BuildTableContext
            /// ignores it.
            /// </summary>
            public bool InSubnode;
        }

        public List<Value> Values { get; } = new List<Value>();

        /// <summary>
        /// Strings are stored as UTF-16LE with no terminator, with type 0x001F.
        /// </summary>
        public Props Str(ushort id, string s, bool inSubnode = false) => Add(id, 0x001F, null, Encoding.Unicode.GetBytes(s), inSubnode);
        public Props Int(ushort id, int v) => Add(id, 0x0003, BitConverter.GetBytes(v), null);
        /// <summary>
        /// Stored as a 4-byte 1 or 0.
        /// </summary>
        public Props Bool(ushort id, bool v) => Add(id, 0x000B, BitConverter.GetBytes(v ? 1 : 0), null);
        /// <summary>
        /// FILETIME ticks; BuildTableContext gives this type an 8-byte cell.
        /// </summary>
        public Props Time(ushort id, DateTime utc) => Add(id, 0x0040, null, BitConverter.GetBytes(utc.ToFileTimeUtc()));
        public Props Double(ushort id, double v) => Add(id, 0x0005, null, BitConverter.GetBytes(v));
        public Props Bin(ushort id, byte[] bytes, bool inSubnode = false) => Add(id, 0x0102, null, bytes, inSubnode);

        private Props Add(ushort id, ushort type, byte[] inline, byte[] bytes, bool inSubnode = false)
        {
            Values.Add(new Value { Id = id, Type = type, Inline = inline, Bytes = bytes, InSubnode = inSubnode });
            return this;
        }
    }
}
