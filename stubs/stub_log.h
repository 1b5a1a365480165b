/* The stand-ins' log: one line, to the file named by the environment variable given, else to
 * standard error. */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>

static void stub_log(const char *variable, const char *fmt, ...)
{
	const char *path = getenv(variable);
	FILE *f = path && *path ? fopen(path, "a") : stderr;
	va_list ap;
	if (!f)
		return;
	va_start(ap, fmt);
	vfprintf(f, fmt, ap);
	fprintf(f, "\n");
	va_end(ap);
	if (f != stderr)
		fclose(f);
}
