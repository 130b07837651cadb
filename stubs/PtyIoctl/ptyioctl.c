/*
 * Stands in for the modem-control lines (RTS, DTR, CTS, DSR, CD) of a real serial port when the
 * port is a pseudo-terminal: Mono's SerialPort.Open sets RTS/DTR with TIOCM* ioctls that a pty
 * refuses ("Inappropriate ioctl for device"). Loaded with LD_PRELOAD, it lets TIOCMGET, TIOCMSET,
 * TIOCMBIS and TIOCMBIC succeed where the real call fails; every other call goes to the real ioctl.
 *
 * gcc -shared -fPIC -o stubs/PtyIoctl/libptyioctl.so stubs/PtyIoctl/ptyioctl.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result == -1 && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        result = 0;
    }
    return result;
}
