namespace PstProcessor.Services.Pst.Ltp
{
    using PstProcessor.Core.Models;
    using PstProcessor.Services.Pst.Ndb;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Maps PST named property DISPIDs (string or integer) to dynamic extended PropIDs
    /// by reading the Named Property Map object (NID 0x61).
    ///
    /// The map's property context holds an entry stream (property 0x0003, 8 bytes per entry)
    /// and a string stream (property 0x0004, length-prefixed Unicode names).
    ///
    /// Entries map to dynamic PropIDs starting at 0x8000, in entry order.
    /// </summary>
    internal class NamedPropertyLookup
    {
        private readonly Dictionary<uint, ushort> _dispidToPropId = new Dictionary<uint, ushort>();
        /// <summary>
        /// String names are matched case-insensitively, so names differing only in case map to one
        /// ID, with the later entry winning.
        /// </summary>
        private readonly Dictionary<string, ushort> _nameToPropId = new Dictionary<string, ushort>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Empty fallback singleton.
        /// </summary>
        public static readonly NamedPropertyLookup Empty = new NamedPropertyLookup();

        /// <summary>
        /// Attempts to retrieve the PropID mapped to the specified Unicode string name.
        /// </summary>
        public bool TryGetPropIdForName(string name, out ushort propId)
        {
            if (string.IsNullOrEmpty(name))
            {
                propId = 0;
                return false;
            }

            return _nameToPropId.TryGetValue(name, out propId);
        }

        /// <summary>
        /// Attempts to retrieve the PropID mapped to the specified DISPID.
        /// </summary>
        public bool TryGetPropIdForDispid(uint dispid, out ushort propId)
        {
            return _dispidToPropId.TryGetValue(dispid, out propId);
        }

        /// <summary>
        /// Parses and constructs the NamedPropertyLookup from the Named Properties block (NID 0x61).
        /// </summary>
        public static NamedPropertyLookup Create(NodeDatabase ndb)
        {
            if (ndb == null)
            {
                return Empty;
            }

            try
            {
                // 1. Locate NPMAP node (NID 0x61)
                if (!ndb.TryGetNode(0x61u, out var mapNode))
                {
                    return Empty; // No named properties in this PST file
                }

                if (mapNode.BidData == 0)
                {
                    return Empty;
                }

                // 2. Read and Deobfuscate block data
                byte[] blockData = ndb.ReadBlockBytes(mapNode.BidData);
                if (blockData == null || blockData.Length == 0)
                {
                    return Empty;
                }

                // 3. Initialize Heap and PropertyContext
                var hn = new HeapOnNode(blockData);
                Func<uint, byte[]> subNodeResolver = null;

                if (mapNode.BidSub != 0)
                {
                    subNodeResolver = (nid) =>
                    {
                        // The subnode tree is re-read on every resolver call and is not cached.
                        if (!ndb.GetSubnodeTree(mapNode.BidSub).TryGetValue(nid, out var nbtEntry))
                        {
                            return null;
                        }
                        return ndb.ReadBlockBytes(nbtEntry.BidData);
                    };
                }

                var propContext = new PropertyContext(hn, subNodeResolver, null);

                // 4. Extract the entry stream (0x0003) and the string stream (0x0004)
                byte[] indexArray = propContext.GetBinary(PropertyTags.PidTagNameidStreamEntry);
                byte[] stringArray = propContext.GetBinary(PropertyTags.PidTagNameidStreamString);

                // Fewer than 8 bytes cannot hold a single entry.
                if (indexArray == null || indexArray.Length < 8)
                {
                    return Empty;
                }

                var lookup = new NamedPropertyLookup();

                // Trailing bytes that do not fill a whole 8-byte entry are ignored.
                int entryCount = indexArray.Length / 8;
                for (int i = 0; i < entryCount; i++)
                {
                    // Return dynamic property ID based on position in the publishing index map
                    ushort dynamicPropId = (ushort)(0x8000 + i);

                    int offset = i * 8;
                    uint value = BitConverter.ToUInt32(indexArray, offset);
                    ushort wFlags = BitConverter.ToUInt16(indexArray, offset + 4);

                    // dwPropertyKind is in bit 0 of wFlags
                    bool isStringName = (wFlags & 0x0001) != 0;

                    if (isStringName)
                    {
                        // value is an offset into the string array
                        int strOffset = (int)value;
                        // The string offset must leave room for the 4-byte length prefix, or the
                        // entry is skipped.
                        if (stringArray != null && strOffset >= 0 && strOffset + 4 <= stringArray.Length)
                        {
                            int cbStr = BitConverter.ToInt32(stringArray, strOffset);
                            if (cbStr > 0 && strOffset + 4 + cbStr <= stringArray.Length)
                            {
                                // cbStr is a byte count of UTF-16 text, and trailing NULs are
                                // trimmed before use.
                                string name = Encoding.Unicode.GetString(stringArray, strOffset + 4, cbStr).TrimEnd('\0');
                                if (!string.IsNullOrEmpty(name))
                                {
                                    lookup._nameToPropId[name] = dynamicPropId;
                                }
                            }
                        }
                    }
                    else
                    {
                        // value is the DISPID
                        lookup._dispidToPropId[value] = dynamicPropId;
                    }
                }

                return lookup;
            }
            catch
            {
                // Safe failure: return empty resolver on any parser error/corruption
                return Empty;
            }
        }
    }
}
