/*
 * Stand-in for the few kernel32 functions that Brivonix.Utils.Win32API and
 * Brivonix.Codecs.AudioHelpers import, for Mono on Linux (mapped by the dllmap
 * configs beside those assemblies). Strings arrive as UTF-16, as on Windows.
 * Build: gcc -shared -fPIC -o libkernel32.so kernel32.c -ldl
 */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <unistd.h>

static char *utf8(const uint16_t *w)
{
	size_t n = 0, i = 0;
	char *s;
	while (w[n]) n++;
	s = malloc(n * 3 + 1);
	for (; *w; w++) {
		uint32_t c = *w;
		if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) {
			c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
		}
		if (c < 0x80) s[i++] = c;
		else if (c < 0x800) { s[i++] = 0xC0 | c >> 6; s[i++] = 0x80 | (c & 63); }
		else if (c < 0x10000) { s[i++] = 0xE0 | c >> 12; s[i++] = 0x80 | (c >> 6 & 63); s[i++] = 0x80 | (c & 63); }
		else { s[i++] = 0xF0 | c >> 18; s[i++] = 0x80 | (c >> 12 & 63); s[i++] = 0x80 | (c >> 6 & 63); s[i++] = 0x80 | (c & 63); }
	}
	s[i] = 0;
	return s;
}

/* A "sector" is 512 bytes; a cluster is the file system's block. */
int GetDiskFreeSpaceW(const uint16_t *root, uint32_t *sectorsPerCluster, uint32_t *bytesPerSector,
                      uint32_t *freeClusters, uint32_t *totalClusters)
{
	struct statvfs v;
	char *path = root ? utf8(root) : NULL;
	int ok = statvfs(path ? path : "/", &v) == 0;
	free(path);
	if (!ok) return 0;
	*bytesPerSector = 512;
	*sectorsPerCluster = v.f_frsize >= 512 ? v.f_frsize / 512 : 1;
	*freeClusters = v.f_bavail > UINT32_MAX ? UINT32_MAX : (uint32_t)v.f_bavail;
	*totalClusters = v.f_blocks > UINT32_MAX ? UINT32_MAX : (uint32_t)v.f_blocks;
	return 1;
}

/* The space the file takes on disk. */
uint32_t GetCompressedFileSizeW(const uint16_t *name, uint32_t *high)
{
	struct stat st;
	char *path = utf8(name);
	int ok = stat(path, &st) == 0;
	free(path);
	if (!ok) return 0xFFFFFFFF;
	uint64_t size = (uint64_t)st.st_blocks * 512;
	if (high) *high = (uint32_t)(size >> 32);
	errno = 0;
	return (uint32_t)size;
}

/* Mono's file handles are file descriptors. */
int GetFileSizeEx(intptr_t file, int64_t *size)
{
	struct stat st;
	if (fstat((int)file, &st) != 0) return 0;
	*size = st.st_size;
	return 1;
}

void *LoadLibraryExW(const uint16_t *name, void *file, uint32_t flags)
{
	char *path = utf8(name);
	void *h = dlopen(path, RTLD_NOW | RTLD_GLOBAL);
	free(path);
	return h;
}

void *LoadLibraryW(const uint16_t *name)
{
	return LoadLibraryExW(name, NULL, 0);
}

int SetDllDirectoryW(const uint16_t *dir)
{
	return 1;
}

static uint32_t errorMode;

uint32_t SetErrorMode(uint32_t mode)
{
	uint32_t old = errorMode;
	errorMode = mode;
	return old;
}
