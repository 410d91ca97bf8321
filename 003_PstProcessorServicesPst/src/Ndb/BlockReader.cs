/*
 * Turns a block ID into the bytes it stands for, using a lookup table built from the block B-tree.
 * ReadBlockBytes finds the block's file offset and size, reads it raw, and then either expands it
 * as a single or double index block into one concatenated buffer or decrypts it with the file's
 * crypt method. ReadXBlock gets its children through ReadDataBlockDecrypted or, for double index
 * blocks, through one more level of ReadXBlock. The lookup table is only read here, and a BID
 * missing from it throws InvalidDataException rather than giving partial data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PstProcessor.Core.Models;

namespace PstProcessor.Services.Pst.Ndb
{
    internal class BlockReader
    {
        private readonly Stream _stream;
        private readonly IReadOnlyDictionary<ulong, BbtEntry> _blockLookup;
        private readonly byte _cryptMethod;
        private readonly PstEncodingType _encoding;

        public BlockReader(Stream stream, IReadOnlyDictionary<ulong, BbtEntry> blockLookup, byte cryptMethod, PstEncodingType encoding)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
            _blockLookup = blockLookup ?? throw new ArgumentNullException(nameof(blockLookup));
            _cryptMethod = cryptMethod;
            _encoding = encoding;
        }

        /// <summary>
        /// Returns a decrypted data block, an internal block exactly as stored, or the concatenated
        /// payload of an index block.
        /// </summary>
        public byte[] ReadBlockBytes(ulong bid)
        {
            if (!_blockLookup.TryGetValue(bid, out BbtEntry entry))
                throw new InvalidDataException($"Block BTree has no entry for BID 0x{bid:X} - the PST may be corrupted or truncated.");

            byte[] rawData = ReadRawBlockFromStream(entry.Bref.Ib, entry.DataSize);

            // Only an internal block (BID bit 0x02) can be an XBLOCK or XXBLOCK; a data block that
            // happens to start with the same two bytes is data.
            if ((bid & 0x02) != 0 && rawData.Length >= 8 && rawData[0] == 0x01 && (rawData[1] == 0x01 || rawData[1] == 0x02))
            {
                // The second byte picks the form: 0x02 is expanded as a double index block, 0x01
                // as a single one.
                return ReadXBlock(rawData, rawData[1] == 0x02);
            }

            // Internal blocks (BID bit 0x02: SLBLOCK, SIBLOCK) are never encrypted.
            if ((bid & 0x02) == 0) Decrypt(rawData, bid);
            return rawData;
        }

        /// <summary>
        /// Reads count bytes when the stream has them; on a short read the loop stops at the end of
        /// the stream and the tail of the buffer stays zero, so the result is always count bytes
        /// long.
        /// </summary>
        private byte[] ReadRawBlockFromStream(ulong fileOffset, ushort count)
        {
            var buffer = new byte[count];
            _stream.Seek((long)fileOffset, SeekOrigin.Begin);
            int totalRead = 0;
            while (totalRead < count)
            {
                int read = _stream.Read(buffer, totalRead, count - totalRead);
                if (read == 0) break;
                totalRead += read;
            }
            return buffer;
        }

        private byte[] ReadXBlock(byte[] indexBlockBytes, bool isDoubleIndirect)
        {
            if (indexBlockBytes.Length < 8)
                throw new InvalidDataException("Invalid XBLOCK header: block size too small.");

            // Index block header: bytes 2 and 3 hold the child count, bytes 4 to 7 hold the total
            // size of the expanded data, and child BIDs start at byte 8.
            ushort entryCount = BitConverter.ToUInt16(indexBlockBytes, 2);
            uint totalDataSize = BitConverter.ToUInt32(indexBlockBytes, 4);

            // ANSI XBLOCK entries are 4-byte BIDs, Unicode ones 8-byte.
            int bidSize = _encoding == PstEncodingType.Ansi ? 4 : 8;
            // Maximum entries allowed given the block size
            int maxEntries = (indexBlockBytes.Length - 8) / bidSize;
            // Clamps a count that claims more children than the block can hold; a 64-byte Unicode
            // block allows (64 - 8) / 8 = 7 BIDs, so a stored count of 20 becomes 7.
            if (entryCount > maxEntries) entryCount = (ushort)maxEntries;

            // The output is sized from the header, not from the children, so children that supply
            // fewer bytes leave zeros at the end and any extra bytes are cut off.
            var combined = new byte[totalDataSize];
            int combinedPos = 0;

            for (int i = 0; i < entryCount; i++)
            {
                ulong childBid = bidSize == 4 ? BitConverter.ToUInt32(indexBlockBytes, 8 + i * 4) : BitConverter.ToUInt64(indexBlockBytes, 8 + i * 8);
                // A zero BID is skipped without moving the output position.
                if (childBid == 0) continue;

                byte[] childData;
                if (isDoubleIndirect)
                {
                    // For a double-indirect XBLOCK, each child is an XBLOCK itself.
                    // Children are expanded one level only; an XXBLOCK may not nest another XXBLOCK.
                    if (!_blockLookup.TryGetValue(childBid, out BbtEntry childEntry))
                        throw new InvalidDataException($"Block BTree has no entry for BID 0x{childBid:X} - the PST may be corrupted or truncated.");

                    // The child is read raw first because an index block has to be recognised
                    // before any decryption is applied to it.
                    byte[] childRaw = ReadRawBlockFromStream(childEntry.Bref.Ib, childEntry.DataSize);
                    if (childRaw.Length >= 8 && childRaw[0] == 0x01 && childRaw[1] == 0x02)
                        throw new InvalidDataException($"Invalid XXBLOCK: child BID 0x{childBid:X} is itself a double-indirect XBLOCK.");

                    if (childRaw.Length >= 8 && childRaw[0] == 0x01 && childRaw[1] == 0x01)
                    {
                        childData = ReadXBlock(childRaw, false);
                    }
                    else
                    {
                        Decrypt(childRaw, childBid);
                        childData = childRaw;
                    }
                }
                else
                {
                    childData = ReadDataBlockDecrypted(childBid);
                }

                if (childData != null && childData.Length > 0)
                {
                    // Example: with totalDataSize 10000 and 8000 bytes already copied, an
                    // 8176-byte child contributes only its first 2000 bytes.
                    int copyLen = Math.Min(childData.Length, combined.Length - combinedPos);
                    if (copyLen > 0)
                    {
                        Array.Copy(childData, 0, combined, combinedPos, copyLen);
                        combinedPos += copyLen;
                    }
                }

                // Stops once the declared size is filled, so trailing child BIDs are never looked
                // up or read.
                if (combinedPos >= combined.Length) break;
            }

            return combined;
        }

        private byte[] ReadDataBlockDecrypted(ulong bid)
        {
            if (!_blockLookup.TryGetValue(bid, out BbtEntry entry))
                throw new InvalidDataException($"Block BTree has no entry for BID 0x{bid:X}.");

            byte[] data = ReadRawBlockFromStream(entry.Bref.Ib, entry.DataSize);
            Decrypt(data, bid);
            return data;
        }

        /// <summary>
        /// All decryption passes through here, so the crypt method given at construction applies to
        /// every data block, including the children of index blocks.
        /// </summary>
        private void Decrypt(byte[] data, ulong bid)
        {
            PstCryptor.Decrypt(data, bid, _cryptMethod);
        }
    }
}
