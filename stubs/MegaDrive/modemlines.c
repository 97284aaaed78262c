/*
 * Part of the console's stand-in (stubs/MegaDrive), loaded with LD_PRELOAD in the tests.
 * A pseudo-terminal has no modem lines: on current kernels the ioctls TIOCMGET, TIOCMBIS,
 * TIOCMBIC and TIOCMSET fail there with ENOTTY, and Mono's SerialPort.Open fails with them.
 * Where they fail so, this answers as a line with no signals set; nothing else changes.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY) {
        switch (request) {
        case TIOCMGET:
            *(int *)arg = 0;
            return 0;
        case TIOCMBIS:
        case TIOCMBIC:
        case TIOCMSET:
            return 0;
        }
    }
    return result;
}
