/*
 * Stand-in for the Windows user32 and winmm calls Speakpad makes, for running it under Mono on
 * Linux (App.config maps user32.dll and winmm.dll here). Build: gcc -shared -fPIC -pthread.
 *  - SetWindowsHookEx: reads "down 163" / "up 163" lines from the file or pipe $SPEAKPAD_KEYS and
 *    calls the hook procedure for each; "down 163 swallowed|passed" goes to $SPEAKPAD_KEYS_LOG.
 *  - waveIn*: the microphones are named in $SPEAKPAD_MICS (";"-separated, the first is the
 *    default); recording plays the 16 kHz mono WAV $SPEAKPAD_MIC_WAV; the opened device is
 *    logged to $SPEAKPAD_MIC_LOG.
 *  - PlaySound appends the sound's name to $SPEAKPAD_SOUNDS; SendInput appends the typed
 *    Unicode text (UTF-8) to $SPEAKPAD_TYPED.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef intptr_t (*HookProc)(int code, intptr_t wParam, void *lParam);
typedef struct { uint32_t vk, scan, flags, time; uintptr_t extra; } KbdHook;

static HookProc hook_proc;
static volatile int hook_on;

static void log_line(const char *var, const char *text)
{
    const char *path = getenv(var);
    FILE *f = path ? fopen(path, "a") : NULL;
    if (!f) return;
    fputs(text, f);
    fclose(f);
}

static void *hook_thread(void *unused)
{
    const char *path = getenv("SPEAKPAD_KEYS");
    struct stat st;
    int pipe = path && stat(path, &st) == 0 && S_ISFIFO(st.st_mode);
    char line[64], dir[16], out[64];
    while (hook_on && path) {
        FILE *f = fopen(path, "r");
        if (!f) return NULL;
        while (hook_on && fgets(line, sizeof line, f)) {
            KbdHook k = { 0 };
            if (sscanf(line, "%15s %u", dir, &k.vk) != 2) continue;
            int down = strcmp(dir, "down") == 0;
            intptr_t r = hook_proc ? hook_proc(0, down ? 0x100 : 0x101, &k) : 0;
            snprintf(out, sizeof out, "%s %u %s\n", dir, k.vk, r ? "swallowed" : "passed");
            log_line("SPEAKPAD_KEYS_LOG", out);
        }
        fclose(f);
        if (!pipe) break;
    }
    return NULL;
}

void *SetWindowsHookEx(int id, HookProc proc, void *module, uint32_t thread)
{
    pthread_t t;
    hook_proc = proc;
    hook_on = 1;
    pthread_create(&t, NULL, hook_thread, NULL);
    pthread_detach(t);
    return (void *)1;
}

intptr_t CallNextHookEx(void *hook, int code, intptr_t wParam, void *lParam) { return 0; }

int UnhookWindowsHookEx(void *hook)
{
    hook_on = 0;
    hook_proc = NULL;
    return 1;
}

unsigned SendInput(unsigned count, const uint8_t *inputs, int size)
{
    char text[4096];
    size_t n = 0;
    for (unsigned i = 0; i < count && n + 4 < sizeof text; i++) {
        const uint8_t *in = inputs + (size_t)i * size;
        const uint8_t *ki = in + sizeof(void *);   /* the union follows the type, pointer-aligned */
        uint16_t ch;
        uint32_t flags;
        memcpy(&ch, ki + 2, 2);
        memcpy(&flags, ki + 4, 4);
        if (*(const int32_t *)in != 1 || !(flags & 4) || (flags & 2)) continue;
        if (ch < 0x80) text[n++] = (char)ch;
        else if (ch < 0x800) { text[n++] = 0xC0 | ch >> 6; text[n++] = 0x80 | (ch & 0x3F); }
        else { text[n++] = 0xE0 | ch >> 12; text[n++] = 0x80 | (ch >> 6 & 0x3F); text[n++] = 0x80 | (ch & 0x3F); }
    }
    text[n] = 0;
    log_line("SPEAKPAD_TYPED", text);
    return count;
}

int PlaySound(const char *sound, void *module, uint32_t flags)
{
    char out[128];
    snprintf(out, sizeof out, "%s\n", sound ? sound : "");
    log_line("SPEAKPAD_SOUNDS", out);
    return 1;
}

/* ---- waveIn ---- */

typedef struct { char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; void *next; uintptr_t reserved; } WaveHdr;
typedef struct { uint16_t mid, pid; uint32_t version; char name[32]; uint32_t formats; uint16_t channels, reserved; } WaveInCaps;
typedef struct { FILE *wav; WaveHdr *queued[16]; int count; } WaveIn;

static int mic_name(int index, char *name, size_t size)
{
    const char *mics = getenv("SPEAKPAD_MICS");
    char all[512];
    snprintf(all, sizeof all, "%s", mics ? mics : "Microphone");
    char *save, *part = strtok_r(all, ";", &save);
    for (int i = 0; part; i++, part = strtok_r(NULL, ";", &save))
        if (i == index) { snprintf(name, size, "%s", part); return 1; }
    return 0;
}

unsigned waveInGetNumDevs(void)
{
    char name[32];
    unsigned n = 0;
    while (mic_name(n, name, sizeof name)) n++;
    return n;
}

int waveInGetDevCaps(uintptr_t id, WaveInCaps *caps, unsigned size)
{
    memset(caps, 0, sizeof *caps);
    caps->channels = 1;
    return mic_name((int)id, caps->name, sizeof caps->name) ? 0 : 2;
}

int waveInOpen(WaveIn **handle, int device, const void *format, uintptr_t cb, uintptr_t inst, uint32_t flags)
{
    char name[32] = "", out[64];
    if (!mic_name(device < 0 ? 0 : device, name, sizeof name)) return 2;   /* MMSYSERR_BADDEVICEID */
    snprintf(out, sizeof out, "%d %s\n", device, name);
    log_line("SPEAKPAD_MIC_LOG", out);
    WaveIn *w = calloc(1, sizeof *w);
    const char *path = getenv("SPEAKPAD_MIC_WAV");
    w->wav = path ? fopen(path, "rb") : NULL;
    if (w->wav) fseek(w->wav, 44, SEEK_SET);
    *handle = w;
    return 0;
}

int waveInPrepareHeader(WaveIn *w, WaveHdr *h, unsigned size) { h->flags |= 2; return 0; }
int waveInUnprepareHeader(WaveIn *w, WaveHdr *h, unsigned size) { h->flags &= ~2u; return 0; }
int waveInStart(WaveIn *w) { return 0; }

/* Fills the buffer at once while the WAV lasts; after that it waits in the queue for Reset. */
int waveInAddBuffer(WaveIn *w, WaveHdr *h, unsigned size)
{
    size_t n = w->wav ? fread(h->data, 1, h->length, w->wav) : 0;
    if (n > 0) { h->recorded = (uint32_t)n; h->flags |= 1; return 0; }
    if (w->count < 16) w->queued[w->count++] = h;
    return 0;
}

int waveInReset(WaveIn *w)
{
    for (int i = 0; i < w->count; i++) { w->queued[i]->recorded = 0; w->queued[i]->flags |= 1; }
    w->count = 0;
    return 0;
}

int waveInClose(WaveIn *w)
{
    if (w->wav) fclose(w->wav);
    free(w);
    return 0;
}
