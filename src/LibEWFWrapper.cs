/*
 * Exposes the native libewf.dll to C# as static P/Invoke methods on EWFFile, each taking the
 * IntPtr handle that OpenWide returns. A caller opens one or more segment files with OpenWide and
 * an OPEN_* flag value, then seeks, reads and queries metadata through that handle, and finally
 * releases it with Close. The ReadBuffer and ReadRawBuffer overloads that take a byte array pin it
 * and forward its address to the private or pointer-based imports. All the named header getters go
 * through GetHeaderValue with a fixed identifier string, and the internal enums give names to the
 * numeric codes the native getters report.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace LibEWFWrapper
{
    /// <summary>
    /// Names for the level that GetCompressionValues reports as an sbyte, so that value can be cast
    /// to this enum.
    /// </summary>
    internal enum LIBEWF_COMPRESSION_LEVELS
    {
        LIBEWF_COMPRESSION_NONE = 0,
        LIBEWF_COMPRESSION_FAST = 1,
        LIBEWF_COMPRESSION_BEST = 2
    }

    internal enum LIBEWF_DATE_FORMATS
    {
        LIBEWF_DATE_FORMAT_DAYMONTH = 1,
        LIBEWF_DATE_FORMAT_MONTHDAY = 2,
        LIBEWF_DATE_FORMAT_ISO8601 = 3,
        LIBEWF_DATE_FORMAT_CTIME = 4
    }

    /// <summary>
    /// GetFormat reports a byte that can be cast here; because the values are not contiguous, a
    /// byte that matches no member casts to an unnamed enum value instead of failing.
    /// </summary>
    internal enum LIBEWF_FORMAT
    {
        LIBEWF_FORMAT_UNKNOWN = 0,
        LIBEWF_FORMAT_ENCASE1 = 1,
        LIBEWF_FORMAT_ENCASE2 = 2,
        LIBEWF_FORMAT_ENCASE3 = 3,
        LIBEWF_FORMAT_ENCASE4 = 4,
        LIBEWF_FORMAT_ENCASE5 = 5,
        LIBEWF_FORMAT_ENCASE6 = 6,
        LIBEWF_FORMAT_SMART = 14,
        LIBEWF_FORMAT_FTK = 15,
        LIBEWF_FORMAT_LVF = 16,
        LIBEWF_FORMAT_LINEN5 = 37,
        LIBEWF_FORMAT_LINEN6 = 38,
        LIBEWF_FORMAT_EWF = 112,
        LIBEWF_FORMAT_EWFX = 113
    }

    /// <summary>
    /// These are single-bit values (0x02, 0x04, 0x08) and can be combined with bitwise OR, but the
    /// enum has no [Flags] attribute, so ToString will not list the combined names.
    /// </summary>
    internal enum LIBEWF_MEDIA_FLAGS
    {
        LIBEWF_MEDIA_FLAG_PHYSICAL = 0x02,
        LIBEWF_MEDIA_FLAG_FASTBLOC = 0x04,
        LIBEWF_MEDIA_FLAG_TABLEAU = 0x08
    }

    /// <summary>
    /// Names for the byte that GetMediaType reports.
    /// </summary>
    internal enum LIBEWF_MEDIA_TYPES
    {
        LIBEWF_MEDIA_TYPE_REMOVABLE = 0x00,
        LIBEWF_MEDIA_TYPE_FIXED = 0x01,
        LIBEWF_MEDIA_TYPE_OPTICAL = 0x03,
        LIBEWF_MEDIA_TYPE_MEMORY = 0x10
    }

    internal enum LIBEWF_SEGMENT_FILE_TYPES
    {
        LIBEWF_SEGMENT_FILE_TYPE_DWF = 100,
        LIBEWF_SEGMENT_FILE_TYPE_EWF = 69,
        LIBEWF_SEGMENT_FILE_TYPE_LWF = 76
    }

    internal enum LIBEWF_VOLUME_TYPES
    {
        LIBEWF_VOLUME_TYPE_LOGICAL = 0,
        LIBEWF_VOLUME_TYPE_PHYSICAL = 1
    }

    public class EWFFile
    {
        /// <summary>
        /// Every import names this DLL, so it is loaded at the first native call, and all calls
        /// share the one loaded copy.
        /// </summary>
        private const string DLLName = "libewf.dll";

        [DllImport(DLLName, EntryPoint = "libewf_check_file_signature_wide", CharSet = CharSet.Unicode)]
        public static extern int CheckFileSignatureWide([In][MarshalAs(UnmanagedType.LPWStr)] string filename);

        /// <summary>
        /// The string array is marshaled as an array of UTF-16 string pointers, and amount_of_files
        /// tells the native side how many entries to read, so it should equal filenames.Length;
        /// flags takes one of the OPEN_* values below.
        /// </summary>
        [DllImport(DLLName, EntryPoint = "libewf_open_wide", CharSet = CharSet.Unicode)]
        public static extern System.IntPtr OpenWide([In][MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] filenames, int amount_of_files, uint flags);

        [DllImport(DLLName, EntryPoint = "libewf_signal_abort", CharSet = CharSet.Unicode)]
        public static extern int Abort([In]System.IntPtr handle);

        [DllImport(DLLName, EntryPoint = "libewf_close", CharSet = CharSet.Unicode)]
        public static extern int Close([In]System.IntPtr handle);

        /// <summary>
        /// The offset is 64-bit so positions past 2 GiB can be addressed.
        /// </summary>
        [DllImport(DLLName, EntryPoint = "libewf_seek_offset", CharSet = CharSet.Unicode)]
        public static extern Int64 SeekOffset([In]System.IntPtr handle, [In]Int64 offset);

        [DllImport(DLLName, EntryPoint = "libewf_get_offset", CharSet = CharSet.Unicode)]
        public static extern Int64 GetOffset([In]System.IntPtr handle);

        /// <summary>
        /// Pointer-based import; the public overload below takes a managed array and supplies the
        /// pointer.
        /// </summary>
        [DllImport(DLLName, EntryPoint = "libewf_read_buffer", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int ReadBuffer(
            [In]System.IntPtr handle,
            [In][Out] System.IntPtr buffer,
            [In]int buffer_size);

        /// <summary>
        /// Pins buffer with fixed so the garbage collector cannot move it while native code writes
        /// into it; the native side writes up to bufferSize bytes, so bufferSize must not exceed
        /// buffer.Length. A zero size returns 0 without calling native code.
        /// </summary>
        public static unsafe int ReadBuffer(System.IntPtr handle, byte[] buffer, int bufferSize)
        {
            if (bufferSize == 0)
            {
                return 0;
            }
            // Overwritten by the native result; the caller receives whatever count or status the
            // native read returns.
            int numRead = -1;
            fixed (byte* cursor = buffer)
            {
                numRead = ReadBuffer(handle, new IntPtr(cursor), bufferSize);
            }
            return numRead;
        }

        /// <summary>
        /// There is no array overload for this import, so the caller must supply pinned or
        /// unmanaged memory of at least buffer_size bytes.
        /// </summary>
        [DllImport(DLLName, EntryPoint = "libewf_read_random", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int ReadRandom(
            [In]System.IntPtr handle,
            [In][Out] System.IntPtr buffer,
            [In]int buffer_size,
            [In]Int64 offset);

        /// <summary>
        /// The native call fills the three ref values for the chunk it reads, so the caller sees
        /// them updated after the call.
        /// </summary>
        [DllImport(DLLName, EntryPoint = "libewf_raw_read_buffer", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int ReadRawBuffer(
            [In]System.IntPtr handle,
            [In][Out] System.IntPtr buffer,
            int bufferSize,
            ref sbyte isCompressed,
            ref uint chunkCrc,
            ref sbyte readCrc);

        [DllImport(DLLName, EntryPoint = "libewf_get_sectors_per_chunk", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetSectorsPerChunk(
            [In]System.IntPtr handle,
            ref uint sectorsPerChunk);

        [DllImport(DLLName, EntryPoint = "libewf_get_bytes_per_sector", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetBytesPerSector(
            [In]System.IntPtr handle,
            ref uint bytes_per_sector);

        [DllImport(DLLName, EntryPoint = "libewf_get_amount_of_sectors", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetAmountOfSectors(
            [In]System.IntPtr handle,
            ref uint amount_of_sectors);

        [DllImport(DLLName, EntryPoint = "libewf_get_chunk_size", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetChunkSize(
            [In]System.IntPtr handle,
            ref uint chunk_size);

        [DllImport(DLLName, EntryPoint = "libewf_get_error_granularity", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetErrorGranularity(
            [In]System.IntPtr handle,
            ref uint error_granularity);

        [DllImport(DLLName, EntryPoint = "libewf_get_compression_values", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetCompressionValues(
            [In]System.IntPtr handle,
            ref sbyte compression_level,
            ref byte compress_empty_block);

        [DllImport(DLLName, EntryPoint = "libewf_get_media_size", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetMediaSize(
            [In]System.IntPtr handle,
            ref UInt64 media_size);

        [DllImport(DLLName, EntryPoint = "libewf_get_media_type", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetMediaType(
            [In]System.IntPtr handle,
            ref byte media_type);

        [DllImport(DLLName, EntryPoint = "libewf_get_format", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetFormat(
            [In]System.IntPtr handle,
            ref byte format);

        /// <summary>
        /// The ref byte is the start of the output area: pass the first element of an array (ref
        /// arr[0]) so the native side writes size bytes from there, and keep size no larger than
        /// the array. GetMD5Hash and GetSHA1Hash follow the same pattern.
        /// </summary>
        [DllImport(DLLName, EntryPoint = "libewf_get_guid", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetGUID(
            [In]System.IntPtr handle,
            ref byte guid,
            uint size);

        [DllImport(DLLName, EntryPoint = "libewf_get_md5_hash", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetMD5Hash(
            [In]System.IntPtr handle,
            ref byte md5_hash,
            uint size);

        [DllImport(DLLName, EntryPoint = "libewf_get_sha1_hash", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetSHA1Hash(
            [In]System.IntPtr handle,
            ref byte sha1_hash,
            uint size);

        [DllImport(DLLName, EntryPoint = "libewf_get_amount_of_header_values", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetAmountOfHeaderValues(
            [In]System.IntPtr handle,
            ref uint amount_of_values);

        /// <summary>
        /// Ansi marshaling sends identifier as a narrow string and copies the native text back into
        /// the StringBuilder, whose capacity must be at least value_size characters.
        /// </summary>
        [DllImport(DLLName, EntryPoint = "libewf_get_header_value", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int GetHeaderValue(
            [In]System.IntPtr handle,
            [In]string identifier,
            StringBuilder value,
            [In]uint value_size);

        /// <summary>
        /// Open mode bits: read is 1, write is 2 and resume is 16.
        /// </summary>
        public static uint FLAG_READ = 1;
        public static uint FLAG_WRITE = 1 << 1;
        public static uint FLAG_RESUME = 1 << 4;

        /// <summary>
        /// 1572864000 bytes is 1500 × 1024 × 1024, that is, 1500 MiB.
        /// </summary>
        public static int LIBEWF_DEFAULT_SEGMENT_FILE_SIZE = 1572864000;
        public static byte LIBEWF_FLAG_COMPRESS_EMPTY_BLOCK = 0x01;

        public static string LIBEWF_COMPRESSION_TYPE_NONE = "n";
        public static string LIBEWF_COMPRESSION_TYPE_FAST = "f";
        public static string LIBEWF_COMPRESSION_TYPE_BEST = "b";

        /// <summary>
        /// Combined open modes: OPEN_WRITE_RESUME is 2 | 16 = 18 and OPEN_READ_WRITE is 1 | 2 = 3.
        /// </summary>
        public static uint OPEN_READ = EWFFile.FLAG_READ;
        public static uint OPEN_WRITE = EWFFile.FLAG_WRITE;
        public static uint OPEN_WRITE_RESUME = EWFFile.FLAG_WRITE | EWFFile.FLAG_RESUME;
        public static uint OPEN_READ_WRITE = EWFFile.FLAG_READ | EWFFile.FLAG_WRITE;

        /// <summary>
        /// Pins buffer in the same way as ReadBuffer and passes the three ref values straight
        /// through, so the caller sees the values the native call writes. A zero size returns 0
        /// without calling native code and leaves the ref values unchanged.
        /// </summary>
        public static unsafe int ReadRawBuffer(
            System.IntPtr handle,
            byte[] buffer,
            int bufferSize,
            ref sbyte isCompressed,
            ref uint chunkCrc,
            ref sbyte readCrc)
        {
            if (bufferSize == 0)
            {
                return 0;
            }
            int numRead = -1;
            fixed (byte* cursor = buffer)
            {
                numRead = ReadRawBuffer(handle, new IntPtr(cursor), bufferSize, ref isCompressed, ref chunkCrc, ref readCrc);
            }
            return numRead;
        }

        private static uint INFO_HANDLE_VALUE_SIZE = 512;

        /// <summary>
        /// Allocates a StringBuilder with a capacity of 32767 characters, passes that capacity as
        /// the size limit, and returns the builder's text. The native status code is not passed on,
        /// so the caller gets only the text.
        /// </summary>
        public static string GetHeaderValue(IntPtr handle, string identifier)
        {
            // 32767 fits in a UInt16 and is widened implicitly to the uint that the import
            // expects.
            UInt16 valueSize = 32767;
            StringBuilder sbValue = new StringBuilder(valueSize);
            GetHeaderValue(handle, identifier, sbValue, valueSize);
            return sbValue.ToString();
        }

        /// <summary>
        /// Each getter from here to the end is a one-line call to GetHeaderValue with a fixed
        /// identifier string.
        /// </summary>
        public static string GetCaseNumber(IntPtr handle)
        {
            return GetHeaderValue(handle, "case_number");
        }

        public static string GetDescription(IntPtr handle)
        {
            return GetHeaderValue(handle, "description");
        }

        public static string GetExaminerName(IntPtr handle)
        {
            return GetHeaderValue(handle, "examiner_name");
        }

        public static string GetEvidenceNumber(IntPtr handle)
        {
            return GetHeaderValue(handle, "evidence_number");
        }

        public static string GetNotes(IntPtr handle)
        {
            return GetHeaderValue(handle, "notes");
        }

        public static string GetAcquiryDate(IntPtr handle)
        {
            return GetHeaderValue(handle, "acquiry_date");
        }

        public static string GetSystemDate(IntPtr handle)
        {
            return GetHeaderValue(handle, "system_date");
        }

        /// <summary>
        /// The identifier differs from the method name: it is "acquiry_operating_system".
        /// </summary>
        public static string GetOperatingSystem(IntPtr handle)
        {
            return GetHeaderValue(handle, "acquiry_operating_system");
        }

        public static string GetSoftwareVersion(IntPtr handle)
        {
            return GetHeaderValue(handle, "acquiry_software_version");
        }

        /// <summary>
        /// Returns the header's text form, which is separate from the numeric level that
        /// GetCompressionValues reports.
        /// </summary>
        public static string GetCompressionType(IntPtr handle)
        {
            return GetHeaderValue(handle, "compression_type");
        }

        public static string GetModel(IntPtr handle)
        {
            return GetHeaderValue(handle, "model");
        }

        public static string GetSerialNumber(IntPtr handle)
        {
            return GetHeaderValue(handle, "serial_number");
        }
    }
}
