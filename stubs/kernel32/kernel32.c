/* Stand-in for kernel32.dll on Linux/Mono: the few Win32 file and disk calls the program
   makes (CreateFile, CloseHandle, FormatMessage, ReadFile, WriteFile, SetFilePointer,
   DeviceIoControl), done with POSIX calls. Handles are file descriptors; errno is the last error.
   A "\\.\NAME" device opens the image file $STUB_DISKS/NAME and behaves like a raw disk. */
#define _FILE_OFFSET_BITS 64
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define MAX_FDS 1024
static unsigned char is_device[MAX_FDS];

static int device_fd(intptr_t h) { return h >= 0 && h < MAX_FDS && is_device[h]; }

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security,
                    uint32_t disposition, uint32_t flags, void *templ)
{
    char path[4096];
    int device = 0, oflags, fd;
    (void)share; (void)security; (void)flags; (void)templ;
    if (name == NULL) { errno = EINVAL; return -1; }
    if (strncmp(name, "\\\\.\\", 4) == 0) {
        const char *dir = getenv("STUB_DISKS");
        if (dir == NULL || *dir == 0) { errno = ENOENT; return -1; }
        snprintf(path, sizeof path, "%s/%s", dir, name + 4);
        device = 1;
    } else {
        snprintf(path, sizeof path, "%s", name);
    }
    int rd = (access & 0x80000000u) != 0, wr = (access & 0x40000000u) != 0;
    oflags = rd && wr ? O_RDWR : wr ? O_WRONLY : O_RDONLY;
    switch (disposition) {
    case 1: oflags |= O_CREAT | O_EXCL; break;
    case 2: oflags |= O_CREAT | O_TRUNC; break;
    case 3: break;
    case 4: oflags |= O_CREAT; break;
    case 5: oflags |= O_TRUNC; break;
    default: errno = EINVAL; return -1;
    }
    fd = open(path, oflags, 0666);
    if (fd < 0) return -1;
    if (fd < MAX_FDS) is_device[fd] = (unsigned char)device;
    return fd;
}

int CloseHandle(intptr_t h)
{
    if (h >= 0 && h < MAX_FDS) is_device[h] = 0;
    return close((int)h) == 0;
}

uint32_t FormatMessage(uint32_t flags, void *source, uint32_t id, uint32_t lang,
                       char *buffer, int size, void *args)
{
    (void)flags; (void)source; (void)lang; (void)args;
    if (buffer == NULL || size <= 0) { errno = EINVAL; return 0; }
    snprintf(buffer, (size_t)size, "%s", strerror((int)id));
    return (uint32_t)strlen(buffer);
}

/* A raw disk only moves whole sectors from a sector boundary. */
static int check_aligned(intptr_t h, uint32_t count)
{
    if (!device_fd(h)) return 1;
    off_t pos = lseek((int)h, 0, SEEK_CUR);
    if (pos < 0) return 0;
    if (pos % 512 != 0 || count % 512 != 0) { errno = EINVAL; return 0; }
    return 1;
}

/* Reads or writes up to count bytes at the current position, looping over short transfers. */
static int transfer(intptr_t h, unsigned char *buffer, uint32_t count, uint32_t *done, int writing)
{
    uint32_t total = 0;
    if (done) *done = 0;
    if (!check_aligned(h, count)) return 0;
    while (total < count) {
        ssize_t n = writing ? write((int)h, buffer + total, count - total) : read((int)h, buffer + total, count - total);
        if (n < 0) { if (errno == EINTR) continue; if (done) *done = total; return 0; }
        if (n == 0) break;
        total += (uint32_t)n;
    }
    if (done) *done = total;
    return 1;
}

int ReadFile(intptr_t h, unsigned char *buffer, uint32_t count, uint32_t *done, void *overlapped)
{
    (void)overlapped;
    return transfer(h, buffer, count, done, 0);
}

int WriteFile(intptr_t h, const unsigned char *buffer, uint32_t count, uint32_t *done, void *overlapped)
{
    (void)overlapped;
    return transfer(h, (unsigned char *)buffer, count, done, 1);
}

uint32_t SetFilePointer(intptr_t h, int32_t low, int32_t *high, uint32_t method)
{
    int64_t offset = high ? (int64_t)(((uint64_t)(uint32_t)*high << 32) | (uint32_t)low) : (int64_t)low;
    int whence = method == 0 ? SEEK_SET : method == 1 ? SEEK_CUR : method == 2 ? SEEK_END : -1;
    if (whence < 0) { errno = EINVAL; return 0xFFFFFFFFu; }
    off_t pos = lseek((int)h, (off_t)offset, whence);
    if (pos < 0) return 0xFFFFFFFFu;
    if (high) *high = (int32_t)((uint64_t)pos >> 32);
    errno = 0;
    return (uint32_t)pos;
}

static void put32(unsigned char *p, uint32_t v) { for (int i = 0; i < 4; i++) p[i] = (unsigned char)(v >> (8 * i)); }
static void put64(unsigned char *p, uint64_t v) { for (int i = 0; i < 8; i++) p[i] = (unsigned char)(v >> (8 * i)); }

int DeviceIoControl(intptr_t h, uint32_t code, void *in, uint32_t inSize,
                    unsigned char *out, uint32_t outSize, uint32_t *returned, void *overlapped)
{
    struct stat st;
    uint32_t need;
    (void)in; (void)inSize; (void)overlapped;
    if (returned) *returned = 0;
    if (code == 0x70000) need = 24;
    else if (code == 0x700A0) need = 32;
    else { errno = ENOTTY; return 0; } /* e.g. SMART: this disk has none */
    if (out == NULL || outSize < need) { errno = EINVAL; return 0; }
    if (fstat((int)h, &st) != 0) return 0;
    uint64_t size = (uint64_t)st.st_size;
    memset(out, 0, outSize);
    put64(out + 0, size / (255ull * 63 * 512)); /* Cylinders */
    put32(out + 8, 12);                          /* MediaType: FixedMedia */
    put32(out + 12, 255);                        /* TracksPerCylinder */
    put32(out + 16, 63);                         /* SectorsPerTrack */
    put32(out + 20, 512);                        /* BytesPerSector */
    if (need == 32) put64(out + 24, size);       /* DiskSize */
    if (returned) *returned = need;
    return 1;
}
