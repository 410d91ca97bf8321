namespace PstProcessor.Services.Pst.Ndb
{
    /// <summary>
    /// CRC-32 of [MS-PST] 5.3: reflected polynomial 0xEDB88320, table driven, the register
    /// starting at the seed and no final inversion.
    /// </summary>
    internal static class PstCrc32
    {
        private static readonly uint[] Table = BuildTable();

        private static uint[] BuildTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                table[i] = c;
            }
            return table;
        }

        public static uint ComputeCrc(byte[] buffer, int offset, int length, uint seed)
        {
            uint crc = seed;
            for (int i = offset; i < offset + length; i++)
            {
                crc = Table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
            }
            return crc;
        }
    }
}
