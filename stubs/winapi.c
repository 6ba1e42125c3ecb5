/* Stand-in for Windows' process calls (kernel32 and ntdll), which Linux lacks: the ones that
   WechatSourceCapture makes, served from /proc. A handle is the process id.
   Built as stubs/libwinapi.so (LD_PRELOAD, for kernel32) and linked as stubs/libntdll.so (LD_LIBRARY_PATH, for ntdll). */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <fcntl.h>
#include <iconv.h>
#include <unistd.h>

typedef struct
{
    void *BaseAddress;
    void *AllocationBase;
    uint32_t AllocationProtect;
    size_t RegionSize;
    uint32_t State;
    uint32_t Protect;
    uint32_t Type;
} MEMORY_BASIC_INFORMATION;

void *OpenProcess(uint32_t desiredAccess, int inherit, uint32_t pid)
{
    char path[32];
    snprintf(path, sizeof path, "/proc/%u", pid);
    return pid != 0 && access(path, F_OK) == 0 ? (void *)(uintptr_t)pid : NULL;
}

int CloseHandle(void *handle)
{
    return 1;
}

size_t VirtualQueryEx(void *process, void *address, MEMORY_BASIC_INFORMATION *info, size_t length)
{
    char path[32], line[512], perms[5];
    unsigned long start, end, at = (uintptr_t)address & ~0xfffUL;
    int found = 0;
    snprintf(path, sizeof path, "/proc/%u/maps", (unsigned)(uintptr_t)process);
    FILE *maps = fopen(path, "r");
    if (maps == NULL) return 0;
    while (!found && fgets(line, sizeof line, maps) != NULL)
    {
        found = sscanf(line, "%lx-%lx %4s", &start, &end, perms) == 3 && end > at;
    }
    fclose(maps);
    if (!found) return 0;
    memset(info, 0, sizeof *info);
    info->BaseAddress = (void *)at;
    if (at < start)
    {
        info->RegionSize = start - at;
        info->State = 0x10000; /* MEM_FREE */
        return sizeof *info;
    }
    int r = perms[0] == 'r', w = perms[1] == 'w', x = perms[2] == 'x';
    info->RegionSize = end - at;
    info->State = 0x1000; /* MEM_COMMIT */
    info->Protect = x ? (w ? 0x40 : r ? 0x20 : 0x10) : (w ? 0x04 : r ? 0x02 : 0x01);
    return sizeof *info;
}

int ReadProcessMemory(void *process, const void *address, void *buffer, size_t size, size_t *read)
{
    char path[32];
    snprintf(path, sizeof path, "/proc/%u/mem", (unsigned)(uintptr_t)process);
    int fd = open(path, O_RDONLY);
    ssize_t count = fd < 0 ? -1 : pread(fd, buffer, size, (off_t)(uintptr_t)address);
    if (fd >= 0) close(fd);
    if (read != NULL) *read = count < 0 ? 0 : (size_t)count;
    return count == (ssize_t)size;
}

static size_t ReadProcFile(unsigned pid, const char *name, char *text, size_t size)
{
    char path[32];
    snprintf(path, sizeof path, "/proc/%u/%s", pid, name);
    int fd = open(path, O_RDONLY);
    ssize_t count = fd < 0 ? -1 : read(fd, text, size - 1);
    if (fd >= 0) close(fd);
    text[count < 0 ? 0 : count] = 0;
    return count < 0 ? 0 : (size_t)count;
}

/* ProcessBasicInformation (0): PROCESS_BASIC_INFORMATION with the parent's id.
   ProcessCommandLineInformation (60): a UNICODE_STRING followed by its UTF-16 text. */
int32_t NtQueryInformationProcess(void *process, int infoClass, void *info, uint32_t length, uint32_t *returnLength)
{
    unsigned pid = (unsigned)(uintptr_t)process;
    char text[32768], *paren;
    size_t count, header = 2 * sizeof(void *);
    if (infoClass == 0)
    {
        uintptr_t *basic = info;
        int parent = 0;
        if (length < 6 * sizeof(uintptr_t)) return (int32_t)0xC0000004;
        if (ReadProcFile(pid, "stat", text, sizeof text) == 0 || (paren = strrchr(text, ')')) == NULL) return (int32_t)0xC0000008;
        sscanf(paren + 1, " %*c %d", &parent);
        memset(basic, 0, 6 * sizeof(uintptr_t));
        basic[4] = pid;
        basic[5] = (uintptr_t)parent;
        if (returnLength != NULL) *returnLength = 6 * sizeof(uintptr_t);
        return 0;
    }
    if (infoClass != 60) return (int32_t)0xC0000003;
    count = ReadProcFile(pid, "cmdline", text, sizeof text);
    while (count > 0 && text[count - 1] == 0) count--;
    for (size_t i = 0; i < count; i++) if (text[i] == 0) text[i] = ' ';
    char *in = text, *out = (char *)info + header;
    size_t inLeft = count, outLeft = length > header ? length - header : 0;
    iconv_t utf8ToUtf16 = iconv_open("UTF-16LE", "UTF-8");
    iconv(utf8ToUtf16, &in, &inLeft, &out, &outLeft);
    iconv_close(utf8ToUtf16);
    if (inLeft > 0) return (int32_t)0xC0000004;
    uint16_t bytes = (uint16_t)(out - ((char *)info + header));
    *(uint16_t *)info = bytes;
    *((uint16_t *)info + 1) = bytes;
    *(char **)((char *)info + sizeof(void *)) = (char *)info + header;
    if (returnLength != NULL) *returnLength = (uint32_t)(header + bytes);
    return 0;
}
