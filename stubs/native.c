/* Stand-in for the user32 and winmm calls Speakpad makes (mapped in App.config); see README. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef intptr_t (*HookProc)(int code, intptr_t wParam, void *lParam);
static HookProc hook;

static void log_line(const char *var, const char *text)
{
    FILE *f = getenv(var) ? fopen(getenv(var), "a") : NULL;
    if (f) fputs(text, f), fclose(f);
}

static void *hook_thread(void *path)
{
    struct stat st;
    char line[64], dir[16], out[64];
    do {
        FILE *f = fopen(path, "r");
        if (!f) return NULL;
        uint32_t key[6] = { 0 };   /* KBDLLHOOKSTRUCT */
        while (hook && fgets(line, sizeof line, f))
            if (sscanf(line, "%15s %u", dir, key) == 2) {
                intptr_t r = hook ? hook(0, strcmp(dir, "down") ? 0x101 : 0x100, key) : 0;
                snprintf(out, sizeof out, "%s %u %s\n", dir, key[0], r ? "swallowed" : "passed");
                log_line("SPEAKPAD_KEYS_LOG", out);
            }
        fclose(f);
    } while (hook && stat(path, &st) == 0 && S_ISFIFO(st.st_mode));   /* a pipe is read again */
    return NULL;
}

void *SetWindowsHookEx(int id, HookProc proc, void *module, uint32_t thread)
{
    pthread_t t;
    hook = proc;
    if (getenv("SPEAKPAD_KEYS")) pthread_create(&t, NULL, hook_thread, getenv("SPEAKPAD_KEYS"));
    return (void *)1;
}

intptr_t CallNextHookEx(void *h, int code, intptr_t wParam, void *lParam) { return 0; }
int UnhookWindowsHookEx(void *h) { hook = NULL; return 1; }

unsigned SendInput(unsigned count, const uint8_t *inputs, int size)
{
    char text[8192];
    size_t n = 0;
    for (const uint8_t *in = inputs; in < inputs + (size_t)count * size && n + 4 < sizeof text; in += size) {
        uint16_t ch = *(const uint16_t *)(in + sizeof(void *) + 2);   /* KEYBDINPUT.wScan */
        if (*(const uint32_t *)(in + sizeof(void *) + 4) != 4) continue;   /* only KEYEVENTF_UNICODE downs */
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
    log_line("SPEAKPAD_SOUNDS", sound), log_line("SPEAKPAD_SOUNDS", "\n");
    return 1;
}

typedef struct { char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags; } WaveHdr;

static int mic_name(int index, char *name)
{
    char all[512], *save, *part;
    snprintf(all, sizeof all, "%s", getenv("SPEAKPAD_MICS") ? getenv("SPEAKPAD_MICS") : "Microphone");
    part = strtok_r(all, ";", &save);
    for (int i = 0; part && i < index; i++) part = strtok_r(NULL, ";", &save);
    if (part) snprintf(name, 32, "%s", part);
    return part != NULL;
}

unsigned waveInGetNumDevs(void)
{
    char name[32];
    unsigned n = 0;
    while (mic_name(n, name)) n++;
    return n;
}

int waveInGetDevCaps(uintptr_t id, uint8_t *caps, unsigned size)
{
    memset(caps, 0, size);
    return mic_name((int)id, (char *)caps + 8) ? 0 : 2;   /* WAVEINCAPSA.szPname */
}

int waveInOpen(FILE **h, int device, const void *format, uintptr_t cb, uintptr_t inst, uint32_t flags)
{
    char name[32], out[64];
    if (!mic_name(device < 0 ? 0 : device, name)) return 2;   /* MMSYSERR_BADDEVICEID */
    snprintf(out, sizeof out, "%d %s\n", device, name);
    log_line("SPEAKPAD_MIC_LOG", out);
    *h = getenv("SPEAKPAD_MIC_WAV") ? fopen(getenv("SPEAKPAD_MIC_WAV"), "rb") : NULL;
    if (*h) fseek(*h, 44, SEEK_SET);
    return *h ? 0 : 2;
}

int waveInAddBuffer(FILE *h, WaveHdr *hdr, unsigned size)
{
    hdr->recorded = (uint32_t)fread(hdr->data, 1, hdr->length, h);
    hdr->flags |= 1;   /* WHDR_DONE */
    return 0;
}

int waveInPrepareHeader(FILE *h, WaveHdr *hdr, unsigned size) { return 0; }
int waveInUnprepareHeader(FILE *h, WaveHdr *hdr, unsigned size) { return 0; }
int waveInStart(FILE *h) { return 0; }
int waveInReset(FILE *h) { return 0; }
int waveInClose(FILE *h) { return fclose(h); }
