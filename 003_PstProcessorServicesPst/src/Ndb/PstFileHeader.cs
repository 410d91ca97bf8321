namespace PstProcessor.Services.Pst.Ndb
{
    using PstProcessor.Core.Models;
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Parses and holds details from the Microsoft PST file header across both formats.
    /// </summary>
    internal class PstFileHeader
    {
        public PstEncodingType Encoding { get; private set; }
        public ushort Version { get; private set; }
        public int PageSize { get; private set; } = 512;
        public int PageTrailerSize { get; private set; } = 16;
        public byte CryptMethod { get; private set; }
        public Bref NodeBTreeRoot { get; private set; }
        public Bref BlockBTreeRoot { get; private set; }
        public ulong FileSize { get; private set; }
        public uint StoredCrcPartial { get; private set; }
        public uint CalculatedCrcPartial { get; private set; }
        public bool IsCrcValid { get; private set; }
        public bool IsSentinelValid { get; private set; } = true;

        /// <summary>
        /// Reads and parses the PST file header from the start of the stream.
        /// </summary>
        public static PstFileHeader Read(Stream stream, PstEncodingType encoding)
        {
            if (encoding == PstEncodingType.Unknown)
            {
                throw new InvalidDataException("Cannot read PST header: encoding was not detected first.");
            }

            stream.Seek(0, SeekOrigin.Begin);
            // 600 bytes covers the Unicode crypt byte at 0x201 and the sentinel at 0x200, both
            // past the 512-byte ANSI header.
            byte[] buffer = new byte[600]; // Max header size to read bounds (ANSI header is 512 bytes)
            int bytesRead = stream.Read(buffer, 0, buffer.Length);

            // Below 300 bytes the fixed offsets read later could fall outside the bytes actually
            // read.
            if (bytesRead < 300) // Minimum header size sanity bounds
            {
                throw new InvalidDataException("File is too small to contain a valid PST header.");
            }

            // 1. Verify magic identifier '!BDN'
            if (buffer[0] != 0x21 || buffer[1] != 0x42 || buffer[2] != 0x44 || buffer[3] != 0x4E)
            {
                // A fourth signature byte of 0x4F is also accepted, not only 0x4E.
                if (!(buffer[0] == 0x21 && buffer[1] == 0x42 && buffer[2] == 0x44 && buffer[3] == 0x4F))
                {
                    throw new InvalidDataException("Invalid PST file signature: magic '!BDN' not found at offset 0.");
                }
            }

            // 2. Read version (at offset 0xA)
            ushort version = BitConverter.ToUInt16(buffer, 0x0A);
            var header = new PstFileHeader
            {
                Encoding = encoding,
                Version = version
            };

            // 3. Store CRC-32 partial stored value (at offset 0x4)
            header.StoredCrcPartial = BitConverter.ToUInt32(buffer, 0x04);

            // 4. Verify CRC-32 of root block data (at offset 0x08 for 471 bytes)
            header.CalculatedCrcPartial = PstCrc32.ComputeCrc(buffer, 0x08, 471, 0);
            // A CRC mismatch is only recorded, never thrown, so callers decide whether to trust
            // the header.
            header.IsCrcValid = (header.StoredCrcPartial == header.CalculatedCrcPartial);

            // 5. Parse version-dependent offsets and bounds
            if (encoding == PstEncodingType.Unicode)
            {
                // Unicode PMM / UStore
                if (version >= 36)
                {
                    // Versions 36 and up use 4096-byte pages, and every other Unicode version uses
                    // 512.
                    header.PageSize = 4096; // Unicode 4k page size (version 36 and later)
                }
                else
                {
                    header.PageSize = 512; // Unicode 512-byte page size
                }
                header.PageTrailerSize = 16; // Unicode page trailer signature

                // B-tree root references sit at offset 0xD8
                header.NodeBTreeRoot = ReadBref64(buffer, 0xD8); // 216
                // Each Unicode root reference is 16 bytes, an 8-byte BID followed by an 8-byte
                // offset, so the two roots sit 16 bytes apart.
                header.BlockBTreeRoot = ReadBref64(buffer, 0xE8); // 232

                // Crypt method is at offset 513 (0x201)
                header.CryptMethod = buffer[0x201];

                // File size used range is at offset 184 (0xB8) in Unicode
                header.FileSize = BitConverter.ToUInt64(buffer, 0xB8);

                // Validate Unicode sentinel at 512 (bSentinel == 0x80)
                if (buffer[0x0200] != 0x80) // 512 offset
                {
                    // The sentinel is checked only after all fields have been read, so a bad
                    // header throws instead of returning partial values.
                    throw new InvalidDataException($"Unicode PST header sanity check failed: expected bSentinel=0x80 at offset 0x{0x200:X}, " +
                        $"found 0x{buffer[0x0200]:X2}. The header may be severely corrupted.");
                }
            }
            else
            {
                // ANSI PMM
                header.PageSize = 512;
                // ANSI references use 32-bit BID and offset fields, widened here into the same
                // Bref type.
                header.PageTrailerSize = 12; // ANSI page trailer signature + padding

                // B-tree root references sit at offset 0xB8
                header.NodeBTreeRoot = new Bref
                {
                    Bid = BitConverter.ToUInt32(buffer, 0xB8),
                    Ib = BitConverter.ToUInt32(buffer, 0xBC)
                };
                header.BlockBTreeRoot = new Bref
                {
                    Bid = BitConverter.ToUInt32(buffer, 0xC0),
                    Ib = BitConverter.ToUInt32(buffer, 0xC4)
                };

                // File size used range is at offset 168 (0xA8) in ANSI
                header.FileSize = BitConverter.ToUInt32(buffer, 0xA8);

                // Crypt method is at offset 461 (0x1CD)
                header.CryptMethod = buffer[0x1CD];

                // Validate ANSI sentinel at 460 (bSentinel == 0x80)
                header.IsSentinelValid = buffer[0x01CC] == 0x80;
                if (!header.IsSentinelValid)
                {
                    // Some early ANSI PSTs might not set this, so we check root bounds instead as fallback
                    if (header.NodeBTreeRoot.Ib == 0 || header.BlockBTreeRoot.Ib == 0)
                    {
                        throw new InvalidDataException($"ANSI PST header sanity check failed at offset 0x{0x1CC:X}. The file may be damaged.");
                    }
                }
            }

            return header;
        }

        private static Bref ReadBref64(byte[] buffer, int offset)
        {
            return new Bref
            {
                Bid = BitConverter.ToUInt64(buffer, offset),
                Ib = BitConverter.ToUInt64(buffer, offset + 8)
            };
        }
    }
}
