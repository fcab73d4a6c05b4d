/* Stand-in for the kernel32 and advapi32 calls that W makes (Windows' sessions, tokens and
   CreateProcessAsUserW), built into libadvapi32.so. Mono looks kernel32 up inside its own process,
   so stubs/env loads this with LD_PRELOAD. There is one console session, and a token is only a tag. */
#include <stdint.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <unistd.h>

typedef struct { void *hProcess, *hThread; uint32_t dwProcessId, dwThreadId; } PROCESS_INFORMATION;

uint32_t WTSGetActiveConsoleSessionId(void) { return 1; }
int CloseHandle(void *h) { return 1; }
int OpenProcessToken(void *process, uint32_t access, void **token) { *token = (void *)1; return 1; }
int DuplicateTokenEx(void *token, uint32_t access, void *attrs, int level, int type, void **dup) { *dup = (void *)2; return 1; }
int SetTokenInformation(void *token, int cls, void *info, uint32_t len) { return 1; }

/* Windows strings are UTF-16; the shell takes UTF-8. */
static void utf8(const uint16_t *s, char *o, int n)
{
    int i = 0;
    for (; s && *s && i < n - 4; s++)
    {
        unsigned c = *s;
        if (c < 0x80) o[i++] = c;
        else if (c < 0x800) { o[i++] = 0xC0 | c >> 6; o[i++] = 0x80 | (c & 63); }
        else { o[i++] = 0xE0 | c >> 12; o[i++] = 0x80 | (c >> 6 & 63); o[i++] = 0x80 | (c & 63); }
    }
    o[i] = 0;
}

int CreateProcessAsUserW(void *token, const uint16_t *app, uint16_t *cmd, void *pa, void *ta, int inherit,
    uint32_t flags, void *env, const uint16_t *dir, void *si, PROCESS_INFORMATION *pi)
{
    char line[8192] = "exec mono ", wd[4096];
    int fd[2];
    pid_t child, pid = 0;
    utf8(cmd, line + 10, sizeof line - 10);
    utf8(dir, wd, sizeof wd);
    if (pipe(fd)) return 0;
    /* The process is started by a child that exits at once, so init reaps it and no zombie stays
       behind to look alive; the child hands its id back through the pipe. */
    if ((child = fork()) == 0)
    {
        if ((pid = fork()) == 0)
        {
            close(fd[0]); close(fd[1]); setsid();
            if (!*wd || chdir(wd) == 0) execl("/bin/sh", "sh", "-c", line, (char *)0);
            _exit(127);
        }
        write(fd[1], &pid, sizeof pid);
        _exit(0);
    }
    close(fd[1]);
    if (child < 0 || read(fd[0], &pid, sizeof pid) != sizeof pid) pid = 0;
    close(fd[0]);
    if (child > 0) waitpid(child, 0, 0);
    if (pid <= 0) return 0;
    pi->hProcess = pi->hThread = (void *)3;
    pi->dwProcessId = pid; pi->dwThreadId = 0;
    return 1;
}
