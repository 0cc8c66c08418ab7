/* Stand-in for the older libewf API that src/LibEWFWrapper.cs declares
 * (libewf.dll): each entry point hands on to Debian's libewf2, which
 * exports only the libewf_handle_* calls and no wide-character ones.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <libewf.h>

/* Converts a UTF-16 string, as .NET marshals LPWStr, to a new UTF-8 one */
static char *utf8(const uint16_t *name)
{
	size_t length = 0;
	while (name[length] != 0)
		length++;
	size_t in_size = length * 2, out_size = length * 3 + 1;
	char *in = (char *) name, *result = calloc(out_size, 1), *out = result;
	iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
	iconv(cd, &in, &in_size, &out, &out_size);
	iconv_close(cd);
	return result;
}

int libewf_check_file_signature_wide(const uint16_t *filename)
{
	char *name = utf8(filename);
	int result = libewf_check_file_signature(name, NULL);
	free(name);
	return result;
}

libewf_handle_t *libewf_open_wide(const uint16_t **filenames, int amount_of_files, uint32_t flags)
{
	libewf_handle_t *handle = NULL;
	char **names = calloc(amount_of_files, sizeof(char *));
	for (int i = 0; i < amount_of_files; i++)
		names[i] = utf8(filenames[i]);
	if (libewf_handle_initialize(&handle, NULL) == 1
	 && libewf_handle_open(handle, names, amount_of_files, flags, NULL) != 1)
		libewf_handle_free(&handle, NULL);
	for (int i = 0; i < amount_of_files; i++)
		free(names[i]);
	free(names);
	return handle;
}

int libewf_signal_abort(libewf_handle_t *handle)
{
	return libewf_handle_signal_abort(handle, NULL);
}

int libewf_close(libewf_handle_t *handle)
{
	int result = libewf_handle_close(handle, NULL);
	libewf_handle_free(&handle, NULL);
	return result;
}

int64_t libewf_seek_offset(libewf_handle_t *handle, int64_t offset)
{
	return libewf_handle_seek_offset(handle, offset, SEEK_SET, NULL);
}

int64_t libewf_get_offset(libewf_handle_t *handle)
{
	off64_t offset = -1;
	return libewf_handle_get_offset(handle, &offset, NULL) == 1 ? offset : -1;
}

int libewf_read_buffer(libewf_handle_t *handle, void *buffer, int buffer_size)
{
	return libewf_handle_read_buffer(handle, buffer, buffer_size, NULL);
}

int libewf_read_random(libewf_handle_t *handle, void *buffer, int buffer_size, int64_t offset)
{
	return libewf_handle_read_random(handle, buffer, buffer_size, offset, NULL);
}

int libewf_raw_read_buffer(libewf_handle_t *handle, void *buffer, int buffer_size,
	int8_t *is_compressed, uint32_t *chunk_crc, int8_t *read_crc)
{
	uint8_t checksum[4];
	return libewf_handle_read_chunk(handle, buffer, buffer_size, is_compressed, checksum, chunk_crc, read_crc, NULL);
}

int libewf_get_sectors_per_chunk(libewf_handle_t *handle, uint32_t *sectors_per_chunk)
{
	return libewf_handle_get_sectors_per_chunk(handle, sectors_per_chunk, NULL);
}

int libewf_get_bytes_per_sector(libewf_handle_t *handle, uint32_t *bytes_per_sector)
{
	return libewf_handle_get_bytes_per_sector(handle, bytes_per_sector, NULL);
}

int libewf_get_amount_of_sectors(libewf_handle_t *handle, uint32_t *amount_of_sectors)
{
	uint64_t sectors = 0;
	int result = libewf_handle_get_number_of_sectors(handle, &sectors, NULL);
	*amount_of_sectors = (uint32_t) sectors;
	return result;
}

int libewf_get_chunk_size(libewf_handle_t *handle, uint32_t *chunk_size)
{
	return libewf_handle_get_chunk_size(handle, chunk_size, NULL);
}

int libewf_get_error_granularity(libewf_handle_t *handle, uint32_t *error_granularity)
{
	return libewf_handle_get_error_granularity(handle, error_granularity, NULL);
}

int libewf_get_compression_values(libewf_handle_t *handle, int8_t *compression_level, uint8_t *compress_empty_block)
{
	return libewf_handle_get_compression_values(handle, compression_level, compress_empty_block, NULL);
}

int libewf_get_media_size(libewf_handle_t *handle, uint64_t *media_size)
{
	return libewf_handle_get_media_size(handle, media_size, NULL);
}

int libewf_get_media_type(libewf_handle_t *handle, uint8_t *media_type)
{
	return libewf_handle_get_media_type(handle, media_type, NULL);
}

int libewf_get_format(libewf_handle_t *handle, uint8_t *format)
{
	return libewf_handle_get_format(handle, format, NULL);
}

int libewf_get_guid(libewf_handle_t *handle, uint8_t *guid, uint32_t size)
{
	return libewf_handle_get_segment_file_set_identifier(handle, guid, size, NULL);
}

int libewf_get_md5_hash(libewf_handle_t *handle, uint8_t *md5_hash, uint32_t size)
{
	return libewf_handle_get_md5_hash(handle, md5_hash, size, NULL);
}

int libewf_get_sha1_hash(libewf_handle_t *handle, uint8_t *sha1_hash, uint32_t size)
{
	return libewf_handle_get_sha1_hash(handle, sha1_hash, size, NULL);
}

int libewf_get_amount_of_header_values(libewf_handle_t *handle, uint32_t *amount_of_values)
{
	return libewf_handle_get_number_of_header_values(handle, amount_of_values, NULL);
}

/* libewf2 keeps the value of the old "compression_type" under "compression_level" */
int libewf_get_header_value(libewf_handle_t *handle, const char *identifier, char *value, uint32_t value_size)
{
	if (strcmp(identifier, "compression_type") == 0)
		identifier = "compression_level";
	return libewf_handle_get_utf8_header_value(handle, (const uint8_t *) identifier, strlen(identifier),
		(uint8_t *) value, value_size, NULL);
}
