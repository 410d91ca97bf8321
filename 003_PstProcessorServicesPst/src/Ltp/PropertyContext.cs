using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PstProcessor.Services.Pst.Ltp
{
    /// <summary>
    /// Represents the parsed Property Context structures residing in a Heap-on-Node.
    ///
    /// <para>
    /// A Property Context stores a dictionary of arbitrary property primitives keyed by a 16-bit
    /// identifier. In a PST, message attributes (e.g. Subject, Sender, Date) are stored exactly
    /// like this within the message node's heap. The structure that holds the properties is a
    /// BTree-on-Heap (BTH signature 0xB5).
    /// </para>
    /// </summary>
    internal class PropertyContext
    {
        private readonly HeapOnNode _heap;
        private const byte BTreeOnHeapSignature = 0xB5;

        // PidTagMessageCodepage: the codepage used for String8 properties
        private const ushort PidTagMessageCodepage = 0x3FFD;

        // The parsed property dictionary: mapping PropId -> (propertyType, inlineData or buffer locator)
        private readonly Dictionary<ushort, (ushort propType, byte[] valueBytes)> _properties = new();

        // Callback to resolve HNIDs mapping to subnode data
        private readonly Func<uint, byte[]> _subnodeValueResolver;

        // Encoding used for ANSI (String8) properties
        private Encoding _ansiEncoding = Encoding.Default;

        /// <summary>
        /// Initializes and parses a Property Context given an initialized Heap-on-Node.
        /// </summary>
        /// <param name="heap">The heap payload of the node containing the PC BTH</param>
        /// <param name="subnodeValueResolver">Optional callback to navigate subnode blocks when values go out-of-line</param>
        /// <param name="codepage">Optional codepage used to decode ANSI string properties</param>
        public PropertyContext(HeapOnNode heap, Func<uint, byte[]> subnodeValueResolver = null, int? codepage = null)
        {
            _heap = heap ?? throw new ArgumentNullException(nameof(heap));
            _subnodeValueResolver = subnodeValueResolver;

            // A codepage of zero or below is treated as absent, so the system default encoding
            // stays in effect.
            if (codepage.HasValue && codepage.Value > 0)
            {
                try
                {
                    _ansiEncoding = Encoding.GetEncoding(codepage.Value);
                }
                catch
                {
                    // An unknown or unsupported codepage number falls back to the system default
                    // instead of failing construction.
                    _ansiEncoding = Encoding.Default;
                }
            }

            // Parse the BTH tree starting from the user root HID inside the heap
            ParseBth();
        }

        /// <summary>
        /// Reads and traverses the Property Context BTree tree.
        /// The header is an 8-byte BTH node block: [Signature (1 byte)], [cbKey (1 byte: 2)], [cbEnt (1 byte: 6)], and [bIdxLevels (1 byte)], [hidRoot (4 bytes)].
        /// </summary>
        private void ParseBth()
        {
            // The user root item must hold the 8-byte BTH header; anything shorter is rejected
            // before any field is read.
            byte[] bthReference = _heap.GetItem(_heap.UserRootHid);
            if (bthReference == null || bthReference.Length < 8)
            {
                throw new InvalidDataException("BTH header is missing or truncated.");
            }

            byte signature = bthReference[0];
            byte cbKey = bthReference[1];
            byte cbEnt = bthReference[2];
            byte levels = bthReference[3];
            // The root HID sits at byte 4, after the four single-byte header fields; a root of
            // zero means an empty tree and yields no properties.
            uint hidRoot = BitConverter.ToUInt32(bthReference, 4);

            if (signature != BTreeOnHeapSignature)
            {
                throw new InvalidDataException($"Expected BTH signature 0x{BTreeOnHeapSignature:X2} but found 0x{signature:X2} - " +
                    $"this node's heap root may not actually be a Property Context.");
            }

            // In Property Contexts, cbKey = 2 (2 bytes containing the PropId)
            // cbEnt = 6 (2-byte property type + 4-byte packed value/HNID)
            if (cbKey != 2 || cbEnt != 6)
            {
                // Leaf parsing assumes a 2-byte PropId followed by a 2-byte type and a 4-byte
                // value, so any other layout is refused rather than misread.
                throw new NotSupportedException($"Unexpected PC BTH record layout (cbKey={cbKey}, cbEnt={cbEnt} - expected 2/6).");
            }

            // Depth-first traversal starting from the root
            ReadBthNode(hidRoot, levels, cbKey, cbEnt);

            // Use the message codepage for ANSI strings when present
            if (_properties.TryGetValue(PidTagMessageCodepage, out var codepageEntry))
            {
                // This runs after the traversal because the codepage is itself one of the parsed
                // properties; it is read as the inline 4-byte value.
                int codepage = BitConverter.ToInt32(codepageEntry.valueBytes, 0);
                if (codepage > 0)
                {
                    try
                    {
                        // Overrides any codepage passed to the constructor; if the stored codepage
                        // is unusable the earlier encoding is kept.
                        _ansiEncoding = Encoding.GetEncoding(codepage);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private void ReadBthNode(uint hid, byte level, byte cbKey, byte cbEnt)
        {
            // A zero HID marks an absent child or empty root and ends this branch quietly.
            if (hid == 0) return;

            byte[] nodeBuffer = _heap.GetItem(hid);
            if (nodeBuffer == null || nodeBuffer.Length == 0) return;

            if (level == 0)
            {
                // Leaf node: contains the actual (Key, Type, Value) records
                int recordSize = cbKey + cbEnt;
                // Integer division drops a trailing partial record, so with 8-byte records a
                // 20-byte leaf yields 2 properties and ignores 4 bytes.
                int recordCount = nodeBuffer.Length / recordSize;

                for (int i = 0; i < recordCount; i++)
                {
                    int offset = i * recordSize;
                    if (offset + recordSize > nodeBuffer.Length) break;

                    ushort propId = BitConverter.ToUInt16(nodeBuffer, offset);
                    ushort propType = BitConverter.ToUInt16(nodeBuffer, offset + 2);

                    // The 4-byte value field inside PC leaf records (inline value or HNID)
                    byte[] valueBytes = new byte[4];
                    // The 4 value bytes are copied for every type; whether they are an inline
                    // value or an HNID is decided later by the reader.
                    Array.Copy(nodeBuffer, offset + 4, valueBytes, 0, 4);

                    // A PropId seen twice keeps the last record read, without raising an error.
                    _properties[propId] = (propType, valueBytes);
                }
            }
            else
            {
                // Intermediate node: records contain keys and pointers to child blocks
                int recordSize = cbKey + 4;
                // Intermediate records are the key plus a 4-byte child HID, so with cbKey 2 each
                // record is 6 bytes.
                int recordCount = nodeBuffer.Length / recordSize;

                for (int i = 0; i < recordCount; i++)
                {
                    int offset = i * recordSize;
                    if (offset + recordSize > nodeBuffer.Length) break;

                    // Pointer is the last 4 bytes in intermediate records
                    uint childHid = BitConverter.ToUInt32(nodeBuffer, offset + cbKey);
                    // Each step down lowers the level by one until leaves at level 0 are reached;
                    // the key in the record is not used for lookup here.
                    ReadBthNode(childHid, (byte)(level - 1), cbKey, cbEnt);
                }
            }
        }

        /// <summary>
        /// Returns true if the specified property key exists in this property context.
        /// </summary>
        public bool HasProperty(ushort propId) => _properties.ContainsKey(propId);

        /// <summary>
        /// Returns the property type of the specified key, or null if not found.
        /// </summary>
        public ushort? GetPropertyType(ushort propId) =>
            _properties.TryGetValue(propId, out var val) ? val.propType : null;

        /// <summary>
        /// Passing true returns the raw 4 inline bytes; false treats them as an HNID and fetches
        /// the referenced data.
        /// </summary>
        private byte[] ResolveBytes(ushort propId, bool isFixedSizeInline)
        {
            if (!_properties.TryGetValue(propId, out var entry)) return null;

            if (isFixedSizeInline)
            {
                return entry.valueBytes;
            }

            // Variable-sized properties encode an HNID inside the 4-byte value field
            uint hnid = BitConverter.ToUInt32(entry.valueBytes, 0);
            // An HNID of zero means no stored data, which is reported as an empty array rather
            // than null.
            if (hnid == 0)
            {
                return new byte[0];
            }

            // If it is an HID (ends with 0 in low 5 bits), pull it from the current Heap-on-Node
            if ((hnid & 0x1F) == 0)
            {
                // Heap lookup failures are turned into an empty array so a single damaged value
                // does not abort reading the message.
                try
                {
                    return _heap.GetItem(hnid);
                }
                catch
                {
                    return new byte[0];
                }
            }
            else
            {
                // If it is a subnode HNID, route to the subnode resolver
                if (_subnodeValueResolver == null) return new byte[0];
                try
                {
                    // Values whose low 5 bits are nonzero live in subnodes; without a resolver
                    // they read as empty.
                    return _subnodeValueResolver(hnid);
                }
                catch
                {
                    return new byte[0];
                }
            }
        }

        /// <summary>
        /// Retrieves a Unicode string (Type 0x001F) property.
        /// </summary>
        public string GetUnicodeString(ushort propId)
        {
            byte[] data = ResolveBytes(propId, false);
            // Both a missing property and an empty value return null, so callers cannot tell them
            // apart.
            if (data == null || data.Length == 0) return null;

            // Unicode properties are encoded as UTF-16LE
            return Encoding.Unicode.GetString(data).TrimEnd('\0');
        }

        /// <summary>
        /// Retrieves an ANSI string (Type 0x001E) property, respecting the PST 'String8' encoding.
        /// </summary>
        public string GetAnsiString(ushort propId)
        {
            byte[] data = ResolveBytes(propId, false);
            if (data == null || data.Length == 0) return null;

            // PST strings stored as ANSI use the message codepage, or the system default if none is known.
            return _ansiEncoding.GetString(data).TrimEnd('\0');
        }

        /// <summary>
        /// Retrieves a string value regardless of whether it uses Unicode (0x1F) or ANSI (0x1E) encoding.
        /// </summary>
        public string GetString(ushort propId)
        {
            if (!_properties.TryGetValue(propId, out var entry)) return null;

            // PST String types: PT_STRING8 (0x001E) or PT_UNICODE (0x001F)
            if (entry.propType == PropertyTags.PT_UNICODE)
            {
                return GetUnicodeString(propId);
            }
            else
            {
                // Every type other than 0x001F, not only 0x001E, is decoded with the ANSI
                // encoding.
                return GetAnsiString(propId);
            }
        }

        /// <summary>
        /// Retrieves a Windows FileTime (PT_SYSTIME 0x0040) property and converts it to a UTC DateTime.
        /// </summary>
        public DateTime? GetSystemTime(ushort propId)
        {
            byte[] data = ResolveBytes(propId, false);
            // A FILETIME needs 8 bytes, so it cannot fit the 4-byte inline field and is always
            // resolved out of line.
            if (data == null || data.Length < 8) return null;

            long fileTime = BitConverter.ToInt64(data, 0);
            try
            {
                return DateTime.FromFileTimeUtc(fileTime);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Stored times outside the range DateTime can represent come back as null instead
                // of throwing.
                return null;
            }
        }

        /// <summary>
        /// Retrieves a 32-bit integer (PT_LONG 0x0003) property.
        /// </summary>
        public int? GetInt32(ushort propId)
        {
            if (!_properties.TryGetValue(propId, out var entry)) return null;
            // Read straight from the inline 4 bytes whatever the stored type is.
            return BitConverter.ToInt32(entry.valueBytes, 0);
        }

        /// <summary>
        /// Retrieves a 16-bit integer (PT_SHORT 0x0002) property.
        /// </summary>
        public short? GetInt16(ushort propId)
        {
            if (!_properties.TryGetValue(propId, out var entry)) return null;
            return BitConverter.ToInt16(entry.valueBytes, 0);
        }

        /// <summary>
        /// Retrieves a Boolean (PT_BOOLEAN 0x000B) property.
        /// </summary>
        public bool? GetBoolean(ushort propId)
        {
            if (!_properties.TryGetValue(propId, out var entry)) return null;
            // Only the first inline byte is tested; any nonzero value counts as true.
            return entry.valueBytes[0] != 0;
        }

        /// <summary>
        /// Retrieves a Double (PT_DOUBLE 0x0005) property.
        /// </summary>
        public double? GetDouble(ushort propId)
        {
            if (!_properties.TryGetValue(propId, out var entry)) return null;

            // Check if it's inline integer or out-of-line data
            if (entry.propType == PropertyTags.PT_LONG) // inline
            {
                // A value stored as a 32-bit integer is widened to double directly from the inline
                // bytes.
                return BitConverter.ToInt32(entry.valueBytes, 0);
            }

            // Otherwise resolve variable length item (usually out-of-line 8-byte values)
            byte[] data = ResolveBytes(propId, false);
            // Any other type is resolved out of line and needs at least 8 bytes to form a double.
            if (data == null || data.Length < 8) return null;
            
            return BitConverter.ToDouble(data, 0);
        }

        /// <summary>
        /// Retrieves raw binary (PT_BINARY 0x0102) bytes.
        /// </summary>
        public byte[] GetBinary(ushort propId)
        {
            return ResolveBytes(propId, false);
        }

        /// <summary>
        /// Resolves the 16-bit PropId of a named property DISPID.
        ///
        /// <para>
        /// Named properties can be assigned different PropId values in each PST, so the loaded
        /// <see cref="NamedPropertyLookup"/> table is queried first. If that yields no present property,
        /// the raw DISPID and then the fallback PropId are tried.
        /// </para>
        /// </summary>
        /// <param name="lookup">The name map registry containing parsed DISPID-to-PropId mapping entries.</param>
        /// <param name="dispid">The 32-bit semantic named property DISPID.</param>
        /// <param name="fallbackPropId">The direct fallback PropId if name resolution fails.</param>
        /// <returns>The concrete, dynamic message PropId key, or 0 if none found.</returns>
        public ushort ResolvePropId(NamedPropertyLookup lookup, uint dispid, ushort fallbackPropId = 0)
        {
            // 1. Query dynamic Name Map table
            if (lookup != null && lookup.TryGetPropIdForDispid(dispid, out ushort dynamicPropId))
            {
                // A mapped PropId is used only if this context actually holds it; otherwise the
                // next candidate is tried.
                if (HasProperty(dynamicPropId))
                {
                    return dynamicPropId;
                }
            }

            // 2. Query direct raw DISPID mapping
            if (dispid <= 0xFFFF && HasProperty((ushort)dispid))
            {
                return (ushort)dispid;
            }

            // 3. Fallback to hardcoded ID
            if (fallbackPropId != 0 && HasProperty(fallbackPropId))
            {
                return fallbackPropId;
            }

            // Zero stands for not found, which the typed overloads below turn into null.
            return 0;
        }

        /// <summary>
        /// Retrieves a resolving string value using dynamic Name Map lookup, DISPID key, or fallback PropId.
        /// </summary>
        public string GetString(NamedPropertyLookup lookup, uint dispid, ushort fallbackPropId = 0)
        {
            ushort id = ResolvePropId(lookup, dispid, fallbackPropId);
            if (id == 0) return null;
            return GetString(id);
        }

        /// <summary>
        /// Retrieves a resolving SysTime (datetime) value using dynamic Name Map lookup, DISPID key, or fallback PropId.
        /// </summary>
        public DateTime? GetSystemTime(NamedPropertyLookup lookup, uint dispid, ushort fallbackPropId = 0)
        {
            ushort id = ResolvePropId(lookup, dispid, fallbackPropId);
            if (id == 0) return null;
            return GetSystemTime(id);
        }

        /// <summary>
        /// Retrieves a resolving 32-bit integer value using dynamic Name Map lookup, DISPID key, or fallback PropId.
        /// </summary>
        public int? GetInt32(NamedPropertyLookup lookup, uint dispid, ushort fallbackPropId = 0)
        {
            ushort id = ResolvePropId(lookup, dispid, fallbackPropId);
            if (id == 0) return null;
            return GetInt32(id);
        }

        /// <summary>
        /// Retrieves a resolving boolean value using dynamic Name Map lookup, DISPID key, or fallback PropId.
        /// </summary>
        public bool? GetBoolean(NamedPropertyLookup lookup, uint dispid, ushort fallbackPropId = 0)
        {
            ushort id = ResolvePropId(lookup, dispid, fallbackPropId);
            if (id == 0) return null;
            return GetBoolean(id);
        }

        /// <summary>
        /// Retrieves a resolving double value using dynamic Name Map lookup, DISPID key, or fallback PropId.
        /// </summary>
        public double? GetDouble(NamedPropertyLookup lookup, uint dispid, ushort fallbackPropId = 0)
        {
            ushort id = ResolvePropId(lookup, dispid, fallbackPropId);
            if (id == 0) return null;
            return GetDouble(id);
        }

        /// <summary>
        /// Retrieves the HTML content body of a message, decoding string or binary storage.
        /// </summary>
        public string GetHtmlBody(ushort propId)
        {
            if (!_properties.TryGetValue(propId, out var entry)) return null;

            if (entry.propType == PropertyTags.PT_UNICODE || entry.propType == PropertyTags.PT_STRING8)
            {
                // HTML stored as a string property
                return GetString(propId);
            }
            else
            {
                // Binary HTML bytes - decode as UTF-8 or fall back to the ANSI encoding
                byte[] data = ResolveBytes(propId, false);
                if (data == null || data.Length == 0) return null;

                try
                {
                    // This decoding does not throw on invalid bytes, so the ANSI branch is only
                    // reached if the UTF-8 decoder itself fails.
                    return Encoding.UTF8.GetString(data);
                }
                catch
                {
                    return _ansiEncoding.GetString(data);
                }
            }
        }
    }
}
