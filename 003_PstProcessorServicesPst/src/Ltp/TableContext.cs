using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PstProcessor.Services.Pst.Ltp
{
    /// <summary>
    /// Represents a column definition inside a PST Table Context (TC).
    /// </summary>
    internal class TableColumn
    {
        public ushort PropId { get; set; }
        public ushort PropType { get; set; }
        public ushort DataOffset { get; set; }
        public byte DataSize { get; set; }
        public byte BitIndex { get; set; }
    }

    /// <summary>
    /// Represents a dynamically mapped data row inside a PST Table Context.
    /// </summary>
    internal class TableRow
    {
        private readonly Dictionary<ushort, object> _values = new();

        public void SetValue(ushort propId, object value)
        {
            _values[propId] = value;
        }

        public bool TryGetValue(ushort propId, out object value) => _values.TryGetValue(propId, out value);

        public string GetString(ushort propId)
        {
            if (_values.TryGetValue(propId, out var val))
            {
                if (val is string s) return s;
                // Raw bytes are decoded as UTF-16LE, which matches only cells stored as Unicode.
                if (val is byte[] b) return Encoding.Unicode.GetString(b).TrimEnd('\0');
            }
            return null;
        }

        public int? GetInt32(ushort propId)
        {
            if (_values.TryGetValue(propId, out var val))
            {
                if (val is int i) return i;
                // Values above int.MaxValue wrap to negative numbers under the default unchecked
                // conversion.
                if (val is uint u) return (int)u;
                if (val is short s) return s;
                if (val is ushort us) return us;
                if (val is byte b) return b;
            }
            return null;
        }

        public uint? GetUInt32(ushort propId)
        {
            if (_values.TryGetValue(propId, out var val))
            {
                if (val is uint u) return u;
                if (val is int i) return (uint)i;
            }
            return null;
        }

        public ulong? GetUInt64(ushort propId)
        {
            if (_values.TryGetValue(propId, out var val))
            {
                if (val is ulong ul) return ul;
                // Each getter accepts only the boxed types listed; any other stored type returns
                // null.
                if (val is long l) return (ulong)l;
                if (val is uint u) return u;
                if (val is int i) return (ulong)i;
            }
            return null;
        }

        public DateTime? GetDateTime(ushort propId)
        {
            if (_values.TryGetValue(propId, out var val))
            {
                if (val is DateTime dt) return dt;
                if (val is long l)
                {
                    try { return DateTime.FromFileTimeUtc(l); }
                    catch { return null; }
                }
                if (val is ulong ul)
                {
                    try { return DateTime.FromFileTimeUtc((long)ul); }
                    catch { return null; }
                }
            }
            return null;
        }

        public byte[] GetBinary(ushort propId)
        {
            if (_values.TryGetValue(propId, out var val) && val is byte[] b) return b;
            return null;
        }
    }

    /// <summary>
    /// Represents the parsed Table Context (TC) layout contained within a Heap-on-Node space.
    ///
    /// <para>
    /// Unlike Property Contexts (which store attributes as key-value pairs), Table Contexts organise
    /// data into columns and rows like a database table. They are used when processing any view
    /// containing multiple objects, e.g. the Contents Table or Hierarchy Table of a PST folder.
    /// </para>
    /// </summary>
    internal class TableContext
    {
        private readonly HeapOnNode _heap;
        private const byte ExpectedTcSignature = 0x7C;

        // Resolver to look up subnodes for large binary cells (Subnode HIDs)
        private readonly Func<uint, byte[]> _subnodeResolver;

        // The table structure
        private readonly List<TableColumn> _columns = new();
        private readonly List<TableRow> _rows = new();

        public IReadOnlyList<TableColumn> Columns => _columns;
        public IReadOnlyList<TableRow> Rows => _rows;

        /// <summary>
        /// Initializes and parses the Table Context structure from the heap.
        /// </summary>
        public TableContext(HeapOnNode heap, Func<uint, byte[]> subnodeResolver = null)
        {
            _heap = heap ?? throw new ArgumentNullException(nameof(heap));
            _subnodeResolver = subnodeResolver;
            ParseTable();
        }

        private void ParseTable()
        {
            byte[] tcinfo = _heap.GetItem(_heap.UserRootHid);
            // TCINFO fields run to offset 18 and column descriptors start at 22, so shorter items
            // are rejected.
            if (tcinfo.Length < 22)
            {
                throw new InvalidDataException("Table Context header (TCINFO) is too small to be valid.");
            }

            byte signature = tcinfo[0];
            if (signature != ExpectedTcSignature)
            {
                throw new InvalidDataException($"Expected Table Context signature 0x{ExpectedTcSignature:X2} but found 0x{signature:X2}.");
            }

            byte cCols = tcinfo[1];
            ushort bitmaskStart = BitConverter.ToUInt16(tcinfo, 6);
            ushort rowSize = BitConverter.ToUInt16(tcinfo, 8);
            uint rowMatrixHnid = BitConverter.ToUInt32(tcinfo, 14);

            // Parse columns defined inline at offset 22. Each column is 8 bytes: the 4-byte tag (PropType in
            // its low word, PropId in its high word), offset 2, size 1, bit index 1
            int colOffset = 22;
            for (int i = 0; i < cCols; i++)
            {
                // A descriptor list truncated by the item length stops column parsing early
                // instead of failing.
                if (colOffset + 8 > tcinfo.Length) break;

                TableColumn column = new()
                {
                    PropId = BitConverter.ToUInt16(tcinfo, colOffset + 2),
                    PropType = BitConverter.ToUInt16(tcinfo, colOffset),
                    DataOffset = BitConverter.ToUInt16(tcinfo, colOffset + 4),
                    DataSize = tcinfo[colOffset + 6],
                    BitIndex = tcinfo[colOffset + 7]
                };
                _columns.Add(column);

                colOffset += 8;
            }

            // If no rows are present, return.
            if (rowSize == 0 || rowMatrixHnid == 0)
            {
                return;
            }

            // Rows are stored in the Row Matrix (HNID). Fetch the binary data
            byte[] rowMatrixData = ResolveHnidBytes(rowMatrixHnid);
            // A matrix shorter than one row produces no rows.
            if (rowMatrixData == null || rowMatrixData.Length < rowSize) return;

            // Rows are taken in storage order; a trailing partial row is dropped, e.g. 100 bytes
            // with 24-byte rows gives 4 rows.
            int rowCount = rowMatrixData.Length / rowSize;
            for (int r = 0; r < rowCount; r++)
            {
                int rowOffset = r * rowSize;
                TableRow row = new();

                // Iterate through active columns
                foreach (var col in _columns)
                {
                    // 1. Check cell existence bits in the cell existence bitmask of the row
                    // Bit index is computed as: byteIndex = cBitIndex / 8, bitOffset = cBitIndex % 8
                    // The bitmask starts at bitmaskStart within the row
                    int maskByteIndex = rowOffset + bitmaskStart + (col.BitIndex / 8);
                    // A mask byte outside the row is skipped, so such a column is read as if its
                    // cell existed.
                    if (maskByteIndex < rowOffset + rowSize && maskByteIndex < rowMatrixData.Length)
                    {
                        byte maskByte = rowMatrixData[maskByteIndex];
                        // Bits run from the most significant bit of each byte, so bit index 10
                        // reads mask byte 1 and tests bit value 1 << 5, which is 32.
                        int maskBitOffset = 1 << (7 - col.BitIndex % 8);
                        if ((maskByte & maskBitOffset) == 0)
                        {
                            // Cell does not exist (null)
                            continue;
                        }
                    }

                    // 2. Resolve the cell's raw data inside the row matrix
                    int cellOffset = rowOffset + col.DataOffset;
                    // A cell overrunning the matrix is left out of the row rather than throwing.
                    if (cellOffset + col.DataSize > rowMatrixData.Length) continue;

                    object cellValue = ReadCellValue(rowMatrixData, cellOffset, col);
                    if (cellValue != null)
                    {
                        row.SetValue(col.PropId, cellValue);
                    }
                }

                // Rows are added even when every cell was absent, keeping row positions aligned
                // with the matrix.
                _rows.Add(row);
            }
        }

        /// <summary>
        /// Reads and builds a typed cell value based on the column's data size and property type.
        /// </summary>
        private object ReadCellValue(byte[] buffer, int offset, TableColumn col)
        {
            byte size = col.DataSize;

            // 1-byte values: booleans, flags
            if (size == 1)
            {
                // Sizes other than 1, 2, 4 and 8 give no value, and the cell is left out.
                return buffer[offset];
            }
            // 2-byte values: Int16
            if (size == 2)
            {
                // Two-byte cells are returned as unsigned, so negative short values arrive as
                // large ushorts.
                return BitConverter.ToUInt16(buffer, offset);
            }
            // 4-byte values: Int32 or HNID
            if (size == 4)
            {
                uint raw4 = BitConverter.ToUInt32(buffer, offset);

                // If property type is String or Binary, the data is an HNID
                if (col.PropType == PropertyTags.PT_UNICODE) // HNID
                {
                    byte[] strBytes = ResolveHnidBytes(raw4);
                    return strBytes != null ? Encoding.Unicode.GetString(strBytes).TrimEnd('\0') : null;
                }
                if (col.PropType == PropertyTags.PT_STRING8) // HNID
                {
                    byte[] strBytes = ResolveHnidBytes(raw4);
                    // String8 cells use the system default encoding; no message codepage is
                    // applied here.
                    return strBytes != null ? Encoding.Default.GetString(strBytes).TrimEnd('\0') : null;
                }
                if (col.PropType == PropertyTags.PT_BINARY) // HNID
                {
                    return ResolveHnidBytes(raw4);
                }

                // Other 4-byte types are kept as raw uint, which is what the row getters then
                // convert.
                return raw4;
            }
            // 8-byte values: Int64 or SysTime
            if (size == 8)
            {
                if (col.PropType == PropertyTags.PT_SYSTIME)
                {
                    long fileTime = BitConverter.ToInt64(buffer, offset);
                    try { return DateTime.FromFileTimeUtc(fileTime); }
                    catch { return null; }
                }

                return BitConverter.ToUInt64(buffer, offset);
            }

            return null;
        }

        /// <summary>
        /// Resolves an HNID and fetches the underlying byte sequence from the HN or sub-Nodes.
        /// </summary>
        private byte[] ResolveHnidBytes(uint hnid)
        {
            // Zero means no data, giving a null cell that is left out of the row.
            if (hnid == 0) return null;

            // If lowest 5 bits are zero, it points to a heap item within the active heap
            if ((hnid & 0x1F) == 0)
            {
                try
                {
                    // An HID is fetched from this heap; lookup failures become null, so the cell
                    // is omitted instead of aborting the table.
                    return _heap.GetItem(hnid);
                }
                catch
                {
                    return null;
                }
            }

            // Otherwise, it is a subnode HNID requiring subnode resolution.
            if (_subnodeResolver != null)
            {
                try
                {
                    return _subnodeResolver(hnid);
                }
                catch
                {
                    return null;
                }
            }

            return null;
        }
    }
}
