/* Stand-in de uma linha serial de verdade para os pseudo-terminais das placas de mentira:
 * o SerialPort do Mono liga DTR/RTS (e ajusta baud fora do padrão) com ioctls que um pty
 * recusa com ENOTTY. Carregada com LD_PRELOAD, responde sucesso a esses ioctls só quando a
 * chamada de verdade falhou com ENOTTY; qualquer outro caso segue intacto. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <linux/serial.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, request, arg);
    if (r < 0 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS
        || request == TIOCMBIC || request == TIOCGSERIAL || request == TIOCSSERIAL)) {
        if (request == TIOCMGET && arg) *(int *)arg = 0;
        if (request == TIOCGSERIAL && arg) memset(arg, 0, sizeof(struct serial_struct));
        errno = 0;
        return 0;
    }
    return r;
}
