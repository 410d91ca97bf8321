/*
 * Holds the in-memory index of a PST file: node entries by NID, block entries by BID, and a cache
 * of subnode trees. Load must run first; it reads the header and walks both B-trees through
 * BTreePage. When that fails or leaves either table empty, it falls back to a linear scan of raw
 * pages, and at the end it builds the BlockReader that every byte read goes through. The query
 * methods scan or look up the node table, while ReadNodeDataBytes, ReadBlockBytes and
 * GetSubnodeTree read from the stream through that reader. Nothing here takes a lock, and every
 * read moves the shared stream position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PstProcessor.Core.Models;

namespace PstProcessor.Services.Pst.Ndb
{
    internal class NodeDatabase
    {
        private readonly Stream _stream;
        /// <summary>
        /// Assigned only at the end of Load; reading node data, blocks or subnode trees before Load
        /// finds this null.
        /// </summary>
        private BlockReader _blockReader;
        private PstFileHeader _header;
        private PstEncodingType _encoding;

        /// <summary>
        /// Keyed by NID; when two entries share a NID, the one read later replaces the earlier one.
        /// </summary>
        private readonly Dictionary<uint, NbtEntry> _nodesByNid = new Dictionary<uint, NbtEntry>();
        /// <summary>
        /// Keyed by BID and handed by reference to the BlockReader, so the entries held here are
        /// the ones it looks up.
        /// </summary>
        private readonly Dictionary<ulong, BbtEntry> _blocksByBid = new Dictionary<ulong, BbtEntry>();
        /// <summary>
        /// Caches parsed subnode trees by their root BID for the lifetime of this object.
        /// </summary>
        private readonly Dictionary<ulong, Dictionary<uint, SubnodeEntry>> _subnodeTreeCache = new Dictionary<ulong, Dictionary<uint, SubnodeEntry>>();

        public NodeDatabase(Stream stream)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        public PstFileHeader Header => _header;
        public PstEncodingType Encoding => _encoding;
        public IReadOnlyCollection<NbtEntry> AllNodes => _nodesByNid.Values;
        public IReadOnlyCollection<BbtEntry> AllBlocks => _blocksByBid.Values;

        /// <summary>
        /// Calling Load again re-reads the header but only adds to or overwrites entries in the
        /// existing tables; nothing is cleared first.
        /// </summary>
        public void Load(PstEncodingType encoding)
        {
            _encoding = encoding;
            bool loadFailed = false;
            try
            {
                // If the header cannot be read, _header stays null and the catch below sends Load
                // down the scavenging path with default settings.
                _header = PstFileHeader.Read(_stream, encoding);

                foreach (NbtEntry nbt in BTreePage.ReadAllNbtLeaves(_stream, _header.NodeBTreeRoot, encoding, _header.PageSize))
                {
                    _nodesByNid[nbt.Nid] = nbt;
                }

                foreach (BbtEntry bbt in BTreePage.ReadAllBbtLeaves(_stream, _header.BlockBTreeRoot, encoding, _header.PageSize))
                {
                    _blocksByBid[bbt.Bref.Bid] = bbt;
                }
            }
            catch
            {
                // Swallow structural errors during load so we can fall back to raw page scavenging instead
                loadFailed = true;
            }

            // Fallback: if structural BBT/NBT mapping failed part way or left either index empty, scan the raw pages linearly.
            if (loadFailed || _nodesByNid.Count == 0 || _blocksByBid.Count == 0)
            {
                // Entries already read from the trees before a failure are kept; scavenged entries
                // are merged on top and win when keys collide.
                ScavengeRawPages(encoding);
            }

            // When no header could be read, crypt method 1 is used as the default.
            byte cryptMethod = _header?.CryptMethod ?? 1;
            _blockReader = new BlockReader(_stream, _blocksByBid, cryptMethod, encoding);
        }

        /// <summary>
        /// Scavenges raw .pst container pages across the entire file stream to recover BBT and NBT entries
        /// when the formal B-Tree root is corrupted or missing.
        /// </summary>
        private void ScavengeRawPages(PstEncodingType encoding)
        {
            // Without a header the page size falls back to 512 bytes, which matches the default of
            // the B-tree readers.
            int pageSize = _header?.PageSize ?? 512;
            bool isAnsi = encoding == PstEncodingType.Ansi;
            int trailerSize = isAnsi ? 12 : 16;
            int entryAreaEnd = isAnsi ? pageSize - trailerSize - 4 : pageSize - trailerSize - 8;

            byte[] buffer = new byte[pageSize];
            long fileSize = _stream.Length;

            // Pages are looked for only at whole multiples of pageSize from the start of the file,
            // and a trailing partial page is never read.
            for (long offset = 0; offset + pageSize <= fileSize; offset += pageSize)
            {
                _stream.Seek(offset, SeekOrigin.Begin);
                if (_stream.Read(buffer, 0, pageSize) < pageSize) break;

                int trailerOffset = pageSize - trailerSize;
                byte ptype = buffer[trailerOffset];
                byte ptypeRepeat = buffer[trailerOffset + 1];

                // A page is accepted only when the type byte and the byte after it are equal.
                if (ptype != ptypeRepeat) continue;

                byte cEntries = buffer[entryAreaEnd];
                byte cbEntSize = buffer[entryAreaEnd + 2];
                byte cLevel = buffer[entryAreaEnd + 3];

                // Only leaf pages with 1 to 64 entries are used; intermediate pages are ignored
                // because every leaf page is visited by this scan anyway.
                if (cLevel != 0 || cEntries == 0 || cEntries > 64) continue;

                if (ptype == PstConstants.PtypeNodeBTree)
                {
                    for (int i = 0; i < cEntries; i++)
                    {
                        int entryOffset = i * cbEntSize;
                        if (entryOffset + cbEntSize > entryAreaEnd) break;

                        // The entry size is taken from the page, and pages whose entries are
                        // smaller than the layout needs are skipped: 16 bytes for ANSI and 32 for
                        // Unicode.
                        if (isAnsi && cbEntSize >= 16)
                        {
                            var entry = new NbtEntry
                            {
                                Nid = BitConverter.ToUInt32(buffer, entryOffset),
                                BidData = BitConverter.ToUInt32(buffer, entryOffset + 4),
                                BidSub = BitConverter.ToUInt32(buffer, entryOffset + 8),
                                NidParent = BitConverter.ToUInt32(buffer, entryOffset + 12)
                            };
                            // Entries with a zero NID are not indexed.
                            if (entry.Nid != 0) _nodesByNid[entry.Nid] = entry;
                        }
                        else if (!isAnsi && cbEntSize >= 32)
                        {
                            var entry = new NbtEntry
                            {
                                Nid = (uint)BitConverter.ToUInt64(buffer, entryOffset),
                                BidData = BitConverter.ToUInt64(buffer, entryOffset + 8),
                                BidSub = BitConverter.ToUInt64(buffer, entryOffset + 16),
                                NidParent = BitConverter.ToUInt32(buffer, entryOffset + 24)
                            };
                            if (entry.Nid != 0) _nodesByNid[entry.Nid] = entry;
                        }
                    }
                }
                else if (ptype == PstConstants.PtypeBlockBTree)
                {
                    for (int i = 0; i < cEntries; i++)
                    {
                        int entryOffset = i * cbEntSize;
                        if (entryOffset + cbEntSize > entryAreaEnd) break;

                        if (isAnsi && cbEntSize >= 12)
                        {
                            var entry = new BbtEntry
                            {
                                Bref = new Bref { Bid = BitConverter.ToUInt32(buffer, entryOffset), Ib = BitConverter.ToUInt32(buffer, entryOffset + 4) },
                                DataSize = BitConverter.ToUInt16(buffer, entryOffset + 8)
                            };
                            // Entries with a zero BID are not indexed.
                            if (entry.Bref.Bid != 0) _blocksByBid[entry.Bref.Bid] = entry;
                        }
                        else if (!isAnsi && cbEntSize >= 24)
                        {
                            var entry = new BbtEntry
                            {
                                Bref = new Bref { Bid = BitConverter.ToUInt64(buffer, entryOffset), Ib = BitConverter.ToUInt64(buffer, entryOffset + 8) },
                                DataSize = BitConverter.ToUInt16(buffer, entryOffset + 16)
                            };
                            if (entry.Bref.Bid != 0) _blocksByBid[entry.Bref.Bid] = entry;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Both lookups see only what Load indexed and never touch the stream.
        /// </summary>
        public bool TryGetNode(uint nid, out NbtEntry node) => _nodesByNid.TryGetValue(nid, out node);

        public bool TryGetBlock(ulong bid, out BbtEntry block) => _blocksByBid.TryGetValue(bid, out block);

        /// <summary>
        /// Walks every NBT entry and yields the nodes whose parent is the given NID.
        /// </summary>
        public IEnumerable<NbtEntry> GetChildNodes(uint parentNid)
        {
            // Scans the whole node table on every call, so the cost grows with the number of
            // nodes; a node that names itself as parent is left out, so it is never listed as its
            // own child.
            foreach (var kvp in _nodesByNid)
            {
                if (kvp.Value.NidParent == parentNid && kvp.Value.Nid != parentNid)
                    yield return kvp.Value;
            }
        }

        /// <summary>
        /// Yields message nodes that have no folder to live in: the low five bits of the NID equal
        /// NidTypeNormalMessage, and the parent is zero, is missing from the table, or is neither a
        /// normal folder, a search folder nor PstRootFolderId. Example: a message whose parent NID
        /// has no entry in the table is yielded by the first branch.
        /// </summary>
        public IEnumerable<NbtEntry> GetOrphanMessageNodes()
        {
            foreach (var kvp in _nodesByNid)
            {
                var node = kvp.Value;
                if ((node.Nid & 0x1F) == PstConstants.NidTypeNormalMessage)
                {
                    if (node.NidParent == 0 || !_nodesByNid.TryGetValue(node.NidParent, out NbtEntry parent))
                    {
                        yield return node;
                    }
                    else if ((parent.Nid & 0x1F) != PstConstants.NidTypeNormalFolder &&
                             (parent.Nid & 0x1F) != PstConstants.NidTypeSearchFolder &&
                             parent.Nid != PstConstants.PstRootFolderId)
                    {
                        yield return node;
                    }
                }
            }
        }

        /// <summary>
        /// Compares the low five bits of each NID with nodeType and stops at the first match; an
        /// empty table gives false.
        /// </summary>
        public bool HasNodesOfType(uint nodeType)
        {
            foreach (var kvp in _nodesByNid)
            {
                if ((kvp.Value.Nid & 0x1F) == nodeType) return true;
            }
            return false;
        }

        /// <summary>
        /// Reads only the node's data block; its subnode tree, if it has one, is reached through
        /// GetSubnodeTree with the node's BidSub.
        /// </summary>
        public byte[] ReadNodeDataBytes(NbtEntry node)
        {
            return _blockReader.ReadBlockBytes(node.BidData);
        }

        public byte[] ReadBlockBytes(ulong bid)
        {
            return _blockReader.ReadBlockBytes(bid);
        }

        /// <summary>
        /// The same instance is returned for every call with a zero root BID.
        /// </summary>
        private static readonly Dictionary<uint, SubnodeEntry> EmptySubnodeTree = new Dictionary<uint, SubnodeEntry>();

        /// <summary>
        /// Lazily loads (and caches) the subnode BTree for a given NBT node. Most nodes have no subtree,
        /// in which case an empty dictionary is returned without touching the disk.
        /// </summary>
        public IReadOnlyDictionary<uint, SubnodeEntry> GetSubnodeTree(ulong subnodeTreeRootBid)
        {
            if (subnodeTreeRootBid == 0) return EmptySubnodeTree;

            // The first request for a BID reads the tree through SubnodeBTree.ReadAll, and later
            // requests return that same dictionary; a read that throws leaves nothing in the
            // cache.
            if (!_subnodeTreeCache.TryGetValue(subnodeTreeRootBid, out Dictionary<uint, SubnodeEntry> tree))
            {
                tree = SubnodeBTree.ReadAll(_blockReader, subnodeTreeRootBid, _encoding);
                _subnodeTreeCache[subnodeTreeRootBid] = tree;
            }
            return tree;
        }
    }
}
