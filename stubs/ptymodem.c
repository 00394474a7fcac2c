/*
 * LD_PRELOAD shim for the process that opens a serial port on a pseudo-terminal (stubs/serialdev).
 * Mono's SerialPort sets RTS and DTR with TIOCMGET/TIOCMSET, which a pseudo-terminal refuses,
 * so SerialPort.Open fails on it. Where the tty refuses those modem-line ioctls, this lets them
 * succeed (TIOCMGET reports no line set); every other call goes to the real ioctl unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int ret;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    ret = real_ioctl(fd, request, arg);
    if (ret == -1 && (errno == ENOTTY || errno == EINVAL) && (request == TIOCMGET || request == TIOCMSET)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return ret;
}
