/*
 * Stand-in for the Windows timer calls of winmm.dll and kernel32.dll that CameraBridge's send
 * path makes; Mono's <dllmap> in CameraBridge.exe.config points those DLLs here. The waitable
 * timer is a Linux timerfd whose descriptor is the handle.
 */
#include <poll.h>
#include <stdint.h>
#include <sys/timerfd.h>
#include <unistd.h>

unsigned int timeBeginPeriod(unsigned int period) { return 0; }
unsigned int timeEndPeriod(unsigned int period) { return 0; }

void *CreateWaitableTimerEx(void *attributes, const void *name, unsigned int flags, unsigned int access)
{
    int fd = timerfd_create(CLOCK_MONOTONIC, TFD_CLOEXEC);
    return fd < 0 ? NULL : (void *)(intptr_t)fd;
}

/* A negative due time is relative, in 100 ns units; the period is in milliseconds. */
int SetWaitableTimer(void *timer, const int64_t *due, int period, void *callback, void *argument, int resume)
{
    if (*due >= 0) return 0;
    int64_t relative = -*due;
    struct itimerspec spec = {
        { period / 1000, (period % 1000) * 1000000L },
        { relative / 10000000, (relative % 10000000) * 100 } };
    return timerfd_settime((int)(intptr_t)timer, 0, &spec, NULL) == 0;
}

/* Answers WAIT_OBJECT_0 (0), WAIT_TIMEOUT (0x102) or WAIT_FAILED; INFINITE waits for ever. */
unsigned int WaitForSingleObject(void *handle, unsigned int timeout)
{
    struct pollfd wait = { (int)(intptr_t)handle, POLLIN, 0 };
    int ready = poll(&wait, 1, timeout == 0xFFFFFFFFu ? -1 : (int)timeout);
    uint64_t expirations;
    if (ready == 0) return 0x102;
    if (ready < 0 || read(wait.fd, &expirations, sizeof expirations) != sizeof expirations) return 0xFFFFFFFFu;
    return 0;
}

int CloseHandle(void *handle) { return close((int)(intptr_t)handle) == 0; }
