/* Stand-in for a serial port's modem lines, loaded with LD_PRELOAD. A pseudo-terminal has no DTR
   or RTS, so the modem-line ioctls that Mono's SerialPort makes when it opens a port fail there
   with ENOTTY; this answers success to those four instead. Every other call goes on unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int iFd, unsigned long ulRequest, ...)
{
	static int (*pRealIoctl)(int, unsigned long, void *);
	va_list objArgs;
	va_start(objArgs, ulRequest);
	void *pArg = va_arg(objArgs, void *);
	va_end(objArgs);
	if (!pRealIoctl)
		pRealIoctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
	int iResult = pRealIoctl(iFd, ulRequest, pArg);
	if (iResult == -1 && errno == ENOTTY && (ulRequest == TIOCMGET || ulRequest == TIOCMSET
		|| ulRequest == TIOCMBIS || ulRequest == TIOCMBIC))
	{
		if (ulRequest == TIOCMGET)
			*(int *)pArg = 0;
		return 0;
	}
	return iResult;
}
