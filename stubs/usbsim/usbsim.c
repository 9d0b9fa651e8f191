/*
 * Stand-in for the Windows USB stack (setupapi.dll, kernel32.dll CreateFile, winusb.dll) with one
 * simulated probe attached. Mono's <dllmap> in App.config points those DLL names here.
 * The probe is the model whose id (HWControls' ID_ constants, 1 to 11) is in the environment
 * variable USBSIM_PROBE; without it, the GP 3.5 MHz probe.
 *
 * The probe: a 16 KiB EEPROM behind control request 215, FPGA registers behind 216 (reading
 * address 0 gives the version, writing it selects the acquisition mode), the hardware button
 * behind 218, and a bulk IN pipe returning the frame of the current mode, built from a phantom
 * that moves from frame to frame.
 */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

typedef int BOOL;

#define DEVICE_PATH "\\\\?\\usb#vid_1921&pid_0090#sim0001#{d2eaf326-68e5-433f-8cb6-dc7b6c1bfea5}"
#define DEVICE_HANDLE ((intptr_t)0x5a01)
#define WINUSB_HANDLE ((intptr_t)0x5a02)
#define INFO_SET ((intptr_t)0x5a03)

#define PIPE_INTERRUPT_IN 0x81
#define PIPE_BULK_IN 0x82
#define PIPE_BULK_OUT 0x02

/* probe record, as ProbesClass.ReadEEtoProbe reads it from the EEPROM's probe region */
#define EE_PROBE_ID 128
#define EE_SERIAL 255
#define EE_PROBE 4096

/* the models by id: name, serial number, sector angle (degrees; none for the A probe, a full
   circle for the ER probes), radius (mm), max depth (mm), Tx frequencies (Hz), high voltage */
static const struct model {
    const char *name, *serial;
    int angle;
    float radius;
    int depth, freq[3], voltage;
} models[] = {
    {0},
    {"GP 3.5MHz", "GP350017", 36, 20, 100, {3000000, 3500000, 5000000}, 100},
    {"VC 7.5MHz", "VC750017", 30, 10, 60, {6000000, 7500000, 10000000}, 80},
    {"SP 7.5MHz", "SP750017", 30, 10, 40, {6000000, 7500000, 10000000}, 80},
    {"EC 7.5MHz", "EC750017", 90, 8, 60, {6000000, 7500000, 10000000}, 80},
    {"MV 12MHz", "MV120017", 30, 8, 40, {10000000, 12000000, 15000000}, 70},
    {"GV 5MHz", "GV500017", 40, 15, 80, {3500000, 5000000, 6000000}, 90},
    {"ER 12MHz", "ER120017", 360, 5, 40, {10000000, 12000000, 15000000}, 70},
    {"SV 7.5MHz", "SV750017", 30, 10, 60, {6000000, 7500000, 10000000}, 80},
    {"GP 5MHz", "GP500017", 36, 20, 80, {3500000, 5000000, 6000000}, 100},
    {"A 10MHz", "A1000017", 0, 3, 60, {7500000, 10000000, 12000000}, 60},
    {"ER 7.5MHz", "ER750017", 360, 5, 60, {6000000, 7500000, 10000000}, 80},
};
static int probe = 1; /* ID_GP_3_5MHz */

static uint8_t eeprom[16384];
static uint8_t fpga[0x1000];
static uint8_t version = 0x16;
static uint8_t button = 0;
static int bad_frames = 0;
static int acquisition_starts = 0;
static unsigned frame_number = 0;
static volatile int abort_generation = 0;
static int initialized = 0;
static struct timespec next_frame;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void put16(uint8_t *p, int v) { p[0] = (uint8_t)v; p[1] = (uint8_t)(v >> 8); }
static void put32(uint8_t *p, int32_t v) { put16(p, v & 0xffff); put16(p + 2, (v >> 16) & 0xffff); }
static void putf(uint8_t *p, float f) { int32_t v; memcpy(&v, &f, 4); put32(p, v); }

/* attaches the model of the given id, with its EEPROM (at the start, and from tests) */
void SimSetProbe(int id)
{
    const struct model *m = &models[id];
    probe = id;
    memset(eeprom, 0xff, sizeof eeprom);
    eeprom[EE_PROBE_ID] = (uint8_t)id;
    eeprom[EE_PROBE_ID + 1] = 0;
    eeprom[EE_SERIAL] = (uint8_t)strlen(m->serial);
    memcpy(eeprom + EE_SERIAL + 1, m->serial, strlen(m->serial));
    /* record: 'P', id, name (16 bytes), angle, radius (floats), max depth (16 bits),
       three Tx frequencies (32 bits), three band-pass groups, high voltage, Rx high frequency */
    uint8_t *r = eeprom + EE_PROBE;
    memset(r, 0, 64);
    r[0] = 'P';
    r[1] = (uint8_t)id;
    memcpy(r + 2, m->name, strlen(m->name));
    /* a full circle is exactly 2 * (float)PI, as the scan converter recognizes it */
    putf(r + 18, m->angle == 360 ? 2 * (float)M_PI : m->angle * 3.14159265f / 180.0f);
    putf(r + 22, m->radius);
    put16(r + 26, m->depth);
    for (int i = 0; i < 3; i++) {
        put32(r + 28 + 4 * i, m->freq[i]);
        r[40 + i] = m->freq[i] < 4000000 ? 0 : m->freq[i] < 6000000 ? 1 : m->freq[i] < 9000000 ? 2 : 3;
    }
    r[43] = (uint8_t)m->voltage;
    r[44] = m->freq[1] >= 10000000;
}

static void init(void)
{
    if (initialized)
        return;
    initialized = 1;
    const char *id = getenv("USBSIM_PROBE");
    SimSetProbe(id && atoi(id) >= 1 && atoi(id) <= 11 ? atoi(id) : 1);
    fpga[1] = 0x12; fpga[2] = 0x34; fpga[3] = 0x51;
}

static uint8_t noise(unsigned a, unsigned b)
{
    unsigned h = a * 374761393u + b * 668265263u;
    h = (h ^ (h >> 13)) * 1274126177u;
    return (uint8_t)(h >> 24);
}

/* Echo amplitude (0..255) of the phantom at a line and depth sample: speckle that fades with
   depth, a dark round cyst (anechoic, the bladder) and a bright reflector that moves each frame.
   The sector (the probe's angle) has its cyst placed from the apex (the probe's radius over its
   depth), so that echoes surround it inside the sector. */
static int phantom(int line, int lines, int sample, int samples, unsigned frame)
{
    double full = lines > 241 ? 2 * M_PI : models[probe].angle * M_PI / 180;
    double angle = ((double)line / (lines - 1) - 0.5) * full;
    double r = (double)sample / samples;
    double sn = sin(angle), cs = cos(angle), x = r * sn, y = r * cs;
    double a = lines > 241 ? 0.0 : models[probe].radius / models[probe].depth;
    double cx = 0.0, cy = lines > 241 ? 0.3 : 0.75, rad = 0.2;
    double ux = (r + a) * sn, uy = (r + a) * cs;
    double tx = 0.15 * sin(frame * 0.2), ty = 0.25;
    /* around a 360 degree probe nothing echoes beyond its depth: a sample lies (sampler increment
       at 0x600) * 1540 m/s / (60 MHz * 32) deep, twice that without the high frequency receive
       filter (0x300) */
    double mm = sample * 1540.0 * fpga[0x600] / (60e6 * 32) * 1000 * (fpga[0x300] & 1 ? 1 : 2);
    if (lines > 241 && mm > models[probe].depth - models[probe].radius)
        return 0;
    if ((ux - cx) * (ux - cx) + (uy - cy) * (uy - cy) < rad * rad)
        return noise(line, sample + frame) % 8;
    int v = 40 + noise(line * 7 + frame % 3, sample) % 120;
    v = (int)(v * (1.0 - 0.5 * r));
    if ((x - tx) * (x - tx) + (y - ty) * (y - ty) < 0.0009)
        v = 250;
    return v;
}

/* B mode: lines of 1024 bytes; RF: lines of 2048 16-bit samples around 0x8000, each starting
   with the sample 0x8000. A one-line RF read (4096 bytes) is the A-RF line: signed samples
   around 0, framed by the sample 0x8000 at both ends.
   The first byte of the first and last line agree unless a bad frame was asked for. */
static uint32_t build_frame(uint8_t *buf, uint32_t len, int mode, unsigned frame, int bad)
{
    if (mode == 1) {
        int lines = (int)(len / 1024);
        for (int l = 0; l < lines; l++) {
            uint8_t *p = buf + (size_t)l * 1024;
            for (int s = 0; s < 1024; s++)
                p[s] = (uint8_t)phantom(l, lines, s, 1024, frame);
            p[0] = 0;
        }
        if (bad && lines > 1)
            buf[(size_t)(lines - 1) * 1024] = 3;
        return (uint32_t)lines * 1024;
    }
    int lines = (int)(len / 4096);
    for (int l = 0; l < lines; l++) {
        uint8_t *p = buf + (size_t)l * 4096;
        int beam = lines == 1 ? 120 : l;
        for (int s = 0; s < 2048; s++) {
            double env = phantom(beam, 241, s / 2, 1024, frame) * 100.0;
            int wave = (int)(env * sin(s * 2 * M_PI * models[probe].freq[1] / 60e6 * 2));
            put16(p + 2 * s, lines == 1 ? wave & 0xffff : 32768 + wave);
        }
        put16(p, 0x8000);
        if (lines == 1)
            put16(p + 4094, 0x8000);
    }
    if (bad)
        buf[lines == 1 ? 0 : (size_t)(lines - 1) * 4096] = 3;
    return (uint32_t)lines * 4096;
}

/* ---- setupapi.dll ---- */

intptr_t SetupDiGetClassDevsW(void *guid, void *enumerator, void *parent, int flags) { init(); return INFO_SET; }
intptr_t SetupDiGetClassDevs(void *guid, void *enumerator, void *parent, int flags) { init(); return INFO_SET; }
int SetupDiDestroyDeviceInfoList(intptr_t set) { return 1; }

BOOL SetupDiEnumDeviceInterfaces(intptr_t set, void *info, void *guid, int index, void *data)
{
    return set == INFO_SET && index == 0;
}

static BOOL interface_detail(intptr_t set, void *data, uint8_t *detail, int size, int *required, void *info)
{
    int need = 4 + (int)sizeof DEVICE_PATH;
    if (required)
        *required = need;
    if (!detail || size < need)
        return 0;
    memcpy(detail + 4, DEVICE_PATH, sizeof DEVICE_PATH);
    return 1;
}
BOOL SetupDiGetDeviceInterfaceDetail(intptr_t s, void *d, uint8_t *b, int n, int *r, void *i) { return interface_detail(s, d, b, n, r, i); }
BOOL SetupDiGetDeviceInterfaceDetailW(intptr_t s, void *d, uint8_t *b, int n, int *r, void *i) { return interface_detail(s, d, b, n, r, i); }

/* ---- kernel32.dll ---- */

static intptr_t create_file(const char *name)
{
    init();
    return name && strcasecmp(name, DEVICE_PATH) == 0 ? DEVICE_HANDLE : (intptr_t)-1;
}
intptr_t CreateFile(const char *n, uint32_t a, int s, void *sec, int c, int f, int t) { return create_file(n); }
intptr_t CreateFileW(const char *n, uint32_t a, int s, void *sec, int c, int f, int t) { return create_file(n); }
BOOL CloseHandle(intptr_t handle) { return 1; }

/* ---- winusb.dll ---- */

typedef struct {
    uint8_t bLength, bDescriptorType, bInterfaceNumber, bAlternateSetting, bNumEndpoints,
        bInterfaceClass, bInterfaceSubClass, bInterfaceProtocol, iInterface;
} interface_descriptor;

typedef struct {
    int PipeType;
    uint8_t PipeId;
    uint16_t MaximumPacketSize;
    uint8_t Interval;
} pipe_information;

typedef struct {
    uint8_t RequestType, Request;
    uint16_t Value, Index, Length;
} setup_packet;

BOOL WinUsb_Initialize(intptr_t device, intptr_t *interface)
{
    if (device != DEVICE_HANDLE)
        return 0;
    *interface = WINUSB_HANDLE;
    return 1;
}

BOOL WinUsb_Free(intptr_t interface) { return 1; }

BOOL WinUsb_QueryDeviceInformation(intptr_t interface, uint32_t type, uint32_t *length, uint8_t *buffer)
{
    if (interface != WINUSB_HANDLE || type != 1 || *length < 1)
        return 0;
    buffer[0] = 3; /* high speed */
    *length = 1;
    return 1;
}

BOOL WinUsb_QueryInterfaceSettings(intptr_t interface, uint8_t alternate, interface_descriptor *d)
{
    if (interface != WINUSB_HANDLE || alternate != 0)
        return 0;
    memset(d, 0, sizeof *d);
    d->bLength = 9;
    d->bDescriptorType = 4;
    d->bNumEndpoints = 3;
    d->bInterfaceClass = 0xff;
    return 1;
}

BOOL WinUsb_QueryPipe(intptr_t interface, uint8_t alternate, uint8_t index, pipe_information *p)
{
    static const int types[] = {3, 2, 2};
    static const uint8_t ids[] = {PIPE_INTERRUPT_IN, PIPE_BULK_IN, PIPE_BULK_OUT};
    static const uint16_t sizes[] = {64, 512, 512};
    if (interface != WINUSB_HANDLE || alternate != 0 || index > 2)
        return 0;
    p->PipeType = types[index];
    p->PipeId = ids[index];
    p->MaximumPacketSize = sizes[index];
    p->Interval = index == 0 ? 1 : 0;
    return 1;
}

BOOL WinUsb_ControlTransfer(intptr_t interface, setup_packet setup, uint8_t *buffer, uint32_t length,
                            uint32_t *transferred, void *overlapped)
{
    int in = (setup.RequestType & 0x80) != 0;
    uint32_t n = setup.Length < length ? setup.Length : length;
    uint32_t addr = setup.Value;
    if (interface != WINUSB_HANDLE)
        return 0;
    pthread_mutex_lock(&lock);
    BOOL ok = 1;
    if (setup.Request == 215 && addr + n <= sizeof eeprom) {
        if (in)
            memcpy(buffer, eeprom + addr, n);
        else
            memcpy(eeprom + addr, buffer, n);
    } else if (setup.Request == 216 && addr + n <= sizeof fpga) {
        for (uint32_t i = 0; i < n; i++) {
            if (in)
                buffer[i] = addr + i == 0 ? version : fpga[addr + i];
            else {
                if (addr + i == 0 && buffer[i] != 0 && fpga[0] == 0)
                    acquisition_starts++;
                fpga[addr + i] = buffer[i];
            }
        }
    } else if (setup.Request == 218 && in && n >= 1) {
        buffer[0] = button;
        n = 1;
    } else
        ok = 0;
    pthread_mutex_unlock(&lock);
    if (transferred)
        *transferred = ok ? n : 0;
    return ok;
}

BOOL WinUsb_ReadPipe(intptr_t interface, uint8_t pipe, uint8_t *buffer, uint32_t length,
                     uint32_t *transferred, void *overlapped)
{
    struct timespec now, wait = {0, 5000000};
    if (transferred)
        *transferred = 0;
    if (interface != WINUSB_HANDLE || pipe != PIPE_BULK_IN)
        return 0;
    /* a read pends until acquisition runs; an abort, flush or reset of the pipes ends it, and
       after a second it times out */
    int generation = abort_generation;
    for (int waited = 0; (fpga[0] & 3) == 0; waited++) {
        if (abort_generation != generation || waited == 200)
            return 0;
        nanosleep(&wait, 0);
    }
    pthread_mutex_lock(&lock);
    int mode = fpga[0] & 3;
    /* one frame every 30 ms */
    clock_gettime(CLOCK_MONOTONIC, &now);
    if (now.tv_sec > next_frame.tv_sec || (now.tv_sec == next_frame.tv_sec && now.tv_nsec > next_frame.tv_nsec))
        next_frame = now;
    struct timespec due = next_frame;
    next_frame.tv_nsec += 30000000;
    if (next_frame.tv_nsec >= 1000000000) {
        next_frame.tv_nsec -= 1000000000;
        next_frame.tv_sec++;
    }
    unsigned frame = frame_number++;
    int bad = bad_frames > 0;
    if (bad)
        bad_frames--;
    pthread_mutex_unlock(&lock);
    clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &due, 0);
    uint32_t n = build_frame(buffer, length, mode, frame, bad);
    if (transferred)
        *transferred = n;
    return n > 0;
}

BOOL WinUsb_WritePipe(intptr_t interface, uint8_t pipe, uint8_t *buffer, uint32_t length,
                      uint32_t *transferred, void *overlapped)
{
    if (transferred)
        *transferred = length;
    return interface == WINUSB_HANDLE && pipe == PIPE_BULK_OUT;
}

static BOOL end_pending_reads(intptr_t interface)
{
    abort_generation++;
    return interface == WINUSB_HANDLE;
}
BOOL WinUsb_FlushPipe(intptr_t interface, uint8_t pipe) { return end_pending_reads(interface); }
BOOL WinUsb_AbortPipe(intptr_t interface, uint8_t pipe) { return end_pending_reads(interface); }
BOOL WinUsb_ResetPipe(intptr_t interface, uint8_t pipe) { return end_pending_reads(interface); }

/* ---- a test's own calls to the simulated probe ---- */

void SimSetButton(int down) { button = down ? 1 : 0; }
void SimSetFpgaVersion(int value) { version = (uint8_t)value; }
void SimSendBadFrames(int count) { pthread_mutex_lock(&lock); bad_frames = count; pthread_mutex_unlock(&lock); }
int SimAcquisitionStarts(void) { return acquisition_starts; }
int SimRegister(int addr) { init(); return addr >= 0 && addr < (int)sizeof fpga ? fpga[addr] : -1; }
