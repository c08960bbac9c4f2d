/*
 * Stand-in for WiFiDisplay.dll, the Wi-Fi display sink of Windows 8.1, for the programs and tests
 * run here. There is no Wi-Fi display device here: the sink keeps what it is given, and the one
 * extra export, WFDDisplaySinkNotify, lets a test act as the device by handing a notification
 * to the kept callback.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_STATE 5023
#define GROUP_ID_SIZE 44

typedef uint32_t (*sink_callback)(void *context, void *notification, void *result);

static sink_callback kept_callback;
static void *kept_context;
static unsigned char *persisted_group_ids;
static uint32_t persisted_group_count;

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
    free(persisted_group_ids);
    persisted_group_ids = malloc(count * GROUP_ID_SIZE);
    memcpy(persisted_group_ids, group_ids, count * GROUP_ID_SIZE);
    persisted_group_count = count;
    return 0;
}

/* Tests only: delivers a notification block and a result block as the device does. */
uint32_t WFDDisplaySinkNotify(void *notification, void *result)
{
    if (!kept_callback)
        return ERROR_INVALID_STATE;
    return kept_callback(kept_context, notification, result);
}
