/* Stand-in support for the stand-in sensor: Mono's SerialPort.Open reads the modem lines with
 * ioctl(TIOCMGET), which a pseudo-terminal refuses with ENOTTY. Preloaded with LD_PRELOAD, this
 * answers that one refusal with "no lines set" and leaves every other call as it is.
 * Build: gcc -shared -fPIC -o ptyserial.so ptyserial.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...) {
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, request, arg);
    if (r == -1 && errno == ENOTTY && request == TIOCMGET) {
        *(int *)arg = 0;
        return 0;
    }
    return r;
}
