/*
 * Stand-in for a serial line's modem-control lines on a pseudo-terminal.
 *
 * A pseudo-terminal has no modem-control lines, so the kernel answers their ioctls with ENOTTY
 * and Mono's SerialPort.Open, which sets DTR and RTS, fails there. Loaded with LD_PRELOAD, this
 * library answers TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC itself for a terminal whose own
 * answer is an error, keeping the lines' state per file descriptor; every other ioctl goes to the
 * C library. Build: gcc -shared -fPIC -o libptyserial.so ptyserial.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define MAX_DESCRIPTORS 1024

static int modem_lines[MAX_DESCRIPTORS];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*next_ioctl)(int, unsigned long, ...);
    va_list arguments;
    va_start(arguments, request);
    void *argument = va_arg(arguments, void *);
    va_end(arguments);

    if (!next_ioctl)
        next_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = next_ioctl(fd, request, argument);
    int is_modem_request = request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC;
    if (result != -1 || !is_modem_request || fd < 0 || fd >= MAX_DESCRIPTORS || !isatty(fd))
        return result;

    int *bits = argument;
    switch (request) {
    case TIOCMGET: *bits = modem_lines[fd]; break;
    case TIOCMSET: modem_lines[fd] = *bits; break;
    case TIOCMBIS: modem_lines[fd] |= *bits; break;
    case TIOCMBIC: modem_lines[fd] &= ~*bits; break;
    }
    errno = 0;
    return 0;
}
