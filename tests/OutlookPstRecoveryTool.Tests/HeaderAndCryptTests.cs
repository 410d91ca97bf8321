/*
 * Tests the low-level pieces: PstHeaderDetector telling Unicode from ANSI and rejecting other
 * files, PstCryptor.Decrypt against fixed answers for each method, and the header CRC as written
 * and after one byte is changed.
 */
using System;
using System.IO;
using PstProcessor.Core.Models;
using PstProcessor.Services.Pst;
using PstProcessor.Services.Pst.Ndb;
using Xunit;

namespace OutlookPstRecoveryTool.Tests
{
    public class HeaderAndCryptTests : TempFolderTest
    {

        [Fact]
        public void DetectEncoding_TellsUnicodeFromAnsiAndRejectsOtherFiles()
        {
            var detector = new PstHeaderDetector();
            string unicode = Path.Combine(_dir, "u.pst"), ansi = Path.Combine(_dir, "a.pst"), text = Path.Combine(_dir, "t.pst");
            // A writer given nothing to add still produces a header the detector recognises.
            new PstFileWriter(unicode: true).Write(unicode);
            new PstFileWriter(unicode: false).Write(ansi);
            File.WriteAllText(text, "This is a plain text file, not an Outlook data file.");

            Assert.Equal(PstEncodingType.Unicode, detector.DetectEncoding(unicode));
            Assert.Equal(PstEncodingType.Ansi, detector.DetectEncoding(ansi));
            // The two checks fail differently: DetectEncoding throws InvalidDataException, while
            // LooksLikeValidPst returns false with a message naming the signature, and gives a
            // null message on success.
            Assert.Throws<InvalidDataException>(() => detector.DetectEncoding(text));
            Assert.True(detector.LooksLikeValidPst(ansi, out var none));
            Assert.Null(none);
            Assert.False(detector.LooksLikeValidPst(text, out var message));
            Assert.Contains("signature", message);
        }

        [Fact]
        public void Decrypt_GivesTheKnownAnswersOfPermuteAndCyclic()
        {
            var permuted = new byte[] { 0, 65 };
            // Method 1 is the permutation cipher; the expected bytes are fixed known answers for
            // this input.
            PstCryptor.Decrypt(permuted, 4, 1);
            Assert.Equal(new byte[] { 71, 0 }, permuted);

            // BID 4 gives w = 4: byte 0 -> R[4]=168 -> S[168]=26 -> I[26]=186, less 4 = 182; the
            // next byte uses w = 5: R[5]=33 -> S[33]=164 -> I[164]=173, less 5 = 168.
            var cyclic = new byte[] { 0, 0 };
            PstCryptor.Decrypt(cyclic, 4, 2);
            Assert.Equal(new byte[] { 182, 168 }, cyclic);

            var plain = new byte[] { 1, 2, 3 };
            // Method 0 leaves the bytes untouched.
            PstCryptor.Decrypt(plain, 4, 0);
            Assert.Equal(new byte[] { 1, 2, 3 }, plain);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void HeaderCrc_IsValidAsWrittenAndInvalidAfterOneByteChanges(bool unicode)
        {
            string path = Path.Combine(_dir, "h.pst");
            new PstFileWriter(unicode).Write(path);
            var encoding = unicode ? PstEncodingType.Unicode : PstEncodingType.Ansi;
            using (var stream = File.OpenRead(path))
            {
                var header = PstFileHeader.Read(stream, encoding);
                Assert.True(header.IsCrcValid);
                // The writer's own CRC over the same header range must equal the stored value, so
                // writer and reader agree on which bytes are covered.
                Assert.Equal(PstFileWriter.Crc(File.ReadAllBytes(path), 8, 471), header.StoredCrcPartial);
            }

            var bytes = File.ReadAllBytes(path);
            // Byte 20 lies inside that range, so changing it must make the stored CRC invalid.
            bytes[20] ^= 0x5A;
            File.WriteAllBytes(path, bytes);
            using (var stream = File.OpenRead(path))
            {
                Assert.False(PstFileHeader.Read(stream, encoding).IsCrcValid);
            }
        }
    }
}
