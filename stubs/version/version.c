/*
 * Stand-in for Windows' version.dll under Mono on Linux, built as libversion.so: the three
 * functions that Win32Imports calls. It reads the RT_VERSION resource of a PE file (PE32 and
 * PE32+) and walks its VS_VERSIONINFO blocks. A value comes back as a pointer into the caller's
 * buffer: a binary value where it stands, a text value as UTF-8 in the room that
 * GetFileVersionInfoSize leaves after the resource.
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define RT_VERSION 16

static uint32_t u16(const unsigned char *p) { return p[0] | p[1] << 8; }
static uint32_t u32(const unsigned char *p) { return u16(p) | u16(p + 2) << 16; }
static uint32_t align4(uint32_t offset) { return (offset + 3) & ~3u; }

/* Reads the whole file into a malloc'd buffer, or gives NULL. */
static unsigned char *read_file(const char *name, uint32_t *size)
{
	FILE *file = fopen(name, "rb");
	unsigned char *data = NULL;
	long length;
	if (!file)
		return NULL;
	if (fseek(file, 0, SEEK_END) == 0 && (length = ftell(file)) > 0 && length < 0x7fffffff
		&& fseek(file, 0, SEEK_SET) == 0 && (data = malloc(length))
		&& fread(data, 1, length, file) != (size_t)length) {
		free(data);
		data = NULL;
	}
	fclose(file);
	*size = data ? (uint32_t)length : 0;
	return data;
}

/* Turns an RVA into a file offset through the section table, or gives 0. */
static uint32_t file_offset(const unsigned char *f, uint32_t sections, uint32_t count, uint32_t rva)
{
	uint32_t i;
	for (i = 0; i < count; i++) {
		const unsigned char *section = f + sections + 40 * i;
		if (rva >= u32(section + 12) && rva - u32(section + 12) < u32(section + 16))
			return rva - u32(section + 12) + u32(section + 20);
	}
	return 0;
}

/* Finds the version resource of a PE file: its offset in the file, with its length, or 0. */
static uint32_t find_version(const unsigned char *f, uint32_t size, uint32_t *length)
{
	uint32_t pe, optional, sections, count, root, dir, level, i, n, entry;
	if (size < 64 || f[0] != 'M' || f[1] != 'Z')
		return 0;
	pe = u32(f + 0x3c);
	if (pe > size - 24 || memcmp(f + pe, "PE\0\0", 4))
		return 0;
	count = u16(f + pe + 6);
	optional = pe + 24;
	sections = optional + u16(f + pe + 20);
	/* Data directory 2, the resource table, after the fields of a PE32 or a PE32+ header. */
	root = optional + (u16(f + optional) == 0x20b ? 112 : 96) + 16;
	if (sections > size || count > (size - sections) / 40 || root + 8 > sections)
		return 0;
	root = file_offset(f, sections, count, u32(f + root));
	/* Three levels: the type RT_VERSION, then its first name and that name's first language. */
	for (dir = root, level = 0; level < 3; level++) {
		if (!root || dir > size - 16)
			return 0;
		n = u16(f + dir + 12) + u16(f + dir + 14);
		for (entry = 0, i = 0; i < n && !entry; i++) {
			if (dir + 24 + 8 * i > size)
				return 0;
			if (level > 0 || u32(f + dir + 16 + 8 * i) == RT_VERSION)
				entry = u32(f + dir + 20 + 8 * i);
		}
		if (!entry || (level < 2) != (entry >> 31))
			return 0;
		dir = root + (entry & 0x7fffffff);
	}
	/* A data entry: the resource's RVA and its size. */
	if (dir > size - 8)
		return 0;
	*length = u32(f + dir + 4);
	dir = file_offset(f, sections, count, u32(f + dir));
	return dir && dir < size && *length <= size - dir ? dir : 0;
}

int GetFileVersionInfoSize(const char *fileName, int *handle)
{
	uint32_t size, length = 0, offset;
	unsigned char *data = read_file(fileName, &size);
	*handle = 0;
	if (!data)
		return 0;
	offset = find_version(data, size, &length);
	free(data);
	/* Room after the resource for each text value as UTF-8, at twice the text's own offset. */
	return offset ? (int)length * 3 + 1 : 0;
}

int GetFileVersionInfo(const char *fileName, int handle, int bufferSize, unsigned char *buffer)
{
	uint32_t size, length = 0, offset;
	unsigned char *data = read_file(fileName, &size);
	(void)handle;
	if (!data)
		return 0;
	offset = find_version(data, size, &length);
	if (offset && bufferSize > 0)
		memcpy(buffer, data + offset, length < (uint32_t)bufferSize ? length : (uint32_t)bufferSize);
	free(data);
	return offset != 0;
}

/* Offset of a block's value: after the header and its NUL-terminated UTF-16 key, 4-aligned. */
static uint32_t value_of(const unsigned char *block, uint32_t at)
{
	uint32_t key = at + 6, end = at + u16(block + at);
	while (key + 1 < end && u16(block + key))
		key += 2;
	return align4(key + 2) < end ? align4(key + 2) : end;
}

/* Compares a UTF-16 key with a segment of an ASCII path, ignoring case. */
static int key_is(const unsigned char *key, const char *segment, size_t length)
{
	size_t i;
	for (i = 0; i < length; i++)
		if (u16(key + 2 * i) >= 128 || tolower(u16(key + 2 * i)) != tolower((unsigned char)segment[i]))
			return 0;
	return u16(key + 2 * length) == 0;
}

int VerQueryValue(unsigned char *block, const char *subBlock, void **value, unsigned *len)
{
	uint32_t at = 0, end = u16(block), child, childEnd, start, i;
	size_t length;
	char *text, *out;
	while (*subBlock) {
		if (*subBlock == '\\') {
			subBlock++;
			continue;
		}
		length = strcspn(subBlock, "\\");
		/* Children follow the value: wValueLength bytes for binary data, UTF-16 units for text. */
		child = align4(value_of(block, at) + u16(block + at + 2) * (u16(block + at + 4) ? 2 : 1));
		for (; child + 6 < end; child = align4(childEnd)) {
			childEnd = child + u16(block + child);
			if (childEnd <= child || childEnd > end)
				return 0;
			if (child + 8 + 2 * length <= childEnd && key_is(block + child + 6, subBlock, length))
				break;
		}
		if (child + 6 >= end)
			return 0;
		at = child;
		end = childEnd;
		subBlock += length;
	}
	start = value_of(block, at);
	if (u16(block + at + 4) == 0) {
		*value = (void *)(block + start);
		*len = u16(block + at + 2);
		return 1;
	}
	/* Text: UTF-16 up to its NUL or the block's end, handed back as UTF-8; at most 3 bytes a unit. */
	out = text = (char *)block + u16(block) + 2 * start;
	for (i = start; i + 1 < end && u16(block + i); i += 2) {
		uint32_t c = u16(block + i);
		if (c < 0x80) {
			*out++ = c;
		} else if (c < 0x800) {
			*out++ = 0xc0 | c >> 6;
			*out++ = 0x80 | (c & 0x3f);
		} else {
			*out++ = 0xe0 | c >> 12;
			*out++ = 0x80 | (c >> 6 & 0x3f);
			*out++ = 0x80 | (c & 0x3f);
		}
	}
	*out = 0;
	*value = text;
	*len = (i - start) / 2;
	return 1;
}
