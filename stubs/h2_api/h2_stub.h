/* Stand-in for h2_api.dll, the signal generator's native library: what its device part
   (device.c) and its modulation part (mod.c) share. No generator is on this machine; the
   structs mirror the C# declarations in CSharp_Example/h2_api.cs field by field (sequential
   layout, natural alignment, 64-bit pointers). */
#ifndef H2_STUB_H
#define H2_STUB_H

#include <stdint.h>

#define H2_NOERROR                  0
#define H2_ERROR_BUS_OPEN_FAILED    (-1)
#define H2_ERROR_BUS_DISCONNECT     (-8)
#define H2_WARNING_PARAMOUTRANGE    98

#define MAXCHANNELS     8
#define MAXDEVICES      16
#define MAXWAVEFORMS    64
#define MAXSTREAMWAVES  16

typedef struct
{
    uint16_t model;
    char model_name[16];
    uint8_t chn;
    uint64_t uid_l64;
    uint32_t uid_h32;
    uint8_t versions;
    char version_name[256];
    uint8_t interfaces;
    char interface_name[128];
    void *extension1, *extension2;
} device_info;

typedef struct
{
    void *device;
    uint16_t num;
    uint8_t type;
    uint16_t max_streams;
    void *extension1, *extension2;
} channel;

typedef struct
{
    uint16_t code;
    char description[64];
    uint8_t state;
    uint32_t data[16];
    void *extension1, *extension2;
} option;

typedef struct
{
    uint8_t is_ipv6;
    uint8_t ip_address[16];
    uint16_t remote_port;
    int32_t read_timeout;
    void *extension1, *extension2;
} eth_setting;

typedef struct
{
    uint8_t state;
    uint8_t source;
    uint8_t negative_pulse;
    uint32_t recounter;
    void *extension1, *extension2;
} device_trigger_out;

typedef struct
{
    uint8_t antenna;
    int8_t constellations;
    uint8_t state_pps_out;
    float pps_x;
    float pps_delay;
    void *extension1, *extension2;
} gnss_setting;

typedef struct
{
    uint8_t is_locked, sat_nums, snr_max, snr_avg, snr_min;
    float latitude, longitude, altitude;
    uint64_t ns_sinceepoch;
    void *extension1, *extension2;
} gnss_data;

typedef struct
{
    uint8_t state;
    uint8_t mode;
    double fc_offset;
    float phase_offset;
    double realtime_srate;
    int16_t waveforms;
    int16_t *waveform;
    int32_t *repeat;
    double *playback_srate;
    void *extension1, *extension2;
} tx_stream;

typedef struct
{
    uint8_t source;
    int64_t response_count;
    uint64_t triggerdelay, pretrigger, retrigger_interval, retrigger_count;
    float trigger_level;
    uint64_t safetime;
    void *fmt;
    uint64_t fmt_points;
    void *extension1, *extension2;
} stream_trigger;

_Static_assert(sizeof(device_info) == 440, "device_info layout");
_Static_assert(sizeof(channel) == 32, "channel layout");
_Static_assert(sizeof(option) == 152, "option layout");
_Static_assert(sizeof(eth_setting) == 40, "eth_setting layout");
_Static_assert(sizeof(device_trigger_out) == 24, "device_trigger_out layout");
_Static_assert(sizeof(gnss_setting) == 32, "gnss_setting layout");
_Static_assert(sizeof(gnss_data) == 48, "gnss_data layout");
_Static_assert(sizeof(tx_stream) == 80, "tx_stream layout");
_Static_assert(sizeof(stream_trigger) == 96, "stream_trigger layout");

/* One transmit channel as the calls have set it. */
typedef struct
{
    int opened;
    uint16_t port;
    uint8_t rf_on, state_mod;
    int scan;                           /* 0 fixed (ffm), 1 frequency scan, 2 level scan */
    double fc;                          /* ffm and level scan */
    float level;                        /* ffm and frequency scan */
    double start, stop, step;           /* the scan: Hz for fscan, dBm and dB for lscan */
    float dwell;
    uint8_t stream_state, stream_mode;  /* mode 0 CW, 1 real time, 2 playback */
    double realtime_srate;
    int waves;
    uint16_t wave_id[MAXSTREAMWAVES];
    int32_t repeat[MAXSTREAMWAVES];
    double srate[MAXSTREAMWAVES];
    uint8_t trigger_source;             /* 0 bus, 1 external trigger input */
    uint8_t action;                     /* 0 a trigger hops one scan point, 1 runs the whole scan */
    int started, running;
    long point;                         /* scan point reached */
    uint64_t sent;                      /* real-time points sent */
} tx_channel;

typedef struct
{
    uint16_t id;
    uint32_t points;
    int16_t *iq;
} waveform;

typedef struct device
{
    intptr_t handle;                    /* 0: the slot is free */
    int usb;
    char address[48];
    tx_channel ch[MAXCHANNELS];
    waveform wave[MAXWAVEFORMS];
    int waves;
    uint16_t next_wave;
    uint8_t ext_ref, ref_out;
    double fref;
    gnss_setting gnss;
    uint8_t power_state;
    float fan_threshold;
    device_trigger_out trigger_out;
    void *mod;                          /* the modulation part's state, owned by mod.c */
} device;

/* The open device behind a handle, or 0 for an unknown or closed one. */
device *find_device(void *handle);
/* One line on stderr, after the stand-in's prefix. */
void report(const char *fmt, ...) __attribute__((format(printf, 1, 2)));
/* Drops the modulation part's state of a device that closes. */
void mod_forget(device *d);

#endif
