/*
 * Stand-in for the two kernel32.dll functions that CresusUpdater calls and that Mono lacks.
 * CreateSemaphore holds a named lock (flock on "<name>.lock" in the temp folder) for the life of
 * the process; a second process gets a handle with last error 183 (ERROR_ALREADY_EXISTS), which
 * Mono reads from errno. Mono maps kernel32.dll to this library with a dllmap (see stubs/start).
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/file.h>
#include <unistd.h>

#define ERROR_ALREADY_EXISTS 183

void *CreateSemaphore(void *attributes, int initialCount, int maximumCount, const char *name)
{
    char path[4096];
    const char *dir = getenv("TMPDIR");

    snprintf(path, sizeof path, "%s/%s.lock", dir && *dir ? dir : "/tmp", name);

    int fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0600);

    if (fd < 0)
        return NULL;

    errno = flock(fd, LOCK_EX | LOCK_NB) == 0 ? 0 : ERROR_ALREADY_EXISTS;
    return (void *)(intptr_t)(fd + 1);
}

void CloseHandle(void *handle)
{
    close((int)(intptr_t)handle - 1);
}
