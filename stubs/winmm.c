/* Stand-in for Windows winmm waveOut under Mono: each written buffer is marked done after its play
 * time, and its PCM is appended to the file named by GAMMA_WAVE_OUT when that variable is set. */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>
#include <time.h>
typedef struct { char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; void *next; uintptr_t reserved; } WaveHeader;
typedef struct { uint16_t tag, channels; int32_t rate, bytes; uint16_t align, bits, extra; } __attribute__((packed)) WaveFormat;
typedef struct { int bytes; double busy; } Device;
static double now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec + t.tv_nsec / 1e9; }
int waveOutOpen(void **h, unsigned id, WaveFormat *fmt, void *cb, void *inst, unsigned flags) {
    Device *d = calloc(1, sizeof *d); d->bytes = fmt->bytes > 0 ? fmt->bytes : 128000; d->busy = now(); *h = d; return 0;
}
int waveOutPrepareHeader(void *h, WaveHeader *w, int n) { w->flags |= 2; return 0; }
int waveOutUnprepareHeader(void *h, WaveHeader *w, int n) { w->flags &= ~2u; return 0; }
int waveOutWrite(void *h, WaveHeader *w, int n) {
    Device *d = h; const char *out = getenv("GAMMA_WAVE_OUT");
    if (out) { FILE *f = fopen(out, "ab"); if (f) { fwrite(w->data, 1, w->length, f); fclose(f); } }
    w->flags &= ~1u;
    double start = d->busy > now() ? d->busy : now(); d->busy = start + (double)w->length / d->bytes;
    double wait = d->busy - now() - 0.06; /* keep about three buffers queued */
    if (wait > 0) { struct timespec t = { (time_t)wait, (long)((wait - (long)wait) * 1e9) }; nanosleep(&t, NULL); }
    w->flags |= 1; return 0;
}
int waveOutReset(void *h) { return 0; }
int waveOutClose(void *h) { free(h); return 0; }
