/* Stand-in for winmm.dll (the Windows multimedia API), which does not exist off Windows.
 * Built by the test project to winmm.dll.so beside the test binaries, where .NET finds it for
 * DllImport("winmm.dll"). It offers one MIDI out port; the short messages sent to it are appended,
 * one "ss dd dd" hex line each, to the file that WINMM_MIDI_OUT_FILE names when the port is opened
 * (nothing is written without it). There are no MIDI in ports and no wave devices; the timer calls
 * succeed. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MIDI_MAPPER 0xFFFFFFFFu

typedef struct { char *path; } port;

/* MIDIOUTCAPSW: ids, driver version, a 32-character UTF-16 name, technology, voices, notes,
 * channel mask and support. */
typedef struct {
    uint16_t mid, pid;
    uint32_t driver_version;
    uint16_t name[32];
    uint16_t technology, voices, notes, channel_mask;
    uint32_t support;
} midi_out_caps;

uint32_t midiOutGetNumDevs(void) { return 1; }

int midiOutGetDevCapsW(uintptr_t device, midi_out_caps *caps, uint32_t size)
{
    static const char name[] = "Stand-in MIDI out";
    if (device != 0 && device != MIDI_MAPPER) return MMSYSERR_BADDEVICEID;
    if (caps == NULL || size < sizeof(midi_out_caps)) return MMSYSERR_INVALHANDLE;
    memset(caps, 0, sizeof *caps);
    for (size_t i = 0; i < sizeof name - 1; i++) caps->name[i] = (uint16_t)name[i];
    caps->technology = 1; /* MOD_MIDIPORT */
    caps->channel_mask = 0xFFFF;
    return MMSYSERR_NOERROR;
}

int midiOutOpen(intptr_t *handle, uint32_t device, intptr_t callback, intptr_t instance, uint32_t flags)
{
    (void)callback; (void)instance; (void)flags;
    *handle = 0;
    if (device != 0 && device != MIDI_MAPPER) return MMSYSERR_BADDEVICEID;
    port *p = calloc(1, sizeof *p);
    if (p == NULL) return 7; /* MMSYSERR_NOMEM */
    const char *path = getenv("WINMM_MIDI_OUT_FILE");
    p->path = path != NULL && *path != '\0' ? strdup(path) : NULL;
    *handle = (intptr_t)p;
    return MMSYSERR_NOERROR;
}

int midiOutShortMsg(intptr_t handle, uint32_t msg)
{
    port *p = (port *)handle;
    if (p == NULL) return MMSYSERR_INVALHANDLE;
    if (p->path == NULL) return MMSYSERR_NOERROR;
    FILE *f = fopen(p->path, "a");
    if (f == NULL) return MMSYSERR_NOERROR;
    fprintf(f, "%02X %02X %02X\n", msg & 0xFF, (msg >> 8) & 0xFF, (msg >> 16) & 0xFF);
    fclose(f);
    return MMSYSERR_NOERROR;
}

int midiOutReset(intptr_t handle) { return handle == 0 ? MMSYSERR_INVALHANDLE : MMSYSERR_NOERROR; }

int midiOutClose(intptr_t handle)
{
    port *p = (port *)handle;
    if (p == NULL) return MMSYSERR_INVALHANDLE;
    free(p->path);
    free(p);
    return MMSYSERR_NOERROR;
}

uint32_t midiInGetNumDevs(void) { return 0; }
int midiInGetDevCapsW(uintptr_t device, void *caps, uint32_t size) { (void)device; (void)caps; (void)size; return MMSYSERR_BADDEVICEID; }
int midiInOpen(intptr_t *handle, uint32_t device, void *callback, intptr_t instance, uint32_t flags)
{
    (void)device; (void)callback; (void)instance; (void)flags;
    *handle = 0;
    return MMSYSERR_BADDEVICEID;
}
int midiInStart(intptr_t handle) { (void)handle; return MMSYSERR_INVALHANDLE; }
int midiInStop(intptr_t handle) { (void)handle; return MMSYSERR_INVALHANDLE; }
int midiInClose(intptr_t handle) { (void)handle; return MMSYSERR_INVALHANDLE; }

uint32_t waveOutGetNumDevs(void) { return 0; }
int waveOutGetDevCapsW(uintptr_t device, void *caps, uint32_t size) { (void)device; (void)caps; (void)size; return MMSYSERR_BADDEVICEID; }
int waveOutMessage(intptr_t device, uint32_t message, intptr_t p1, intptr_t p2) { (void)device; (void)message; (void)p1; (void)p2; return MMSYSERR_BADDEVICEID; }

int timeBeginPeriod(uint32_t ms) { (void)ms; return 0; }
int timeEndPeriod(uint32_t ms) { (void)ms; return 0; }
