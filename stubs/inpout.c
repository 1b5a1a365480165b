/*
 * Stand-in for the inpout32.dll / inpoutx64.dll port I/O driver, so that Dialog1's PC-speaker
 * beep runs on a machine with no such driver and no speaker. Mono loads it for both names as
 * libinpout32.so and libinpoutx64.so beside the program.
 *
 * It models the ports the beep uses: 0x43 takes the timer's mode byte, after which 0x42 takes
 * timer 2's divisor, low byte then high byte; 0x61 holds a byte whose two low bits gate the
 * speaker. When both go on it logs the tone (1193180 / divisor Hz), when they go off how long it
 * sounded, one line each, to standard error or to the file named by INPOUT_STUB_LOG.
 */
#include <time.h>
#include "stub_log.h"

#define log_line(fmt, ...) stub_log("INPOUT_STUB_LOG", "inpout: " fmt, ##__VA_ARGS__)

static unsigned char port61 = 0x30;
static unsigned divisor, low_byte, next_is_high;
static struct timespec on_since;

int IsInpOutDriverOpen(void)
{
	return 1;
}

short Inp32(short port)
{
	return (unsigned short)port == 0x61 ? port61 : 0xFF;
}

void Out32(short port, short data)
{
	struct timespec now;
	int was_on = (port61 & 3) == 3;
	switch ((unsigned short)port) {
	case 0x43:
		/* A mode byte for timer 2 (channel bits 10) starts a new divisor. */
		if ((data & 0xC0) == 0x80)
			next_is_high = 0;
		break;
	case 0x42:
		if (next_is_high)
			divisor = low_byte | (data & 0xFF) << 8;
		else
			low_byte = data & 0xFF;
		next_is_high = !next_is_high;
		break;
	case 0x61:
		port61 = (unsigned char)data;
		clock_gettime(CLOCK_MONOTONIC, &now);
		if (!was_on && (port61 & 3) == 3) {
			on_since = now;
			log_line("speaker on at %u Hz (divisor %u, port 0x61 = 0x%02X)",
				1193180 / (divisor ? divisor : 65536), divisor, port61);
		} else if (was_on && (port61 & 3) != 3) {
			log_line("speaker off after %ld ms (port 0x61 = 0x%02X)",
				(now.tv_sec - on_since.tv_sec) * 1000 + (now.tv_nsec - on_since.tv_nsec) / 1000000, port61);
		}
		break;
	}
}
