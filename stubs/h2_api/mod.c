/* Working replacement for the signal generator's modulation library (the mod_* calls of
   h2_api.dll, bound in CSharp_Example/h2_mod.cs), built into the same stand-in library. It really
   generates the IQ of the profile it is given, as a loop: interleaved 16-bit I/Q scaled near full
   scale. Field meanings are those of the comments in h2_mod.cs, except two that the examples give
   in other units and that are read as the examples do: pulse width and period are both in seconds,
   and the ramp sweep's span is in Hz, a frequency ramp from 0 to span. Sample rates that a profile
   does not give: am, fm and pm play one period of the modulation in max(64, 4 x bandwidth / rate)
   samples; multitone one period of 1/freqspacing in max(16, 4 x tonecount) samples; awgn fills a
   sample rate equal to its bandwidth; a pulse period holds 1000 samples; a ramp sweep runs at
   2.5 x span, rounded so that its period is a whole number of samples. */
#include <complex.h>
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#include "h2_stub.h"

#define H2_ERROR_MOD_DEVICE_VERIFY_FAILED   (-603)
#define H2_ERROR_MOD_TYPE_INVALID           (-606)
#define H2_ERROR_MOD_PARAMETER_INVALID      (-607)

#define MOD_DIGITAL_BPSK     1
#define MOD_DIGITAL_QPSK     3
#define MOD_DIGITAL_PSK8     7
#define MOD_DIGITAL_PSK16    9
#define MOD_DIGITAL_QAM16    10
#define MOD_DIGITAL_QAM64    11
#define MOD_DIGITAL_QAM256   12
#define MOD_DIGITAL_QAM1024  13
#define MOD_FILTER_RECTANGULAR          1
#define MOD_FILTER_ROOT_RAISED_COSINE   3
#define MOD_SHAPE_SINE       1
#define MOD_MULTITONE_MAX_TONES 1024
#define DEFAULT_SYMBOLS      1024
#define MAX_POINTS           (1 << 26)

typedef struct { double rate; double depth; uint8_t shape; } am_profile;
typedef struct { double bandwidth; double length; } awgn_profile;
typedef struct
{
    uint8_t digitalmod_type;
    double symbolrate, fskdeviation;
    int32_t pn, sequenceseed;
    uint8_t filter_type;
    int32_t filter_symbols, sps;
    double alpha;
} digitalmod_profile;
typedef struct
{
    double symbolrate;
    uint8_t digitalmod_type;
    int32_t code, filter_symbols, sps;
    double alpha;
    int32_t sequenceseed;
    uint8_t filter_type;
} dsss_profile;
typedef struct { double rate; double deviation; uint8_t shape; } fm_profile;
typedef struct
{
    uint8_t phase_mode;
    uint32_t seed;
    int32_t tonecount;
    double freqspacing;
    int32_t generate_tones;
    int32_t *generate_tone_idx;
} multitone_profile;
typedef struct
{
    double idleinterval;
    int32_t fftsize, symbolcount, guardbandcarriers_left, guardbandcarriers_right, guardinterval, window_length;
    uint8_t windowed, digitalmod_type, nulldc;
    double samplerate;
} ofdm_profile;
typedef struct { double rate, phase_deviation, init_phase; uint8_t shape; } pm_profile;
typedef struct { double width, period; } pulse_profile;
typedef struct { double span, sweeptime, period; } rampsweep_profile;

enum kind { NONE, AM, FM, PM, DIGITAL, DSSS, OFDM, AWGN, MULTITONE, PULSE, RAMPSWEEP };
static const char *kind_name[] = { "none", "am", "fm", "pm", "digitalmod", "dsss", "ofdm", "awgn", "multitone", "pulse", "rampsweep" };

/* A device's modulation state: its last configured profile and its last generated IQ. */
typedef struct
{
    enum kind kind;
    union
    {
        am_profile am;
        fm_profile fm;
        pm_profile pm;
        digitalmod_profile digital;
        dsss_profile dsss;
        ofdm_profile ofdm;
        awgn_profile awgn;
        multitone_profile multitone;
        pulse_profile pulse;
        rampsweep_profile rampsweep;
    } p;
    int32_t tone_idx[MOD_MULTITONE_MAX_TONES];
    int16_t *iq;
} mod_state;

void mod_forget(device *d)
{
    mod_state *m = d->mod;
    if (m) free(m->iq);
    free(m);
    d->mod = 0;
}

static mod_state *state_of(void **handle)
{
    device *d = find_device(*handle);
    if (d && !d->mod) d->mod = calloc(1, sizeof(mod_state));
    return d ? d->mod : 0;
}

int mod_open(void **device_handle, char *version_o)
{
    int rc = state_of(device_handle) ? H2_NOERROR : H2_ERROR_MOD_DEVICE_VERIFY_FAILED;
    if (!rc) strcpy(version_o, "stand-in mod 1.0");
    report("mod_open(dev %ld) = %d", (long)(intptr_t)*device_handle, rc);
    return rc;
}

int mod_close(void **device_handle)
{
    device *d = find_device(*device_handle);
    if (d) mod_forget(d);
    int rc = d ? H2_NOERROR : H2_ERROR_MOD_DEVICE_VERIFY_FAILED;
    report("mod_close(dev %ld) = %d", (long)(intptr_t)*device_handle, rc);
    return rc;
}

/* mod_init_X fills a profile with working defaults. */
#define INIT(name, type, ...)                                                 \
    void mod_init_##name(void **device_handle, type *profile_o)              \
    {                                                                         \
        *profile_o = (type){ __VA_ARGS__ };                                   \
        report("mod_init_" #name "(dev %ld)", (long)(intptr_t)*device_handle); \
    }
INIT(am, am_profile, .rate = 1e3, .depth = 50, .shape = MOD_SHAPE_SINE)
INIT(fm, fm_profile, .rate = 1e3, .deviation = 5e3, .shape = MOD_SHAPE_SINE)
INIT(pm, pm_profile, .rate = 1e3, .phase_deviation = 1, .shape = MOD_SHAPE_SINE)
INIT(digitalmod, digitalmod_profile, .digitalmod_type = MOD_DIGITAL_QPSK, .symbolrate = 1e6, .sequenceseed = 1,
     .filter_type = MOD_FILTER_ROOT_RAISED_COSINE, .filter_symbols = 8, .sps = 4, .alpha = 0.35)
INIT(dsss, dsss_profile, .symbolrate = 1e6, .digitalmod_type = MOD_DIGITAL_BPSK, .code = 7, .filter_symbols = 8, .sps = 8, .alpha = 0.35,
     .sequenceseed = 1, .filter_type = MOD_FILTER_ROOT_RAISED_COSINE)
INIT(ofdm, ofdm_profile, .fftsize = 64, .symbolcount = 10, .guardbandcarriers_left = 6, .guardbandcarriers_right = 5, .guardinterval = 16,
     .digitalmod_type = MOD_DIGITAL_QAM16, .nulldc = 1, .samplerate = 20e6)
INIT(awgn, awgn_profile, .bandwidth = 1e6, .length = 1e-3)
INIT(multitone, multitone_profile, .tonecount = 4, .freqspacing = 1e6)
INIT(pulse, pulse_profile, .width = 0.5e-3, .period = 1e-3)
INIT(rampsweep, rampsweep_profile, .span = 1e6, .sweeptime = 1e-3, .period = 1e-3)

/* Bits a symbol of a digital type carries, and whether it is a square QAM; 0 for an unsupported type. */
static int bits_of(uint8_t type, int *qam)
{
    static const struct { uint8_t type; int bits, qam; } types[] = {
        { MOD_DIGITAL_BPSK, 1, 0 },   { MOD_DIGITAL_QPSK, 2, 0 },   { MOD_DIGITAL_PSK8, 3, 0 },     { MOD_DIGITAL_PSK16, 4, 0 },
        { MOD_DIGITAL_QAM16, 4, 1 },  { MOD_DIGITAL_QAM64, 6, 1 },  { MOD_DIGITAL_QAM256, 8, 1 },   { MOD_DIGITAL_QAM1024, 10, 1 },
    };
    for (size_t i = 0; i < sizeof types / sizeof types[0]; i++)
        if (types[i].type == type)
        {
            *qam = types[i].qam;
            return types[i].bits;
        }
    return 0;
}

static int shaped_ok(uint8_t digital_type, uint8_t filter, int filter_symbols, int sps, double alpha, double symbolrate)
{
    int qam;
    int rrc_ok = filter == MOD_FILTER_ROOT_RAISED_COSINE && filter_symbols >= 1 && alpha > 0 && alpha <= 1;
    return bits_of(digital_type, &qam) && (filter == MOD_FILTER_RECTANGULAR || rrc_ok) && sps >= 1 && symbolrate > 0;
}

static int check(enum kind kind, const void *profile, mod_state *m)
{
    switch (kind)
    {
    case AM: { const am_profile *p = profile; return p->rate > 0 && p->depth >= 0 && p->depth <= 100 && p->shape == MOD_SHAPE_SINE; }
    case FM: { const fm_profile *p = profile; return p->rate > 0 && p->deviation >= 0 && p->shape == MOD_SHAPE_SINE; }
    case PM: { const pm_profile *p = profile; return p->rate > 0 && p->shape == MOD_SHAPE_SINE; }
    case DIGITAL:
    {
        const digitalmod_profile *p = profile;
        return shaped_ok(p->digitalmod_type, p->filter_type, p->filter_symbols, p->sps, p->alpha, p->symbolrate);
    }
    case DSSS:
    {
        const dsss_profile *p = profile;
        return p->code >= 1 && shaped_ok(p->digitalmod_type, p->filter_type, p->filter_symbols, p->sps, p->alpha, p->symbolrate);
    }
    case OFDM:
    {
        const ofdm_profile *p = profile;
        int qam;
        int used = p->guardbandcarriers_left + p->guardbandcarriers_right + (p->nulldc ? 1 : 0);
        return p->fftsize >= 2 && p->fftsize <= 65536 && p->symbolcount >= 1 && p->guardbandcarriers_left >= 0 && p->guardbandcarriers_right >= 0 &&
               used < p->fftsize && p->guardinterval >= 0 && p->guardinterval <= p->fftsize && p->window_length >= 0 &&
               p->window_length <= p->fftsize && bits_of(p->digitalmod_type, &qam) && p->samplerate > 0 && p->idleinterval >= 0;
    }
    case AWGN: { const awgn_profile *p = profile; return p->bandwidth > 0 && p->length > 0 && p->bandwidth * p->length >= 1; }
    case MULTITONE:
    {
        const multitone_profile *p = profile;
        if (p->tonecount < 1 || p->tonecount > MOD_MULTITONE_MAX_TONES || p->freqspacing <= 0 || p->phase_mode > 2) return 0;
        if (!p->generate_tone_idx) return 1;
        if (p->generate_tones < 1 || p->generate_tones > p->tonecount) return 0;
        for (int i = 0; i < p->generate_tones; i++)
            if (p->generate_tone_idx[i] < 0 || p->generate_tone_idx[i] >= p->tonecount) return 0;
        memcpy(m->tone_idx, p->generate_tone_idx, p->generate_tones * sizeof m->tone_idx[0]);
        return 1;
    }
    case PULSE: { const pulse_profile *p = profile; return p->period > 0 && p->width > 0 && p->width <= p->period; }
    case RAMPSWEEP: { const rampsweep_profile *p = profile; return p->span > 0 && p->sweeptime > 0 && p->sweeptime <= p->period; }
    default: return 0;
    }
}

/* mod_config_X checks the profile, keeps it as the device's profile to generate and writes it
   back as accepted. */
static int configure(const char *call, void **device_handle, enum kind kind, const void *in, void *out, size_t size)
{
    mod_state *m = state_of(device_handle);
    int rc = !m ? H2_ERROR_MOD_DEVICE_VERIFY_FAILED : check(kind, in, m) ? H2_NOERROR : H2_ERROR_MOD_PARAMETER_INVALID;
    if (!rc)
    {
        memcpy(&m->p, in, size);
        m->kind = kind;
        if (kind == MULTITONE && !m->p.multitone.generate_tone_idx) m->p.multitone.generate_tones = m->p.multitone.tonecount;
        memcpy(out, &m->p, size);
    }
    report("%s(dev %ld) = %d", call, (long)(intptr_t)*device_handle, rc);
    return rc;
}

#define CONFIG(name, type, kind)                                                                  \
    int mod_config_##name(void **device_handle, const type *profile_in, type *profile_o)         \
    {                                                                                             \
        return configure("mod_config_" #name, device_handle, kind, profile_in, profile_o, sizeof(type)); \
    }
CONFIG(am, am_profile, AM)
CONFIG(fm, fm_profile, FM)
CONFIG(pm, pm_profile, PM)
CONFIG(digitalmod, digitalmod_profile, DIGITAL)
CONFIG(dsss, dsss_profile, DSSS)
CONFIG(ofdm, ofdm_profile, OFDM)
CONFIG(awgn, awgn_profile, AWGN)
CONFIG(multitone, multitone_profile, MULTITONE)
CONFIG(pulse, pulse_profile, PULSE)
CONFIG(rampsweep, rampsweep_profile, RAMPSWEEP)

/* A seeded generator (splitmix64) for symbols, chips, phases and noise. */
static uint64_t next_random(uint64_t *state)
{
    uint64_t z = (*state += 0x9E3779B97F4A7C15ull);
    z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9ull;
    z = (z ^ (z >> 27)) * 0x94D049BB133111EBull;
    return z ^ (z >> 31);
}

static double uniform(uint64_t *state)
{
    return (next_random(state) >> 11) * (1.0 / 9007199254740992.0);
}

static unsigned from_gray(unsigned g)
{
    for (unsigned shift = 1; shift < 32; shift <<= 1) g ^= g >> shift;
    return g;
}

/* The constellation point of a symbol value: the value is the position on the circle or on each
   QAM axis (natural mapping), or its binary reflected Gray code (gray). */
static double complex map_symbol(unsigned value, int bits, int qam, int gray)
{
    if (!qam)
    {
        unsigned m = 1u << bits;
        unsigned position = gray ? from_gray(value) : value;
        return cexp(I * (2 * M_PI * position / m + (m == 4 ? M_PI / 4 : 0)));
    }
    int half = bits / 2;
    unsigned side = 1u << half;
    unsigned i_bits = value >> half, q_bits = value & (side - 1);
    unsigned i_pos = gray ? from_gray(i_bits) : i_bits, q_pos = gray ? from_gray(q_bits) : q_bits;
    return (2.0 * i_pos - (side - 1)) + I * (2.0 * q_pos - (side - 1));
}

/* The root raised cosine pulse at t symbol periods from its centre. */
static double rrc(double t, double alpha)
{
    if (fabs(t) < 1e-9) return 1 - alpha + 4 * alpha / M_PI;
    if (fabs(fabs(t) - 1 / (4 * alpha)) < 1e-9)
        return alpha / sqrt(2) * ((1 + 2 / M_PI) * sin(M_PI / (4 * alpha)) + (1 - 2 / M_PI) * cos(M_PI / (4 * alpha)));
    return (sin(M_PI * t * (1 - alpha)) + 4 * alpha * t * cos(M_PI * t * (1 + alpha))) / (M_PI * t * (1 - 16 * alpha * alpha * t * t));
}

/* Shapes a looped sequence of n symbols into points samples: rectangular pulses, or root raised
   cosine pulses spanning filter_symbols symbols, taken around the loop so that it joins. */
static void shape(const double complex *symbol, int n, int points, int rectangular, int filter_symbols, double alpha, double complex *out)
{
    double per_sample = (double)n / points;
    for (int k = 0; k < points; k++)
    {
        double t = k * per_sample;
        long centre = (long)floor(t);
        if (rectangular)
        {
            out[k] = symbol[centre % n];
            continue;
        }
        double complex sum = 0;
        for (long j = centre - filter_symbols / 2; j <= centre + filter_symbols / 2 + 1; j++)
            if (fabs(t - j) <= filter_symbols / 2.0) sum += symbol[((j % n) + n) % n] * rrc(t - j, alpha);
        out[k] = sum;
    }
}

static double complex random_symbol(uint64_t *state, int bits, int qam, int gray)
{
    return map_symbol((unsigned)(next_random(state) >> (64 - bits)), bits, qam, gray);
}

/* Generates the profile's loop into out (allocated here) and gives its points and sample rate. */
static int generate(mod_state *m, int symbol_length, double complex **out, int *points, double *rate)
{
    double complex *x = 0;
    long n = 0;
    double fs = 0;
    int qam = 0, bits;
    uint64_t random;
    switch (m->kind)
    {
    case AM: case FM: case PM:
    {
        double f = m->kind == AM ? m->p.am.rate : m->kind == FM ? m->p.fm.rate : m->p.pm.rate;
        double bandwidth = m->kind == AM ? 2 * f : m->kind == FM ? 2 * (m->p.fm.deviation + f) : 2 * (fabs(m->p.pm.phase_deviation) + 1) * f;
        n = (long)fmax(64, ceil(4 * bandwidth / f));
        fs = n * f;
        if (n > MAX_POINTS || !(x = malloc(n * sizeof *x))) return H2_ERROR_MOD_PARAMETER_INVALID;
        for (long k = 0; k < n; k++)
        {
            double s = sin(2 * M_PI * k / n);
            if (m->kind == AM) x[k] = 1 + m->p.am.depth / 100 * s;
            else if (m->kind == FM) x[k] = cexp(-I * m->p.fm.deviation / f * cos(2 * M_PI * k / n));
            else x[k] = cexp(I * (m->p.pm.init_phase + m->p.pm.phase_deviation * s));
        }
        break;
    }
    case DIGITAL: case DSSS:
    {
        int dsss = m->kind == DSSS;
        int symbols = symbol_length > 0 ? symbol_length : DEFAULT_SYMBOLS;
        int chips = dsss ? m->p.dsss.code : 1;
        int sps = dsss ? m->p.dsss.sps : m->p.digital.sps;
        uint8_t filter = dsss ? m->p.dsss.filter_type : m->p.digital.filter_type;
        int span = dsss ? m->p.dsss.filter_symbols : m->p.digital.filter_symbols;
        double alpha = dsss ? m->p.dsss.alpha : m->p.digital.alpha;
        bits = bits_of(dsss ? m->p.dsss.digitalmod_type : m->p.digital.digitalmod_type, &qam);
        random = (uint64_t)(uint32_t)(dsss ? m->p.dsss.sequenceseed : m->p.digital.sequenceseed);
        n = (long)symbols * sps;
        fs = (dsss ? m->p.dsss.symbolrate : m->p.digital.symbolrate) * sps;
        if (n > MAX_POINTS || (long)symbols * chips > MAX_POINTS) return H2_ERROR_MOD_PARAMETER_INVALID;
        double complex *sequence = malloc((size_t)symbols * chips * sizeof *sequence);
        double complex *code = malloc(chips * sizeof *code);
        x = malloc(n * sizeof *x);
        if (!sequence || !code || !x)
        {
            free(sequence), free(code), free(x);
            return H2_ERROR_MOD_PARAMETER_INVALID;
        }
        /* The spreading code: chips of +1 or -1 from the seeded generator. */
        for (int c = 0; c < chips; c++) code[c] = dsss ? (next_random(&random) >> 63 ? 1 : -1) : 1;
        for (int s = 0; s < symbols; s++)
        {
            double complex symbol = random_symbol(&random, bits, qam, dsss || m->p.digital.pn != 0);
            for (int c = 0; c < chips; c++) sequence[(long)s * chips + c] = symbol * code[c];
        }
        /* Shaped per chip: a plain digital profile has one chip a symbol. */
        shape(sequence, symbols * chips, (int)n, filter == MOD_FILTER_RECTANGULAR, span, alpha, x);
        free(sequence), free(code);
        break;
    }
    case OFDM:
    {
        ofdm_profile *p = &m->p.ofdm;
        int size = p->fftsize, cp = p->guardinterval, w = p->windowed ? p->window_length : 0;
        long idle = lround(p->idleinterval * p->samplerate);
        bits = bits_of(p->digitalmod_type, &qam);
        n = (long)p->symbolcount * (size + cp) + idle;
        fs = p->samplerate;
        if (n > MAX_POINTS || !(x = calloc(n, sizeof *x))) return H2_ERROR_MOD_PARAMETER_INVALID;
        double complex *carrier = malloc(size * sizeof *carrier), *body = malloc(size * sizeof *body);
        random = 1;
        for (int s = 0; s < p->symbolcount && carrier && body; s++)
        {
            /* Carrier c sits at (c - size/2) x the carrier spacing; guards and DC stay empty. */
            for (int c = 0; c < size; c++)
            {
                int empty = c < p->guardbandcarriers_left || c >= size - p->guardbandcarriers_right || (p->nulldc && c == size / 2);
                carrier[c] = empty ? 0 : random_symbol(&random, bits, qam, 1);
            }
            /* The inverse transform of the symbol's carriers. */
            for (int k = 0; k < size; k++)
            {
                double complex sum = 0;
                for (int c = 0; c < size; c++)
                    if (carrier[c] != 0) sum += carrier[c] * cexp(2 * M_PI * I * (double)((long)(c - size / 2) * k % size) / size);
                body[k] = sum;
            }
            /* Cyclic prefix, body, and w samples more of the cycle; raised cosine edges of w
               samples overlap the neighbouring symbols. */
            for (int j = 0; j < cp + size + w; j++)
            {
                double gain = 1;
                if (j < w) gain = 0.5 - 0.5 * cos(M_PI * (j + 0.5) / w);
                else if (j >= cp + size) gain = 0.5 + 0.5 * cos(M_PI * (j - cp - size + 0.5) / w);
                x[((long)s * (size + cp) + j) % n] += gain * body[((j - cp) % size + size) % size];
            }
        }
        int ok = carrier && body;
        free(carrier), free(body);
        if (!ok) return free(x), H2_ERROR_MOD_PARAMETER_INVALID;
        break;
    }
    case AWGN:
        fs = m->p.awgn.bandwidth;
        n = lround(m->p.awgn.length * fs);
        if (n < 1 || n > MAX_POINTS || !(x = malloc(n * sizeof *x))) return H2_ERROR_MOD_PARAMETER_INVALID;
        random = 1;
        for (long k = 0; k < n; k++)
        {
            /* Box-Muller: a complex Gaussian sample; white at a rate equal to the bandwidth. */
            double radius = sqrt(-2 * log(1 - uniform(&random)));
            x[k] = radius * cexp(2 * M_PI * I * uniform(&random));
        }
        break;
    case MULTITONE:
    {
        multitone_profile *p = &m->p.multitone;
        int tones = p->tonecount;
        n = tones * 4 > 16 ? tones * 4 : 16;
        fs = n * p->freqspacing;
        if (!(x = calloc(n, sizeof *x))) return H2_ERROR_MOD_PARAMETER_INVALID;
        random = p->seed;
        int count = p->generate_tone_idx ? p->generate_tones : tones;
        for (int t = 0; t < count; t++)
        {
            int tone = p->generate_tone_idx ? m->tone_idx[t] : t;
            double phase = p->phase_mode == 1 ? M_PI * (2 * uniform(&random) - 1) : p->phase_mode == 2 ? M_PI * tone * tone / tones : 0;
            double cycles = tone - (tones - 1) / 2.0;
            for (long k = 0; k < n; k++) x[k] += cexp(I * (2 * M_PI * cycles * k / n + phase));
        }
        break;
    }
    case PULSE:
    {
        n = 1000;
        fs = n / m->p.pulse.period;
        long on = lround(m->p.pulse.width / m->p.pulse.period * n);
        if (!(x = malloc(n * sizeof *x))) return H2_ERROR_MOD_PARAMETER_INVALID;
        for (long k = 0; k < n; k++) x[k] = k < on ? 1 : 0;
        break;
    }
    case RAMPSWEEP:
    {
        rampsweep_profile *p = &m->p.rampsweep;
        n = (long)ceil(2.5 * p->span * p->period);
        fs = n / p->period;
        if (n > MAX_POINTS || !(x = malloc(n * sizeof *x))) return H2_ERROR_MOD_PARAMETER_INVALID;
        double phase = 0;
        for (long k = 0; k < n; k++)
        {
            double t = k / fs;
            x[k] = cexp(I * phase);
            /* The frequency ramps from 0 to span during the sweep time, then stays unmodulated. */
            phase = fmod(phase + 2 * M_PI * (t < p->sweeptime ? p->span * t / p->sweeptime : 0) / fs, 2 * M_PI);
        }
        break;
    }
    default:
        return H2_ERROR_MOD_TYPE_INVALID;
    }
    *out = x;
    *points = (int)n;
    *rate = fs;
    return H2_NOERROR;
}

int mod_generate_stream(void **device_handle, int symbol_length, int16_t **iq_o, int32_t *length_o, double *sample_rate_o)
{
    mod_state *m = state_of(device_handle);
    double complex *x = 0;
    int points = 0;
    double rate = 0;
    int rc = !m ? H2_ERROR_MOD_DEVICE_VERIFY_FAILED : generate(m, symbol_length, &x, &points, &rate);
    int16_t *iq = rc ? 0 : malloc((size_t)points * 2 * sizeof *iq);
    if (!rc && !iq) rc = H2_ERROR_MOD_PARAMETER_INVALID;
    if (!rc)
    {
        /* The largest component goes to 90 % of full scale. */
        double peak = 0;
        for (int k = 0; k < points; k++) peak = fmax(peak, fmax(fabs(creal(x[k])), fabs(cimag(x[k]))));
        double scale = peak > 0 ? 0.9 * 32767 / peak : 0;
        for (int k = 0; k < points; k++)
        {
            iq[2 * k] = (int16_t)lround(creal(x[k]) * scale);
            iq[2 * k + 1] = (int16_t)lround(cimag(x[k]) * scale);
        }
        free(m->iq);
        m->iq = iq;
        *iq_o = iq;
        *length_o = points;
        *sample_rate_o = rate;
    }
    free(x);
    report("mod_generate_stream(dev %ld, %s, %d symbols) = %d, %d points at %.0f SPS", (long)(intptr_t)*device_handle,
           kind_name[m ? m->kind : NONE], symbol_length, rc, rc ? 0 : points, rc ? 0.0 : rate);
    return rc;
}
