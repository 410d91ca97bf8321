/*
 * Transforms PST block bytes in place with one of three modes picked by the crypt-method byte:
 * 0x00 leaves data unchanged, 0x01 substitutes each byte through one 256-entry table, and 0x02
 * runs each byte through three tables mixed with a per-byte key derived from the block ID. Decrypt
 * uses the forward tables from PstConstants, and Encrypt uses inverses the static constructor
 * builds once, applying the steps in reverse order. No state changes after type initialization.
 */
namespace PstProcessor.Services.Pst.Ndb
{
    using PstProcessor.Core.Models;
    using System;

    /// <summary>
    /// Provides stateless in-place block cipher decryption and encryption routines matching the Microsoft PST NDB rotation specifications.
    /// </summary>
    internal static class PstCryptor
    {
        /// <summary>
        /// Each inverse table maps a forward table's output back to its input, so
        /// InversePermuteTable[CryptPermuteTable[x]] == x for every byte x.
        /// </summary>
        private static readonly byte[] InversePermuteTable;
        private static readonly byte[] InverseCyclicHigh1Table;
        private static readonly byte[] InverseCyclicHigh2Table;

        static PstCryptor()
        {
            InversePermuteTable = new byte[256];
            InverseCyclicHigh1Table = new byte[256];
            InverseCyclicHigh2Table = new byte[256];

            // This relies on each forward table holding every byte value exactly once; a repeated
            // value would leave some inverse entries at 0 and break round-tripping.
            for (int i = 0; i < 256; i++)
            {
                InversePermuteTable[PstConstants.CryptPermuteTable[i]] = (byte)i;
                InverseCyclicHigh1Table[PstConstants.CryptCyclicHigh1Table[i]] = (byte)i;
                InverseCyclicHigh2Table[PstConstants.CryptCyclicHigh2Table[i]] = (byte)i;
            }
        }

        /// <summary>
        /// Decrypts the block bytes in-place using the file's crypt method.
        /// </summary>
        public static void Decrypt(byte[] data, ulong bid, byte cryptMethod)
        {
            // Null or empty input returns before the switch, so even an unknown crypt method does
            // not throw here.
            if (data == null || data.Length == 0)
            {
                return;
            }

            switch (cryptMethod)
            {
                case 0x00:
                    // Pass-through, no decryption needed.
                    break;

                case 0x01:
                    // Basic permutation cipher.
                    for (int i = 0; i < data.Length; i++)
                    {
                        data[i] = PstConstants.CryptPermuteTable[data[i]];
                    }
                    break;

                case 0x02:
                    // Strong rotation-based cipher.
                    uint bidLow = (uint)(bid & 0xFFFFFFFF);
                    // The key folds the low 32 bits of the BID into 16 bits by XORing its halves;
                    // for bid 0x00010002 this gives 0x0001 ^ 0x0002 = 0x0003.
                    ushort cyclicKey = (ushort)(((bidLow & 0xFFFF0000) >> 16) ^ (bidLow & 0xFFFF));

                    for (int i = 0; i < data.Length; i++)
                    {
                        // With key 0x0003, keyLow is 0x03 and keyHigh is 0x00; byte additions and
                        // subtractions wrap modulo 256.
                        byte keyLow = (byte)(cyclicKey & 0xFF);
                        byte keyHigh = (byte)((cyclicKey & 0xFF00) >> 8);

                        byte b = data[i];
                        b += keyLow;
                        b = PstConstants.CryptCyclicHigh1Table[b];
                        b += keyHigh;
                        b = PstConstants.CryptCyclicHigh2Table[b];
                        b -= keyHigh;
                        b = PstConstants.CryptPermuteTable[b];
                        b -= keyLow;

                        data[i] = b;

                        // The key advances once per byte and wraps from 0xFFFF to 0, so the same
                        // plaintext byte encodes differently at each position.
                        cyclicKey++;
                    }
                    break;

                default:
                    // Only reached for non-empty data, so callers must pass a method the file
                    // header actually declares.
                    throw new NotSupportedException($"Unknown or unsupported PST crypt method: 0x{cryptMethod:X2}.");
            }
        }

        /// <summary>
        /// Encrypts the block bytes in-place using the specified crypt method.
        /// Mirrors Decrypt() with inverse lookup tables so that Encrypt+Decrypt
        /// round-trips back to the original plaintext.
        /// </summary>
        public static void Encrypt(byte[] data, ulong bid, byte cryptMethod)
        {
            if (data == null || data.Length == 0)
            {
                return;
            }

            switch (cryptMethod)
            {
                case 0x00:
                    // Pass-through, no encryption needed.
                    break;

                case 0x01:
                    // Basic permutation cipher.
                    for (int i = 0; i < data.Length; i++)
                    {
                        data[i] = InversePermuteTable[data[i]];
                    }
                    break;

                case 0x02:
                    // Strong rotation-based cipher (inverse of Decrypt).
                    uint bidLow = (uint)(bid & 0xFFFFFFFF);
                    // Uses the same key derivation as Decrypt, so a block must be encrypted and
                    // decrypted with the same BID.
                    ushort cyclicKey = (ushort)(((bidLow & 0xFFFF0000) >> 16) ^ (bidLow & 0xFFFF));

                    for (int i = 0; i < data.Length; i++)
                    {
                        byte keyLow = (byte)(cyclicKey & 0xFF);
                        byte keyHigh = (byte)((cyclicKey & 0xFF00) >> 8);

                        byte b = data[i];
                        b += keyLow;
                        // Each table step here undoes the matching Decrypt step taken in reverse
                        // order: inverse permute first, then inverse high-2, then inverse high-1.
                        b = InversePermuteTable[b];
                        b += keyHigh;
                        b = InverseCyclicHigh2Table[b];
                        b -= keyHigh;
                        b = InverseCyclicHigh1Table[b];
                        b -= keyLow;

                        data[i] = b;

                        cyclicKey++;
                    }
                    break;

                default:
                    throw new NotSupportedException($"Unknown or unsupported PST crypt method: 0x{cryptMethod:X2}.");
            }
        }
    }
}
