/*
 * Stand-in for the WinMM waveOut device (libWinMM.so), which Linux does not have. It plays
 * nothing: it keeps each device's format and callback, takes queued buffers one after another on
 * its own thread, holds each for as long as it would take to play at the format's byte rate,
 * appends its PCM bytes to the file named by the WAVEOUT_PCM_FILE environment variable when that
 * is set, and hands it back done through the callback (MM_WOM_DONE). waveOutReset hands back
 * every queued buffer at once, unplayed. Built by Golems/Golems.csproj beside the program.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_ERROR 1
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM 7
#define MMSYSERR_INVALFLAG 10
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34
#define WAVE_FORMAT_PCM 1
#define CALLBACK_TYPEMASK 0x00070000u
#define CALLBACK_NULL 0x00000000u
#define CALLBACK_FUNCTION 0x00030000u
#define MM_WOM_DONE 957
#define WHDR_DONE 1u
#define WHDR_PREPARED 2u
#define WHDR_INQUEUE 16u

typedef struct __attribute__((packed)) {
    uint16_t wFormatTag;
    uint16_t nChannels;
    uint32_t nSamplesPerSec;
    uint32_t nAvgBytesPerSec;
    uint16_t nBlockAlign;
    uint16_t wBitsPerSample;
    uint16_t cbSize;
} WAVEFORMATEX;

typedef struct __attribute__((packed)) WAVEHDR {
    char *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags;
    uint32_t dwLoops;
    struct WAVEHDR *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef void (*WaveOutProc)(void *hwo, uint32_t msg, uintptr_t instance, uintptr_t param1, uintptr_t param2);

typedef struct {
    WAVEFORMATEX format;
    WaveOutProc callback;
    uintptr_t instance;
    FILE *file;
    pthread_t thread;
    pthread_mutex_t lock;
    pthread_cond_t changed;
    WAVEHDR *head, *tail;   /* queued buffers, in order, linked through lpNext */
    int reset, closing;
    struct timespec end;    /* when the buffer now playing is over */
} Device;

static void add_ns(struct timespec *t, int64_t ns)
{
    ns += t->tv_nsec;
    t->tv_sec += ns / 1000000000;
    t->tv_nsec = ns % 1000000000;
}

static int before(const struct timespec *a, const struct timespec *b)
{
    return a->tv_sec < b->tv_sec || (a->tv_sec == b->tv_sec && a->tv_nsec < b->tv_nsec);
}

/* Takes the head buffer off the queue, marks it done and calls back without the lock held. */
static void hand_back(Device *device)
{
    WAVEHDR *header = device->head;
    device->head = header->lpNext;
    if (device->head == NULL)
        device->tail = NULL;
    header->lpNext = NULL;
    header->dwFlags = (header->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    pthread_mutex_unlock(&device->lock);
    if (device->callback != NULL)
        device->callback(device, MM_WOM_DONE, device->instance, (uintptr_t)header, 0);
    pthread_mutex_lock(&device->lock);
}

static void *play(void *argument)
{
    Device *device = argument;
    pthread_mutex_lock(&device->lock);
    while (!device->closing) {
        if (device->head == NULL) {
            pthread_cond_wait(&device->changed, &device->lock);
            continue;
        }
        if (device->reset) {
            while (device->head != NULL)
                hand_back(device);
            device->reset = 0;
            device->end.tv_sec = device->end.tv_nsec = 0;
            continue;
        }
        /* Buffers follow one another without a gap; after an idle spell the clock starts anew. */
        WAVEHDR *header = device->head;
        struct timespec now;
        clock_gettime(CLOCK_MONOTONIC, &now);
        if (before(&device->end, &now))
            device->end = now;
        add_ns(&device->end, (int64_t)header->dwBufferLength * 1000000000 / device->format.nAvgBytesPerSec);
        while (!device->reset && !device->closing && before(&now, &device->end)) {
            pthread_cond_timedwait(&device->changed, &device->lock, &device->end);
            clock_gettime(CLOCK_MONOTONIC, &now);
        }
        if (device->reset || device->closing)
            continue;
        if (device->file != NULL) {
            fwrite(header->lpData, 1, header->dwBufferLength, device->file);
            fflush(device->file);
        }
        hand_back(device);
    }
    pthread_mutex_unlock(&device->lock);
    return NULL;
}

uint32_t waveOutOpen(Device **phwo, uint32_t uDeviceID, const WAVEFORMATEX *pwfx, uintptr_t dwCallback,
                     uintptr_t dwInstance, uint32_t fdwOpen)
{
    (void)uDeviceID;
    if (phwo == NULL || pwfx == NULL)
        return MMSYSERR_INVALPARAM;
    if (pwfx->wFormatTag != WAVE_FORMAT_PCM || pwfx->nAvgBytesPerSec == 0 || pwfx->nBlockAlign == 0)
        return WAVERR_BADFORMAT;
    uint32_t callbackType = fdwOpen & CALLBACK_TYPEMASK;
    if (callbackType != CALLBACK_NULL && callbackType != CALLBACK_FUNCTION)
        return MMSYSERR_INVALFLAG;
    Device *device = calloc(1, sizeof(Device));
    if (device == NULL)
        return MMSYSERR_NOMEM;
    device->format = *pwfx;
    device->callback = callbackType == CALLBACK_FUNCTION ? (WaveOutProc)dwCallback : NULL;
    device->instance = dwInstance;
    const char *path = getenv("WAVEOUT_PCM_FILE");
    if (path != NULL && *path != '\0' && (device->file = fopen(path, "ab")) == NULL) {
        free(device);
        return MMSYSERR_ERROR;
    }
    pthread_condattr_t attributes;
    pthread_condattr_init(&attributes);
    pthread_condattr_setclock(&attributes, CLOCK_MONOTONIC);
    pthread_cond_init(&device->changed, &attributes);
    pthread_condattr_destroy(&attributes);
    pthread_mutex_init(&device->lock, NULL);
    if (pthread_create(&device->thread, NULL, play, device) != 0) {
        if (device->file != NULL)
            fclose(device->file);
        free(device);
        return MMSYSERR_NOMEM;
    }
    *phwo = device;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutPrepareHeader(Device *hwo, WAVEHDR *pwh, uint32_t cbwh)
{
    if (hwo == NULL)
        return MMSYSERR_INVALHANDLE;
    if (pwh == NULL || cbwh < sizeof(WAVEHDR) || pwh->lpData == NULL)
        return MMSYSERR_INVALPARAM;
    pwh->dwFlags = WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutUnprepareHeader(Device *hwo, WAVEHDR *pwh, uint32_t cbwh)
{
    if (hwo == NULL)
        return MMSYSERR_INVALHANDLE;
    if (pwh == NULL || cbwh < sizeof(WAVEHDR))
        return MMSYSERR_INVALPARAM;
    if (pwh->dwFlags & WHDR_INQUEUE)
        return WAVERR_STILLPLAYING;
    pwh->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutWrite(Device *hwo, WAVEHDR *pwh, uint32_t cbwh)
{
    if (hwo == NULL)
        return MMSYSERR_INVALHANDLE;
    if (pwh == NULL || cbwh < sizeof(WAVEHDR))
        return MMSYSERR_INVALPARAM;
    if (!(pwh->dwFlags & WHDR_PREPARED))
        return WAVERR_UNPREPARED;
    if (pwh->dwFlags & WHDR_INQUEUE)
        return WAVERR_STILLPLAYING;
    pthread_mutex_lock(&hwo->lock);
    pwh->dwFlags = (pwh->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    pwh->lpNext = NULL;
    if (hwo->tail != NULL)
        hwo->tail->lpNext = pwh;
    else
        hwo->head = pwh;
    hwo->tail = pwh;
    pthread_cond_signal(&hwo->changed);
    pthread_mutex_unlock(&hwo->lock);
    return MMSYSERR_NOERROR;
}

/* Asks the device thread to hand back every queued buffer; the callbacks come from that thread. */
uint32_t waveOutReset(Device *hwo)
{
    if (hwo == NULL)
        return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&hwo->lock);
    if (hwo->head != NULL)
        hwo->reset = 1;
    pthread_cond_signal(&hwo->changed);
    pthread_mutex_unlock(&hwo->lock);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutClose(Device *hwo)
{
    if (hwo == NULL)
        return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&hwo->lock);
    if (hwo->head != NULL) {
        pthread_mutex_unlock(&hwo->lock);
        return WAVERR_STILLPLAYING;
    }
    hwo->closing = 1;
    pthread_cond_signal(&hwo->changed);
    pthread_mutex_unlock(&hwo->lock);
    pthread_join(hwo->thread, NULL);
    pthread_cond_destroy(&hwo->changed);
    pthread_mutex_destroy(&hwo->lock);
    if (hwo->file != NULL)
        fclose(hwo->file);
    free(hwo);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutGetErrorTextW(uint32_t mmrError, uint16_t *pszText, uint32_t cchText)
{
    const char *text;
    switch (mmrError) {
    case MMSYSERR_NOERROR: text = "The command was successful."; break;
    case MMSYSERR_INVALHANDLE: text = "The device handle is not valid."; break;
    case MMSYSERR_NOMEM: text = "Memory could not be allocated."; break;
    case MMSYSERR_INVALFLAG: text = "A flag is not valid."; break;
    case MMSYSERR_INVALPARAM: text = "A parameter is not valid."; break;
    case WAVERR_BADFORMAT: text = "The wave format is not supported."; break;
    case WAVERR_STILLPLAYING: text = "The buffer is still playing."; break;
    case WAVERR_UNPREPARED: text = "The buffer has not been prepared."; break;
    case MMSYSERR_ERROR: text = "The output file could not be opened."; break;
    default: return MMSYSERR_INVALPARAM;
    }
    if (pszText == NULL || cchText == 0)
        return MMSYSERR_INVALPARAM;
    uint32_t i = 0;
    for (; text[i] != '\0' && i + 1 < cchText; i++)
        pszText[i] = (uint16_t)text[i];
    pszText[i] = 0;
    return MMSYSERR_NOERROR;
}
