/* Stand-in for a real serial driver: an LD_PRELOAD wrapper of ioctl(2) that lets Mono's SerialPort
 * open a pseudo-terminal. A pty refuses the modem-line (DTR/RTS) and custom-divisor requests that
 * Mono sends for 28800 baud; for those requests only, when the real call fails with ENOTTY, the
 * out-argument is zeroed and success is returned. Every other call goes through unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <linux/serial.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY)
    {
        switch (request)
        {
            case TIOCGSERIAL:
                memset(arg, 0, sizeof(struct serial_struct));
                return 0;
            case TIOCMGET:
                memset(arg, 0, sizeof(int));
                return 0;
            case TIOCSSERIAL:
            case TIOCMSET:
            case TIOCMBIS:
            case TIOCMBIC:
                return 0;
        }
    }
    return result;
}
