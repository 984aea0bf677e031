/* Stand-in for ntdll's NtQueryInformationProcess, which Linux lacks; Mono loads it as
   libntdll.so beside the helper. Class 0 (basic information) answers with the calling
   process's parent id; every other class is refused. */
#include <string.h>
#include <unistd.h>

typedef struct { void *reserved1, *peb, *reserved2a, *reserved2b; long process, parent; } ProcessInfo;

int NtQueryInformationProcess(void *process, int kind, ProcessInfo *info, int size, int *returned) {
    (void)process;
    if (kind != 0 || size < (int)sizeof *info) return (int)0xC0000003; /* STATUS_INVALID_INFO_CLASS */
    memset(info, 0, sizeof *info);
    info->process = (long)getpid();
    info->parent = (long)getppid();
    if (returned) *returned = sizeof *info;
    return 0;
}
