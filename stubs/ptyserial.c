/* Preloaded library (LD_PRELOAD) for serial lines that are pseudo-terminals. Mono's
 * SerialPort sets DTR and RTS with TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC, which a pty
 * answers with ENOTTY; on a pty those four succeed here, TIOCMGET answering that no line is
 * set. Every other call passes through.
 * Build: gcc -shared -fPIC -o stubs/ptyserial.so stubs/ptyserial.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

static int is_pty(int fd)
{
	struct stat st;
	/* Unix98 pty slaves have majors 136 to 143, the master (/dev/ptmx) 5:2 */
	return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) &&
		((major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143) || st.st_rdev == makedev(5, 2));
}

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, void *);
	va_list ap;
	void *arg;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
	switch (request) {
	case TIOCMGET:
	case TIOCMSET:
	case TIOCMBIS:
	case TIOCMBIC:
		if (is_pty(fd)) {
			if (request == TIOCMGET)
				*(int *)arg = 0;
			return 0;
		}
	}
	return real_ioctl(fd, request, arg);
}
