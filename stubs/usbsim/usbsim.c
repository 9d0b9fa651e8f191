/*
 * Stand-in for the Windows USB stack (setupapi.dll, kernel32.dll CreateFile, winusb.dll) with one
 * simulated probe attached. Mono's <dllmap> in App.config points those DLL names here.
 *
 * The probe: a 16 KiB EEPROM behind control request 215, FPGA registers behind 216 (reading
 * address 0 gives the version, writing it selects the acquisition mode), the hardware button
 * behind 218, and a bulk IN pipe returning the frame of the current mode, built from a phantom
 * that moves from frame to frame.
 */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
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
#define PROBE_ID 1 /* ID_GP_3_5MHz */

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

static void init(void)
{
    if (initialized)
        return;
    initialized = 1;
    memset(eeprom, 0xff, sizeof eeprom);
    eeprom[EE_PROBE_ID] = PROBE_ID;
    eeprom[EE_PROBE_ID + 1] = 0;
    eeprom[EE_SERIAL] = 8;
    memcpy(eeprom + EE_SERIAL + 1, "GP350017", 8);
    /* record: 'P', id, name (16 bytes), angle, radius (floats), max depth (16 bits),
       three Tx frequencies (32 bits), three band-pass groups, high voltage, Rx high frequency */
    uint8_t *r = eeprom + EE_PROBE;
    memset(r, 0, 64);
    r[0] = 'P';
    r[1] = PROBE_ID;
    memcpy(r + 2, "GP 3.5MHz", 9);
    putf(r + 18, 36.0f * 3.14159265f / 180.0f);
    putf(r + 22, 20.0f);
    put16(r + 26, 100);
    put32(r + 28, 3000000);
    put32(r + 32, 3500000);
    put32(r + 36, 5000000);
    r[40] = 0; r[41] = 0; r[42] = 1;
    r[43] = 100;
    r[44] = 0;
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
   The sector's cyst is placed from the apex (the probe's 20 mm radius over its 100 mm depth), so
   that echoes surround it inside the sector. */
static int phantom(int line, int lines, int sample, int samples, unsigned frame)
{
    double full = lines > 241 ? 2 * M_PI : 0.63;
    double angle = ((double)line / (lines - 1) - 0.5) * full;
    double r = (double)sample / samples;
    double sn = sin(angle), cs = cos(angle), x = r * sn, y = r * cs;
    double a = lines > 241 ? 0.0 : 0.2, cx = 0.0, cy = lines > 241 ? 0.45 : 0.75, rad = 0.2;
    double ux = (r + a) * sn, uy = (r + a) * cs;
    double tx = 0.15 * sin(frame * 0.2), ty = 0.25;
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
            int wave = (int)(env * sin(s * 2 * M_PI * 3.5 / 60.0 * 2));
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
int SimEeprom(int addr) { init(); return addr >= 0 && addr < (int)sizeof eeprom ? eeprom[addr] : -1; }
