/* Stand-in support for the ZENDATIX115 controller stand-in (zendatix115.py), preloaded
 * into Mono with LD_PRELOAD. A pseudo-terminal has no modem lines, so the ioctls that
 * read or set them (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC) fail on it, and Mono's
 * SerialPort.Open fails with them. On a pty they succeed here, reading no lines set;
 * every other call goes to the C library unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

static int is_pty(int fd)
{
    struct stat st;
    return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode)
        && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    if ((request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
        && is_pty(fd)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return real_ioctl(fd, request, arg);
}
