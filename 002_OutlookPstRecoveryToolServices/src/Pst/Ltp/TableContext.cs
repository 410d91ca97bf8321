using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PstProcessor.Services.Pst.Ltp;

namespace OutlookPstRecoveryTool.Services.Pst.Ltp
{
    /// <summary>Describes one column of a Table Context (MS-PST 2.3.4.4.1 "Table Context Column Descriptor").</summary>
    internal class TableColumn
    {
        public ushort PropId { get; set; }
        public ushort PropType { get; set; }

        // Where this column's value lives inside each TCROW's data section.
        public ushort DataOffset { get; set; }
        /// <summary>
        /// Byte width of the cell (1, 2, 4 or 8); any other width is skipped when cells are read.
        /// </summary>
        public byte DataSize { get; set; }

        // Bit index into the per-row cell existence bitmap.
        public byte BitIndex { get; set; }
    }

    /// <summary>One row of a Table Context (e.g. one attachment, or one recipient).</summary>
    internal class TableRow
    {
        private readonly Dictionary<ushort, object> _values = new Dictionary<ushort, object>();

        public void SetValue(ushort propId, object value) => _values[propId] = value;

        public bool TryGetValue(ushort propId, out object value) => _values.TryGetValue(propId, out value);

        /// <summary>
        /// Byte arrays are decoded as UTF-16 with trailing NULs trimmed; any other stored type
        /// gives null.
        /// </summary>
        public string GetString(ushort propId) =>
            _values.TryGetValue(propId, out var value)
                ? value as string ?? (value is byte[] b ? Encoding.Unicode.GetString(b).TrimEnd('\0') : null)
                : null;

        /// <summary>
        /// Widens every integer shape the reader can store; a uint above int.MaxValue wraps, e.g.
        /// 0xFFFFFFFF becomes -1.
        /// </summary>
        public int? GetInt32(ushort propId) =>
            _values.TryGetValue(propId, out var value)
                ? value is int i ? i : value is uint u ? unchecked((int)u) : value is short s ? s : value is ushort us ? us : value is byte b ? b : null
                : null;

        public uint? GetUInt32(ushort propId) =>
            _values.TryGetValue(propId, out var value)
                ? value is uint u ? u : value is int i ? unchecked((uint)i) : null
                : null;

        /// <summary>
        /// A negative int or long wraps when reinterpreted, e.g. -1 becomes ulong.MaxValue.
        /// </summary>
        public ulong? GetUInt64(ushort propId) =>
            _values.TryGetValue(propId, out var value)
                ? value is ulong u ? u : value is long l ? unchecked((ulong)l) : value is uint ui ? ui : value is int i ? unchecked((ulong)i) : null
                : null;

        /// <summary>
        /// An 8-byte value outside the FILETIME range gives null here instead of throwing.
        /// </summary>
        public DateTime? GetDateTime(ushort propId) =>
            _values.TryGetValue(propId, out var value)
                ? value is DateTime dt ? dt : value is long l ? TryFromFileTimeUtc(l) : value is ulong ul ? TryFromFileTimeUtc(unchecked((long)ul)) : null
                : null;

        public byte[] GetBinary(ushort propId) =>
            _values.TryGetValue(propId, out var value) ? value as byte[] : null;

        private static DateTime? TryFromFileTimeUtc(long fileTime)
        {
            try {
                return DateTime.FromFileTimeUtc(fileTime);
            }
            catch (ArgumentOutOfRangeException) {
                return null;
            }
        }
    }

    /// <summary>
    /// Parses an MS-PST Table Context (MS-PST 2.3.4.4): a header (column count, row layout offsets,
    /// the row matrix reference and the column descriptors) kept on this node's own heap, plus the
    /// row matrix, which is either on the same heap or stored as a subnode.
    /// </summary>
    internal class TableContext
    {
        /// <summary>
        /// bType of a TCINFO header; any other heap root is rejected before its layout is trusted.
        /// </summary>
        private const byte ExpectedTcSignature = 0x7C;

        private readonly HeapOnNode _heap;
        private readonly Func<uint, byte[]> _subnodeResolver;
        private readonly List<TableColumn> _columns = new List<TableColumn>();
        private readonly List<TableRow> _rows = new List<TableRow>();

        public IReadOnlyList<TableColumn> Columns => _columns;
        public IReadOnlyList<TableRow> Rows => _rows;

        /// <summary>
        /// `subnodeResolver` resolves an HNID that points outside `heap` entirely (a subnode NID) to its
        /// raw bytes.
        /// </summary>
        public TableContext(HeapOnNode heap, Func<uint, byte[]> subnodeResolver = null)
        {
            _heap = heap ?? throw new ArgumentNullException(nameof(heap));
            _subnodeResolver = subnodeResolver;
            ParseTable();
        }

        private void ParseTable()
        {
            byte[] header = _heap.GetItem(_heap.UserRootHid);
            // 22 bytes is the fixed TCINFO size, so every offset read below is inside the buffer.
            if (header.Length < 22) {
                throw new InvalidDataException("Table Context header (TCINFO) is too small to be valid.");
            }

            byte bType = header[0];
            if (bType != ExpectedTcSignature) {
                throw new InvalidDataException($"Expected Table Context signature 0x{ExpectedTcSignature:X2} but found 0x{bType:X2}.");
            }

            byte cCols = header[1];
            // rgib: end offsets of the 4/8-byte, 2-byte and 1-byte data blocks and of the existence
            // bitmap, i.e. the bitmap starts at rgibTiB and a whole row is rgibTiC bytes long.
            ushort rgibTiB = BitConverter.ToUInt16(header, 6), rgibTiC = BitConverter.ToUInt16(header, 8);
            uint hnidRows = BitConverter.ToUInt32(header, 14);

            // Column descriptors follow the 22-byte TCINFO header; each starts with the 4-byte tag,
            // PropType in its low word and PropId in its high word.
            int offset = 22;
            for (int i = 0; i < cCols; i++) {
                // A header truncated mid-descriptor keeps only the columns read so far instead of
                // failing.
                if (offset + 8 > header.Length) break;
                var column = new TableColumn
                {
                    PropId = BitConverter.ToUInt16(header, offset + 2),
                    PropType = BitConverter.ToUInt16(header, offset),
                    DataOffset = BitConverter.ToUInt16(header, offset + 4),
                    DataSize = header[offset + 6],
                    BitIndex = header[offset + 7]
                };
                _columns.Add(column);
                offset += 8;
            }

            // rgibTiC is the row length; when it is zero or there is no row matrix, only the
            // columns are loaded.
            if (rgibTiC == 0 || hnidRows == 0) {
                return; // no rows at all (e.g. a zero-attachment message)
            }

            var rowBytes = ResolveHnidBytes(hnidRows);
            if (rowBytes == null || rowBytes.Length < rgibTiC) {
                return;
            }

            int rowSize = rgibTiC;
            // Example: rgibTiC 24 over 100 bytes gives 4 rows; the trailing 4 bytes are ignored.
            int rowCount = rowBytes.Length / rowSize;

            for (int r = 0; r < rowCount; r++) {
                int rowOffset = r * rowSize;
                var row = new TableRow();
                foreach (var column in _columns) {
                    // Bits run from the most significant bit of each byte, so BitIndex 10 tests bit
                    // value 32 of the byte one past rgibTiB in the row.
                    int existenceByteOffset = rowOffset + rgibTiB + (column.BitIndex / 8);
                    // If the bitmap byte falls outside the row, the cell is read as present rather
                    // than skipped.
                    if (existenceByteOffset < rowOffset + rowSize && existenceByteOffset < rowBytes.Length) {
                        byte existenceByte = rowBytes[existenceByteOffset];
                        int mask = 1 << (7 - column.BitIndex % 8);
                        if ((existenceByte & mask) == 0) {
                            continue; // CEB marks this cell as absent for this row
                        }
                    }

                    int cellOffset = rowOffset + column.DataOffset;
                    if (cellOffset + column.DataSize > rowBytes.Length) {
                        continue;
                    }

                    object value = ReadCellValue(rowBytes, cellOffset, column);
                    if (value != null) {
                        row.SetValue(column.PropId, value);
                    }
                }

                // A row is added even if no cell exists, so row positions match the row matrix.
                _rows.Add(row);
            }
        }

        private object ReadCellValue(byte[] buffer, int offset, TableColumn col)
        {
            switch (col.DataSize) {
                case 1:
                case 2:
                    // One-byte cells are boxed as byte and two-byte cells as ushort, which
                    // TableRow.GetInt32 widens.
                    return col.DataSize == 1 ? (object)buffer[offset] : BitConverter.ToUInt16(buffer, offset);
                case 4:
                    uint raw = BitConverter.ToUInt32(buffer, offset);
                    if (col.PropType == PropertyTags.PT_UNICODE) {
                        var bytes = ResolveHnidBytes(raw);
                        return bytes == null ? null : Encoding.Unicode.GetString(bytes).TrimEnd('\0');
                    }
                    if (col.PropType == PropertyTags.PT_STRING8) {
                        var ansiBytes = ResolveHnidBytes(raw);
                        // Uses the system default encoding; PropertyContext's codepage handling
                        // does not apply to tables.
                        return ansiBytes == null ? null : Encoding.Default.GetString(ansiBytes).TrimEnd('\0');
                    }
                    if (col.PropType == PropertyTags.PT_BINARY) {
                        return ResolveHnidBytes(raw); // raw bytes (attachment data etc.)
                    }
                    // Four-byte cells of other types stay as the raw uint, including HNIDs of
                    // types not listed above.
                    return raw;
                case 8:
                    if (col.PropType == PropertyTags.PT_SYSTIME) {
                        long fileTime = BitConverter.ToInt64(buffer, offset);
                        try {
                            return DateTime.FromFileTimeUtc(fileTime);
                        } catch {
                            return null;
                        }
                    }
                    // Eight-byte cells that are not PtypTime are kept as ulong.
                    return BitConverter.ToUInt64(buffer, offset);
                default:
                    return null;
            }
        }

        private byte[] ResolveHnidBytes(uint hnid)
        {
            // Zero means no value; the cell is then dropped from the row instead of being stored
            // as empty.
            if (hnid == 0) {
                return null;
            }

            // An HNID whose low 5 bits are zero is an HID into this node's own heap; anything else is
            // a subnode NID, resolved via the caller-supplied delegate.
            if ((hnid & 0x1F) == 0) {
                try {
                    return _heap.GetItem(hnid);
                } catch {
                    return null;
                }
            }

            if (_subnodeResolver == null) {
                return null;
            }

            try {
                return _subnodeResolver(hnid);
            } catch {
                return null;
            }
        }
    }
}
