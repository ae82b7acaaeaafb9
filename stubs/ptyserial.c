/*
 * Stand-in for a serial line driver (LD_PRELOAD library, not product code).
 * Mono's SerialPort asks the line for its modem signals (TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC)
 * and, for non-standard bauds, for its serial info (TIOCGSERIAL/TIOCSSERIAL). A pseudo-terminal
 * has neither and answers ENOTTY, so Open throws. This library lets exactly those calls succeed
 * as no-ops on a pty (TIOCMGET reports 0, TIOCGSERIAL a zeroed struct) and passes every other
 * call through unchanged.
 * Build: gcc -shared -fPIC -o stubs/ptyserial.so stubs/ptyserial.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <linux/serial.h>

static int is_pty(int fd)
{
    struct stat st;
    /* Unix98 pty slaves have majors 136 to 143. */
    return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode)
        && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int saved;
    int rc;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    rc = real_ioctl(fd, request, arg);
    if (rc == 0 || !is_pty(fd))
        return rc;
    saved = errno;
    switch (request)
    {
    case TIOCMGET:
        *(int *)arg = 0;
        return 0;
    case TIOCGSERIAL:
        memset(arg, 0, sizeof(struct serial_struct));
        return 0;
    case TIOCMSET:
    case TIOCMBIS:
    case TIOCMBIC:
    case TIOCSSERIAL:
        return 0;
    default:
        errno = saved;
        return rc;
    }
}
