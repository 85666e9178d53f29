/* Stand-in for the GSM modem's serial line: an LD_PRELOAD library that gives the pseudo-terminal
   of stubs/gsm-modem.py the modem-control lines (DTR, RTS, ...) of a serial port. Where the real
   ioctl fails with ENOTTY for TIOCMGET, TIOCMSET, TIOCMBIS or TIOCMBIC, the line bits are kept
   here and 0 is returned; all else goes to the real ioctl.
   gcc -shared -fPIC -o modemlines.so modemlines.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int intModemLines = 0;

int ioctl(int intFd, unsigned long lngRequest, ...)
{
    static int (*pfnRealIoctl)(int, unsigned long, ...) = 0;
    va_list objArgs;
    va_start(objArgs, lngRequest);
    int *pintBits = va_arg(objArgs, int *);
    va_end(objArgs);

    if (pfnRealIoctl == 0)
        pfnRealIoctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int intResult = pfnRealIoctl(intFd, lngRequest, pintBits);
    if (intResult != -1 || errno != ENOTTY)
        return intResult;

    switch (lngRequest)
    {
        case TIOCMGET: *pintBits = intModemLines; return 0;
        case TIOCMSET: intModemLines = *pintBits; return 0;
        case TIOCMBIS: intModemLines |= *pintBits; return 0;
        case TIOCMBIC: intModemLines &= ~*pintBits; return 0;
    }
    return intResult;
} // ioctl
