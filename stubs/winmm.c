/*
 * Stand-in for winmm.dll under Mono: the MIDI output and MCI calls the program makes. It makes
 * no sound.
 *
 * MIDI out: one output device. midiOutShortMsg appends each message, with the time in ms, to the
 * file named by WINMM_STANDIN_MIDI_LOG ("<ms> <status> <data1> <data2>" in hex; midiOutReset
 * writes "<ms> RESET"); nothing is written when the variable is unset.
 *
 * MCI: the mpegvideo commands AudioPlayer sends (open, set time format, play, pause, stop, seek,
 * status position/length/mode, setaudio volume, close), per alias, with a clock for the position.
 * The length is read from the file: WAV from its header, MP3 from its frame headers. A missing or
 * unreadable file, an unknown alias or an unknown command answers with an MCI error code.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_MISSING_PARAMETER 273
#define MCIERR_FILE_NOT_FOUND 275
#define MCIERR_DUPLICATE_ALIAS 289
#define MCIERR_INVALID_FILE 296

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int midi_handle_token;

static double now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000.0 + ts.tv_nsec / 1000000.0;
}

static void midi_log(const char *line)
{
    const char *path = getenv("WINMM_STANDIN_MIDI_LOG");
    if (path == NULL || *path == 0) return;
    FILE *f = fopen(path, "a");
    if (f == NULL) return;
    fprintf(f, "%.3f %s\n", now_ms(), line);
    fclose(f);
}

/* ---- MIDI out ---- */

unsigned int midiOutGetNumDevs(void) { return 1; }

unsigned int midiOutGetDevCaps(uintptr_t id, void *caps, unsigned int size)
{
    if (id != 0 && id != (uintptr_t)-1 && id != 0xFFFFFFFFu) return MMSYSERR_BADDEVICEID;
    unsigned char buffer[52];
    memset(buffer, 0, sizeof buffer);
    buffer[0] = 0xFF; buffer[1] = 0xFF;                 /* wMid: not a registered maker */
    strncpy((char *)buffer + 8, "MIDI stand-in (log)", 31);
    buffer[40] = 7;                                       /* wTechnology: MOD_SWSYNTH */
    buffer[42] = 32; buffer[44] = 32;                     /* wVoices, wNotes */
    buffer[46] = 0xFF; buffer[47] = 0xFF;                 /* wChannelMask: all 16 */
    memcpy(caps, buffer, size < sizeof buffer ? size : sizeof buffer);
    return MMSYSERR_NOERROR;
}

unsigned int midiOutGetDevCapsA(uintptr_t id, void *caps, unsigned int size) { return midiOutGetDevCaps(id, caps, size); }

unsigned int midiOutOpen(void **handle, unsigned int id, uintptr_t callback, uintptr_t instance, unsigned int flags)
{
    (void)callback; (void)instance; (void)flags;
    if (handle == NULL) return MMSYSERR_INVALHANDLE;
    if (id != 0 && id != 0xFFFFFFFFu) return MMSYSERR_BADDEVICEID;
    *handle = &midi_handle_token;
    return MMSYSERR_NOERROR;
}

unsigned int midiOutShortMsg(void *handle, unsigned int msg)
{
    if (handle != &midi_handle_token) return MMSYSERR_INVALHANDLE;
    char line[32];
    snprintf(line, sizeof line, "%02X %02X %02X", msg & 0xFF, (msg >> 8) & 0xFF, (msg >> 16) & 0xFF);
    pthread_mutex_lock(&lock);
    midi_log(line);
    pthread_mutex_unlock(&lock);
    return MMSYSERR_NOERROR;
}

unsigned int midiOutReset(void *handle)
{
    if (handle != &midi_handle_token) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&lock);
    midi_log("RESET");
    pthread_mutex_unlock(&lock);
    return MMSYSERR_NOERROR;
}

unsigned int midiOutClose(void *handle)
{
    return handle == &midi_handle_token ? MMSYSERR_NOERROR : MMSYSERR_INVALHANDLE;
}

/* ---- Media lengths ---- */

static long wav_length_ms(FILE *f)
{
    unsigned char h[12];
    if (fread(h, 1, 12, f) != 12 || memcmp(h, "RIFF", 4) != 0 || memcmp(h + 8, "WAVE", 4) != 0) return -1;
    unsigned long byte_rate = 0;
    unsigned char c[8];
    while (fread(c, 1, 8, f) == 8)
    {
        unsigned long size = c[4] | (c[5] << 8) | (c[6] << 16) | ((unsigned long)c[7] << 24);
        if (memcmp(c, "fmt ", 4) == 0)
        {
            unsigned char fmt[16];
            if (size < 16 || fread(fmt, 1, 16, f) != 16) return -1;
            byte_rate = fmt[8] | (fmt[9] << 8) | (fmt[10] << 16) | ((unsigned long)fmt[11] << 24);
            fseek(f, (long)(size - 16 + (size & 1)), SEEK_CUR);
        }
        else if (memcmp(c, "data", 4) == 0)
        {
            if (byte_rate == 0) return -1;
            return (long)((unsigned long long)size * 1000 / byte_rate);
        }
        else fseek(f, (long)(size + (size & 1)), SEEK_CUR);
    }
    return -1;
}

static long mp3_length_ms(FILE *f)
{
    static const int rates[3][3] = { { 44100, 48000, 32000 }, { 22050, 24000, 16000 }, { 11025, 12000, 8000 } };
    static const int kbps[2][3][16] = {
        { { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448, 0 },
          { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384, 0 },
          { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0 } },
        { { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256, 0 },
          { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, 0 },
          { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, 0 } } };
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    if (size <= 0 || size > 512L * 1024 * 1024) return -1;
    unsigned char *data = malloc((size_t)size);
    if (data == NULL || fread(data, 1, (size_t)size, f) != (size_t)size) { free(data); return -1; }
    long pos = 0;
    if (size >= 10 && memcmp(data, "ID3", 3) == 0)
        pos = 10 + ((data[6] & 0x7F) << 21 | (data[7] & 0x7F) << 14 | (data[8] & 0x7F) << 7 | (data[9] & 0x7F));
    double total = 0;
    int frames = 0;
    while (pos + 4 <= size)
    {
        unsigned char *h = data + pos;
        int version = (h[1] >> 3) & 3, layer = (h[1] >> 1) & 3;
        int bitrate = (h[2] >> 4) & 15, rate = (h[2] >> 2) & 3, padding = (h[2] >> 1) & 1;
        if (h[0] != 0xFF || (h[1] & 0xE0) != 0xE0 || version == 1 || layer == 0 || bitrate == 0 || bitrate == 15 || rate == 3)
        {
            if (frames > 0) break;
            pos++;
            continue;
        }
        int v = version == 3 ? 0 : (version == 2 ? 1 : 2);
        int l = 3 - layer;
        int hz = rates[v][rate];
        int bps = kbps[v == 0 ? 0 : 1][l][bitrate] * 1000;
        int samples = l == 0 ? 384 : (l == 2 && v != 0 ? 576 : 1152);
        long length = l == 0 ? (12L * bps / hz + padding) * 4 : (long)samples / 8 * bps / hz + padding;
        if (length < 4) break;
        total += samples * 1000.0 / hz;
        frames++;
        pos += length;
    }
    free(data);
    return frames > 0 ? (long)total : -1;
}

/* ---- MCI ---- */

typedef struct Device
{
    char alias[64];
    long length;
    double anchor;
    long base;
    int mode; /* 0 stopped, 1 paused, 2 playing */
    int volume;
    struct Device *next;
} Device;

static Device *devices;

static Device *find_device(const char *alias)
{
    for (Device *d = devices; d != NULL; d = d->next)
        if (strcasecmp(d->alias, alias) == 0) return d;
    return NULL;
}

static long position(Device *d)
{
    if (d->mode != 2) return d->base;
    long pos = d->base + (long)(now_ms() - d->anchor);
    if (pos >= d->length)
    {
        d->mode = 0;
        d->base = d->length;
        return d->length;
    }
    return pos;
}

static void freeze(Device *d, int mode)
{
    d->base = position(d);
    d->mode = mode;
}

static int reply(char *ret, unsigned int len, const char *text)
{
    if (ret != NULL && len > 0)
    {
        strncpy(ret, text, len - 1);
        ret[len - 1] = 0;
    }
    return 0;
}

static int mci_open(const char *args, char *ret, unsigned int len)
{
    char path[4096], alias[64] = "";
    const char *p = args;
    while (*p == ' ') p++;
    if (*p == '"')
    {
        const char *end = strchr(p + 1, '"');
        if (end == NULL) return MCIERR_MISSING_PARAMETER;
        snprintf(path, sizeof path, "%.*s", (int)(end - p - 1), p + 1);
        p = end + 1;
    }
    else
    {
        int n = 0;
        while (p[n] != 0 && p[n] != ' ') n++;
        snprintf(path, sizeof path, "%.*s", n, p);
        p += n;
    }
    const char *a = strstr(p, " alias ");
    if (a == NULL || sscanf(a + 7, "%63s", alias) != 1) return MCIERR_MISSING_PARAMETER;
    if (find_device(alias) != NULL) return MCIERR_DUPLICATE_ALIAS;
    FILE *f = fopen(path, "rb");
    if (f == NULL) return MCIERR_FILE_NOT_FOUND;
    long length = wav_length_ms(f);
    if (length < 0) length = mp3_length_ms(f);
    fclose(f);
    if (length < 0) return MCIERR_INVALID_FILE;
    Device *d = calloc(1, sizeof(Device));
    if (d == NULL) return MCIERR_INVALID_FILE;
    snprintf(d->alias, sizeof d->alias, "%s", alias);
    d->length = length;
    d->volume = 1000;
    d->next = devices;
    devices = d;
    return reply(ret, len, "1");
}

static int mci_close(Device *d)
{
    for (Device **link = &devices; *link != NULL; link = &(*link)->next)
    {
        if (*link == d)
        {
            *link = d->next;
            free(d);
            break;
        }
    }
    return 0;
}

int mciSendString(const char *command, char *ret, unsigned int len, void *hwnd)
{
    (void)hwnd;
    char verb[32] = "", alias[64] = "";
    char rest[256] = "";
    int result;
    if (ret != NULL && len > 0) ret[0] = 0;
    if (command == NULL || sscanf(command, "%31s", verb) != 1) return MCIERR_UNRECOGNIZED_COMMAND;
    pthread_mutex_lock(&lock);
    const char *args = command + strlen(verb);
    if (strcasecmp(verb, "open") == 0)
    {
        result = mci_open(args, ret, len);
        pthread_mutex_unlock(&lock);
        return result;
    }
    int parts = sscanf(args, "%63s %255[^\n]", alias, rest);
    Device *d = parts >= 1 ? find_device(alias) : NULL;
    if (d == NULL)
        result = MCIERR_INVALID_DEVICE_NAME;
    else if (strcasecmp(verb, "close") == 0)
        result = mci_close(d);
    else if (strcasecmp(verb, "play") == 0)
    {
        if (position(d) >= d->length) d->base = d->length;
        d->anchor = now_ms();
        d->mode = 2;
        result = 0;
    }
    else if (strcasecmp(verb, "pause") == 0) { freeze(d, 1); result = 0; }
    else if (strcasecmp(verb, "stop") == 0) { freeze(d, 0); result = 0; }
    else if (strcasecmp(verb, "seek") == 0)
    {
        long to;
        freeze(d, 0);
        if (strcasecmp(rest, "to start") == 0) { d->base = 0; result = 0; }
        else if (sscanf(rest, "to %ld", &to) == 1) { d->base = to < 0 ? 0 : (to > d->length ? d->length : to); result = 0; }
        else result = MCIERR_MISSING_PARAMETER;
    }
    else if (strcasecmp(verb, "set") == 0)
        result = strcasecmp(rest, "time format milliseconds") == 0 || strcasecmp(rest, "time format ms") == 0 ? 0 : MCIERR_UNRECOGNIZED_COMMAND;
    else if (strcasecmp(verb, "setaudio") == 0)
    {
        int volume;
        if (sscanf(rest, "volume to %d", &volume) == 1) { d->volume = volume; result = 0; }
        else result = MCIERR_UNRECOGNIZED_COMMAND;
    }
    else if (strcasecmp(verb, "status") == 0)
    {
        char text[32];
        result = 0;
        if (strcasecmp(rest, "position") == 0) snprintf(text, sizeof text, "%ld", position(d));
        else if (strcasecmp(rest, "length") == 0) snprintf(text, sizeof text, "%ld", d->length);
        else if (strcasecmp(rest, "mode") == 0) { position(d); snprintf(text, sizeof text, "%s", d->mode == 2 ? "playing" : (d->mode == 1 ? "paused" : "stopped")); }
        else result = MCIERR_UNRECOGNIZED_COMMAND;
        if (result == 0) reply(ret, len, text);
    }
    else
        result = MCIERR_UNRECOGNIZED_COMMAND;
    pthread_mutex_unlock(&lock);
    return result;
}

int mciSendStringA(const char *command, char *ret, unsigned int len, void *hwnd) { return mciSendString(command, ret, len, hwnd); }
