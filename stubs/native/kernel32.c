/*
 * Stand-in for the Windows kernel32.dll functions the panel calls through P/Invoke, for running
 * the panel on Linux (Windows is its host). .NET loads this library as libkernel32.dll.so for
 * [DllImport("kernel32.dll")]; each function matches its C# declaration (BOOL = int) and does the
 * real work from /proc, link(2), fstat(2) and kill(2). Failures leave errno set, which .NET reads
 * as the last error (SetLastError = true).
 *
 * Callers: Monitoring/SystemMetrics.cs, Instances/HardLinks.cs, Games/ConsoleSignal.cs.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef struct { DWORD dwLowDateTime, dwHighDateTime; } FILETIME;

#define EXPORT __attribute__((visibility("default")))

/* 100-ns intervals between 1601-01-01 and 1970-01-01. */
#define EPOCH_DIFF 116444736000000000LL

/* ---- Monitoring/SystemMetrics.cs ---- */

/* bool GetSystemTimes(out long idle, out long kernel, out long user): cumulative times since boot
   in 100-ns units; kernel includes idle, as on Windows. */
EXPORT BOOL GetSystemTimes(int64_t *idleTime, int64_t *kernelTime, int64_t *userTime)
{
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    unsigned long long user = 0, nice = 0, sys = 0, idle = 0, iowait = 0, irq = 0, softirq = 0;
    int n = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu",
                   &user, &nice, &sys, &idle, &iowait, &irq, &softirq);
    fclose(f);
    if (n < 4) { errno = EIO; return 0; }

    long hz = sysconf(_SC_CLK_TCK);
    if (hz <= 0) hz = 100;
    const int64_t unit = 10000000LL / hz; /* 100-ns units per tick */
    int64_t i = (int64_t)(idle + iowait) * unit;
    if (idleTime) *idleTime = i;
    if (kernelTime) *kernelTime = (int64_t)(sys + irq + softirq) * unit + i;
    if (userTime) *userTime = (int64_t)(user + nice) * unit;
    return 1;
}

/* MEMORYSTATUSEX, as MemoryStatusEx in SystemMetrics.cs (64 bytes). */
typedef struct {
    DWORD dwLength;
    DWORD dwMemoryLoad;
    uint64_t ullTotalPhys;
    uint64_t ullAvailPhys;
    uint64_t ullTotalPageFile;
    uint64_t ullAvailPageFile;
    uint64_t ullTotalVirtual;
    uint64_t ullAvailVirtual;
    uint64_t ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

/* Value in kB of "key:" in a /proc file, or 0. */
static unsigned long long read_kb(const char *path, const char *key)
{
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    char line[256];
    size_t len = strlen(key);
    unsigned long long v = 0;
    while (fgets(line, sizeof line, f))
        if (strncmp(line, key, len) == 0 && line[len] == ':') {
            v = strtoull(line + len + 1, NULL, 10);
            break;
        }
    fclose(f);
    return v;
}

/* bool GlobalMemoryStatusEx([In, Out] MemoryStatusEx buffer): physical memory from /proc/meminfo
   (available = MemAvailable, as `free` shows), page file = RAM + swap, virtual = this process's
   user address space (47 bits on x86-64, as 128 TB on Windows x64). */
EXPORT BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *buffer)
{
    if (!buffer || buffer->dwLength != sizeof(MEMORYSTATUSEX)) { errno = EINVAL; return 0; }

    unsigned long long total = read_kb("/proc/meminfo", "MemTotal") * 1024;
    if (total == 0) { errno = EIO; return 0; }
    unsigned long long avail = read_kb("/proc/meminfo", "MemAvailable") * 1024;
    unsigned long long swapTotal = read_kb("/proc/meminfo", "SwapTotal") * 1024;
    unsigned long long swapFree = read_kb("/proc/meminfo", "SwapFree") * 1024;
    unsigned long long vmSize = read_kb("/proc/self/status", "VmSize") * 1024;
    const unsigned long long virt = 1ULL << 47;

    buffer->dwMemoryLoad = (DWORD)((total - avail) * 100 / total);
    buffer->ullTotalPhys = total;
    buffer->ullAvailPhys = avail;
    buffer->ullTotalPageFile = total + swapTotal;
    buffer->ullAvailPageFile = avail + swapFree;
    buffer->ullTotalVirtual = virt;
    buffer->ullAvailVirtual = vmSize < virt ? virt - vmSize : 0;
    buffer->ullAvailExtendedVirtual = 0;
    return 1;
}

/* ---- Instances/HardLinks.cs ---- */

/* UTF-16 (CharSet.Unicode) to a malloc'd UTF-8 string. */
static char *utf16_to_utf8(const uint16_t *s)
{
    if (!s) return NULL;
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c <= 0xDFFF)
            c = 0xFFFD; /* lone surrogate */
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F));
            *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

/* bool CreateHardLinkW(string newFile, string existingFile, IntPtr reserved): the new link name
   comes first, the existing file second. */
EXPORT BOOL CreateHardLinkW(const uint16_t *newFile, const uint16_t *existingFile, void *reserved)
{
    if (!newFile || !existingFile || reserved) { errno = EINVAL; return 0; }
    char *to = utf16_to_utf8(newFile), *from = utf16_to_utf8(existingFile);
    int rc = (to && from) ? link(from, to) : (errno = ENOMEM, -1);
    int err = errno;
    free(to);
    free(from);
    errno = err;
    return rc == 0;
}

/* BY_HANDLE_FILE_INFORMATION, as ByHandleFileInformation (Pack = 4) in HardLinks.cs (52 bytes). */
typedef struct {
    DWORD dwFileAttributes;
    FILETIME ftCreationTime;
    FILETIME ftLastAccessTime;
    FILETIME ftLastWriteTime;
    DWORD dwVolumeSerialNumber;
    DWORD nFileSizeHigh;
    DWORD nFileSizeLow;
    DWORD nNumberOfLinks;
    DWORD nFileIndexHigh;
    DWORD nFileIndexLow;
} BY_HANDLE_FILE_INFORMATION;

static FILETIME to_filetime(struct timespec t)
{
    int64_t v = (int64_t)t.tv_sec * 10000000LL + t.tv_nsec / 100 + EPOCH_DIFF;
    FILETIME ft = { (DWORD)v, (DWORD)((uint64_t)v >> 32) };
    return ft;
}

/* bool GetFileInformationByHandle(IntPtr file, out ByHandleFileInformation info): on Linux the
   handle of a SafeFileHandle (File.OpenHandle) is the file descriptor. */
EXPORT BOOL GetFileInformationByHandle(intptr_t file, BY_HANDLE_FILE_INFORMATION *info)
{
    struct stat st;
    if (!info) { errno = EINVAL; return 0; }
    if (file < 0 || file > INT32_MAX) { errno = EBADF; return 0; }
    if (fstat((int)file, &st) != 0) return 0;

    DWORD attr = 0;
    if (S_ISDIR(st.st_mode)) attr |= 0x10;      /* FILE_ATTRIBUTE_DIRECTORY */
    if (!(st.st_mode & S_IWUSR)) attr |= 0x01;  /* FILE_ATTRIBUTE_READONLY */
    info->dwFileAttributes = attr ? attr : 0x80; /* FILE_ATTRIBUTE_NORMAL */
    /* No birth time from fstat: the older of change and write times, as .NET does off Windows. */
    struct timespec created = st.st_ctim;
    if (st.st_mtim.tv_sec < created.tv_sec ||
        (st.st_mtim.tv_sec == created.tv_sec && st.st_mtim.tv_nsec < created.tv_nsec))
        created = st.st_mtim;
    info->ftCreationTime = to_filetime(created);
    info->ftLastAccessTime = to_filetime(st.st_atim);
    info->ftLastWriteTime = to_filetime(st.st_mtim);
    info->dwVolumeSerialNumber = (DWORD)st.st_dev;
    info->nFileSizeHigh = (DWORD)((uint64_t)st.st_size >> 32);
    info->nFileSizeLow = (DWORD)st.st_size;
    info->nNumberOfLinks = (DWORD)st.st_nlink;
    info->nFileIndexHigh = (DWORD)((uint64_t)st.st_ino >> 32);
    info->nFileIndexLow = (DWORD)st.st_ino;
    return 1;
}

/* ---- Games/ConsoleSignal.cs ---- */

/* The process whose "console" we are attached to; 0 = none. */
static pid_t attached;

#define ATTACH_PARENT_PROCESS ((DWORD)-1)
#define CTRL_C_EVENT 0

/* bool AttachConsole(uint processId): one console at a time, as on Windows. */
EXPORT BOOL AttachConsole(DWORD processId)
{
    if (attached) { errno = EPERM; return 0; } /* ERROR_ACCESS_DENIED */
    pid_t pid = processId == ATTACH_PARENT_PROCESS ? getppid() : (pid_t)processId;
    if (pid <= 0) { errno = EINVAL; return 0; }
    if (kill(pid, 0) != 0) return 0;           /* no such process (ESRCH) or not ours */
    attached = pid;
    return 1;
}

/* bool FreeConsole() */
EXPORT BOOL FreeConsole(void)
{
    attached = 0;
    return 1;
}

/* bool SetConsoleCtrlHandler(nint handler, bool add): the signal goes to the attached process
   only, never to the panel, so there is nothing to ignore here. */
EXPORT BOOL SetConsoleCtrlHandler(void *handler, BOOL add)
{
    (void)handler;
    (void)add;
    return 1;
}

/* bool GenerateConsoleCtrlEvent(uint ctrlEvent, uint processGroupId): ctrl+c to group 0, the
   processes on the attached console, is SIGINT to the attached process. */
EXPORT BOOL GenerateConsoleCtrlEvent(DWORD ctrlEvent, DWORD processGroupId)
{
    if (ctrlEvent != CTRL_C_EVENT) { errno = EINVAL; return 0; }
    pid_t pid = processGroupId ? (pid_t)processGroupId : attached;
    if (pid <= 0) { errno = EINVAL; return 0; } /* no console attached */
    return kill(pid, SIGINT) == 0;
}
