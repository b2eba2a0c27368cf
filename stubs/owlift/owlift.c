/*
 * Stand-in for the thermal camera's native driver library (owlift.dll) and for the camera.
 * It is not the maker's library: a plain simulation, built with gcc into libowlift.so, so that
 * the OWLIFT C# wrapper runs without the real library or a device. Devices come from the
 * environment variable OW_STUB_DEVICES ("A", "B" or "X" for each, comma-separated; unset means
 * "A,B"), frames show a synthetic scene, and recordings use the stand-in's own file format.
 * See ../../README.md.
 */
#include <ctype.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

/* OwStatus */
enum { OK = 0, INTERNAL_ERROR, NO_MEMORY, DEVICE_NOT_FOUND, DEVICE_NOT_READY, DEVICE_UNSUPPORTED,
       NOT_ENOUGH_SIZE, NOT_YET, FIRMWARE_ERROR = 10, SENSOR_ERROR, DIRECTSHOW_ERROR,
       NULL_POINTER = 20, INVALID_VALUE, INVALID_STATE, FILE_IO_ERROR, INVALID_FILE_FORMAT,
       END_OF_FILE, INCOMPATIBLE };

static const char *const messages[] = {
    [OK] = "success",
    [INTERNAL_ERROR] = "unexpected internal error",
    [NO_MEMORY] = "out of memory",
    [DEVICE_NOT_FOUND] = "device not found",
    [DEVICE_NOT_READY] = "device not ready",
    [DEVICE_UNSUPPORTED] = "device without the sensor",
    [NOT_ENOUGH_SIZE] = "buffer too small",
    [NOT_YET] = "not supported yet",
    [FIRMWARE_ERROR] = "firmware error",
    [SENSOR_ERROR] = "sensor error",
    [DIRECTSHOW_ERROR] = "capture filter error",
    [NULL_POINTER] = "null pointer",
    [INVALID_VALUE] = "invalid value",
    [INVALID_STATE] = "invalid state",
    [FILE_IO_ERROR] = "file I/O error",
    [INVALID_FILE_FORMAT] = "invalid file format",
    [END_OF_FILE] = "end of file",
    [INCOMPATIBLE] = "incompatible version",
};

#define MAX_DEVS 16
/* As in Const.cs */
#define OWDECODE_RANGE_MIN_TEMP_DEFAULT 28914
#define OWDECODE_RANGE_MAX_TEMP_DEFAULT 32114
#define OWDECODE_NOISE_FILTER_THRESHOLD_DEFAULT 50
#define OWDECODE_NOISE_FILTER_THRESHOLD_MIN 1
#define OWDECODE_NOISE_FILTER_THRESHOLD_MAX 100
#define OWLIFT_TYPE_A_PID 0x2300
#define OWLIFT_TYPE_B_PID 0x2301
#define ALWAYS_ON 0x1
#define VENDOR_ID 0x0abc
#define RELEASE_NUMBER 0x0100
#define FIRMWARE_VERSION 0x0203
#define LIB_VERSION 0x00010000
#define TELEMETRY_REVISION 0x000e
#define FPA_TEMP_KX100 30415
#define HOUSING_TEMP_KX100 30115
#define BACKGROUND_KX100 29315      /* 20.00 C */
#define SQUARE_KX100 30915          /* 36.00 C */
#define MAX_COMMAND_WORDS 512
#define HEADER_BYTES 24             /* "OWRF", width, height, footer lines, OwDateTime */

typedef void (*cap_proc)(void *dev, uint8_t *buf, uint32_t len, void *user);
typedef void (*end_proc)(void *dev, void *user);

typedef struct command {
    struct command *next;
    uint16_t module, id, n;
    uint16_t words[];
} command;

/* Minimum, maximum and cumulative counts of the temperatures an AGC works from. */
typedef struct {
    uint32_t at_or_below[65536];
    uint32_t n;
    int lo, hi;
} stats;

typedef struct dev {
    int pos;                    /* position in OW_STUB_DEVICES; -1 for a playback handle */
    char kind;                  /* 'A' or 'B'; 0 for a playback handle */
    int w, h, lines, disconnected;
    int circumference, noise, noise_threshold, undistortion, window_type, window_reserved;
    int subtraction, time_based_agc, high_gain;
    char *reflection_path;
    command *commands;

    pthread_mutex_t mu;
    pthread_cond_t cv;
    pthread_t thread;
    int running, stop, rate;
    cap_proc cap;
    end_proc end;
    void *user;
    double start, due;
    uint32_t frame_no;

    int range_min, range_max, agc_min, agc_max, last_resolution, time_based_linear;
    uint16_t *temps, *subtraction_table;
    int *mask;
    stats *time_based;

    FILE *wf;
    int writing, passive, rate_num, rate_den, file_error;
    uint64_t written;

    uint8_t *data;              /* a whole recording, for playback */
    uint32_t frames, cur, next;
    uint16_t head[7];
    double speed;
    int paused;
} dev;

static uint16_t configs[MAX_DEVS];

static double now_s(void)
{
    struct timespec t;
    clock_gettime(CLOCK_REALTIME, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

/* Waits on the handle's condition, with its mutex held, until time t at the latest. */
static void wait_until(dev *d, double t)
{
    struct timespec ts = { (time_t)t, (long)((t - (time_t)t) * 1e9) };
    pthread_cond_timedwait(&d->cv, &d->mu, &ts);
}

static void to_date(time_t s, int ms, uint16_t *dt)
{
    struct tm tm;
    localtime_r(&s, &tm);
    dt[0] = tm.tm_year + 1900; dt[1] = tm.tm_mon + 1; dt[2] = tm.tm_mday;
    dt[3] = tm.tm_hour; dt[4] = tm.tm_min; dt[5] = tm.tm_sec; dt[6] = ms;
}

static unsigned get_be(const uint8_t *p, int word) { return p[2 * word] << 8 | p[2 * word + 1]; }
static void put_be(uint8_t *p, int word, unsigned v) { p[2 * word] = v >> 8; p[2 * word + 1] = v; }
static void put_le16(uint8_t *p, unsigned v) { p[0] = v; p[1] = v >> 8; }

static uint64_t get_le(const uint8_t *p, int n)
{
    uint64_t v = 0;
    while (n--)
        v = v << 8 | p[n];
    return v;
}

static void write_le(FILE *f, uint64_t v, int n)
{
    for (; n--; v >>= 8)
        fputc((int)(v & 0xff), f);
}

static void *copy(const void *p, size_t n) { return memcpy(malloc(n), p, n); }

/* The letters of OW_STUB_DEVICES, read anew on each call. */
static int list_devices(char *out)
{
    const char *s = getenv("OW_STUB_DEVICES");
    int n = 0;
    for (s = s ? s : "A,B"; *s && n < MAX_DEVS; s++)
        if (*s != ',' && !isspace((unsigned char)*s))
            out[n++] = *s;
    return n;
}

static dev *new_dev(int pos, char kind, int w, int h, int lines)
{
    dev *d = calloc(1, sizeof *d);
    d->pos = pos; d->kind = kind; d->w = w; d->h = h; d->lines = lines;
    d->noise_threshold = OWDECODE_NOISE_FILTER_THRESHOLD_DEFAULT;
    d->range_min = OWDECODE_RANGE_MIN_TEMP_DEFAULT; d->range_max = OWDECODE_RANGE_MAX_TEMP_DEFAULT;
    d->agc_max = 65535;
    d->speed = 1.0;
    pthread_mutex_init(&d->mu, NULL);
    pthread_cond_init(&d->cv, NULL);
    return d;
}

static dev *device_at(int pos, char kind)
{
    return kind == 'A' ? new_dev(pos, kind, 80, 60, 3) : new_dev(pos, kind, 160, 120, 2);
}

static uint32_t frame_bytes(dev *d) { return (uint32_t)d->w * (d->h + d->lines) * 2; }

/* Marks the handle disconnected once its letter is gone from its position in the list. */
static int gone(dev *d)
{
    char list[MAX_DEVS];
    if (d->pos >= 0 && (d->pos >= list_devices(list) || list[d->pos] != d->kind))
        d->disconnected = 1;
    return d->disconnected;
}

static void stop_thread(dev *d)
{
    if (!d->running)
        return;
    pthread_mutex_lock(&d->mu);
    d->stop = 1;
    pthread_cond_broadcast(&d->cv);
    pthread_mutex_unlock(&d->mu);
    pthread_join(d->thread, NULL);
    d->running = 0;
}

/* ---- devices ---- */

int OwLib_GetDevices(dev ***devsp, int *np, int *hep)
{
    char list[MAX_DEVS];
    int n = list_devices(list), i;
    *devsp = calloc(n + 1, sizeof **devsp);
    *np = 0;
    *hep = OK;
    for (i = 0; i < n; i++)
        if (list[i] != 'A' && list[i] != 'B')
            return DEVICE_UNSUPPORTED;
    for (i = 0; i < n; i++)
        (*devsp)[i] = device_at(i, list[i]);
    *np = n;
    return OK;
}

void OwLib_ReleaseArray(dev **devs) { free(devs); }

void OwLib_Release(dev *d)
{
    stop_thread(d);
    if (d->wf)
        fclose(d->wf);
    while (d->commands) {
        command *c = d->commands;
        d->commands = c->next;
        free(c);
    }
    free(d->reflection_path); free(d->temps); free(d->subtraction_table); free(d->mask);
    free(d->time_based); free(d->data);
    pthread_mutex_destroy(&d->mu);
    pthread_cond_destroy(&d->cv);
    free(d);
}

void OwLib_Reconnect(dev *d)
{
    char list[MAX_DEVS];
    if (d->disconnected && d->pos < list_devices(list) && list[d->pos] == d->kind) {
        d->disconnected = 0;
        stop_thread(d);
    }
}

int OwLib_GetDisconnected(dev *d) { return gone(d); }

uint32_t OwLib_GetLibVersion(void) { return LIB_VERSION; }
uint16_t OwLib_GetSupportedFWVersion(void) { return FIRMWARE_VERSION; }
uint16_t OwLib_GetVendorID(dev *d) { return VENDOR_ID; }
uint16_t OwLib_GetProductID(dev *d) { return d->kind == 'A' ? OWLIFT_TYPE_A_PID : OWLIFT_TYPE_B_PID; }
uint16_t OwLib_GetReleaseNumber(dev *d) { return RELEASE_NUMBER; }
uint16_t OwLib_GetFirmwareVersion(dev *d) { return FIRMWARE_VERSION; }
uint16_t OwLib_GetFrameWidth(dev *d) { return d->w; }
uint16_t OwLib_GetFrameHeight(dev *d) { return d->h; }
uint16_t OwLib_GetFooterLines(dev *d) { return d->lines; }
uint16_t OwLib_GetTelemetryDataLines(dev *d) { return d->lines; }
uint16_t OwLib_GetSupportedTelemetryDataRevision(dev *d) { return TELEMETRY_REVISION; }
int OwLib_IsRealDevice(dev *d) { return d->pos >= 0; }
int OwLib_GetHostError(dev *d) { return OK; }
int OwLib_GetSensorError(dev *d) { return OK; }
uint8_t OwLib_GetFirmwareError(dev *d) { return OK; }

void OwLib_GetSerialNumber(dev *d, uint16_t *serial)
{
    serial[0] = 0x5354; serial[1] = 0x4231; serial[2] = 0x0000; serial[3] = (uint16_t)(d->pos + 1);
}

uint64_t OwLib_GetSerialNumberAsUINT64(dev *d)
{
    uint16_t s[4];
    OwLib_GetSerialNumber(d, s);
    return (uint64_t)s[0] << 48 | (uint64_t)s[1] << 32 | (uint64_t)s[2] << 16 | s[3];
}

const char *OwLib_GetErrorMessage(int st)
{
    if (st < 0 || st >= (int)(sizeof messages / sizeof *messages) || !messages[st])
        return "unknown status";
    return messages[st];
}

int OwLib_GetConfig(dev *d, uint16_t *cfg)
{
    if (d->pos < 0)
        return INVALID_STATE;
    *cfg = configs[d->pos];
    return OK;
}

int OwLib_SetConfig(dev *d, uint16_t cfg)
{
    if (d->pos < 0)
        return INVALID_STATE;
    if (cfg & ~ALWAYS_ON)
        return INVALID_VALUE;
    configs[d->pos] = cfg;
    return OK;
}

/* The simulated knob rests in the middle, so the device runs only with ALWAYS_ON. */
int OwLib_GetActive(dev *d, uint8_t *active)
{
    if (d->pos < 0)
        return INVALID_STATE;
    *active = configs[d->pos] & ALWAYS_ON;
    return OK;
}

/* ---- capture filter: a minimal COM object per device position ---- */

typedef struct filter {
    const struct filter_vtbl *vtbl;
    uint32_t refs;
    char kind;
} filter;

struct filter_vtbl {
    int32_t (*QueryInterface)(filter *f, const uint8_t *iid, void **out);
    uint32_t (*AddRef)(filter *f);
    uint32_t (*Release)(filter *f);
};

static const uint8_t IID_IUnknown[16] = { 0, 0, 0, 0, 0, 0, 0, 0, 0xc0, 0, 0, 0, 0, 0, 0, 0x46 };

static uint32_t filter_add_ref(filter *f) { return ++f->refs; }
static uint32_t filter_release(filter *f) { return --f->refs; }

static int32_t filter_query(filter *f, const uint8_t *iid, void **out)
{
    if (memcmp(iid, IID_IUnknown, 16)) {
        *out = NULL;
        return (int32_t)0x80004002;     /* E_NOINTERFACE */
    }
    *out = f;
    filter_add_ref(f);
    return 0;
}

static const struct filter_vtbl filter_vtbl = { filter_query, filter_add_ref, filter_release };
static filter filters[MAX_DEVS];

void *OwLib_GetCaptureFilter(dev *d)
{
    if (d->pos < 0)
        return NULL;
    filters[d->pos].vtbl = &filter_vtbl;
    filters[d->pos].kind = d->kind;
    return &filters[d->pos];
}

int OwLib_GetDeviceByCaptureFilter(void *base_filter, dev **devp, int *hep)
{
    int i;
    *hep = OK;
    for (i = 0; i < MAX_DEVS; i++)
        if (base_filter == &filters[i] && filters[i].vtbl) {
            *devp = device_at(i, filters[i].kind);
            return OK;
        }
    return DEVICE_NOT_FOUND;
}

/* ---- settings kept on the handle ---- */

#define FLAG(name, field) \
    int OwLib_Get##name(dev *d) { return d->field; } \
    void OwLib_Set##name(dev *d, int enabled) { d->field = enabled; }
FLAG(CircumferenceCorrection, circumference)
FLAG(NoiseFilter, noise)
FLAG(Undistortion, undistortion)
FLAG(SubtractionTemp, subtraction)
FLAG(TimeBasedAGC, time_based_agc)

int OwLib_GetNoiseFilterThreshold(dev *d) { return d->noise_threshold; }

void OwLib_SetNoiseFilterThreshold(dev *d, int threshold)
{
    d->noise_threshold = threshold < OWDECODE_NOISE_FILTER_THRESHOLD_MIN ? OWDECODE_NOISE_FILTER_THRESHOLD_MIN
        : threshold > OWDECODE_NOISE_FILTER_THRESHOLD_MAX ? OWDECODE_NOISE_FILTER_THRESHOLD_MAX : threshold;
}

void OwLib_SetWindowCorrection(dev *d, int type, int reserved)
{
    d->window_type = type;
    d->window_reserved = reserved;
}

void OwLib_GetWindowCorrection(dev *d, int *type, int *reserved)
{
    *type = d->window_type;
    *reserved = d->window_reserved;
}

int OwLib_SetReflectCorrFile(dev *d, const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return FILE_IO_ERROR;
    fclose(f);
    free(d->reflection_path);
    d->reflection_path = strdup(path);
    return OK;
}

int OwLib_EnableHighGainMode(dev *d)
{
    d->high_gain = 1;
    return OK;
}

/* ---- sensor commands ---- */

static int run_command(dev *d, uint16_t module, uint16_t id, uint16_t *data, uint16_t n, int set)
{
    command **cp = &d->commands, *c;
    int i;
    if (gone(d))
        return DEVICE_NOT_READY;
    if (!n || n > MAX_COMMAND_WORDS)
        return INVALID_VALUE;
    while (*cp && ((*cp)->module != module || (*cp)->id != id))
        cp = &(*cp)->next;
    if (!set) {
        for (i = 0; i < n; i++)
            data[i] = *cp && i < (*cp)->n ? (*cp)->words[i] : 0;
        return OK;
    }
    c = realloc(*cp, sizeof *c + n * sizeof *data);
    if (!*cp)
        c->next = NULL;
    c->module = module; c->id = id; c->n = n;
    memcpy(c->words, data, n * sizeof *data);
    *cp = c;
    return OK;
}

int OwLib_CommandGet(dev *d, uint16_t module, uint16_t id, uint16_t *data, uint16_t n)
{
    return run_command(d, module, id, data, n, 0);
}

int OwLib_CommandSet(dev *d, uint16_t module, uint16_t id, uint16_t *data, uint16_t n)
{
    return run_command(d, module, id, data, n, 1);
}

int OwLib_CommandRun(dev *d, uint16_t module, uint16_t id)
{
    return gone(d) ? DEVICE_NOT_READY : OK;
}

/* ---- frames ---- */

/*
 * The scene: a 20.00 C background and a square of a quarter of the width and height, moving one
 * pixel right a frame; 36.00 C in the first frame, 0.1 K warmer in each next one, back every 100.
 * Pixels are big-endian counts of 0.1 K (0.01 K in high gain mode), telemetry follows them.
 */
static void make_frame(dev *d, uint8_t *buf, double elapsed)
{
    int w = d->w, h = d->h, sw = w / 4, sh = h / 4, k = d->frame_no++, x, y, i;
    int x0 = k % (w - sw + 1), y0 = (h - sh) / 2, scale = d->high_gain ? 1 : 10;
    unsigned square = SQUARE_KX100 + 10 * (k % 100), sum = 0, ms = (unsigned)(elapsed * 1000);
    uint8_t *tel = buf + w * h * 2;
    uint16_t serial[4];

    memset(buf, 0, frame_bytes(d));
    for (y = 0; y < h; y++)
        for (x = 0; x < w; x++) {
            int in = x >= x0 && x < x0 + sw && y >= y0 && y < y0 + sh;
            unsigned c = ((in ? square : BACKGROUND_KX100) + scale / 2) / scale;
            put_be(buf, y * w + x, c);
            sum += c;
        }
    OwLib_GetSerialNumber(d, serial);
    put_be(tel, 0, TELEMETRY_REVISION);
    put_be(tel, 1, ms & 0xffff);
    put_be(tel, 2, ms >> 16);
    for (i = 0; i < 4; i++)
        put_be(tel, 5 + i, serial[i]);
    put_be(tel, 20, (k + 1) & 0xffff);
    put_be(tel, 21, (unsigned)(k + 1) >> 16);
    put_be(tel, 22, sum / (w * h));
    put_be(tel, 24, FPA_TEMP_KX100);
    put_be(tel, 26, HOUSING_TEMP_KX100);
    put_be(tel, 209, d->high_gain);
}

/* Appends a frame to the open recording, after the header on the first one. */
static void record(dev *d, const uint8_t *buf, uint64_t offset)
{
    int i;
    if (!d->written++) {
        double t = now_s();
        uint16_t dt[7];
        to_date((time_t)t, (int)((t - (time_t)t) * 1000), dt);
        fwrite("OWRF", 1, 4, d->wf);
        write_le(d->wf, d->w, 2);
        write_le(d->wf, d->h, 2);
        write_le(d->wf, d->lines, 2);
        for (i = 0; i < 7; i++)
            write_le(d->wf, dt[i], 2);
    }
    write_le(d->wf, offset, 8);
    if (fwrite(buf, 1, frame_bytes(d), d->wf) != frame_bytes(d))
        d->file_error = FILE_IO_ERROR;
}

static void *capture_thread(void *p)
{
    dev *d = p;
    uint32_t len = frame_bytes(d);
    uint8_t *buf = malloc(len);
    pthread_mutex_lock(&d->mu);
    while (!d->stop) {
        double t = now_s();
        if (t < d->due) {
            wait_until(d, d->due);
            continue;
        }
        d->due += d->rate ? 1 / 25.9 : 1 / 8.6;
        make_frame(d, buf, t - d->start);
        if (d->writing)
            record(d, buf, (uint64_t)((t - d->start) * 1e7));
        pthread_mutex_unlock(&d->mu);
        d->cap(d, buf, len, d->user);
        pthread_mutex_lock(&d->mu);
    }
    pthread_mutex_unlock(&d->mu);
    free(buf);
    return NULL;
}

static uint8_t *frame_at(dev *d, uint32_t i) { return d->data + HEADER_BYTES + i * (8 + (size_t)frame_bytes(d)) + 8; }
static uint64_t frame_offset(dev *d, uint32_t i) { return i < d->frames ? get_le(frame_at(d, i) - 8, 8) : 0; }

/* Sends the recorded frames from d->next on, at their recorded spacing over the read speed. */
static void *play_thread(void *p)
{
    dev *d = p;
    int ended;
    pthread_mutex_lock(&d->mu);
    while (!d->stop) {
        double t = now_s();
        uint32_t i;
        if (d->paused) {
            pthread_cond_wait(&d->cv, &d->mu);
            continue;
        }
        if (t < d->due) {
            wait_until(d, d->due);
            continue;
        }
        if (d->next >= d->frames)
            break;
        i = d->cur = d->next++;
        if (d->next < d->frames)
            d->due = t + (frame_offset(d, d->next) - frame_offset(d, i)) / 1e7 / d->speed;
        pthread_mutex_unlock(&d->mu);
        d->cap(d, frame_at(d, i), frame_bytes(d), d->user);
        pthread_mutex_lock(&d->mu);
    }
    ended = !d->stop;
    pthread_mutex_unlock(&d->mu);
    if (ended && d->end)
        d->end(d, d->user);
    return NULL;
}

int OwLib_CaptureSetup(dev *d, int rate, cap_proc proc, void *user)
{
    pthread_mutex_lock(&d->mu);
    d->rate = rate;
    d->cap = proc;
    d->user = user;
    pthread_mutex_unlock(&d->mu);
    return OK;
}

int OwLib_CaptureStart(dev *d)
{
    if (gone(d))
        return DEVICE_NOT_READY;
    if (!d->cap || d->running)
        return INVALID_STATE;
    d->stop = 0;
    d->start = d->due = now_s();
    d->frame_no = 0;
    d->running = 1;
    pthread_create(&d->thread, NULL, d->pos < 0 ? play_thread : capture_thread, d);
    return OK;
}

int OwLib_CaptureStop(dev *d)
{
    if (!d->running)
        return INVALID_STATE;
    stop_thread(d);
    return OK;
}

void OwLib_CaptureRelease(dev *d)
{
    stop_thread(d);
    d->cap = NULL;
}

/* ---- decode ---- */

/* Bytes a pixel of a decode type; 0 for no such type. */
static int pixel_bytes(int type)
{
    static const int by_tens[] = { 2, 1, 3, 4, 3, 4, 2, 2, 2 };
    if (type == 0 || type == 1)
        return 2;
    return type < 10 || type > 89 || type % 10 > 2 ? 0 : by_tens[type / 10];
}

static int gain_type(int type, int units) { return type >= 10 && pixel_bytes(type) ? type / 10 * 10 + units : -1; }
int OwLib_GetManualGainType(int type) { return gain_type(type, 0); }
int OwLib_GetNonLinearAutoGainType(int type) { return gain_type(type, 1); }
int OwLib_GetLinearAutoGainType(int type) { return gain_type(type, 2); }

/* Temperatures in kelvin x 100 of a frame's pixels; gives counts per kelvin. */
static int frame_temps(dev *d, const uint8_t *src, uint16_t *temps)
{
    int n = d->w * d->h, i, high = get_be(src, n + 209) != 0;
    for (i = 0; i < n; i++)
        temps[i] = get_be(src, i) * (high ? 1 : 10);
    return high ? 100 : 10;
}

static stats *new_stats(void)
{
    stats *s = calloc(1, sizeof *s);
    s->lo = 65535;
    return s;
}

static void add_stats(stats *s, const uint16_t *temps, int n, const int *mask)
{
    int i;
    for (i = 0; i < n; i++)
        if (!mask || mask[i]) {
            s->at_or_below[temps[i]]++;
            s->n++;
            s->lo = temps[i] < s->lo ? temps[i] : s->lo;
            s->hi = temps[i] > s->hi ? temps[i] : s->hi;
        }
}

static void finish_stats(stats *s)
{
    int i;
    for (i = 1; i < 65536; i++)
        s->at_or_below[i] += s->at_or_below[i - 1];
}

/* Level 0..1 of temperature t: units 0 the decode range, 2 linear AGC, 1 non-linear AGC. */
static double level(dev *d, int units, const stats *s, unsigned t)
{
    int lo = units ? (s->lo > d->agc_min ? s->lo : d->agc_min) : d->range_min;
    int hi = units ? (s->hi < d->agc_max ? s->hi : d->agc_max) : d->range_max;
    double l;
    if (hi <= lo)
        return 0;
    if (units == 1)
        return (double)s->at_or_below[t] / s->n;
    l = ((double)t - lo) / (hi - lo);
    return l < 0 ? 0 : l > 1 ? 1 : l;
}

/* One pixel of level l: gray, blue to orange, or a hue sweep from blue to red. */
static void put_pixel(uint8_t *p, int bytes, int tens, double l)
{
    uint8_t rgb[3];
    int n;
    if (tens == 1) {
        *p = (uint8_t)(l * 255 + 0.5);
        return;
    }
    if (tens == 6) {
        put_le16(p, (unsigned)(l * 65535 + 0.5));
        return;
    }
    if (tens == 2 || tens == 3 || tens == 7) {
        rgb[0] = (uint8_t)(255 * l + 0.5); rgb[1] = (uint8_t)(165 * l + 0.5); rgb[2] = (uint8_t)(255 * (1 - l) + 0.5);
    } else {
        for (n = 0; n < 3; n++) {
            double k = (5 - 2 * n) + (1 - l) * 4, m;
            k = k >= 6 ? k - 6 : k;
            m = k < 4 - k ? k : 4 - k;
            m = m < 0 ? 0 : m > 1 ? 1 : m;
            rgb[n] = (uint8_t)(255 * (1 - m) + 0.5);
        }
    }
    if (bytes == 2) {
        put_le16(p, (rgb[0] >> 3) << 11 | (rgb[1] >> 2) << 5 | rgb[2] >> 3);
        return;
    }
    p[0] = rgb[2]; p[1] = rgb[1]; p[2] = rgb[0];
    if (bytes == 4)
        p[3] = 255;
}

int OwLib_Decode(dev *d, const uint8_t *src, uint8_t *dst, uint32_t len, uint32_t stride, int type)
{
    int w = d->w, h = d->h, n = w * h, bytes = pixel_bytes(type), units = type % 10, x, y, i;
    const int *mask = NULL;
    uint16_t *temps;
    stats *s = NULL;

    if (!src || !dst)
        return NULL_POINTER;
    if (!bytes || (stride && stride < (uint32_t)(w * bytes)))
        return INVALID_VALUE;
    stride = stride ? stride : (uint32_t)(w * bytes);
    if (len < stride * h)
        return NOT_ENOUGH_SIZE;

    temps = malloc(n * sizeof *temps);
    d->last_resolution = frame_temps(d, src, temps);
    if (d->subtraction && d->subtraction_table)
        for (i = 0; i < n; i++)
            temps[i] = temps[i] - d->subtraction_table[i] + 27315;
    free(d->temps);
    d->temps = temps;

    if (type >= 10 && units) {
        if (d->time_based_agc && d->time_based && d->time_based_linear == (units == 2)) {
            s = d->time_based;
        } else {
            for (i = 0; d->mask && i < n; i++)
                if (d->mask[i])
                    mask = d->mask;
            add_stats(s = new_stats(), temps, n, mask);
            finish_stats(s);
        }
    }
    for (y = 0; y < h; y++)
        for (x = 0; x < w; x++) {
            uint8_t *p = dst + y * stride + x * bytes;
            i = y * w + x;
            if (type == 0)
                put_le16(p, get_be(src, i));
            else if (type == 1)
                put_le16(p, temps[i]);
            else
                put_pixel(p, bytes, type / 10, level(d, units, s, temps[i]));
        }
    if (s != d->time_based)
        free(s);
    return OK;
}

void OwLib_FinishDecode(dev *d)
{
    free(d->temps);
    d->temps = NULL;
}

int OwLib_GetTempTable(dev *d, uint16_t *buf, uint32_t len)
{
    if (!d->temps)
        return INVALID_STATE;
    if (len < d->w * d->h * sizeof *buf)
        return NOT_ENOUGH_SIZE;
    memcpy(buf, d->temps, d->w * d->h * sizeof *buf);
    return OK;
}

int OwLib_GetLastTempResolution(dev *d) { return d->last_resolution; }

void OwLib_SetDecodeRange(dev *d, int lo, int hi) { d->range_min = lo; d->range_max = hi; }
void OwLib_GetDecodeRange(dev *d, int *lo, int *hi) { *lo = d->range_min; *hi = d->range_max; }
void OwLib_SetAGCRange(dev *d, int lo, int hi) { d->agc_min = lo; d->agc_max = hi; }
void OwLib_GetAGCRange(dev *d, int *lo, int *hi) { *lo = d->agc_min; *hi = d->agc_max; }

int OwLib_SetSubtractionTempTable(dev *d, const uint16_t *buf, uint32_t n)
{
    if (n != (uint32_t)(d->w * d->h))
        return INVALID_VALUE;
    free(d->subtraction_table);
    d->subtraction_table = copy(buf, n * sizeof *buf);
    return OK;
}

int OwLib_SetAGCROIMask(dev *d, const int *mask)
{
    free(d->mask);
    d->mask = copy(mask, d->w * d->h * sizeof *mask);
    return OK;
}

/* ---- recording ---- */

/* A UTF-16 path, as CharSet.Unicode passes it, in UTF-8. */
static char *utf8(const uint16_t *s)
{
    size_t n = 0;
    char *out, *p;
    while (s[n])
        n++;
    out = p = malloc(n * 3 + 1);
    for (; *s; s++) {
        unsigned c = *s;
        if (c >= 0xd800 && c < 0xdc00 && s[1] >= 0xdc00 && s[1] < 0xe000)
            c = 0x10000 + ((c - 0xd800) << 10) + (*++s - 0xdc00);
        if (c < 0x80) {
            *p++ = c;
        } else if (c < 0x800) {
            *p++ = 0xc0 | c >> 6;
            *p++ = 0x80 | (c & 63);
        } else if (c < 0x10000) {
            *p++ = 0xe0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 63);
            *p++ = 0x80 | (c & 63);
        } else {
            *p++ = 0xf0 | c >> 18;
            *p++ = 0x80 | (c >> 12 & 63);
            *p++ = 0x80 | (c >> 6 & 63);
            *p++ = 0x80 | (c & 63);
        }
    }
    *p = 0;
    return out;
}

static int open_recording(dev *d, const char *path)
{
    if (d->wf)
        return INVALID_STATE;
    if (!(d->wf = fopen(path, "wb")))
        return FILE_IO_ERROR;
    d->written = 0;
    d->file_error = OK;
    return OK;
}

int OwLib_FileWriteSetup(dev *d, const uint16_t *path)
{
    char *p = utf8(path);
    int st = open_recording(d, p);
    free(p);
    return st;
}

int OwLib_FileWriteStart(dev *d)
{
    if (!d->wf || d->writing || d->passive)
        return INVALID_STATE;
    pthread_mutex_lock(&d->mu);
    d->writing = 1;
    pthread_mutex_unlock(&d->mu);
    return OK;
}

int OwLib_FileWriteStop(dev *d)
{
    if (!d->wf || !(d->writing || d->passive))
        return INVALID_STATE;
    pthread_mutex_lock(&d->mu);
    d->writing = d->passive = 0;
    if (fclose(d->wf))
        d->file_error = FILE_IO_ERROR;
    d->wf = NULL;
    pthread_mutex_unlock(&d->mu);
    return OK;
}

int OwLib_FileWritePassiveSetup(dev *d, const char *path, int numerator, int denominator)
{
    int st;
    if (numerator <= 0 || denominator <= 0)
        return INVALID_VALUE;
    if ((st = open_recording(d, path)) == OK) {
        d->passive = 1;
        d->rate_num = numerator;
        d->rate_den = denominator;
    }
    return st;
}

int OwLib_FileWritePassiveAdd(dev *d, const uint8_t *buf, uint32_t len)
{
    if (!d->passive)
        return INVALID_STATE;
    if (len != frame_bytes(d))
        return INVALID_VALUE;
    record(d, buf, d->written * d->rate_den * 10000000ull / d->rate_num);
    return OK;
}

int OwLib_GetFileError(dev *d) { return d->file_error; }

/* ---- playback ---- */

int OwLib_FileReadSetup(dev **devp, const uint16_t *wpath, cap_proc cap, end_proc end, void *user)
{
    char *path = utf8(wpath);
    FILE *f = fopen(path, "rb");
    uint8_t *data;
    long size;
    dev *d;
    int i;

    free(path);
    if (!f)
        return FILE_IO_ERROR;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    rewind(f);
    data = malloc(size + 1);
    if (size < 0 || fread(data, 1, size, f) != (size_t)size) {
        fclose(f);
        free(data);
        return FILE_IO_ERROR;
    }
    fclose(f);
    if (size < HEADER_BYTES || memcmp(data, "OWRF", 4)) {
        free(data);
        return INVALID_FILE_FORMAT;
    }
    d = new_dev(-1, 0, get_le(data + 4, 2), get_le(data + 6, 2), get_le(data + 8, 2));
    d->data = data;
    d->frames = (size - HEADER_BYTES) / (8 + frame_bytes(d));
    if (!d->frames) {
        OwLib_Release(d);
        return INVALID_FILE_FORMAT;
    }
    for (i = 0; i < 7; i++)
        d->head[i] = get_le(data + 10 + 2 * i, 2);
    d->cap = cap;
    d->end = end;
    d->user = user;
    *devp = d;
    return OK;
}

static void set_paused(dev *d, int paused)
{
    pthread_mutex_lock(&d->mu);
    d->paused = paused;
    pthread_cond_broadcast(&d->cv);
    pthread_mutex_unlock(&d->mu);
}

void OwLib_FileReadPause(dev *d) { set_paused(d, 1); }
void OwLib_FileReadResume(dev *d) { set_paused(d, 0); }
int OwLib_GetFileReadPaused(dev *d) { return d->paused; }
double OwLib_GetFileReadSpeed(dev *d) { return d->speed; }

void OwLib_SetFileReadSpeed(dev *d, double speed)
{
    if (speed > 0)
        d->speed = speed;
}

int OwLib_FileReadSeek(dev *d, uint64_t offset)
{
    uint32_t i;
    if (!d->frames || offset < frame_offset(d, 0) || offset > frame_offset(d, d->frames - 1))
        return INVALID_VALUE;
    pthread_mutex_lock(&d->mu);
    for (i = 0; frame_offset(d, i) < offset; i++)
        ;
    d->next = i;
    d->due = now_s();
    pthread_cond_broadcast(&d->cv);
    pthread_mutex_unlock(&d->mu);
    return OK;
}

uint64_t OwLib_GetFileTimeLength(dev *d) { return frame_offset(d, d->frames - 1) - frame_offset(d, 0); }
uint64_t OwLib_GetFileHeadTimeOffset(dev *d) { return frame_offset(d, 0); }
uint64_t OwLib_GetFileCurrentTimeOffset(dev *d) { return frame_offset(d, d->cur); }
uint32_t OwLib_GetFileFrames(dev *d) { return d->frames; }
uint32_t OwLib_GetFileCurrentFrameNumber(dev *d) { return d->cur; }
void OwLib_GetFileHeadDateTime(dev *d, uint16_t *dt) { memcpy(dt, d->head, sizeof d->head); }

void OwLib_GetFileCurrentDateTime(dev *d, uint16_t *dt)
{
    uint16_t *h = d->head;
    struct tm tm = { .tm_year = h[0] - 1900, .tm_mon = h[1] - 1, .tm_mday = h[2],
                     .tm_hour = h[3], .tm_min = h[4], .tm_sec = h[5], .tm_isdst = -1 };
    uint64_t ms = h[6] + (frame_offset(d, d->cur) - frame_offset(d, 0)) / 10000;
    to_date(mktime(&tm) + (time_t)(ms / 1000), (int)(ms % 1000), dt);
}

/* Keeps, from every n-th recorded frame between the two offsets, what an AGC decode needs. */
int OwLib_FileTimeBasedAGCSetup(dev *d, int linear, uint32_t every, uint64_t from, uint64_t to)
{
    uint16_t *temps;
    uint32_t i, k = 0;
    stats *s;
    if (d->pos >= 0)
        return INVALID_STATE;
    if (!every || from > to)
        return INVALID_VALUE;
    s = new_stats();
    temps = malloc(d->w * d->h * sizeof *temps);
    for (i = 0; i < d->frames; i++)
        if (frame_offset(d, i) >= from && frame_offset(d, i) <= to && k++ % every == 0) {
            frame_temps(d, frame_at(d, i), temps);
            add_stats(s, temps, d->w * d->h, NULL);
        }
    finish_stats(s);
    free(temps);
    free(d->time_based);
    d->time_based = s;
    d->time_based_linear = linear;
    return OK;
}
