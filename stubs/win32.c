/* Stand-in for the Windows functions the receiver calls (kernel32, crypt32), for Mono on Linux.
   Built as libcrypt32.so; Mono loads it for crypt32.dll and, through LD_PRELOAD, finds the kernel32
   functions in the process. Volume serials come from the file system that holds the path (statvfs),
   and protected data is sealed with ChaCha20 under a key that only the same user can read. */
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/statvfs.h>
#include <unistd.h>

typedef struct { uint32_t size; uint8_t *data; } Blob;
static uint32_t execution_state;

uint32_t SetThreadExecutionState(uint32_t flags) { uint32_t previous = execution_state ? execution_state : 0x80000000u; execution_state = flags; return previous; }

void *LocalFree(void *memory) { free(memory); return NULL; }

int GetVolumeInformationW(const uint16_t *root, uint16_t *name, uint32_t name_size, uint32_t *serial, uint32_t *max_component, uint32_t *flags, uint16_t *file_system, uint32_t file_system_size)
{
    char path[4096]; size_t n = 0; struct statvfs info;
    if (!root) return 0;
    for (; root[n] && n < sizeof path - 4; n++) path[n] = root[n] < 0x80 ? (char)root[n] : '?';
    path[n] = 0;
    if (statvfs(path, &info) != 0) return 0;
    if (serial) *serial = (uint32_t)info.f_fsid ^ (uint32_t)((uint64_t)info.f_fsid >> 32);
    if (max_component) *max_component = (uint32_t)info.f_namemax;
    if (flags) *flags = 0;
    if (name && name_size) name[0] = 0;
    if (file_system && file_system_size) file_system[0] = 0;
    return 1;
}

#define ROTATE(a, b) (((a) << (b)) | ((a) >> (32 - (b))))
#define QUARTER(a, b, c, d) a += b; d ^= a; d = ROTATE(d, 16); c += d; b ^= c; b = ROTATE(b, 12); a += b; d ^= a; d = ROTATE(d, 8); c += d; b ^= c; b = ROTATE(b, 7);
static void chacha20(const uint8_t key[32], const uint8_t nonce[12], uint8_t *data, size_t length)
{
    for (uint32_t counter = 1; length; counter++) {
        uint32_t s[16] = { 0x61707865, 0x3320646e, 0x79622d32, 0x6b206574 }, x[16]; uint8_t stream[64];
        memcpy(s + 4, key, 32); s[12] = counter; memcpy(s + 13, nonce, 12); memcpy(x, s, sizeof x);
        for (int i = 0; i < 10; i++) { QUARTER(x[0], x[4], x[8], x[12]) QUARTER(x[1], x[5], x[9], x[13]) QUARTER(x[2], x[6], x[10], x[14]) QUARTER(x[3], x[7], x[11], x[15]) QUARTER(x[0], x[5], x[10], x[15]) QUARTER(x[1], x[6], x[11], x[12]) QUARTER(x[2], x[7], x[8], x[13]) QUARTER(x[3], x[4], x[9], x[14]) }
        for (int i = 0; i < 16; i++) { uint32_t v = x[i] + s[i]; memcpy(stream + 4 * i, &v, 4); }
        for (size_t i = 0; i < 64 && length; i++, length--) *data++ ^= stream[i];
    }
}

static int random_bytes(uint8_t *out, size_t length)
{
    int fd = open("/dev/urandom", O_RDONLY); ssize_t got = fd < 0 ? -1 : read(fd, out, length);
    if (fd >= 0) close(fd);
    return got == (ssize_t)length;
}

/* The user's key lives in $HOME/.zalvilia-protect.key, readable by that user alone; made on first use. */
static int user_key(uint8_t key[32])
{
    char path[4096]; const char *home = getenv("HOME"); int fd;
    snprintf(path, sizeof path, "%s/.zalvilia-protect.key", home ? home : ".");
    if ((fd = open(path, O_RDONLY)) >= 0) { ssize_t got = read(fd, key, 32); close(fd); return got == 32; }
    if (!random_bytes(key, 32) || (fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0600)) < 0) return 0;
    int ok = write(fd, key, 32) == 32; close(fd); return ok;
}

/* Sealed form: "ZDP1", a 12-byte nonce, then the encrypted user id, the marker "ZALV" and the data. */
int CryptProtectData(Blob *in, const uint16_t *description, void *entropy, void *reserved, void *prompt, uint32_t flags, Blob *out)
{
    uint8_t key[32]; uint32_t uid = (uint32_t)getuid(); uint8_t *sealed;
    if (!in || !out || !user_key(key) || !(sealed = malloc(24 + (size_t)in->size))) return 0;
    memcpy(sealed, "ZDP1", 4);
    if (!random_bytes(sealed + 4, 12)) { free(sealed); return 0; }
    memcpy(sealed + 16, &uid, 4); memcpy(sealed + 20, "ZALV", 4); memcpy(sealed + 24, in->data, in->size);
    chacha20(key, sealed + 4, sealed + 16, 8 + (size_t)in->size);
    out->size = 24 + in->size; out->data = sealed; return 1;
}

int CryptUnprotectData(Blob *in, void *description, void *entropy, void *reserved, void *prompt, uint32_t flags, Blob *out)
{
    uint8_t key[32], header[8]; uint32_t uid = (uint32_t)getuid(), length;
    if (!in || !out || in->size < 24 || memcmp(in->data, "ZDP1", 4) != 0 || !user_key(key)) return 0;
    length = in->size - 24; memcpy(header, in->data + 16, 8); chacha20(key, in->data + 4, header, 8);
    if (memcmp(header, &uid, 4) != 0 || memcmp(header + 4, "ZALV", 4) != 0) return 0;
    uint8_t *plain = malloc(8 + (size_t)length);
    if (!plain) return 0;
    memcpy(plain, in->data + 16, 8 + (size_t)length); chacha20(key, in->data + 4, plain, 8 + (size_t)length);
    memmove(plain, plain + 8, length); out->size = length; out->data = plain; return 1;
}
