/*
 * Stand-in for the modem-control lines of a real serial port. A pseudo-terminal refuses the
 * TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC ioctls that SerialPort uses for DtrEnable/RtsEnable, so
 * SerialPort.Open fails on a pty. Loaded with LD_PRELOAD, this answers those four on a terminal
 * when the real call fails with ENOTTY, keeping the line bits for the process.
 *   gcc -shared -fPIC -o stubs/ptyshim/ptyshim.so stubs/ptyshim/ptyshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int modem_lines = TIOCM_DSR | TIOCM_CTS | TIOCM_CAR;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    int *bits = va_arg(args, int *);
    va_end(args);

    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, bits);
    int is_modem_request = request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC;
    if (result != -1 || errno != ENOTTY || !is_modem_request || !isatty(fd))
        return result;

    if (request == TIOCMGET)
        *bits = modem_lines;
    else if (request == TIOCMSET)
        modem_lines = *bits;
    else if (request == TIOCMBIS)
        modem_lines |= *bits;
    else
        modem_lines &= ~*bits;
    return 0;
}
