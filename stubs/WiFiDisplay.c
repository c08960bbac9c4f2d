/*
 * Stand-in for WiFiDisplay.dll, the Wi-Fi display sink of Windows 8.1, for the programs and tests
 * run here. There is no Wi-Fi display device here: the sink keeps the callback it is given, and
 * the one extra export, WFDDisplaySinkNotify, lets a test act as the device by handing a
 * notification to the kept callback.
 */
#include <stdint.h>
#include <stddef.h>

#define ERROR_INVALID_STATE 5023

typedef uint32_t (*sink_callback)(void *context, void *notification, void *result);

static sink_callback kept_callback;
static void *kept_context;

uint32_t WFDDisplaySinkStart(uint16_t category, uint16_t subcategory, int32_t flag, void *context,
                             sink_callback callback)
{
    (void)category, (void)subcategory, (void)flag;
    if (kept_callback)
        return ERROR_INVALID_STATE;
    kept_callback = callback;
    kept_context = context;
    return 0;
}

uint32_t WFDDisplaySinkStop(void)
{
    kept_callback = NULL;
    kept_context = NULL;
    return 0;
}

uint32_t WFDDisplaySinkCloseSession(void *session)
{
    (void)session;
    return 0;
}

uint32_t WFDDisplaySinkSetPersistedGroupIDList(uint32_t count, const void *group_ids)
{
    /* No device here reconnects, so the list has no one to serve. */
    (void)count, (void)group_ids;
    return 0;
}

/* Tests only: delivers a notification block and a result block as the device does. */
uint32_t WFDDisplaySinkNotify(void *notification, void *result)
{
    if (!kept_callback)
        return ERROR_INVALID_STATE;
    return kept_callback(kept_context, notification, result);
}
