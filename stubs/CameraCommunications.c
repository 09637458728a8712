/*
 * Stand-in for the native camera communications library (CameraCommunications) and for the
 * cameras behind it, which are not to be had here. gcc builds it into libCameraCommunications.so
 * through CameraCommunications.targets, beside the binaries of the projects that import that file.
 *
 * The cameras are a text file: the path in EMULATED_CAMERAS, else cameras.txt in the working
 * directory, read anew on each poll, so editing it plugs cameras in and out. One camera a line,
 * whitespace between fields, '-' for none, '#' starts a comment:
 *   interface identifier name ip mac formats framerates flags
 *   network net-1 LabCam 192.0.2.10 00:11:22:33:44:55 640x480,320x240 30,9 dhcp
 * interface: usb, network, firewire, emulator, bluetooth or ebus; formats (WxH) and frame rates
 * (per second) are comma lists whose position is the index; flags: dhcp, dhcp-on, locked.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MAX_CAMERAS 64
#define MAX_FORMATS 16
#define FIELD 64

/* A 64-bit std::string: text inline while the capacity is below 16, else through str. */
typedef struct
{
    union
    {
        char buf[16];
        char* str;
    } u;
    size_t size;
    size_t capacity;
} std_string;

typedef struct
{
    int value;
    const void* category;
} error_code;

typedef struct
{
    int width, height, index;
    std_string name;
} format;

typedef struct
{
    std_string name, deviceIdentifier;
    int interfaceType;
    std_string ipAddress, macAddress;
    format* formats;
    int numFormats;
} identity;

typedef struct
{
    uint8_t* image;
    int imageLength;
    uint8_t* jpg;
    int jpgLength;
    uint32_t frameCounter, lostImages;
    int dp1_trig_type, dp2_trig_type;
    uint8_t dp1_trig_state, dp2_trig_state, dp1_frame_ts, dp2_frame_ts;
    uint32_t dp1_trig_count, dp2_trig_count;
    int dp1_line_ts, dp2_line_ts;
    float zoomFactor;
    int panX, panY, firstFusionX, lastFusionX, firstFusionY, lastFusionY;
    int widthThermalImage, heightThermalImage, widthVisual, heightVisual;
} image_info;

typedef void (*device_error_handler)(int error, std_string* message, void* args);
typedef void (*device_found_handler)(identity* id, void* args);
typedef void (*device_lost_handler)(std_string* name, void* args);
typedef void (*error_handler)(error_code ec);
typedef void (*image_ready_handler)(image_info* info, void* args);

/* One line of the camera list. */
typedef struct
{
    int interfaceBit;
    char id[FIELD], name[FIELD], ip[FIELD], mac[FIELD];
    int numFormats, widths[MAX_FORMATS], heights[MAX_FORMATS];
    int numRates, rates[MAX_FORMATS];
    int dhcp, dhcpOn, locked;
} camera;

typedef struct
{
    int count;
    camera cameras[MAX_CAMERAS];
} camera_list;

static const char category[] = "camera";

static void sleep_ms(int ms)
{
    struct timespec time = { ms / 1000, (ms % 1000) * 1000000L };
    nanosleep(&time, NULL);
}

static void string_set(std_string* s, const char* text)
{
    size_t length = strlen(text);
    s->size = length;
    s->capacity = length < 16 ? 15 : length;
    memcpy(length < 16 ? s->u.buf : (s->u.str = malloc(length + 1)), text, length + 1);
}

static void string_free(std_string* s)
{
    if (s->capacity >= 16)
        free(s->u.str);
}

static void report_device_error(device_error_handler handler, int error, const char* message)
{
    std_string text;
    string_set(&text, message);
    handler(error, &text, NULL);
    string_free(&text);
}

static const char* list_path(void)
{
    const char* path = getenv("EMULATED_CAMERAS");
    return path != NULL && *path != '\0' ? path : "cameras.txt";
}

static void copy_field(char* out, const char* field)
{
    snprintf(out, FIELD, "%s", strcmp(field, "-") == 0 ? "" : field);
}

static int interface_bit(const char* name)
{
    static const char* names[] = { "usb", "network", "firewire", "emulator", "bluetooth", "ebus" };
    for (int i = 0; i < 6; i++)
        if (strcmp(name, names[i]) == 0)
            return 1 << i;
    return 0;
}

/* Reads a comma list of WxH pairs, or of single numbers when heights is NULL. */
static int parse_list(char* text, int* widths, int* heights)
{
    int count = 0;
    char* save = NULL;
    for (char* item = strtok_r(text, ",", &save); item != NULL && count < MAX_FORMATS; item = strtok_r(NULL, ",", &save))
    {
        if (heights != NULL ? sscanf(item, "%dx%d", &widths[count], &heights[count]) == 2
                            : sscanf(item, "%d", &widths[count]) == 1)
            count++;
    }
    return count;
}

/* Returns 0, or the errno of a list that cannot be read. */
static int read_list(camera_list* list)
{
    char line[1024];
    FILE* file = fopen(list_path(), "r");
    list->count = 0;
    if (file == NULL)
        return errno;
    while (fgets(line, sizeof line, file) != NULL && list->count < MAX_CAMERAS)
    {
        char* fields[8];
        char* save = NULL;
        int n = 0;
        if (strchr(line, '#') != NULL)
            *strchr(line, '#') = '\0';
        for (char* field = strtok_r(line, " \t\r\n", &save); field != NULL && n < 8; field = strtok_r(NULL, " \t\r\n", &save))
            fields[n++] = field;
        if (n < 8)
            continue;

        camera* cam = &list->cameras[list->count++];
        memset(cam, 0, sizeof *cam);
        cam->interfaceBit = interface_bit(fields[0]);
        copy_field(cam->id, fields[1]);
        copy_field(cam->name, fields[2]);
        copy_field(cam->ip, fields[3]);
        copy_field(cam->mac, fields[4]);
        cam->numFormats = parse_list(fields[5], cam->widths, cam->heights);
        cam->numRates = parse_list(fields[6], cam->rates, NULL);
        for (char* flag = strtok_r(fields[7], ",", &save); flag != NULL; flag = strtok_r(NULL, ",", &save))
        {
            cam->dhcp |= strcmp(flag, "dhcp") == 0;
            cam->dhcpOn |= strcmp(flag, "dhcp-on") == 0;
            cam->locked |= strcmp(flag, "locked") == 0;
        }
    }
    int error = ferror(file) ? errno : 0;
    fclose(file);
    return error;
}

/* 1 and the camera's line when the identifier is listed, else 0. */
static int find_camera(const char* id, camera* out)
{
    camera_list* list = malloc(sizeof *list);
    int found = 0;
    if (read_list(list) != 0)
        list->count = 0;
    for (int i = 0; i < list->count && !found; i++)
    {
        if (strcmp(list->cameras[i].id, id) == 0)
        {
            found = 1;
            if (out != NULL)
                *out = list->cameras[i];
        }
    }
    free(list);
    return found;
}

/* ---- Scanner ---- */

typedef struct
{
    device_error_handler onError;
    device_found_handler onFound;
    device_lost_handler onLost;
    int flags;
    volatile int running;
    int started;
    pthread_t thread;
    int errorReported;
    int numReported;
    char reportedIds[MAX_CAMERAS][FIELD];
    char reportedNames[MAX_CAMERAS][FIELD];
} Scanner;

static void report_found(Scanner* scanner, const camera* cam)
{
    identity id;
    format formats[MAX_FORMATS];
    char name[32];
    memset(&id, 0, sizeof id);
    string_set(&id.name, cam->name);
    string_set(&id.deviceIdentifier, cam->id);
    string_set(&id.ipAddress, cam->ip);
    string_set(&id.macAddress, cam->mac);
    id.interfaceType = cam->interfaceBit;
    for (int i = 0; i < cam->numFormats; i++)
    {
        formats[i].width = cam->widths[i];
        formats[i].height = cam->heights[i];
        formats[i].index = i;
        snprintf(name, sizeof name, "%dx%d", cam->widths[i], cam->heights[i]);
        string_set(&formats[i].name, name);
    }
    id.formats = formats;
    id.numFormats = cam->numFormats;

    scanner->onFound(&id, NULL);

    for (int i = 0; i < cam->numFormats; i++)
        string_free(&formats[i].name);
    string_free(&id.name);
    string_free(&id.deviceIdentifier);
    string_free(&id.ipAddress);
    string_free(&id.macAddress);
}

static void scan_once(Scanner* scanner)
{
    camera_list* list = malloc(sizeof *list);
    int error = read_list(list);
    if (error != 0)
    {
        /* One report while the list stays unreadable. */
        if (!scanner->errorReported)
        {
            char message[1024];
            snprintf(message, sizeof message, "cannot read the camera list %s: %s", list_path(), strerror(error));
            report_device_error(scanner->onError, error, message);
            scanner->errorReported = 1;
        }
        free(list);
        return;
    }
    scanner->errorReported = 0;

    for (int r = 0; r < scanner->numReported;)
    {
        int listed = 0;
        for (int i = 0; i < list->count && !listed; i++)
            listed = strcmp(list->cameras[i].id, scanner->reportedIds[r]) == 0;
        if (listed)
        {
            r++;
            continue;
        }
        std_string name;
        string_set(&name, scanner->reportedNames[r]);
        scanner->numReported--;
        memcpy(scanner->reportedIds[r], scanner->reportedIds[scanner->numReported], FIELD);
        memcpy(scanner->reportedNames[r], scanner->reportedNames[scanner->numReported], FIELD);
        scanner->onLost(&name, NULL);
        string_free(&name);
    }

    for (int i = 0; i < list->count && scanner->numReported < MAX_CAMERAS; i++)
    {
        const camera* cam = &list->cameras[i];
        int reported = 0;
        for (int r = 0; r < scanner->numReported && !reported; r++)
            reported = strcmp(scanner->reportedIds[r], cam->id) == 0;
        if (reported || (cam->interfaceBit & scanner->flags) == 0)
            continue;
        memcpy(scanner->reportedIds[scanner->numReported], cam->id, FIELD);
        memcpy(scanner->reportedNames[scanner->numReported], cam->name, FIELD);
        scanner->numReported++;
        report_found(scanner, cam);
    }
    free(list);
}

static void* scan_thread(void* arg)
{
    Scanner* scanner = arg;
    while (scanner->running)
    {
        scan_once(scanner);
        sleep_ms(100);
    }
    return NULL;
}

Scanner* Scanner_create(device_error_handler onError)
{
    Scanner* scanner = calloc(1, sizeof *scanner);
    scanner->onError = onError;
    return scanner;
}

void Scanner_stopScan(Scanner* scanner)
{
    if (scanner == NULL || !scanner->started)
        return;
    scanner->running = 0;
    pthread_join(scanner->thread, NULL);
    scanner->started = 0;
}

void Scanner_startScan(Scanner* scanner, int flags, device_found_handler onFound, device_lost_handler onLost)
{
    Scanner_stopScan(scanner);
    scanner->flags = flags;
    scanner->onFound = onFound;
    scanner->onLost = onLost;
    scanner->numReported = 0;
    scanner->errorReported = 0;
    scanner->running = 1;
    scanner->started = pthread_create(&scanner->thread, NULL, scan_thread, scanner) == 0;
}

void Scanner_destroy(Scanner* scanner)
{
    Scanner_stopScan(scanner);
    free(scanner);
}

/* ---- Camera ---- */

typedef struct
{
    device_error_handler onDeviceError;
    error_handler onStreamError;
    error_handler onErrorEvent;
    image_ready_handler onImageReady;
    pthread_mutex_t lock;
    pthread_t thread;
    volatile int running;
    int connected, grabbing, streamErrors;
    int resolutionIndex, frameRateIndex;
    uint32_t frameCounter;
    uint16_t* pixels;
    camera cam;
} CFLIRCameras;

static void send_frame(CFLIRCameras* c)
{
    int width = c->cam.widths[c->resolutionIndex], height = c->cam.heights[c->resolutionIndex];
    image_info info;
    c->pixels = realloc(c->pixels, (size_t)width * height * sizeof *c->pixels);
    c->frameCounter++;
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
            c->pixels[y * width + x] = (uint16_t)(x * 7 + y * 13 + c->frameCounter);
    memset(&info, 0, sizeof info);
    info.image = (uint8_t*)c->pixels;
    info.imageLength = width * height * (int)sizeof *c->pixels;
    info.frameCounter = c->frameCounter;
    info.widthThermalImage = width;
    info.heightThermalImage = height;
    c->onImageReady(&info, NULL);
}

/* Watches the list while connected and sends frames while grabbing; handlers run under the lock. */
static void* camera_thread(void* arg)
{
    CFLIRCameras* c = arg;
    while (c->running)
    {
        pthread_mutex_lock(&c->lock);
        int rate = c->grabbing && c->cam.numRates > 0 ? c->cam.rates[c->frameRateIndex] : 0;
        pthread_mutex_unlock(&c->lock);
        sleep_ms(rate > 0 ? 1000 / rate : 100);

        pthread_mutex_lock(&c->lock);
        if (c->running && c->connected && !find_camera(c->cam.id, NULL))
        {
            error_code ec = { ENODEV, category };
            int wasGrabbing = c->grabbing;
            c->connected = 0;
            c->grabbing = 0;
            if (wasGrabbing)
            {
                c->streamErrors++;
                c->onStreamError(ec);
            }
            c->onErrorEvent(ec);
        }
        else if (c->running && c->grabbing && c->cam.numFormats > 0)
        {
            send_frame(c);
        }
        pthread_mutex_unlock(&c->lock);
    }
    return NULL;
}

CFLIRCameras* CameraAdapter_create(device_error_handler onDeviceError, error_handler onStreamError, error_handler onErrorEvent, image_ready_handler onImageReady)
{
    CFLIRCameras* c = calloc(1, sizeof *c);
    pthread_mutexattr_t attributes;
    c->onDeviceError = onDeviceError;
    c->onStreamError = onStreamError;
    c->onErrorEvent = onErrorEvent;
    c->onImageReady = onImageReady;
    /* Recursive, so that a handler may call back into the camera. */
    pthread_mutexattr_init(&attributes);
    pthread_mutexattr_settype(&attributes, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&c->lock, &attributes);
    pthread_mutexattr_destroy(&attributes);
    c->running = 1;
    pthread_create(&c->thread, NULL, camera_thread, c);
    return c;
}

void CameraAdapter_destroy(CFLIRCameras* c)
{
    if (c == NULL)
        return;
    c->running = 0;
    pthread_join(c->thread, NULL);
    pthread_mutex_destroy(&c->lock);
    free(c->pixels);
    free(c);
}

int CameraAdapter_connect(CFLIRCameras* c, const char* deviceIdentifier)
{
    camera cam;
    int result = 0;
    pthread_mutex_lock(&c->lock);
    c->connected = 0;
    c->grabbing = 0;
    if (!find_camera(deviceIdentifier, &cam))
        result = 30;
    else if (cam.locked)
        result = 29;
    else
    {
        c->cam = cam;
        c->connected = 1;
        c->resolutionIndex = 0;
        c->frameRateIndex = 0;
    }
    pthread_mutex_unlock(&c->lock);
    return result;
}

void CameraAdapter_disconnect(CFLIRCameras* c)
{
    pthread_mutex_lock(&c->lock);
    c->connected = 0;
    c->grabbing = 0;
    pthread_mutex_unlock(&c->lock);
}

unsigned char CameraAdapter_isConnected(CFLIRCameras* c)
{
    return c->connected != 0;
}

unsigned char CameraAdapter_heartbeat(CFLIRCameras* c)
{
    return c != NULL && c->connected;
}

int CameraAdapter_isGrabberReady(CFLIRCameras* c)
{
    return c->connected && !c->grabbing;
}

void CameraAdapter_startGrabbing(CFLIRCameras* c)
{
    pthread_mutex_lock(&c->lock);
    if (c->connected && !c->grabbing)
    {
        c->grabbing = 1;
        c->frameCounter = 0;
    }
    pthread_mutex_unlock(&c->lock);
}

void CameraAdapter_stopGrabbing(CFLIRCameras* c)
{
    pthread_mutex_lock(&c->lock);
    c->grabbing = 0;
    pthread_mutex_unlock(&c->lock);
}

unsigned char CameraAdapter_isGrabbing(CFLIRCameras* c)
{
    return c->grabbing != 0;
}

int CameraAdapter_getNumStreamingErrors(CFLIRCameras* c)
{
    return c->streamErrors;
}

int CameraAdapter_getResolutionIndex(CFLIRCameras* c)
{
    return c->resolutionIndex;
}

void CameraAdapter_setResolutionIndex(CFLIRCameras* c, int index)
{
    pthread_mutex_lock(&c->lock);
    if (index < 0 || index >= c->cam.numFormats)
        report_device_error(c->onDeviceError, EINVAL, "resolution index out of range");
    else
        c->resolutionIndex = index;
    pthread_mutex_unlock(&c->lock);
}

int CameraAdapter_getFrameRateIndex(CFLIRCameras* c)
{
    return c->frameRateIndex;
}

void CameraAdapter_setFrameRateIndex(CFLIRCameras* c, int index)
{
    pthread_mutex_lock(&c->lock);
    if (index < 0 || index >= c->cam.numRates)
        report_device_error(c->onDeviceError, EINVAL, "bad frame rate");
    else
        c->frameRateIndex = index;
    pthread_mutex_unlock(&c->lock);
}

/* ---- IpConfig ---- */

typedef struct
{
    int connected, dhcpEnabled;
    camera cam;
} NativeIpConfig;

NativeIpConfig* IpConfig_create(void)
{
    return calloc(1, sizeof(NativeIpConfig));
}

int IpConfig_connect(NativeIpConfig* p, const char* deviceIdentifier)
{
    camera cam;
    p->connected = 0;
    if (!find_camera(deviceIdentifier, &cam))
        return 30;
    if (cam.locked)
        return 29;
    if (cam.interfaceBit != 2)
        return 6;
    p->cam = cam;
    p->connected = 1;
    p->dhcpEnabled = cam.dhcpOn;
    return 0;
}

unsigned char IpConfig_isConnected(NativeIpConfig* p)
{
    return p->connected && find_camera(p->cam.id, NULL);
}

unsigned char IpConfig_isSetDhcpSupported(NativeIpConfig* p)
{
    return p->cam.dhcp || p->cam.dhcpOn;
}

unsigned char IpConfig_isDhcpEnabled(NativeIpConfig* p)
{
    return p->dhcpEnabled != 0;
}

int IpConfig_enableDhcp(NativeIpConfig* p)
{
    if (!IpConfig_isSetDhcpSupported(p))
        return 1;
    p->dhcpEnabled = 1;
    return 0;
}

void IpConfig_disconnect(NativeIpConfig* p)
{
    p->connected = 0;
}

void IpConfig_destroy(NativeIpConfig* p)
{
    p->connected = 0;
}

void delete(void* p, unsigned int size)
{
    (void)size;
    free(p);
}
