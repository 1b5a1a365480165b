/*
 * Stand-in for winmm.dll's wave-out device, so that AudioBeep runs under Mono on a machine with
 * no winmm and no sound card. Mono loads it for "winmm.dll" as libwinmm.so beside the program.
 *
 * It has a fixed set of devices. What is written to a device is appended to a WAV file with the
 * opened format (its path in WINMM_STUB_WAV; nothing is recorded without it), and each buffer is
 * handed back with WOM_DONE from a thread of the device's own once its play time has passed, or
 * at once on waveOutReset. Each call logs one line to standard error, or to the file named by
 * WINMM_STUB_LOG.
 */
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <time.h>
#include "stub_log.h"

#define log_line(fmt, ...) stub_log("WINMM_STUB_LOG", "winmm: " fmt, ##__VA_ARGS__)

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_ALLOCATED 4
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_INVALPARAM 11
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34
#define WAVE_MAPPER 0xFFFFFFFFu
#define CALLBACK_TYPEMASK 0x00070000
#define CALLBACK_FUNCTION 0x00030000
#define WOM_OPEN 0x3BB
#define WOM_CLOSE 0x3BC
#define WOM_DONE 0x3BD
#define WHDR_DONE 0x01
#define WHDR_PREPARED 0x02
#define WHDR_INQUEUE 0x10
#define MAX_OPEN 8

typedef struct {
	uint16_t wFormatTag, nChannels;
	uint32_t nSamplesPerSec, nAvgBytesPerSec;
	uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

typedef struct wavehdr {
	char *lpData;
	uint32_t dwBufferLength, dwBytesRecorded;
	uintptr_t dwUser;
	uint32_t dwFlags, dwLoops;
	struct wavehdr *lpNext;
	uintptr_t reserved;
} WAVEHDR;

typedef struct {
	uint16_t wMid, wPid;
	uint32_t vDriverVersion;
	char szPname[32];
	uint32_t dwFormats;
	uint16_t wChannels, wReserved1;
	uint32_t dwSupport;
} WAVEOUTCAPS;

typedef void (*wave_out_proc)(void *hwo, unsigned msg, uintptr_t instance, uintptr_t param1, uintptr_t param2);

static const char *device_names[] = { "Speakers (Stub Audio)", "Headphones (Stub Audio)" };
#define DEVICE_COUNT (int)(sizeof device_names / sizeof device_names[0])

struct wave_out {
	int used, closing, flushing, paused, calling;
	unsigned device;
	WAVEFORMATEX format;
	wave_out_proc callback;
	uintptr_t instance;
	uint32_t volume;
	WAVEHDR *head, *tail;
	pthread_t thread;
	pthread_cond_t cond;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct wave_out outs[MAX_OPEN];

static void *handle_of(struct wave_out *w) { return (void *)(uintptr_t)(w - outs + 1); }

static struct wave_out *find(void *hwo)
{
	uintptr_t i = (uintptr_t)hwo;
	return i >= 1 && i <= MAX_OPEN && outs[i - 1].used ? &outs[i - 1] : NULL;
}

static int64_t now_ns(void)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return (int64_t)t.tv_sec * 1000000000 + t.tv_nsec;
}

/* Appends the bytes to the WAV file, writing its header with the device's format first. */
static void record(struct wave_out *w, const char *data, uint32_t bytes)
{
	const char *path = getenv("WINMM_STUB_WAV");
	FILE *f;
	uint32_t size;
	if (!path || !*path || (!(f = fopen(path, "r+b")) && !(f = fopen(path, "w+b"))))
		return;
	fseek(f, 0, SEEK_END);
	if (ftell(f) < 44) {
		uint32_t fmt_size = 16, zero = 0;
		fseek(f, 0, SEEK_SET);
		fwrite("RIFF", 1, 4, f); fwrite(&zero, 4, 1, f); fwrite("WAVEfmt ", 1, 8, f);
		fwrite(&fmt_size, 4, 1, f); fwrite(&w->format, 1, 16, f);
		fwrite("data", 1, 4, f); fwrite(&zero, 4, 1, f);
	}
	fwrite(data, 1, bytes, f);
	size = (uint32_t)ftell(f) - 44;
	fseek(f, 40, SEEK_SET); fwrite(&size, 4, 1, f);
	size += 36;
	fseek(f, 4, SEEK_SET); fwrite(&size, 4, 1, f);
	fclose(f);
}

/* Plays the queue: each buffer takes its play time, counted only while not paused. */
static void *player(void *arg)
{
	struct wave_out *w = arg;
	pthread_mutex_lock(&lock);
	for (;;) {
		WAVEHDR *h;
		int64_t left;
		while (!w->head && !w->closing)
			pthread_cond_wait(&w->cond, &lock);
		if (!w->head)
			break;
		h = w->head;
		left = (int64_t)h->dwBufferLength * 1000000000 / (w->format.nAvgBytesPerSec ? w->format.nAvgBytesPerSec : 1);
		while (left > 0 && !w->flushing) {
			int64_t start = now_ns(), until = start + left;
			struct timespec t = { until / 1000000000, until % 1000000000 };
			if (w->paused) {
				pthread_cond_wait(&w->cond, &lock);
				continue;
			}
			pthread_cond_timedwait(&w->cond, &lock, &t);
			left -= now_ns() - start;
		}
		w->head = h->lpNext;
		if (!w->head)
			w->tail = NULL;
		h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
		w->calling = 1;
		pthread_mutex_unlock(&lock);
		if (w->callback)
			w->callback(handle_of(w), WOM_DONE, w->instance, (uintptr_t)h, 0);
		pthread_mutex_lock(&lock);
		w->calling = 0;
		pthread_cond_broadcast(&w->cond);
	}
	pthread_mutex_unlock(&lock);
	return NULL;
}

int waveOutGetNumDevs(void)
{
	log_line("waveOutGetNumDevs -> %d", DEVICE_COUNT);
	return DEVICE_COUNT;
}

unsigned waveOutGetDevCaps(unsigned device, WAVEOUTCAPS *caps, unsigned size)
{
	if (device == WAVE_MAPPER)
		device = 0;
	if (device >= DEVICE_COUNT) {
		log_line("waveOutGetDevCaps device=%u -> bad device", device);
		return MMSYSERR_BADDEVICEID;
	}
	if (!caps || size < sizeof *caps)
		return MMSYSERR_INVALPARAM;
	memset(caps, 0, sizeof *caps);
	strncpy(caps->szPname, device_names[device], sizeof caps->szPname - 1);
	caps->wChannels = 2;
	log_line("waveOutGetDevCaps device=%u name=\"%s\"", device, caps->szPname);
	return MMSYSERR_NOERROR;
}

unsigned waveOutOpen(void **hwo, unsigned device, const WAVEFORMATEX *format, wave_out_proc callback, uintptr_t instance, unsigned flags)
{
	struct wave_out *w = NULL;
	pthread_condattr_t attr;
	int i;
	if (device == WAVE_MAPPER)
		device = 0;
	if (device >= DEVICE_COUNT) {
		log_line("waveOutOpen device=%u -> bad device", device);
		return MMSYSERR_BADDEVICEID;
	}
	if (!hwo || !format)
		return MMSYSERR_INVALPARAM;
	pthread_mutex_lock(&lock);
	for (i = 0; i < MAX_OPEN && !w; i++)
		if (!outs[i].used)
			w = &outs[i];
	if (!w) {
		pthread_mutex_unlock(&lock);
		return MMSYSERR_ALLOCATED;
	}
	memset(w, 0, sizeof *w);
	w->used = 1;
	w->device = device;
	w->format = *format;
	w->callback = (flags & CALLBACK_TYPEMASK) == CALLBACK_FUNCTION ? callback : NULL;
	w->instance = instance;
	w->volume = 0xFFFFFFFF;
	pthread_condattr_init(&attr);
	pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
	pthread_cond_init(&w->cond, &attr);
	pthread_create(&w->thread, NULL, player, w);
	pthread_mutex_unlock(&lock);
	*hwo = handle_of(w);
	log_line("waveOutOpen device=%u name=\"%s\" format=%u channels=%u rate=%u bits=%u align=%u",
		device, device_names[device], format->wFormatTag, format->nChannels,
		format->nSamplesPerSec, format->wBitsPerSample, format->nBlockAlign);
	if (w->callback)
		w->callback(*hwo, WOM_OPEN, instance, 0, 0);
	return MMSYSERR_NOERROR;
}

unsigned waveOutPrepareHeader(void *hwo, WAVEHDR *h, unsigned size)
{
	struct wave_out *w = find(hwo);
	if (!w)
		return MMSYSERR_INVALHANDLE;
	if (!h || size < sizeof *h)
		return MMSYSERR_INVALPARAM;
	h->dwFlags |= WHDR_PREPARED;
	log_line("waveOutPrepareHeader device=%u bytes=%u", w->device, h->dwBufferLength);
	return MMSYSERR_NOERROR;
}

unsigned waveOutUnprepareHeader(void *hwo, WAVEHDR *h, unsigned size)
{
	unsigned r = MMSYSERR_NOERROR;
	struct wave_out *w;
	pthread_mutex_lock(&lock);
	w = find(hwo);
	if (!w)
		r = MMSYSERR_INVALHANDLE;
	else if (!h || size < sizeof *h)
		r = MMSYSERR_INVALPARAM;
	else if (h->dwFlags & WHDR_INQUEUE)
		r = WAVERR_STILLPLAYING;
	else
		h->dwFlags &= ~WHDR_PREPARED;
	pthread_mutex_unlock(&lock);
	log_line("waveOutUnprepareHeader -> %u", r);
	return r;
}

unsigned waveOutWrite(void *hwo, WAVEHDR *h, unsigned size)
{
	struct wave_out *w;
	pthread_mutex_lock(&lock);
	w = find(hwo);
	if (!w || !h || size < sizeof *h || !(h->dwFlags & WHDR_PREPARED)) {
		pthread_mutex_unlock(&lock);
		return !w ? MMSYSERR_INVALHANDLE : !h || size < sizeof *h ? MMSYSERR_INVALPARAM : WAVERR_UNPREPARED;
	}
	h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
	h->lpNext = NULL;
	if (w->tail)
		w->tail->lpNext = h;
	else
		w->head = h;
	w->tail = h;
	record(w, h->lpData, h->dwBufferLength);
	log_line("waveOutWrite device=%u bytes=%u", w->device, h->dwBufferLength);
	pthread_cond_broadcast(&w->cond);
	pthread_mutex_unlock(&lock);
	return MMSYSERR_NOERROR;
}

unsigned waveOutSetVolume(void *hwo, uint32_t volume)
{
	struct wave_out *w = find(hwo);
	if (!w)
		return MMSYSERR_INVALHANDLE;
	w->volume = volume;
	log_line("waveOutSetVolume device=%u volume=0x%08X", w->device, volume);
	return MMSYSERR_NOERROR;
}

unsigned waveOutPause(void *hwo)
{
	struct wave_out *w;
	pthread_mutex_lock(&lock);
	w = find(hwo);
	if (w)
		w->paused = 1;
	pthread_mutex_unlock(&lock);
	if (!w)
		return MMSYSERR_INVALHANDLE;
	log_line("waveOutPause device=%u", w->device);
	return MMSYSERR_NOERROR;
}

/* Hands back every queued buffer at once and returns when their WOM_DONE calls have. */
unsigned waveOutReset(void *hwo)
{
	struct wave_out *w;
	pthread_mutex_lock(&lock);
	w = find(hwo);
	if (!w) {
		pthread_mutex_unlock(&lock);
		return MMSYSERR_INVALHANDLE;
	}
	w->flushing = 1;
	pthread_cond_broadcast(&w->cond);
	while (w->head || w->calling)
		pthread_cond_wait(&w->cond, &lock);
	w->flushing = 0;
	pthread_mutex_unlock(&lock);
	log_line("waveOutReset device=%u", w->device);
	return MMSYSERR_NOERROR;
}

unsigned waveOutClose(void *hwo)
{
	struct wave_out *w;
	pthread_mutex_lock(&lock);
	w = find(hwo);
	if (!w || w->head) {
		pthread_mutex_unlock(&lock);
		return !w ? MMSYSERR_INVALHANDLE : WAVERR_STILLPLAYING;
	}
	w->closing = 1;
	pthread_cond_broadcast(&w->cond);
	pthread_mutex_unlock(&lock);
	pthread_join(w->thread, NULL);
	log_line("waveOutClose device=%u volume=0x%08X", w->device, w->volume);
	if (w->callback)
		w->callback(hwo, WOM_CLOSE, w->instance, 0, 0);
	pthread_mutex_lock(&lock);
	pthread_cond_destroy(&w->cond);
	w->used = 0;
	pthread_mutex_unlock(&lock);
	return MMSYSERR_NOERROR;
}
