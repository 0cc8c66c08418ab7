/*
 * xUnit tests run the EWFFile wrapper against images that ewfacquire builds from known random
 * bytes. ImageFixture writes the raw file and acquires it once for the whole class. xUnit makes a
 * new EWFFileTests for each test, so every test gets its own handle on the two-segment image,
 * opened in the constructor and closed in Dispose. The tests compare what the wrapper reads and
 * reports with the raw bytes, their hashes and the acquisition options.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using LibEWFWrapper;
using Xunit;

namespace LibEWFWrapper.Tests
{
    // A raw file of random bytes with its second chunk zeroed, acquired with ewfacquire under a path
    // that is not plain ASCII: into two EnCase 6 segment files, and into an EnCase 2 file, whose
    // header keeps the compression type.
    public class ImageFixture : IDisposable
    {
        /// <summary>
        /// 32768 bytes is 64 sectors of 512 bytes, the values MediaValues expects.
        /// </summary>
        public const int ChunkSize = 32768;
        /// <summary>
        /// A fresh GUID keeps runs apart, and the non-ASCII characters make the wide-path calls
        /// handle Unicode.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "ewf-ä€-" + Guid.NewGuid());
        /// <summary>
        /// 48 chunks make 1572864 bytes of mostly random data, more than the 1048576-byte segment
        /// size given below, which is why the img image takes two segment files.
        /// </summary>
        public readonly byte[] Raw = new byte[48 * ChunkSize];
        public string RawPath => Path.Combine(Dir, "raw.bin");

        public ImageFixture()
        {
            Directory.CreateDirectory(Dir);
            // A fixed seed gives the same bytes on every run.
            new Random(1).NextBytes(Raw);
            // This zeroes bytes 32768 to 65535, the second chunk, which ReadRawBuffer expects to
            // find compressed.
            Array.Clear(Raw, ChunkSize, ChunkSize);
            File.WriteAllBytes(RawPath, Raw);
            Acquire("img", "-S", "1048576", "-d", "sha1");
            Acquire("old", "-f", "encase2", "-C", "case 7", "-D", "a disk", "-e", "Ann", "-E", "ev 3", "-N", "some notes");
        }

        /// <summary>
        /// Sorting puts E01 before E02, because Directory.GetFiles does not promise an order.
        /// </summary>
        public string[] Segments(string target) => Directory.GetFiles(Dir, target + ".E*").OrderBy(name => name).ToArray();

        private void Acquire(string target, params string[] options)
        {
            // Both images use best compression, with the raw file as the last, positional
            // argument; the per-image options go in between.
            var acquire = Process.Start("ewfacquire",
                new[] { "-u", "-q", "-c", "best", "-t", Path.Combine(Dir, target) }.Concat(options).Append(RawPath));
            acquire.WaitForExit();
            // A failed acquisition fails the fixture, and with it every test.
            Assert.Equal(0, acquire.ExitCode);
        }

        public void Dispose() => Directory.Delete(Dir, true);
    }

    public class EWFFileTests : IClassFixture<ImageFixture>, IDisposable
    {
        private readonly ImageFixture image;
        private readonly IntPtr handle;

        public EWFFileTests(ImageFixture image)
        {
            this.image = image;
            handle = EWFFile.OpenWide(image.Segments("img"), 2, EWFFile.OPEN_READ);
        }

        public void Dispose() => EWFFile.Close(handle);

        [Fact]
        public void CheckFileSignatureWide()
        {
            // The results are 1 for an EWF file, 0 for a readable file that is not EWF, and -1
            // when the file cannot be opened.
            Assert.Equal(1, EWFFile.CheckFileSignatureWide(image.Segments("img")[0]));
            Assert.Equal(0, EWFFile.CheckFileSignatureWide(image.RawPath));
            Assert.Equal(-1, EWFFile.CheckFileSignatureWide(Path.Combine(image.Dir, "missing.E01")));
        }

        [Fact]
        public void OpenWideAndClose()
        {
            string[] segments = image.Segments("img");
            Assert.Equal(2, segments.Length);
            IntPtr opened = EWFFile.OpenWide(segments, 2, EWFFile.OPEN_READ);
            Assert.NotEqual(IntPtr.Zero, opened);
            Assert.Equal(0, EWFFile.Close(opened));
            // A file that is not EWF gives IntPtr.Zero rather than a handle.
            Assert.Equal(IntPtr.Zero, EWFFile.OpenWide(new[] { image.RawPath }, 1, EWFFile.OPEN_READ));
        }

        [Fact]
        public void SeekOffsetGetOffsetAndReadBuffer()
        {
            var buffer = new byte[50000];
            Assert.Equal(0, EWFFile.ReadBuffer(handle, buffer, 0));
            Assert.Equal(buffer.Length, EWFFile.ReadBuffer(handle, buffer, buffer.Length));
            // SeekOffset returns the new offset.
            Assert.Equal(40000, EWFFile.SeekOffset(handle, 40000));
            Assert.Equal(40000, EWFFile.GetOffset(handle));
            Assert.Equal(buffer.Length, EWFFile.ReadBuffer(handle, buffer, buffer.Length));
            Assert.Equal(image.Raw.Skip(40000).Take(buffer.Length), buffer);
            // The read moved the offset from 40000 to 90000.
            Assert.Equal(90000, EWFFile.GetOffset(handle));
        }

        [Fact]
        public unsafe void ReadRandom()
        {
            var buffer = new byte[50000];
            fixed (byte* pointer = buffer)
            {
                // The fixed block pins the array so its address stays valid during the native
                // call; this reads bytes 1000000 to 1049999 without using the current offset.
                Assert.Equal(buffer.Length, EWFFile.ReadRandom(handle, (IntPtr)pointer, buffer.Length, 1000000));
            }
            Assert.Equal(image.Raw.Skip(1000000).Take(buffer.Length), buffer);
        }

        [Fact]
        public void ReadRawBuffer()
        {
            // The four bytes past the chunk hold the stored checksum.
            var buffer = new byte[ImageFixture.ChunkSize + 4];
            sbyte isCompressed = -1, readCrc = 0;
            uint crc = 0;
            Assert.Equal(buffer.Length, EWFFile.ReadRawBuffer(handle, buffer, buffer.Length, ref isCompressed, ref crc, ref readCrc));
            Assert.Equal(0, isCompressed);
            Assert.Equal(1, readCrc);
            Assert.Equal(image.Raw.Take(ImageFixture.ChunkSize), buffer.Take(ImageFixture.ChunkSize));
            // The checksum is Adler-32: a starts at 1, b at 0, both taken mod 65521, combined as b
            // shifted left 16 bits OR a.
            uint a = 1, b = 0;
            foreach (byte value in buffer.Take(ImageFixture.ChunkSize))
            {
                a = (a + value) % 65521;
                b = (b + a) % 65521;
            }
            Assert.Equal(b << 16 | a, crc);

            // The second raw read returns the zeroed chunk, which compression shrinks to between 1
            // and 1000 bytes.
            int read = EWFFile.ReadRawBuffer(handle, buffer, buffer.Length, ref isCompressed, ref crc, ref readCrc);
            Assert.Equal(1, isCompressed);
            Assert.InRange(read, 1, 1000);
        }

        [Fact]
        public void MediaValues()
        {
            uint value = 0;
            Assert.Equal(1, EWFFile.GetSectorsPerChunk(handle, ref value));
            Assert.Equal(64u, value);
            Assert.Equal(1, EWFFile.GetBytesPerSector(handle, ref value));
            Assert.Equal(512u, value);
            Assert.Equal(1, EWFFile.GetAmountOfSectors(handle, ref value));
            // 1572864 / 512 gives 3072 sectors.
            Assert.Equal((uint)image.Raw.Length / 512, value);
            Assert.Equal(1, EWFFile.GetChunkSize(handle, ref value));
            Assert.Equal((uint)ImageFixture.ChunkSize, value);
            Assert.Equal(1, EWFFile.GetErrorGranularity(handle, ref value));
            Assert.Equal(64u, value);
            sbyte level = -1;
            byte flags = 0xff;
            Assert.Equal(1, EWFFile.GetCompressionValues(handle, ref level, ref flags));
            // A level of 2 matches the best-compression option, and flags of 0 mean empty-block
            // compression is off.
            Assert.Equal(2, level);
            Assert.Equal(0, flags);
            ulong size = 0;
            Assert.Equal(1, EWFFile.GetMediaSize(handle, ref size));
            Assert.Equal((ulong)image.Raw.Length, size);
            byte type = 0xff;
            Assert.Equal(1, EWFFile.GetMediaType(handle, ref type));
            Assert.Equal(1, type);
            Assert.Equal(1, EWFFile.GetFormat(handle, ref type));
            Assert.Equal(6, type);
            var guid = new byte[16];
            Assert.Equal(1, EWFFile.GetGUID(handle, ref guid[0], 16));
        }

        [Fact]
        public void GetMD5HashAndGetSHA1Hash()
        {
            var md5 = new byte[16];
            var sha1 = new byte[20];
            Assert.Equal(1, EWFFile.GetMD5Hash(handle, ref md5[0], 16));
            Assert.Equal(1, EWFFile.GetSHA1Hash(handle, ref sha1[0], 20));
            // The stored hashes must equal hashes of Raw itself, so the image holds exactly those
            // bytes.
            Assert.Equal(MD5.HashData(image.Raw), md5);
            Assert.Equal(SHA1.HashData(image.Raw), sha1);
        }

        [Fact]
        public void HeaderValues()
        {
            // This local handle hides the field and opens the single-segment EnCase 2 image; it is
            // closed at the end of the method.
            IntPtr handle = EWFFile.OpenWide(image.Segments("old"), 1, EWFFile.OPEN_READ);
            uint amount = 0;
            Assert.Equal(1, EWFFile.GetAmountOfHeaderValues(handle, ref amount));
            Assert.Equal(17u, amount);
            Assert.Equal("case 7", EWFFile.GetCaseNumber(handle));
            Assert.Equal("a disk", EWFFile.GetDescription(handle));
            Assert.Equal("Ann", EWFFile.GetExaminerName(handle));
            Assert.Equal("ev 3", EWFFile.GetEvidenceNumber(handle));
            Assert.Equal("some notes", EWFFile.GetNotes(handle));
            // This assumes the test runs in the same year the fixture acquired the image.
            Assert.EndsWith(DateTime.Now.Year.ToString(), EWFFile.GetAcquiryDate(handle));
            Assert.Equal(EWFFile.GetAcquiryDate(handle), EWFFile.GetSystemDate(handle));
            Assert.Equal("Linux", EWFFile.GetOperatingSystem(handle));
            Assert.Equal("20140813", EWFFile.GetSoftwareVersion(handle));
            Assert.Equal(EWFFile.LIBEWF_COMPRESSION_TYPE_BEST, EWFFile.GetCompressionType(handle));
            // No model or serial number was given, so both come back empty.
            Assert.Equal("", EWFFile.GetModel(handle));
            Assert.Equal("", EWFFile.GetSerialNumber(handle));
            EWFFile.Close(handle);
        }

        [Fact]
        public void Abort()
        {
            Assert.Equal(1, EWFFile.Abort(handle));
        }
    }
}
