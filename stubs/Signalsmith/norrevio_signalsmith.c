/*
 * Stand-in for the native time-stretch adapter NorreVio.Signalsmith (Windows: NorreVio.Signalsmith.dll,
 * built from the Signalsmith Stretch sources, which no package registry serves). This replacement exposes
 * the same C ABI that 001_NorreVioAudio/src/PcmProcessor.cs imports and does the real pitch/speed work
 * over Debian's librubberband (offline mode), on complete mono 48 kHz float PCM.
 *
 * Status codes: 0 done, 1 invalid parameters, 2 unsupported ratio, 3 unsupported short input,
 * 4 output too large, 5 cancelled by the callback, 6 allocation failed, 7 processing failed,
 * 8 invalid input, 9 nonfinite output.
 */
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include <rubberband/rubberband-c.h>

#define CV_RATE 48000
#define CV_BLOCK 4096
#define CV_MAX_OUTPUT (67108864 / 4)

typedef int (*cv_cancel)(void *context);

int cv_signalsmith_abi_version(void) { return 1; }

static int check(int frames, double semitones, double speed, int *output_frames)
{
    if (!isfinite(semitones) || !isfinite(speed) || speed <= 0) return 1;
    if (frames <= 0) return 8;
    if (speed < 0.25 || speed > 4.0 || fabs(semitones) > 24.0) return 2;
    double out = llround((double)frames / speed);
    if (out < 1) return 3;
    if (out > CV_MAX_OUTPUT) return 4;
    *output_frames = (int)out;
    return 0;
}

int cv_signalsmith_output_frames(int frames, double semitones, double speed, int *output_frames)
{
    *output_frames = 0;
    return check(frames, semitones, speed, output_frames);
}

int cv_signalsmith_process(const float *input, int frames, double semitones, double speed,
    float *output, int capacity, cv_cancel cancel, void *cancel_context, int *written_frames)
{
    int expected = 0, status;
    *written_frames = 0;
    if ((status = check(frames, semitones, speed, &expected)) != 0) return status;
    if (input == NULL || output == NULL) return 8;
    for (int i = 0; i < frames; i++) if (!isfinite(input[i])) return 8;
    if (capacity < expected) return 4;

    RubberBandState state = rubberband_new(CV_RATE, 1,
        RubberBandOptionProcessOffline | RubberBandOptionEngineFiner, 1.0 / speed, pow(2.0, semitones / 12.0));
    if (state == NULL) return 6;
    rubberband_set_expected_input_duration(state, (unsigned int)frames);
    rubberband_set_max_process_size(state, CV_BLOCK);
    float *scratch = malloc(sizeof(float) * CV_BLOCK);
    if (scratch == NULL) { rubberband_delete(state); return 6; }

    status = 0;
    for (int offset = 0; offset < frames && status == 0; offset += CV_BLOCK)
    {
        if (cancel != NULL && cancel(cancel_context)) { status = 5; break; }
        int count = frames - offset < CV_BLOCK ? frames - offset : CV_BLOCK;
        const float *block = input + offset;
        rubberband_study(state, &block, (unsigned int)count, offset + count >= frames);
    }
    int written = 0;
    for (int offset = 0; offset < frames && status == 0; offset += CV_BLOCK)
    {
        if (cancel != NULL && cancel(cancel_context)) { status = 5; break; }
        int count = frames - offset < CV_BLOCK ? frames - offset : CV_BLOCK;
        const float *block = input + offset;
        rubberband_process(state, &block, (unsigned int)count, offset + count >= frames);
        int available;
        while ((available = rubberband_available(state)) > 0)
        {
            int take = available < CV_BLOCK ? available : CV_BLOCK;
            float *target = scratch;
            unsigned int got = rubberband_retrieve(state, &target, (unsigned int)take);
            int keep = written + (int)got > expected ? expected - written : (int)got;
            if (keep > 0) memcpy(output + written, scratch, sizeof(float) * (size_t)keep), written += keep;
        }
    }
    free(scratch);
    rubberband_delete(state);
    if (status != 0) return status;
    if (written == 0) return 7;
    /* Offline stretching can end a few frames short of the exact ratio: hold the length, pad silence. */
    if (written < expected) memset(output + written, 0, sizeof(float) * (size_t)(expected - written));
    for (int i = 0; i < expected; i++) if (!isfinite(output[i])) return 9;
    *written_frames = expected;
    return 0;
}
