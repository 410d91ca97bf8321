/*
 * Decides from the first 14 bytes whether a file is a PST or OST container and which layout it
 * uses. DetectEncoding throws InvalidDataException for files that are too short or carry neither
 * signature, and LooksLikeValidPst turns that into a true or false result with the exception
 * message.
 */
using System;
using System.IO;
using PstProcessor.Core.Models;

namespace PstProcessor.Services.Pst
{
    /// <summary>
    /// Reads the fixed byte signature at offset 0 of a .pst / .ost file and the
    /// 2-byte version field at offset 10 to decide whether the file uses the
    /// ANSI (97) or Unicode (2003+) container layout.
    /// </summary>
    public class PstHeaderDetector
    {
        private static readonly byte[] PstSignature = { 0x21, 0x42, 0x44, 0x4E }; // "!BDN"
        private static readonly byte[] OstSignature = { 0x21, 0x42, 0x44, 0x4F }; // "!BDO"
        private const int VersionOffset = 10;

        public PstEncodingType DetectEncoding(string filePath)
        {
            // FileShare.ReadWrite lets the header be read while another process has the file open
            // for writing.
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var br = new BinaryReader(fs))
            {
                // Reads bytes 0 to 13: the four signature bytes and the version at offsets 10 and
                // 11.
                byte[] header = br.ReadBytes(14);
                if (header.Length < 14)
                    throw new InvalidDataException("File is too small to be a valid PST or OST database.");

                bool isPst = header[0] == PstSignature[0] && header[1] == PstSignature[1]
                        && header[2] == PstSignature[2] && header[3] == PstSignature[3];
                bool isOst = header[0] == OstSignature[0] && header[1] == OstSignature[1]
                        && header[2] == OstSignature[2] && header[3] == OstSignature[3];

                if (!isPst && !isOst)
                    throw new InvalidDataException("Not a recognized Outlook PST/OST file (bad header signature).");

                ushort version = BitConverter.ToUInt16(header, VersionOffset);
                // A version of 23 (0x17) or higher denotes the Unicode layout.
                return version >= 23 ? PstEncodingType.Unicode : PstEncodingType.Ansi;
            }
        }

        /// <summary>
        /// Checks only the length and the signature; a file that passes may still have a damaged
        /// body.
        /// </summary>
        public bool LooksLikeValidPst(string filePath, out string diagnosticMessage)
        {
            try
            {
                DetectEncoding(filePath);
                diagnosticMessage = null;
                return true;
            }
            catch (Exception ex)
            {
                diagnosticMessage = ex.Message;
                return false;
            }
        }
    }
}
