/*
 * Stand-in for Canon's EDSDK.dll and a Canon EOS R50 on its USB port, for building and testing
 * Photobooth.Services where neither the SDK nor a camera can be had. It is not Canon's SDK: it
 * exports the calls that src/CameraService.cs declares and src/CanonR50CameraService.cs makes,
 * written from those callers alone, plus EdsGetPropertyData so that a test can read back what the
 * camera received. Error codes are those of the project's table in EdsdkError.Describe.
 *
 * The camera: one of them (EDSDK_CAMERAS, read by EdsGetCameraList, tells how many are plugged
 * in; unset means 1, 0 none). It keeps every property value it is sent, gives a JPEG live-view
 * frame while EVF mode is on and its output is the PC, takes JPEG stills that go to the host or
 * stay on the card by SaveTo, and records movies to the card. A movie MVI_nnnn.MP4 is not a real
 * MP4: it holds the JPEG frames recorded, about one a second and at least one, back to back.
 * Events are queued and reach the registered handler only inside EdsGetEvent.
 *
 * Built by edsdk.targets beside it: cc -shared -fPIC edsdk.c -ljpeg -o EDSDK.dll
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <jpeglib.h>

#define ERR_OK 0x00000000u
#define ERR_MEMORY 0x00000003u
#define ERR_SESSION_NOT_OPEN 0x00000081u
#define ERR_INVALID_PARAMETER 0x00000085u
#define ERR_INVALID_HANDLE 0x00000086u
#define ERR_PROPERTY_WRITE_DENIED 0x0000008Bu
#define ERR_PROPERTY_NOT_SUPPORTED 0x0000008Cu
#define ERR_COMMAND_NOT_SUPPORTED 0x0000008Du
#define ERR_OBJECT_NOT_READY 0x0000A102u

#define PROP_SAVE_TO 0x0000000Bu
#define PROP_EVF_OUTPUT 0x00000500u
#define PROP_EVF_MODE 0x00000501u
#define PROP_RECORD 0x00000510u
#define SAVE_TO_CAMERA 1u
#define SAVE_TO_HOST 2u
#define EVF_OUTPUT_PC 2u
#define RECORD_STOP 0u
#define RECORD_START 4u
#define COMMAND_TAKE_PICTURE 0u
#define EVENT_ALL 0x00000200u
#define EVENT_DIR_ITEM_CREATED 0x00000204u
#define EVENT_DIR_ITEM_REQUEST_TRANSFER 0x00000208u

#define FRAME_WIDTH 480
#define FRAME_HEIGHT 320
#define MAX_PROPERTIES 64
#define MAX_EVENTS 64

enum kind { KIND_LIST = 1, KIND_CAMERA, KIND_STREAM, KIND_EVF, KIND_ITEM };

/* Every reference handed out starts with its kind, so a call can tell what it was given. */
typedef struct { int kind; } object;
typedef struct { int kind; unsigned char *data; size_t length, capacity; } stream;
typedef struct { int kind; stream *target; } evf_ref;
typedef struct { int kind; char name[32]; unsigned char *data; size_t length; } item;

typedef struct {
    char port_name[256];
    char device_description[256];
    uint32_t device_sub_type;
    uint32_t reserved;
} device_info;

typedef struct {
    uint64_t size;
    int32_t is_folder;
    uint32_t group_id;
    uint32_t option;
    char file_name[256];
    uint32_t format;
    uint32_t date_time;
} directory_item_info;

typedef struct {
    uint32_t number_of_free_clusters;
    uint32_t bytes_per_sector;
    int32_t reset;
} capacity;

typedef uint32_t (*object_event_handler)(uint32_t event, void *ref, void *context);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static object camera_list = { KIND_LIST };
static object camera = { KIND_CAMERA };
static int camera_count;
static int session_open;
static uint32_t property_ids[MAX_PROPERTIES];
static uint32_t property_values[MAX_PROPERTIES];
static int property_count;
static object_event_handler handler;
static uint32_t handler_event;
static void *handler_context;
static uint32_t queued_events[MAX_EVENTS];
static item *queued_items[MAX_EVENTS];
static int queued_count;
static unsigned frame_number;
static unsigned file_number;
static int recording;
static time_t recording_started;

static int is(void *ref, int kind) { return ref != NULL && ((object *)ref)->kind == kind; }

/* Where the property's value is kept, or property_count when the camera has none yet. */
static int property_index(uint32_t id)
{
    int i = 0;
    while (i < property_count && property_ids[i] != id) i++;
    return i;
}

static uint32_t property(uint32_t id)
{
    int i = property_index(id);
    return i < property_count ? property_values[i] : 0;
}

static int append(stream *s, const unsigned char *data, size_t length)
{
    if (s->length + length > s->capacity) {
        size_t capacity = (s->length + length) * 2;
        unsigned char *grown = realloc(s->data, capacity);
        if (grown == NULL) return 0;
        s->data = grown;
        s->capacity = capacity;
    }
    memcpy(s->data + s->length, data, length);
    s->length += length;
    return 1;
}

/* One JPEG frame of a plain picture, a gradient whose shade moves on with every frame. */
static int make_frame(unsigned char **jpeg, unsigned long *length)
{
    struct jpeg_compress_struct cinfo;
    struct jpeg_error_mgr jerr;
    unsigned char row[FRAME_WIDTH * 3];
    unsigned shade = (frame_number++ * 24) % 256;

    *jpeg = NULL;
    *length = 0;
    cinfo.err = jpeg_std_error(&jerr);
    jpeg_create_compress(&cinfo);
    jpeg_mem_dest(&cinfo, jpeg, length);
    cinfo.image_width = FRAME_WIDTH;
    cinfo.image_height = FRAME_HEIGHT;
    cinfo.input_components = 3;
    cinfo.in_color_space = JCS_RGB;
    jpeg_set_defaults(&cinfo);
    jpeg_set_quality(&cinfo, 85, TRUE);
    jpeg_start_compress(&cinfo, TRUE);
    for (unsigned y = 0; y < FRAME_HEIGHT; y++) {
        for (unsigned x = 0; x < FRAME_WIDTH; x++) {
            row[x * 3] = (unsigned char)(shade + x / 4);
            row[x * 3 + 1] = (unsigned char)(y * 255 / FRAME_HEIGHT);
            row[x * 3 + 2] = (unsigned char)(255 - shade);
        }
        JSAMPROW rows[1] = { row };
        jpeg_write_scanlines(&cinfo, rows, 1);
    }
    jpeg_finish_compress(&cinfo);
    jpeg_destroy_compress(&cinfo);
    return *jpeg != NULL;
}

/* A new file on the card, holding the given number of frames back to back. */
static item *new_item(const char *prefix, const char *extension, int frames)
{
    stream content = { KIND_STREAM, NULL, 0, 0 };
    item *it = calloc(1, sizeof(item));
    if (it == NULL) return NULL;
    for (int i = 0; i < frames; i++) {
        unsigned char *jpeg;
        unsigned long length;
        int ok = make_frame(&jpeg, &length) && append(&content, jpeg, length);
        free(jpeg);
        if (!ok) {
            free(content.data);
            free(it);
            return NULL;
        }
    }
    it->kind = KIND_ITEM;
    snprintf(it->name, sizeof it->name, "%s_%04u.%s", prefix, ++file_number % 10000, extension);
    it->data = content.data;
    it->length = content.length;
    return it;
}

uint32_t EdsRelease(void *ref);

static void queue_event(uint32_t event, item *it)
{
    if (queued_count == MAX_EVENTS) {
        EdsRelease(it);
        return;
    }
    queued_events[queued_count] = event;
    queued_items[queued_count++] = it;
}

uint32_t EdsInitializeSDK(void) { return ERR_OK; }

/* Drops what the SDK held for the program: the session, the handler and undelivered events. */
uint32_t EdsTerminateSDK(void)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < queued_count; i++)
        EdsRelease(queued_items[i]);
    queued_count = 0;
    handler = NULL;
    session_open = 0;
    pthread_mutex_unlock(&lock);
    return ERR_OK;
}

uint32_t EdsGetCameraList(void **list)
{
    const char *cameras = getenv("EDSDK_CAMERAS");
    camera_count = cameras == NULL ? 1 : atoi(cameras);
    *list = &camera_list;
    return ERR_OK;
}

uint32_t EdsGetChildCount(void *ref, int32_t *count)
{
    if (!is(ref, KIND_LIST)) return ERR_INVALID_HANDLE;
    *count = camera_count;
    return ERR_OK;
}

uint32_t EdsGetChildAtIndex(void *ref, int32_t index, void **child)
{
    if (!is(ref, KIND_LIST)) return ERR_INVALID_HANDLE;
    if (index < 0 || index >= camera_count) return ERR_INVALID_PARAMETER;
    *child = &camera;
    return ERR_OK;
}

uint32_t EdsGetDeviceInfo(void *ref, device_info *info)
{
    if (!is(ref, KIND_CAMERA)) return ERR_INVALID_HANDLE;
    memset(info, 0, sizeof *info);
    strcpy(info->port_name, "usb:stand-in");
    strcpy(info->device_description, "Canon EOS R50 (stand-in, stubs/edsdk)");
    return ERR_OK;
}

uint32_t EdsOpenSession(void *ref)
{
    if (!is(ref, KIND_CAMERA)) return ERR_INVALID_HANDLE;
    session_open = 1;
    return ERR_OK;
}

uint32_t EdsCloseSession(void *ref)
{
    if (!is(ref, KIND_CAMERA)) return ERR_INVALID_HANDLE;
    if (!session_open) return ERR_SESSION_NOT_OPEN;
    session_open = 0;
    return ERR_OK;
}

/* Frees items, streams and EVF refs; the camera and its list stay. */
uint32_t EdsRelease(void *ref)
{
    if (is(ref, KIND_LIST) || is(ref, KIND_CAMERA)) return ERR_OK;
    if (is(ref, KIND_STREAM)) free(((stream *)ref)->data);
    else if (is(ref, KIND_ITEM)) free(((item *)ref)->data);
    else if (!is(ref, KIND_EVF)) return ERR_INVALID_HANDLE;
    free(ref);
    return ERR_OK;
}

uint32_t EdsSetObjectEventHandler(void *ref, uint32_t event, object_event_handler callback, void *context)
{
    if (!is(ref, KIND_CAMERA)) return ERR_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    handler = callback;
    handler_event = event;
    handler_context = context;
    pthread_mutex_unlock(&lock);
    return ERR_OK;
}

/* Hands every queued event to the handler, with no lock held: the handler calls back in here. */
uint32_t EdsGetEvent(void)
{
    uint32_t events[MAX_EVENTS];
    item *items[MAX_EVENTS];
    object_event_handler callback;
    uint32_t wanted;
    void *context;
    int count;

    pthread_mutex_lock(&lock);
    count = queued_count;
    memcpy(events, queued_events, count * sizeof events[0]);
    memcpy(items, queued_items, count * sizeof items[0]);
    queued_count = 0;
    callback = handler;
    wanted = handler_event;
    context = handler_context;
    pthread_mutex_unlock(&lock);

    for (int i = 0; i < count; i++) {
        if (callback != NULL && (wanted == EVENT_ALL || wanted == events[i]))
            callback(events[i], items[i], context);
        else
            EdsRelease(items[i]);
    }
    return ERR_OK;
}

uint32_t EdsSendCommand(void *ref, uint32_t command, int32_t param)
{
    (void)param;
    if (!is(ref, KIND_CAMERA)) return ERR_INVALID_HANDLE;
    if (!session_open) return ERR_SESSION_NOT_OPEN;
    if (command != COMMAND_TAKE_PICTURE) return ERR_COMMAND_NOT_SUPPORTED;

    pthread_mutex_lock(&lock);
    item *still = new_item("IMG", "JPG", 1);
    if (still != NULL)
        queue_event(property(PROP_SAVE_TO) == SAVE_TO_CAMERA ? EVENT_DIR_ITEM_CREATED : EVENT_DIR_ITEM_REQUEST_TRANSFER, still);
    pthread_mutex_unlock(&lock);
    return still != NULL ? ERR_OK : ERR_MEMORY;
}

/* Keeps the value as the camera's setting; Record also starts and stops a movie. */
uint32_t EdsSetPropertyData(void *ref, uint32_t id, int32_t param, int32_t size, const uint32_t *value)
{
    uint32_t error = ERR_OK;
    (void)param;
    if (!is(ref, KIND_CAMERA)) return ERR_INVALID_HANDLE;
    if (!session_open) return ERR_SESSION_NOT_OPEN;
    if (size != sizeof(uint32_t) || value == NULL) return ERR_INVALID_PARAMETER;

    pthread_mutex_lock(&lock);
    if (id == PROP_RECORD && *value == RECORD_START && !recording) {
        if (property(PROP_SAVE_TO) != SAVE_TO_CAMERA) error = ERR_PROPERTY_WRITE_DENIED;
        else {
            recording = 1;
            recording_started = time(NULL);
        }
    } else if (id == PROP_RECORD && *value == RECORD_STOP && recording) {
        int seconds = (int)(time(NULL) - recording_started);
        item *movie = new_item("MVI", "MP4", seconds > 1 ? seconds : 1);
        recording = 0;
        if (movie != NULL) queue_event(EVENT_DIR_ITEM_CREATED, movie);
        else error = ERR_MEMORY;
    }

    int i = property_index(id);
    if (error == ERR_OK && i < MAX_PROPERTIES) {
        property_ids[i] = id;
        property_values[i] = *value;
        if (i == property_count) property_count++;
    }
    pthread_mutex_unlock(&lock);
    return error;
}

uint32_t EdsGetPropertyData(void *ref, uint32_t id, int32_t param, int32_t size, uint32_t *value)
{
    uint32_t error = ERR_PROPERTY_NOT_SUPPORTED;
    (void)param;
    if (!is(ref, KIND_CAMERA)) return ERR_INVALID_HANDLE;
    if (!session_open) return ERR_SESSION_NOT_OPEN;
    if (size != sizeof(uint32_t) || value == NULL) return ERR_INVALID_PARAMETER;

    pthread_mutex_lock(&lock);
    int i = property_index(id);
    if (i < property_count) {
        *value = property_values[i];
        error = ERR_OK;
    }
    pthread_mutex_unlock(&lock);
    return error;
}

uint32_t EdsSetCapacity(void *ref, capacity space)
{
    (void)space;
    if (!is(ref, KIND_CAMERA)) return ERR_INVALID_HANDLE;
    return session_open ? ERR_OK : ERR_SESSION_NOT_OPEN;
}

uint32_t EdsCreateMemoryStream(uint64_t size, void **out)
{
    stream *s = calloc(1, sizeof(stream));
    if (s == NULL) return ERR_MEMORY;
    s->kind = KIND_STREAM;
    s->capacity = size;
    s->data = size > 0 ? malloc(size) : NULL;
    if (size > 0 && s->data == NULL) {
        free(s);
        return ERR_MEMORY;
    }
    *out = s;
    return ERR_OK;
}

uint32_t EdsGetPointer(void *ref, void **pointer)
{
    if (!is(ref, KIND_STREAM)) return ERR_INVALID_HANDLE;
    *pointer = ((stream *)ref)->data;
    return ERR_OK;
}

uint32_t EdsGetLength(void *ref, uint64_t *length)
{
    if (!is(ref, KIND_STREAM)) return ERR_INVALID_HANDLE;
    *length = ((stream *)ref)->length;
    return ERR_OK;
}

uint32_t EdsCreateEvfImageRef(void *ref, void **out)
{
    if (!is(ref, KIND_STREAM)) return ERR_INVALID_HANDLE;
    evf_ref *evf = calloc(1, sizeof(evf_ref));
    if (evf == NULL) return ERR_MEMORY;
    evf->kind = KIND_EVF;
    evf->target = ref;
    *out = evf;
    return ERR_OK;
}

uint32_t EdsDownloadEvfImage(void *ref, void *evf)
{
    unsigned char *jpeg;
    unsigned long length;
    int ok;

    if (!is(ref, KIND_CAMERA) || !is(evf, KIND_EVF)) return ERR_INVALID_HANDLE;
    if (!session_open) return ERR_SESSION_NOT_OPEN;
    pthread_mutex_lock(&lock);
    if (property(PROP_EVF_MODE) != 1 || property(PROP_EVF_OUTPUT) != EVF_OUTPUT_PC) {
        pthread_mutex_unlock(&lock);
        return ERR_OBJECT_NOT_READY;
    }
    stream *target = ((evf_ref *)evf)->target;
    target->length = 0;
    ok = make_frame(&jpeg, &length) && append(target, jpeg, length);
    free(jpeg);
    pthread_mutex_unlock(&lock);
    return ok ? ERR_OK : ERR_MEMORY;
}

uint32_t EdsGetDirectoryItemInfo(void *ref, directory_item_info *info)
{
    if (!is(ref, KIND_ITEM)) return ERR_INVALID_HANDLE;
    item *it = ref;
    memset(info, 0, sizeof *info);
    info->size = it->length;
    strcpy(info->file_name, it->name);
    info->date_time = (uint32_t)time(NULL);
    return ERR_OK;
}

uint32_t EdsDownload(void *ref, uint64_t size, void *out)
{
    if (!is(ref, KIND_ITEM) || !is(out, KIND_STREAM)) return ERR_INVALID_HANDLE;
    item *it = ref;
    return append(out, it->data, size < it->length ? size : it->length) ? ERR_OK : ERR_MEMORY;
}

uint32_t EdsDownloadComplete(void *ref)
{
    return is(ref, KIND_ITEM) ? ERR_OK : ERR_INVALID_HANDLE;
}
