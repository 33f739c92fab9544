/* Stand-in for Windows' winmm.dll MIDI output, built as libwinmm.so: one output device. Each short
 * message sent to it is appended as a line "status data1 data2" to the file named by the
 * environment variable STUB_MIDI_OUT, when it is set. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { NoError = 0, Error = 1, BadDeviceId = 2, InvalidHandle = 5, InvalidParam = 11 };

typedef struct {
    uint16_t manufacturerId, productId;
    uint32_t driverVersion;
    uint16_t productName[32];
    uint16_t technology, voices, notes, channelMask;
    uint32_t support;
} MidiOutCaps;

static int device;

unsigned midiOutGetNumDevs(void) { return 1; }

unsigned midiOutGetDevCapsW(uintptr_t id, MidiOutCaps *caps, unsigned size)
{
    static const char name[] = "Stub MIDI Out";
    if (id != 0) return BadDeviceId;
    if (!caps || size < sizeof(MidiOutCaps)) return InvalidParam;
    memset(caps, 0, sizeof(MidiOutCaps));
    for (unsigned i = 0; i < sizeof(name); i++) caps->productName[i] = (uint16_t)name[i];
    caps->technology = 7; /* MOD_SWSYNTH */
    caps->channelMask = 0xFFFF;
    return NoError;
}

unsigned midiOutOpen(void **handle, unsigned id, void *callback, void *instance, unsigned flags)
{
    (void)callback; (void)instance; (void)flags;
    if (!handle) return InvalidParam;
    *handle = id == 0 ? &device : 0;
    return id == 0 ? NoError : BadDeviceId;
}

unsigned midiOutShortMsg(void *handle, unsigned message)
{
    if (handle != &device) return InvalidHandle;
    const char *path = getenv("STUB_MIDI_OUT");
    if (!path || !*path) return NoError;
    FILE *file = fopen(path, "a");
    if (!file) return Error;
    fprintf(file, "%u %u %u\n", message & 0xFF, (message >> 8) & 0xFF, (message >> 16) & 0xFF);
    fclose(file);
    return NoError;
}

unsigned midiOutClose(void *handle) { return handle == &device ? NoError : InvalidHandle; }
