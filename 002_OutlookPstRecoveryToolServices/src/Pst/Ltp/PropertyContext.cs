using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PstProcessor.Services.Pst.Ltp;

namespace OutlookPstRecoveryTool.Services.Pst.Ltp
{
    /// <summary>
    /// Parses an MS-PST Property Context (MS-PST 2.3.3.3 / 2.3.3.4): a B-Tree on Heap (BTH) keyed on
    /// a 2-byte property ID with a fixed 6-byte "entry" of (PropType, then either the inline value or
    /// an HID that points back into this node's own heap).
    /// </summary>
    internal class PropertyContext
    {
        // bType of a BTH header (MS-PST 2.3.2.1). A heap whose root is not a BTH is rejected up front
        // instead of being misread as a Property Context.
        private const byte BTreeOnHeapSignature = 0xB5;

        private readonly HeapOnNode _heap;
        /// <summary>
        /// Each value is kept as its 4 inline bytes (cbEnt 6 minus the 2-byte type); variable-size
        /// types hold an HNID there rather than the payload.
        /// </summary>
        private readonly Dictionary<ushort, (ushort Type, byte[] ValueBytes)> _properties = new Dictionary<ushort, (ushort, byte[])>();
        /// <summary>
        /// Used for PtypString8 values; a PidTagMessageCodepage stored in this PC overrides
        /// whatever the constructor chose.
        /// </summary>
        private Encoding _ansiEncoding = Encoding.Default;

        // Optional resolver for HNIDs that refer to a subnode rather than this node's own heap (for
        // example a large binary value stored as its own subnode). When null, such values are
        // reported as empty.
        private readonly Func<uint, byte[]> _subnodeValueResolver;

        public PropertyContext(HeapOnNode heap, Func<uint, byte[]> subnodeValueResolver = null, int? codepage = null)
        {
            _heap = heap ?? throw new ArgumentNullException(nameof(heap));
            _subnodeValueResolver = subnodeValueResolver;
            // A codepage of zero or less, or one the platform cannot supply, leaves the system
            // default in place instead of failing construction.
            if (codepage.HasValue && codepage.Value > 0) {
                try {
                    _ansiEncoding = Encoding.GetEncoding(codepage.Value);
                } catch {
                    _ansiEncoding = Encoding.Default;
                }
            }
            // Parsing runs eagerly, so a heap whose root is not a 2/6-byte BTH fails here and no
            // half-built instance is returned.
            ParseBth();
        }

        private void ParseBth()
        {
            // The BTH header is 8 bytes: bType, cbKey, cbEnt, bIdxLevels, then the 4-byte root
            // HID.
            byte[] header = _heap.GetItem(_heap.UserRootHid);
            if (header == null || header.Length < 8) {
                throw new InvalidDataException("BTH header is missing or truncated.");
            }

            byte bType = header[0];
            byte cbKey = header[1];
            byte cbEnt = header[2];
            byte bIdxLevels = header[3];
            uint hidRoot = BitConverter.ToUInt32(header, 4);

            if (bType != BTreeOnHeapSignature) {
                throw new InvalidDataException($"Expected BTH signature 0x{BTreeOnHeapSignature:X2} but found 0x{bType:X2} - " +
                    "this node's heap root may not actually be a Property Context.");
            }
            if (cbKey != 2 || cbEnt != 6) {
                throw new NotSupportedException($"Unexpected PC BTH record layout (cbKey={cbKey}, cbEnt={cbEnt} - expected 2/6).");
            }

            // The codepage lookup below depends on every record having been loaded first, so this
            // walk must come before it.
            ReadBthNode(hidRoot, bIdxLevels, cbKey, cbEnt);

            // If PidTagMessageCodepage is present in this PC, use it for ANSI (PtypString8) values.
            if (_properties.TryGetValue(0x3FFD, out (ushort Type, byte[] ValueBytes) cpEntry)) {
                // Reads the 4 inline bytes as the codepage number, so it overrides a codepage
                // passed to the constructor.
                int codepage = BitConverter.ToInt32(cpEntry.ValueBytes, 0);
                if (codepage > 0) {
                    try {
                        _ansiEncoding = Encoding.GetEncoding(codepage);
                    } catch {
                        // leave _ansiEncoding as-is (the default set in the constructor, or a codepage passed in as a constructor argument)
                    }
                }
            }
        }

        private void ReadBthNode(uint hid, byte level, byte cbKey, byte cbEnt)
        {
            // A zero HID is an empty tree (a PC with no properties), not an error.
            if (hid == 0) {
                return;
            }

            byte[] data = _heap.GetItem(hid);
            if (data == null || data.Length == 0) {
                return;
            }

            if (level == 0) {
                // With the 2/6 layout each leaf record is 8 bytes, so a 40-byte leaf holds 5
                // properties; trailing bytes short of a full record are ignored.
                int recordSize = cbKey + cbEnt;
                int count = data.Length / recordSize;
                for (int i = 0; i < count; i++) {
                    int offset = i * recordSize;
                    if (offset + recordSize > data.Length) {
                        break;
                    }

                    var propId = BitConverter.ToUInt16(data, offset);
                    var propType = BitConverter.ToUInt16(data, offset + cbKey);
                    // Keeps only the 4 bytes after the 2-byte type: for cbEnt 6 that is the inline
                    // value or HNID.
                    var value = new byte[cbEnt - 2];
                    Array.Copy(data, offset + cbKey + 2, value, 0, cbEnt - 2);
                    // A duplicate property ID overwrites the earlier record, so the last one read
                    // wins.
                    _properties[propId] = (propType, value);
                }
                return;
            }

            // Index records are a key plus a 4-byte child HID; the key is not needed because every
            // child is walked in full.
            int indexEntrySize = cbKey + 4;
            int indexCount = data.Length / indexEntrySize;
            for (int i = 0; i < indexCount; i++) {
                int offset = i * indexEntrySize;
                if (offset + indexEntrySize > data.Length) {
                    break;
                }

                uint childHid = BitConverter.ToUInt32(data, offset + cbKey);
                // The level counts down to 0 at the leaves, so depth is bounded by bIdxLevels from
                // the header.
                ReadBthNode(childHid, (byte)(level - 1), cbKey, cbEnt);
            }
        }

        public bool HasProperty(ushort propId) => _properties.ContainsKey(propId);

        public ushort? GetPropertyType(ushort propId) =>
            _properties.TryGetValue(propId, out var entry) ? entry.Type : null;

        /// <summary>
        /// Resolves where this property's value actually lives (fixed-size inline, or some kind of
        /// heap/subnode reference that the caller then decodes per-type rules). Returning null means
        /// "property not present on this PC at all" - distinct from returning an empty array for a
        /// present-but-empty string/binary value.
        /// </summary>
        private byte[] ResolveBytes(ushort propId, bool isFixedSizeInline)
        {
            if (!_properties.TryGetValue(propId, out var entry)) {
                return null;
            }

            if (isFixedSizeInline) {
                // int/short/bool/double: the inline value itself is the payload.
                return entry.ValueBytes;
            }

            // Variable-size (string/binary): the inline value is an HNID, not the payload.
            uint hnid = BitConverter.ToUInt32(entry.ValueBytes, 0);
            // A zero HNID means the property exists with no data, which callers see as an empty
            // array rather than null.
            if (hnid == 0) {
                return Array.Empty<byte>(); // present but empty
            }

            // An HNID whose low 5 bits (the NID type) are zero is an HID into this node's own heap;
            // anything else is the NID of a subnode.
            if ((hnid & 0x1F) == 0) {
                try {
                    return _heap.GetItem(hnid);
                } catch {
                    return Array.Empty<byte>();
                }
            }

            if (_subnodeValueResolver == null) {
                // Subnode-backed value but no resolver: report it as empty rather than returning the
                // raw reference as if it were the value.
                return Array.Empty<byte>();
            }

            try {
                return _subnodeValueResolver(hnid);
            } catch {
                return Array.Empty<byte>();
            }
        }

        public string GetUnicodeString(ushort propId)
        {
            var bytes = ResolveBytes(propId, isFixedSizeInline: false);
            // Empty and missing both become null; trailing NULs are trimmed because stored strings
            // may carry a terminator.
            return bytes == null || bytes.Length == 0 ? null : Encoding.Unicode.GetString(bytes).TrimEnd('\0');
        }

        public string GetAnsiString(ushort propId)
        {
            var bytes = ResolveBytes(propId, isFixedSizeInline: false);
            return bytes == null || bytes.Length == 0 ? null : _ansiEncoding.GetString(bytes).TrimEnd('\0');
        }

        /// <summary>
        /// Chooses the string encoding based on the property's declared type (Unicode for PtypString,
        /// the PST store's codepage for PtypString8) - the caller never has to know which it is.
        /// </summary>
        public string GetString(ushort propId)
        {
            if (!_properties.TryGetValue(propId, out var entry)) {
                return null;
            }
            // Any type other than 0x001F, including non-string types, is decoded with the ANSI
            // encoding.
            return entry.Type == PropertyTags.PT_UNICODE ? GetUnicodeString(propId) : GetAnsiString(propId);
        }

        public DateTime? GetSystemTime(ushort propId)
        {
            var bytes = ResolveBytes(propId, isFixedSizeInline: false);
            // PtypTime is 8 bytes and so is read out of line; fewer than 8 resolved bytes gives
            // null.
            if (bytes == null || bytes.Length < 8) {
                return null;
            }

            long fileTime = BitConverter.ToInt64(bytes, 0);
            try {
                return DateTime.FromFileTimeUtc(fileTime);
            } catch (ArgumentOutOfRangeException) {
                return null; // corrupt/implausible FILETIME value
            }
        }

        public int? GetInt32(ushort propId)
        {
            if (!_properties.TryGetValue(propId, out var entry)) {
                return null;
            }
            // Reads the inline 4 bytes regardless of the declared type, so callers should only ask
            // for properties that are int-typed.
            return BitConverter.ToInt32(entry.ValueBytes, 0);
        }

        public short? GetInt16(ushort propId)
        {
            if (!_properties.TryGetValue(propId, out var entry)) {
                return null;
            }
            // Only the low 2 of the 4 inline bytes are read.
            return BitConverter.ToInt16(entry.ValueBytes, 0);
        }

        public bool? GetBoolean(ushort propId)
        {
            if (!_properties.TryGetValue(propId, out var entry)) {
                return null;
            }
            // Only the first inline byte decides the value; any non-zero byte counts as true.
            return entry.ValueBytes[0] != 0;
        }

        public double? GetDouble(ushort propId)
        {
            if (!_properties.TryGetValue(propId, out var entry)) {
                return null;
            }

            // PtypInteger32 is stored inline and widened; an 8-byte double is stored out of line.
            if (entry.Type == PropertyTags.PT_LONG) {
                // Type 0x0003 is widened from the inline value, so e.g. inline 42 returns 42.0
                // without any heap lookup.
                return BitConverter.ToInt32(entry.ValueBytes, 0);
            }
            var bytes = ResolveBytes(propId, isFixedSizeInline: false);
            return bytes == null || bytes.Length < 8 ? null : BitConverter.ToDouble(bytes, 0);
        }

        public byte[] GetBinary(ushort propId) => ResolveBytes(propId, isFixedSizeInline: false);

        /// <summary>
        /// Resolves a named property (PidLid*) to a property ID present on this PC, trying in order:
        /// the file's name-to-ID mapping, the dispid itself when it fits in 16 bits, and finally the
        /// supplied fallback property ID. Returns 0 if none of these is present.
        /// </summary>
        public ushort ResolvePropId(NamedPropertyLookup lookup, uint dispid, ushort fallbackPropId = 0)
        {
            if (lookup != null && lookup.TryGetPropIdForDispid(dispid, out var mapped) && HasProperty(mapped)) {
                return mapped;
            }
            // The dispid is tried directly only when it fits a 16-bit property ID; larger values
            // skip this step.
            if (dispid <= 0xFFFF && HasProperty((ushort)dispid)) {
                return (ushort)dispid;
            }
            if (fallbackPropId != 0 && HasProperty(fallbackPropId)) {
                return fallbackPropId;
            }
            // Zero serves as the "not found" result because the typed overloads below treat ID 0
            // as absent.
            return 0;
        }

        public string GetString(NamedPropertyLookup lookup, uint dispid, ushort fallbackPropId = 0)
        {
            var id = ResolvePropId(lookup, dispid, fallbackPropId);
            return id == 0 ? null : GetString(id);
        }

        public DateTime? GetSystemTime(NamedPropertyLookup lookup, uint dispid, ushort fallbackPropId = 0)
        {
            var id = ResolvePropId(lookup, dispid, fallbackPropId);
            return id == 0 ? null : GetSystemTime(id);
        }

        public int? GetInt32(NamedPropertyLookup lookup, uint dispid, ushort fallbackPropId = 0)
        {
            var id = ResolvePropId(lookup, dispid, fallbackPropId);
            return id == 0 ? null : GetInt32(id);
        }

        public bool? GetBoolean(NamedPropertyLookup lookup, uint dispid, ushort fallbackPropId = 0)
        {
            var id = ResolvePropId(lookup, dispid, fallbackPropId);
            return id == 0 ? null : GetBoolean(id);
        }

        public double? GetDouble(NamedPropertyLookup lookup, uint dispid, ushort fallbackPropId = 0)
        {
            var id = ResolvePropId(lookup, dispid, fallbackPropId);
            return id == 0 ? null : GetDouble(id);
        }

        public string GetHtmlBody(ushort propId)
        {
            if (!_properties.TryGetValue(propId, out var entry)) {
                return null;
            }
            if (entry.Type == PropertyTags.PT_UNICODE || entry.Type == PropertyTags.PT_STRING8) {
                // PtypString/PtypString8: decode according to the declared string type.
                return GetString(propId);
            }
            // Any type other than the two string types (typically binary) is resolved as a heap or
            // subnode reference.
            var bytes = ResolveBytes(propId, isFixedSizeInline: false);
            if (bytes == null || bytes.Length == 0) {
                return null;
            }
            // Binary HTML: decode as UTF-8, falling back to the store's ANSI codepage.
            try {
                // Encoding.UTF8 does not throw on invalid bytes (it substitutes U+FFFD), so in
                // practice the ANSI branch is rarely reached.
                return Encoding.UTF8.GetString(bytes);
            } catch {
                return _ansiEncoding.GetString(bytes);
            }
        }
    }
}
