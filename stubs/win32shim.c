/* Stand-in for the Windows calls behind FailoverActionControl's kernel32/advapi32 imports
 * (process token, shutdown privilege, InitiateSystemShutdown), which this machine lacks.
 * MetadataSrv.exe.config maps those DLLs here. The shutdown request is only logged, to
 * standard error; every call reports success. */
#include <stdio.h>

void *GetCurrentProcess(void) { return (void *)1; }

int OpenProcessToken(void *process, int access, void **token) { *token = (void *)1; return 1; }

int LookupPrivilegeValue(const char *host, const char *name, long long *luid) { *luid = 19; return 1; }

int AdjustTokenPrivileges(void *token, int disableAll, void *state, int length, void *previous, void *returned) { return 1; }

int InitiateSystemShutdown(const char *machine, const char *message, int timeout, int forceAppsClosed, int reboot)
{
    fprintf(stderr, "InitiateSystemShutdown requested: machine '%s', timeout %d, force %d, reboot %d\n",
            machine ? machine : "(local)", timeout, forceAppsClosed, reboot);
    return 1;
}
