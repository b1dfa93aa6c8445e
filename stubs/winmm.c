/*
 * Stand-in for winmm.dll's waveInGetNumDevs, which Linux lacks: the count of capture devices
 * is the count of the sources the PulseAudio server offers, monitors of its outputs left out,
 * and 0 where no sound server runs.
 */
#include <pulse/pulseaudio.h>

typedef struct {
    unsigned count;
    int done;
} Count;

static void countSource(pa_context *context, const pa_source_info *source, int last, void *data) {
    Count *sources = data;
    (void)context;
    if (last) {
        sources->done = 1;
    } else if (source->monitor_of_sink == PA_INVALID_INDEX) {
        sources->count++;
    }
}

unsigned waveInGetNumDevs(void) {
    Count sources = { 0, 0 };
    pa_mainloop *loop = pa_mainloop_new();
    if (loop == NULL) return 0;
    pa_context *context = pa_context_new(pa_mainloop_get_api(loop), "waveInGetNumDevs");
    if (context != NULL && pa_context_connect(context, NULL, PA_CONTEXT_NOAUTOSPAWN, NULL) >= 0) {
        pa_operation *listing = NULL;
        while (!sources.done && pa_mainloop_iterate(loop, 1, NULL) >= 0) {
            pa_context_state_t state = pa_context_get_state(context);
            if (!PA_CONTEXT_IS_GOOD(state)) break;
            if (state == PA_CONTEXT_READY && listing == NULL) {
                listing = pa_context_get_source_info_list(context, countSource, &sources);
                if (listing == NULL) break;
            }
        }
        if (listing != NULL) pa_operation_unref(listing);
        pa_context_disconnect(context);
    }
    if (context != NULL) pa_context_unref(context);
    pa_mainloop_free(loop);
    return sources.done ? sources.count : 0;
}
