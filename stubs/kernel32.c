/* Stand-in for Windows' kernel32.dll under Mono, loaded with LD_PRELOAD: the calls that SettingsForm
 * and PlayerStats make. A junction becomes a symbolic link; '\' in paths becomes '/'. A failure sets
 * errno and returns 0. Strings from Mono are UTF-16. */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/sysinfo.h>
#include <unistd.h>

#define MOUNT_POINT 0xA0000003u
#define SET_REPARSE 0x000900A4u
#define GET_REPARSE 0x000900A8u
#define PATH_BYTES 4096

typedef struct {
    uint32_t length, load;
    uint64_t total, available, page_total, page_available, virtual_total, virtual_available, extended;
} memory_status;

int GlobalMemoryStatusEx(memory_status *status) {
    struct sysinfo info;
    if (sysinfo(&info) != 0) return 0;
    status->total = (uint64_t)info.totalram * info.mem_unit;
    status->available = (uint64_t)info.freeram * info.mem_unit;
    return 1;
}

/* UTF-16 (count units, or up to a zero when count < 0) to UTF-8, '\' to '/'. */
static int to_utf8(const uint16_t *text, int count, char *out) {
    int n = 0;
    for (int i = 0; count < 0 ? text[i] != 0 : i < count; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00) { c = 0x10000 + ((c - 0xD800) << 10) + (text[i + 1] - 0xDC00); i++; }
        if (c == '\\') c = '/';
        if (n > PATH_BYTES - 5) { errno = ENAMETOOLONG; return -1; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F)); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
    return n;
}

/* UTF-8 to UTF-16; gives the number of units. */
static int to_utf16(const char *text, uint16_t *out) {
    int n = 0;
    for (const unsigned char *s = (const unsigned char *)text; *s;) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && *s) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; out[n++] = (uint16_t)(0xD800 + (c >> 10)); c = 0xDC00 + (c & 0x3FF); }
        out[n++] = (uint16_t)c;
    }
    return n;
}

/* The handle is zeroed memory with the path after its first 8 bytes, which Mono's release of the
 * SafeFileHandle reads as an empty handle record. */
void *CreateFileW(const uint16_t *name, uint32_t desired_access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *template) {
    struct stat info;
    char *handle = calloc(1, 8 + PATH_BYTES);
    if (handle == NULL) return NULL;
    if (to_utf8(name, -1, handle + 8) < 0 || lstat(handle + 8, &info) != 0) { int error = errno; free(handle); errno = error; return NULL; }
    return handle;
}

int DeviceIoControl(void *handle, uint32_t code, uint8_t *input, int input_size, uint8_t *output, int output_size, int *returned, void *overlapped) {
    const char *path = (const char *)handle + 8;
    char target[PATH_BYTES];
    if (code == SET_REPARSE) {
        uint16_t offset, length;
        memcpy(&offset, input + 8, 2); memcpy(&length, input + 10, 2);
        if (input_size < 16 || *(uint32_t *)input != MOUNT_POINT || 16 + offset + length > input_size || length < 8) { errno = EINVAL; return 0; }
        /* The substitute name is the target with the \??\ prefix. */
        if (to_utf8((const uint16_t *)(input + 16 + offset + 8), (length - 8) / 2, target) < 0) return 0;
        if (rmdir(path) != 0 || symlink(target, path) != 0) return 0;
        *returned = 0;
        return 1;
    }
    if (code == GET_REPARSE) {
        ssize_t size = readlink(path, target, sizeof target - 1);
        if (size < 0) return 0;
        target[size] = 0;
        uint16_t name[PATH_BYTES + 4] = { '\\', '?', '?', '\\' };
        int units = to_utf16(target, name + 4);
        uint16_t substitute = (uint16_t)(2 * (units + 4)), print = (uint16_t)(2 * units);
        int total = 16 + substitute + 2 + print + 2;
        if (total > output_size) { errno = ERANGE; return 0; }
        memset(output, 0, total);
        uint32_t tag = MOUNT_POINT;
        uint16_t header[6] = { (uint16_t)(total - 8), 0, 0, substitute, (uint16_t)(substitute + 2), print };
        memcpy(output, &tag, 4); memcpy(output + 4, header, sizeof header);
        memcpy(output + 16, name, substitute);
        memcpy(output + 16 + substitute + 2, name + 4, print);
        *returned = total;
        return 1;
    }
    errno = ENOSYS;
    return 0;
}
