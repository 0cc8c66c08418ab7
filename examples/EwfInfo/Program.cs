/*
 * Prints the facts an EWF image records about itself and checks its data against them. It confirms
 * the first path is EWF, opens every argument as one set of segment files, and prints the media
 * values and the header values. It then prints the MD5 and SHA1 stored in the image, reads the
 * whole media through the handle, and prints a freshly computed MD5 beside them for comparison. It
 * returns 1 if the signature check fails and 0 otherwise.
 */
using System;
using System.Security.Cryptography;
using LibEWFWrapper;

// Prints what an EWF image holds: dotnet run --project examples/EwfInfo -- IMAGE.E01 [IMAGE.E02 ...]
if (EWFFile.CheckFileSignatureWide(args[0]) != 1)
{
    Console.WriteLine($"{args[0]} is no EWF file");
    return 1;
}
// Every argument is passed as a segment of one image, so all its segment files must be listed.
IntPtr handle = EWFFile.OpenWide(args, args.Length, EWFFile.OPEN_READ);

// The getters fill these through ref parameters, so each needs a value before the call.
byte format = 0, mediaType = 0, compressEmptyBlock = 0;
sbyte compressionLevel = 0;
uint sectors = 0, bytesPerSector = 0, chunkSize = 0;
ulong mediaSize = 0;
EWFFile.GetFormat(handle, ref format);
EWFFile.GetMediaType(handle, ref mediaType);
EWFFile.GetAmountOfSectors(handle, ref sectors);
EWFFile.GetBytesPerSector(handle, ref bytesPerSector);
EWFFile.GetMediaSize(handle, ref mediaSize);
EWFFile.GetChunkSize(handle, ref chunkSize);
EWFFile.GetCompressionValues(handle, ref compressionLevel, ref compressEmptyBlock);
Console.WriteLine($"Format: {format}");
Console.WriteLine($"Media type: {mediaType}");
Console.WriteLine($"Amount of sectors: {sectors}");
Console.WriteLine($"Bytes per sector: {bytesPerSector}");
Console.WriteLine($"Media size: {mediaSize}");
Console.WriteLine($"Chunk size: {chunkSize}");
Console.WriteLine($"Compression values: level {compressionLevel}, compress empty block {compressEmptyBlock}");

// Pairing each label with a getter lets one loop print all twelve header values; each method group
// converts to Func<IntPtr, string>.
var headerValues = new (string, Func<IntPtr, string>)[]
{
    ("Case number", EWFFile.GetCaseNumber), ("Description", EWFFile.GetDescription),
    ("Examiner name", EWFFile.GetExaminerName), ("Evidence number", EWFFile.GetEvidenceNumber),
    ("Notes", EWFFile.GetNotes), ("Acquiry date", EWFFile.GetAcquiryDate), ("System date", EWFFile.GetSystemDate),
    ("Operating system", EWFFile.GetOperatingSystem), ("Software version", EWFFile.GetSoftwareVersion),
    ("Compression type", EWFFile.GetCompressionType), ("Model", EWFFile.GetModel), ("Serial number", EWFFile.GetSerialNumber),
};
foreach (var (name, getValue) in headerValues)
{
    Console.WriteLine($"{name}: {getValue(handle)}");
}

var md5 = new byte[16];
var sha1 = new byte[20];
// Passing ref to the first element hands the native side the array's start with its length: 16
// bytes for MD5, 20 for SHA1.
EWFFile.GetMD5Hash(handle, ref md5[0], (uint)md5.Length);
EWFFile.GetSHA1Hash(handle, ref sha1[0], (uint)sha1.Length);
Console.WriteLine($"MD5 stored: {Convert.ToHexString(md5).ToLowerInvariant()}");
Console.WriteLine($"SHA1 stored: {Convert.ToHexString(sha1).ToLowerInvariant()}");

using var computed = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
// Reading in chunk-size pieces ends when ReadBuffer returns zero or less; appending only the bytes
// read keeps a short last read from hashing stale bytes.
var buffer = new byte[chunkSize];
int read;
while ((read = EWFFile.ReadBuffer(handle, buffer, buffer.Length)) > 0)
{
    computed.AppendData(buffer, 0, read);
}
Console.WriteLine($"MD5 computed: {Convert.ToHexString(computed.GetHashAndReset()).ToLowerInvariant()}");

EWFFile.Close(handle);
return 0;
