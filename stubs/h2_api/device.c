/* Stand-in for h2_api.dll, the signal generator's native library: its device part. No
   generator is on this machine. This keeps each simulated device's state as the calls set it,
   answers the queries from that state, and reports each call, and after each change of what
   goes out of a channel what the channel now emits, one line each on stderr. One USB device with
   one transmit channel is listed; H2_USB_DEVICES gives another count. The trigger out of a device
   counts as wired to the trigger input of every other open device. */
#include <math.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#include "h2_stub.h"

static device devices[MAXDEVICES];
static intptr_t last_handle;

void report(const char *fmt, ...)
{
    char line[1024];
    va_list args;
    va_start(args, fmt);
    vsnprintf(line, sizeof line, fmt, args);
    va_end(args);
    fprintf(stderr, "h2_api stand-in: %s\n", line);
}

device *find_device(void *handle)
{
    for (int i = 0; handle && i < MAXDEVICES; i++)
        if (devices[i].handle == (intptr_t)handle) return &devices[i];
    return 0;
}

static int usb_devices(void)
{
    const char *count = getenv("H2_USB_DEVICES");
    int n = count ? atoi(count) : 1;
    return n < 0 ? 0 : n > 8 ? 8 : n;
}

static void describe(device_info *info, int usb, uint32_t index)
{
    memset(info, 0, sizeof *info);
    strcpy(info->model_name, "stand-in");
    info->chn = 1;
    info->uid_l64 = usb ? index + 1 : 0x100 + index;
    info->versions = 1;
    strcpy(info->version_name, "stand-in 1.0");
    info->interfaces = 1;
    strcpy(info->interface_name, usb ? "USB (simulated)" : "ETH (simulated)");
}

/* The channel a call names, or 0 when its device or the channel is not open. */
static tx_channel *find_channel(channel *ch, device **d)
{
    *d = ch ? find_device(ch->device) : 0;
    if (!*d || ch->num >= MAXCHANNELS || !(*d)->ch[ch->num].opened) return 0;
    return &(*d)->ch[ch->num];
}

static waveform *find_wave(device *d, uint16_t id)
{
    for (int i = 0; i < d->waves; i++)
        if (d->wave[i].id == id) return &d->wave[i];
    return 0;
}

static long scan_points(tx_channel *c)
{
    return c->step > 0 ? (long)floor((c->stop - c->start) / c->step + 0.5) + 1 : 1;
}

/* One line: what the channel now emits. */
static void emit(device *d, int n)
{
    tx_channel *c = &d->ch[n];
    char carrier[160], content[512];
    int hop = c->running && c->action == 0;
    double at = c->start + (c->point < 0 ? 0 : c->point) * c->step;
    if (c->scan == 1 && hop)
        snprintf(carrier, sizeof carrier, "scan point %ld of %ld: %.0f Hz, %g dBm", c->point + 1, scan_points(c), at, c->level);
    else if (c->scan == 1)
        snprintf(carrier, sizeof carrier, "sweep %.0f to %.0f Hz step %.0f Hz dwell %g s, %g dBm", c->start, c->stop, c->step, c->dwell, c->level);
    else if (c->scan == 2 && hop)
        snprintf(carrier, sizeof carrier, "%.0f Hz, scan point %ld of %ld: %g dBm", c->fc, c->point + 1, scan_points(c), at);
    else if (c->scan == 2)
        snprintf(carrier, sizeof carrier, "%.0f Hz, sweep %g to %g dBm step %g dB dwell %g s", c->fc, c->start, c->stop, c->step, c->dwell);
    else
        snprintf(carrier, sizeof carrier, "%.0f Hz, %g dBm", c->fc, c->level);

    if (!c->stream_state)
        snprintf(content, sizeof content, "stream off");
    else if (c->stream_mode == 0)
        snprintf(content, sizeof content, "CW");
    else if (c->stream_mode == 1)
        snprintf(content, sizeof content, "real-time stream at %.0f SPS, %llu points sent", c->realtime_srate, (unsigned long long)c->sent);
    else
    {
        size_t used = 0;
        content[0] = 0;
        for (int i = 0; i < c->waves && used < sizeof content; i++)
        {
            waveform *w = find_wave(d, c->wave_id[i]);
            used += snprintf(content + used, sizeof content - used, "%swaveform %u (%u points, %.0f SPS, repeat %d)",
                             i ? "; " : "", c->wave_id[i], w ? w->points : 0, c->srate[i], c->repeat[i]);
        }
    }
    report("emits dev %ld ch %d port %u: RF %s, %s, %s, %s", (long)d->handle, n, c->port, c->rf_on ? "on" : "off",
           !c->started ? "stopped" : c->running ? "running" : "waiting for trigger", carrier, content);
}

/* A trigger reaches a started channel: the first starts it at scan point 1, and while it runs a
   hop advances one point and wraps. */
static void fire(device *d, int n)
{
    tx_channel *c = &d->ch[n];
    if (!c->started) return;
    if (!c->running) c->point = 0;
    else if (c->action == 0) c->point = (c->point + 1) % scan_points(c);
    c->running = 1;
}

int device_list_usb(device_info *device_info_o, uint32_t *count)
{
    *count = (uint32_t)usb_devices();
    for (uint32_t i = 0; device_info_o && i < *count; i++) describe(&device_info_o[i], 1, i);
    report("device_list_usb() = 0, count %u", *count);
    return H2_NOERROR;
}

int device_query_apiversion(char *version_name_o)
{
    strcpy(version_name_o, "stand-in 1.0");
    report("device_query_apiversion() = 0, %s", version_name_o);
    return H2_NOERROR;
}

static int open_device(int usb, uint32_t index, const char *address, uint16_t chs, void **device_o, channel *ch_o, device_info *dinfo_o)
{
    device *d = 0;
    for (int i = 0; !d && i < MAXDEVICES; i++)
        if (!devices[i].handle) d = &devices[i];
    if (!d) return H2_ERROR_BUS_OPEN_FAILED;
    memset(d, 0, sizeof *d);
    d->handle = ++last_handle;
    d->usb = usb;
    snprintf(d->address, sizeof d->address, "%s", address);
    describe(dinfo_o, usb, index);
    for (int n = 0, k = 0; n < dinfo_o->chn; n++)
    {
        if (!(chs >> n & 1)) continue;
        d->ch[n].opened = 1;
        d->ch[n].point = -1;
        d->ch[n].stream_state = 1;
        memset(&ch_o[k], 0, sizeof ch_o[k]);
        ch_o[k].device = (void *)d->handle;
        ch_o[k].num = (uint16_t)n;
        ch_o[k].type = 1;
        ch_o[k].max_streams = 1;
        k++;
    }
    *device_o = (void *)d->handle;
    return H2_NOERROR;
}

int device_open_usb(uint8_t dnum, uint16_t chs, void **device_o, channel *ch_o, device_info *dinfo_o)
{
    char address[16];
    snprintf(address, sizeof address, "usb %u", dnum);
    int rc = dnum < usb_devices() ? open_device(1, dnum, address, chs, device_o, ch_o, dinfo_o) : H2_ERROR_BUS_OPEN_FAILED;
    report("device_open_usb(%u, chs 0x%x) = %d, dev %ld", dnum, chs, rc, rc ? 0L : (long)*device_o);
    return rc;
}

int device_open_eth(eth_setting *settings, uint16_t chs, void **device_o, channel *ch_o, device_info *dinfo_o)
{
    char address[48];
    const uint8_t *ip = settings->ip_address;
    if (settings->is_ipv6)
        snprintf(address, sizeof address, "[%x:%x:..:%x]:%u", ip[0] << 8 | ip[1], ip[2] << 8 | ip[3], ip[14] << 8 | ip[15], settings->remote_port);
    else
        snprintf(address, sizeof address, "%u.%u.%u.%u:%u", ip[0], ip[1], ip[2], ip[3], settings->remote_port);
    int rc = open_device(0, 0, address, chs, device_o, ch_o, dinfo_o);
    report("device_open_eth(%s, timeout %d ms, chs 0x%x) = %d, dev %ld (simulated, no traffic)", address, settings->read_timeout, chs, rc,
           rc ? 0L : (long)*device_o);
    return rc;
}

int device_close(void **device_handle)
{
    device *d = find_device(*device_handle);
    long handle = (long)(intptr_t)*device_handle;
    if (!d)
    {
        report("device_close(dev %ld) = %d", handle, H2_ERROR_BUS_DISCONNECT);
        return H2_ERROR_BUS_DISCONNECT;
    }
    mod_forget(d);
    for (int i = 0; i < d->waves; i++) free(d->wave[i].iq);
    memset(d, 0, sizeof *d);
    *device_handle = 0;
    report("device_close(dev %ld) = 0", handle);
    return H2_NOERROR;
}

/* The device of a device call, reporting the call when the handle is no open device. */
static device *open_or_report(void **handle, const char *call)
{
    device *d = find_device(*handle);
    if (!d) report("%s(dev %ld) = %d", call, (long)(intptr_t)*handle, H2_ERROR_BUS_DISCONNECT);
    return d;
}

int device_query_options(void **device_handle, option *option_o, uint16_t *options_o)
{
    if (!open_or_report(device_handle, "device_query_options")) return H2_ERROR_BUS_DISCONNECT;
    memset(&option_o[0], 0, sizeof option_o[0]);
    option_o[0].code = 1;
    strcpy(option_o[0].description, "simulated generator, no hardware options");
    option_o[0].state = 1;
    *options_o = 1;
    report("device_query_options(dev %ld) = 0, 1 option", (long)(intptr_t)*device_handle);
    return H2_NOERROR;
}

int device_config_gnss(void **device_handle, gnss_setting *gnss)
{
    device *d = open_or_report(device_handle, "device_config_gnss");
    if (!d) return H2_ERROR_BUS_DISCONNECT;
    d->gnss = *gnss;
    report("device_config_gnss(dev %ld, antenna %u, constellations 0x%x, pps out %u) = 0", (long)d->handle, gnss->antenna,
           (uint8_t)gnss->constellations, gnss->state_pps_out);
    return H2_NOERROR;
}

int device_query_gnss(void **device_handle, gnss_setting *gnss_o)
{
    device *d = open_or_report(device_handle, "device_query_gnss");
    if (!d) return H2_ERROR_BUS_DISCONNECT;
    *gnss_o = d->gnss;
    report("device_query_gnss(dev %ld) = 0", (long)d->handle);
    return H2_NOERROR;
}

int device_query_gnss_data(void **device_handle, gnss_data *data_o)
{
    device *d = open_or_report(device_handle, "device_query_gnss_data");
    if (!d) return H2_ERROR_BUS_DISCONNECT;
    memset(data_o, 0, sizeof *data_o);
    report("device_query_gnss_data(dev %ld) = 0, not locked", (long)d->handle);
    return H2_NOERROR;
}

int device_config_power_state(void **device_handle, uint8_t state)
{
    device *d = open_or_report(device_handle, "device_config_power_state");
    if (!d) return H2_ERROR_BUS_DISCONNECT;
    d->power_state = state;
    report("device_config_power_state(dev %ld, %u) = 0", (long)d->handle, state);
    return H2_NOERROR;
}

int device_query_power_state(void **device_handle, uint8_t *state_o)
{
    device *d = open_or_report(device_handle, "device_query_power_state");
    if (!d) return H2_ERROR_BUS_DISCONNECT;
    *state_o = d->power_state;
    report("device_query_power_state(dev %ld) = 0, %u", (long)d->handle, *state_o);
    return H2_NOERROR;
}

int device_config_fan(void **device_handle, float threshold)
{
    device *d = open_or_report(device_handle, "device_config_fan");
    if (!d) return H2_ERROR_BUS_DISCONNECT;
    d->fan_threshold = threshold;
    report("device_config_fan(dev %ld, %g C) = 0", (long)d->handle, threshold);
    return H2_NOERROR;
}

int device_query_power_supply(void **device_handle, uint8_t rail, float *voltage_o, float *current_o)
{
    device *d = open_or_report(device_handle, "device_query_power_supply");
    if (!d) return H2_ERROR_BUS_DISCONNECT;
    int rc = rail > 1 ? H2_WARNING_PARAMOUTRANGE : H2_NOERROR;
    if (!rc)
    {
        *voltage_o = rail ? 12.0f : 5.0f;
        *current_o = rail ? 0.8f : 0.4f;
    }
    report("device_query_power_supply(dev %ld, rail %u) = %d", (long)d->handle, rail, rc);
    return rc;
}

int device_query_temperature(void **device_handle, uint8_t domain, float *temperature_o)
{
    device *d = open_or_report(device_handle, "device_query_temperature");
    if (!d) return H2_ERROR_BUS_DISCONNECT;
    *temperature_o = 40.0f;
    report("device_query_temperature(dev %ld, domain %u) = 0, %g C", (long)d->handle, domain, *temperature_o);
    return H2_NOERROR;
}

int device_config_clock(void **device_handle, uint8_t state_ext_ref, double fref, uint8_t state_ref_out)
{
    device *d = open_or_report(device_handle, "device_config_clock");
    if (!d) return H2_ERROR_BUS_DISCONNECT;
    d->ext_ref = state_ext_ref;
    d->fref = fref;
    d->ref_out = state_ref_out;
    report("device_config_clock(dev %ld, external %u, %.0f Hz, ref out %u) = 0", (long)d->handle, state_ext_ref, fref, state_ref_out);
    return H2_NOERROR;
}

/* The internal reference is always locked; an external one is locked while another open device
   puts its reference out. */
int device_query_clock(void **device_handle, uint8_t *state_ext_ref_o, double *fref_o, uint8_t *state_ref_out_o, uint8_t *is_locked_o)
{
    device *d = open_or_report(device_handle, "device_query_clock");
    if (!d) return H2_ERROR_BUS_DISCONNECT;
    *state_ext_ref_o = d->ext_ref;
    *fref_o = d->fref;
    *state_ref_out_o = d->ref_out;
    *is_locked_o = !d->ext_ref;
    for (int i = 0; i < MAXDEVICES; i++)
        if (devices[i].handle && &devices[i] != d && devices[i].ref_out) *is_locked_o = 1;
    report("device_query_clock(dev %ld) = 0, locked %u", (long)d->handle, *is_locked_o);
    return H2_NOERROR;
}

int device_config_trigger_out(void **device_handle, device_trigger_out *trg)
{
    device *d = open_or_report(device_handle, "device_config_trigger_out");
    if (!d) return H2_ERROR_BUS_DISCONNECT;
    d->trigger_out = *trg;
    report("device_config_trigger_out(dev %ld, state %u, source %u, negative %u) = 0", (long)d->handle, trg->state, trg->source, trg->negative_pulse);
    return H2_NOERROR;
}

/* Reports a channel call on a channel that is not open. */
static int disconnected(const char *call, channel *ch)
{
    report("%s(dev %ld ch %u) = %d", call, ch ? (long)(intptr_t)ch->device : 0L, ch ? ch->num : 0, H2_ERROR_BUS_DISCONNECT);
    return H2_ERROR_BUS_DISCONNECT;
}

int channel_config_trigger(channel *ch, int16_t strm, uint8_t ch_action)
{
    device *d;
    tx_channel *c = find_channel(ch, &d);
    if (!c) return disconnected("channel_config_trigger", ch);
    c->action = ch_action;
    report("channel_config_trigger(dev %ld ch %u, stream %d, action %u) = 0", (long)d->handle, ch->num, strm, ch_action);
    return H2_NOERROR;
}

int channel_config_port(channel *ch, uint16_t port)
{
    device *d;
    tx_channel *c = find_channel(ch, &d);
    if (!c) return disconnected("channel_config_port", ch);
    c->port = port;
    report("channel_config_port(dev %ld ch %u, port %u) = 0", (long)d->handle, ch->num, port);
    return H2_NOERROR;
}

int channel_start(channel *ch)
{
    device *d;
    tx_channel *c = find_channel(ch, &d);
    if (!c) return disconnected("channel_start", ch);
    c->started = 1;
    c->running = 0;
    c->point = -1;
    report("channel_start(dev %ld ch %u) = 0", (long)d->handle, ch->num);
    emit(d, ch->num);
    return H2_NOERROR;
}

int channel_bus_trigger(channel *ch, uint32_t stream_mask)
{
    device *d;
    tx_channel *c = find_channel(ch, &d);
    if (!c) return disconnected("channel_bus_trigger", ch);
    int triggered = (stream_mask & 1) && c->started && c->trigger_source == 0;
    if (triggered) fire(d, ch->num);
    report("channel_bus_trigger(dev %ld ch %u, mask 0x%x) = 0", (long)d->handle, ch->num, stream_mask);
    emit(d, ch->num);
    /* The trigger out is wired to the trigger input of every other open device. */
    for (int i = 0; triggered && d->trigger_out.state && i < MAXDEVICES; i++)
        for (int n = 0; devices[i].handle && &devices[i] != d && n < MAXCHANNELS; n++)
        {
            tx_channel *other = &devices[i].ch[n];
            if (!other->opened || !other->started || other->trigger_source != 1) continue;
            fire(&devices[i], n);
            report("external trigger from dev %ld reaches dev %ld ch %d", (long)d->handle, (long)devices[i].handle, n);
            emit(&devices[i], n);
        }
    return H2_NOERROR;
}

int tx_config_output(channel *ch, uint8_t state_rfout, uint8_t state_mod)
{
    device *d;
    tx_channel *c = find_channel(ch, &d);
    if (!c) return disconnected("tx_config_output", ch);
    c->rf_on = state_rfout;
    c->state_mod = state_mod;
    report("tx_config_output(dev %ld ch %u, rf %u, mod %u) = 0", (long)d->handle, ch->num, state_rfout, state_mod);
    emit(d, ch->num);
    return H2_NOERROR;
}

int tx_config_ffm(channel *ch, double fc, float level)
{
    device *d;
    tx_channel *c = find_channel(ch, &d);
    if (!c) return disconnected("tx_config_ffm", ch);
    c->scan = 0;
    c->fc = fc;
    c->level = level;
    report("tx_config_ffm(dev %ld ch %u, %.0f Hz, %g dBm) = 0", (long)d->handle, ch->num, fc, level);
    return H2_NOERROR;
}

int tx_config_fscan(channel *ch, double start, double stop, double step, float level, float dwell)
{
    device *d;
    tx_channel *c = find_channel(ch, &d);
    if (!c) return disconnected("tx_config_fscan", ch);
    c->scan = 1;
    c->start = start;
    c->stop = stop;
    c->step = step;
    c->level = level;
    c->dwell = dwell;
    report("tx_config_fscan(dev %ld ch %u, %.0f to %.0f Hz step %.0f Hz, %g dBm, dwell %g s) = 0", (long)d->handle, ch->num, start, stop, step, level,
           dwell);
    return H2_NOERROR;
}

int tx_config_lscan(channel *ch, double fc, float level_start, float level_stop, float level_step, float dwell)
{
    device *d;
    tx_channel *c = find_channel(ch, &d);
    if (!c) return disconnected("tx_config_lscan", ch);
    c->scan = 2;
    c->fc = fc;
    c->start = level_start;
    c->stop = level_stop;
    c->step = level_step;
    c->dwell = dwell;
    report("tx_config_lscan(dev %ld ch %u, %.0f Hz, %g to %g dBm step %g dB, dwell %g s) = 0", (long)d->handle, ch->num, fc, level_start, level_stop,
           level_step, dwell);
    return H2_NOERROR;
}

int tx_clear_waveform(void **device_handle)
{
    device *d = open_or_report(device_handle, "tx_clear_waveform");
    if (!d) return H2_ERROR_BUS_DISCONNECT;
    for (int i = 0; i < d->waves; i++) free(d->wave[i].iq);
    report("tx_clear_waveform(dev %ld) = 0, %d dropped", (long)d->handle, d->waves);
    d->waves = 0;
    return H2_NOERROR;
}

int tx_download_waveform(void **device_handle, const int16_t *iq, uint32_t points, uint16_t *waveform_o)
{
    device *d = open_or_report(device_handle, "tx_download_waveform");
    if (!d) return H2_ERROR_BUS_DISCONNECT;
    int16_t *copy = d->waves < MAXWAVEFORMS && points ? malloc((size_t)points * 2 * sizeof *iq) : 0;
    if (!copy)
    {
        report("tx_download_waveform(dev %ld, %u points) = %d", (long)d->handle, points, H2_WARNING_PARAMOUTRANGE);
        return H2_WARNING_PARAMOUTRANGE;
    }
    memcpy(copy, iq, (size_t)points * 2 * sizeof *iq);
    waveform *w = &d->wave[d->waves++];
    w->id = ++d->next_wave;
    w->points = points;
    w->iq = copy;
    *waveform_o = w->id;
    report("tx_download_waveform(dev %ld, %u points) = 0, waveform %u", (long)d->handle, points, w->id);
    return H2_NOERROR;
}

/* Copies the stream and its trigger while the call runs; a playback naming a waveform that was
   not downloaded is refused as out of range and leaves the stream as it was. */
int tx_config_stream(channel *ch, int16_t strm, tx_stream *setting, stream_trigger *trg)
{
    device *d;
    tx_channel *c = find_channel(ch, &d);
    if (!c) return disconnected("tx_config_stream", ch);
    int rc = strm == 0 ? H2_NOERROR : H2_WARNING_PARAMOUTRANGE;
    if (!rc && setting->mode == 2)
    {
        if (setting->waveforms < 1 || setting->waveforms > MAXSTREAMWAVES || !setting->waveform || !setting->repeat || !setting->playback_srate)
            rc = H2_WARNING_PARAMOUTRANGE;
        for (int i = 0; !rc && i < setting->waveforms; i++)
            if (!find_wave(d, (uint16_t)setting->waveform[i])) rc = H2_WARNING_PARAMOUTRANGE;
    }
    if (!rc)
    {
        c->stream_state = setting->state;
        c->stream_mode = setting->mode;
        c->realtime_srate = setting->realtime_srate;
        c->waves = setting->mode == 2 ? setting->waveforms : 0;
        for (int i = 0; i < c->waves; i++)
        {
            c->wave_id[i] = (uint16_t)setting->waveform[i];
            c->repeat[i] = setting->repeat[i];
            c->srate[i] = setting->playback_srate[i];
        }
        c->trigger_source = trg->source;
        c->sent = 0;
    }
    report("tx_config_stream(dev %ld ch %u, stream %d, state %u, mode %u, %d waveforms, trigger source %u) = %d", (long)d->handle, ch->num, strm,
           setting->state, setting->mode, setting->waveforms, trg->source, rc);
    return rc;
}

int tx_send_stream(channel *ch, int16_t strm, const int16_t *iq, uint32_t points)
{
    device *d;
    tx_channel *c = find_channel(ch, &d);
    if (!c) return disconnected("tx_send_stream", ch);
    (void)iq;
    c->sent += points;
    report("tx_send_stream(dev %ld ch %u, stream %d, %u points) = 0, %llu sent", (long)d->handle, ch->num, strm, points, (unsigned long long)c->sent);
    return H2_NOERROR;
}
