/* Stand-in support for the serial port: an LD_PRELOAD library for Mono.
 * Mono's SerialPort sets DTR and RTS through TIOCMGET/TIOCMSET when it opens a port, and a
 * pseudo-terminal (the stand-in writer, w509sim.py) has no modem lines and refuses them.
 * Here just those two ioctls succeed on a terminal (TIOCMGET reports 0); all else is passed on.
 * Build: gcc -shared -fPIC -o stubs/ptyserial.so stubs/ptyserial.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list ap;
	void *arg;
	int rc;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	rc = real_ioctl(fd, request, arg);
	if (rc < 0 && (request == TIOCMGET || request == TIOCMSET) && isatty(fd)) {
		if (request == TIOCMGET)
			*(int *)arg = 0;
		rc = 0;
	}
	return rc;
}
