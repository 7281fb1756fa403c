/*
 * Binds the native h2_api library into C# so devices can be found, opened and driven through plain
 * C entry points. The constants are the integer status codes and the byte or int option values
 * that go into call arguments and struct fields, and the structs copy the native structs field for
 * field. The usual path is to list or open a device, which fills an IntPtr handle and an array of
 * channel structs. Handle-level calls take that handle by ref, and the channel_, rx_ and tx_ calls
 * take one channel struct by ref. Every extern except device_epoch_to_utc returns an int that is
 * checked against the status constants.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

public static class h2_api
{
    /// <summary>
    /// Every DllImport below names this constant, so changing it moves all bindings at once. The
    /// runtime resolves it through its native library search on the first call, not at load time.
    /// </summary>
    const string DLL = "h2_api.dll";
    /* error number */
    public const int H2_NOERROR                     = 0;
    /// <summary>
    /// Errors are negative, warnings are positive and zero is success, so a caller can test ret
    /// &lt; 0 for failure and ret &gt; 0 for a result that carries a warning.
    /// </summary>
    public const int H2_ERROR_BUS_OPEN_FAILED       = -1;
    public const int H2_ERROR_BUS_DISCONNECT        = -8;
    /// <summary>
    /// -29 pairs with warning 42 and -43 (next line) pairs with warning 44. Each error has a
    /// warning counterpart that names the same TXRFCAL or TXBBCAL file.
    /// </summary>
    public const int H2_ERROR_FILE_MISSING_TXRFCAL  = -29;
    public const int H2_ERROR_FILE_MISSING_TXBBCAL  = -43;
    public const int H2_ERROR_OPTION_UNAVAILABLE    = -47;

    public const int H2_WARNING_BUS_TIMEOUT         = 10;
    public const int H2_WARNING_FILE_DEFAULT_TXRFCAL    = 42;
    public const int H2_WARNING_FILE_DEFAULT_TXBBCAL    = 44;
    public const int H2_WARNING_PARAMOUTRANGE       = 98;
    public const int H2_WARNING_UNLEVEL             = 99;
    /// <summary>
    /// The five unlocked warnings take values 15 to 19, between the bus timeout (10) and the file
    /// warnings (42, 44), so a range test on warning codes must allow for them.
    /// </summary>
    public const int H2_WARNING_SYSCLK_UNLOCKED     = 15;
    public const int H2_WARNING_ADDACLK_UNLOCKED    = 16;
    public const int H2_WARNING_DLREF_UNLOCKED    = 17;
    public const int H2_WARNING_RFLO_UNLOCKED    = 18;
    public const int H2_WARNING_IFLO_UNLOCKED    = 19;

    /* status number */
    public const int STATUS_NOERROR                     = 0;
    /// <summary>
    /// Each STATUS_ value repeats an H2_ value (-1, -8, -29, -43, 10, 42, 44, 98, 99), so either
    /// name matches the same return. H2_ERROR_OPTION_UNAVAILABLE and the five unlocked warnings
    /// have no STATUS_ twin.
    /// </summary>
    public const int STATUS_ERROR_BUSOPENFAILED         = -1;
    public const int STATUS_ERROR_DISCONNECT            = -8;
    public const int STATUS_ERROR_TXLEVEL_FILEMISSING   = -29;
    public const int STATUS_ERROR_IQCAL_FILEMISSING     = -43;
    public const int STATUS_WARNING_BUSTIMEOUT          = 10;
    public const int STATUS_WARNING_TXLEVEL_FILEDEFAULT = 42;
    public const int STATUS_WARNING_IQCAL_FILEDEFAULT   = 44;
    public const int STATUS_WARNING_PARAMOUTRANGE       = 98;
    public const int STATUS_WARNING_TXLEVEL_UNLEVEL     = 99;

    /// <summary>
    /// AUTO is an int -1, while OFF and ON are bytes. The constant -1 still converts implicitly to
    /// sbyte, so it fits sbyte parameters such as the state of device_config_func, but it cannot go
    /// into a byte field.
    /// </summary>
    public const int AUTO  = -1;
    public const byte OFF  = 0;
    public const byte ON   = 1;

    /* stream setting */
    /* stream state, stream state output, fmt state, player state, multi_cast_output */
    public const byte STATE_OFF  = 0;
    /// <summary>
    /// These are the byte values for the many state and state_output fields in the structs below,
    /// for example stream.state or processer_fft.state_output_bitmap.
    /// </summary>
    public const byte STATE_ON   = 1;
    /********************************************************************/

    /* reference */
    public const byte REF_INT               = 0;
    /// <summary>
    /// REF_INT and REF_EXT match the state_ext_ref argument of device_config_clock. REF_OUT_OFF and
    /// REF_OUT_ON match its state_ref_out argument, and device_query_clock returns the same pair.
    /// </summary>
    public const byte REF_EXT               = 1;
    public const byte REF_OUT_OFF           = 0;
    public const byte REF_OUT_ON            = 1;

    /********************************************************************/

    /* gnss setting */
    public const byte CONSTELLATION_GPS     = 0x01;
    /// <summary>
    /// Each constellation is a single bit, so they combine with OR. For example, GPS | BEIDOU =
    /// 0x01 | 0x04 = 0x05, and all four give 0x0F, which still fits the sbyte
    /// gnss_setting.constellations field.
    /// </summary>
    public const byte CONSTELLATION_GLONASS = 0x02;
    public const byte CONSTELLATION_BEIDOU  = 0x04;
    public const byte CONSTELLATION_GALILEO = 0x08;
    /********************************************************************/

    /* interface */
    public const byte INTERFACE_USB         = 0x00;
    /// <summary>
    /// The interface codes run from 0x00 to 0x05 without gaps and are byte-sized.
    /// </summary>
    public const byte INTERFACE_ETH_1000M   = 0x01;
    public const byte INTERFACE_ETH_10G     = 0x02;
    public const byte INTERFACE_ETH_25G     = 0x03;
    public const byte INTERFACE_ETH_40G     = 0x04;
    public const byte INTERFACE_ETH_100G    = 0x05;
    /********************************************************************/

    /* Channel num*/
    public const int ALLCHANNEL            = -1;
    public const int MAXCHANNELS            = 8;
    /********************************************************************/

    /* channel type*/
    public const byte CHANNELTYPE_RX 			= 0;
    /// <summary>
    /// RX/TX and CHANNEL0/CHANNEL1 share the numbers 0 and 1, so a bare value does not tell which
    /// set it came from. The type values are sized for channel.type.
    /// </summary>
    public const byte CHANNELTYPE_TX			= 1;
    public const byte CHANNEL0				    = 0;
    public const byte CHANNEL1				    = 1;
    /********************************************************************/

    /* channel lo_type */
    public const byte LOMODE_AUTO               = 0x00;
    /// <summary>
    /// Used as the mode argument of channel_config_lo_mode, and returned by channel_query_lo_mode.
    /// </summary>
    public const byte LOMODE_HIGHSPEED          = 0x01;
    public const byte LOMODE_LOWSPUR            = 0x02;
    public const byte LOMODE_LOWPHASENOISE      = 0x03;
    /********************************************************************/

    /* channel power selection */
    public const byte USB_RAIL   = 0;
    /// <summary>
    /// Selects the rail argument of device_query_power_supply, which returns that rail's voltage
    /// and current through its ref floats.
    /// </summary>
    public const byte RF_RAIL    = 1;
    /********************************************************************/
    /* device power state */
    public const byte POWER_STATE   = 1;
    /// <summary>
    /// POWER_STATE has the same value, 1, as POWER_OFF. The three states 0 to 2 are the byte values
    /// for device_config_power_state and device_query_power_state.
    /// </summary>
    public const byte POWER_ON      = 0;
    public const byte POWER_OFF     = 1;
    public const byte POWER_SAVING  = 2;
    /********************************************************************/

    /* tx channel output mode */
    public const byte TX_CW             = 0;
    /// <summary>
    /// Three byte-sized output modes numbered 0 to 2.
    /// </summary>
    public const byte TX_REALTIME       = 1;
    public const byte TX_PLAYBACK       = 2;
    /********************************************************************/

    /* trigger source */
    public const byte TRIGGER_SOURCE_BUS            = 0;
    /// <summary>
    /// Codes 0 to 6 fit the byte source fields of stream_trigger and device_trigger_out.
    /// </summary>
    public const byte TRIGGER_SOURCE_EXTERNAL_RISING_EDGE = 1;
    public const byte TRIGGER_SOURCE_EXTERNAL_FALLING_EDGE = 2;
    public const byte TRIGGER_SOURCE_XPPS           = 3;
    public const byte TRIGGER_SOURCE_LEVEL          = 4;
    public const byte TRIGGER_SOURCE_FMT            = 5; 
    public const byte TRIGGER_SOURCE_TIMEDOMAIN_GATE = 6;

    /* trigger in */
    public const byte TRIGGER_IN_ROUTE                 = 2;

    /* trigger out */
    public const byte TRIGGER_PULSE_POSITIVE         = 0;
    /// <summary>
    /// The pulse constants fit device_trigger_out.negative_pulse. HOP and SWEEP fit the byte
    /// ch_action argument of channel_config_trigger.
    /// </summary>
    public const byte TRIGGER_PULSE_NEGATIVE         = 1;
    public const byte TRIGGER_ACTION_HOP        = 0;
    public const byte TRIGGER_ACTION_SWEEP      = 1;
    /********************************************************************/

    /* rx rf gain control */
    public const byte AMPLIFERS_AUTO            = 0;
    /// <summary>
    /// Values 0 to 4 go into gain_setting.amplifers. The spelling of the field and of these
    /// constants must be kept as is.
    /// </summary>
    public const byte AMPLIFERS_PREAMP_ON_PATHGAIN_HIGH = 1;
    public const byte AMPLIFERS_PREAMP_OFF_PATHGAIN_HIGH  = 2;
    public const byte AMPLIFERS_PREAMP_OFF_PATHGAIN_MEDIUM = 3;
    public const byte AMPLIFERS_PREAMP_OFF_PATHGAIN_LOW = 4;
    /* agc mode */
    public const byte AGC_MODE_AUTO             = 0;
    /********************************************************************/

    /* rx trace detector select */
    public const byte DETECTOR_MAX              = 0;
    /// <summary>
    /// Codes 0 to 8 fit the byte trace_detector and frame_detector fields of processer_det and
    /// processer_fft.
    /// </summary>
    public const byte DETECTOR_MIN              = 1;
    public const byte DETECTOR_AVG              = 2;
    public const byte DETECTOR_RMS              = 3;
    public const byte DETECTOR_SAMPLE           = 4;
    public const byte DETECTOR_QP               = 5;
    public const byte DETECTOR_MAXPOWER         = 6;
    public const byte DETECTOR_AUTOPEAK         = 7;
    public const byte DETECTOR_BYPASS           = 8;
    /* fft window */
    public const byte FFTWINDOW_NUTTALL         = 0;
    /// <summary>
    /// Goes into processer_fft.window.
    /// </summary>
    public const byte FFTWINDOW_FLATTOP         = 1;
    public const byte FFTWINDOW_LOWSIDELOBE     = 2;
    public const byte FFTWINDOW_GUASSIAN        = 3;
    /********************************************************************/

    public unsafe struct device_info
    {
        /// <summary>
        /// A C# struct without a StructLayout attribute is laid out sequentially with default
        /// packing, so the field order here must match the native struct exactly. Reordering,
        /// adding or retyping a field shifts every later offset the library writes. The fixed byte
        /// arrays are stored inline, so reading model_name, version_name or interface_name needs
        /// unsafe code or a fixed statement.
        /// </summary>
        public UInt16 model;
        public fixed byte model_name[16];
        public byte chn;
        public UInt64 uid_l64;
        public UInt32 uid_h32;
        public byte versions;
        public fixed byte version_name[256];
        public byte interfaces;
        public fixed byte interface_name[128];
        /// <summary>
        /// The two trailing IntPtr fields, found in every struct here, are pointer-sized. The
        /// managed struct is therefore larger in a 64-bit process than in a 32-bit one, and the
        /// process bitness must match the native library build.
        /// </summary>
        public IntPtr extension1;
        public IntPtr extension2;
    };

    public struct channel
    {
        /// <summary>
        /// The device field carries the native device handle, so a channel struct filled by an open
        /// call can be handed by ref to the channel, rx and tx calls. Copying the struct copies the
        /// handle value only.
        /// </summary>
        public IntPtr device;
        public ushort num;
        public byte type;
        public ushort max_streams;
        public IntPtr extension1;
        public IntPtr extension2;
    }

    public unsafe struct option
    {
        /// <summary>
        /// The option array passed to device_query_options is filled in place. Each element holds a
        /// 64-byte inline description and 16 inline UInt32 data words.
        /// </summary>
        public UInt16 code;
        /* description */
        public fixed byte description[64];
        /* permission */
        public byte state;
        /* data */
        public fixed UInt32 data[16];
        public IntPtr extension1;
        public IntPtr extension2;
    }

    public unsafe struct eth_setting
    {
        public byte is_ipv6;
        /// <summary>
        /// Sixteen bytes hold a full IPv6 address. An IPv4 address uses only the first four bytes,
        /// as CreateEthSetting does.
        /// </summary>
        public fixed byte ip_address[16];
        public ushort remote_port;
        public int read_timeout;
        public IntPtr extension1;
        public IntPtr extension2;
    }

    /// <summary>
    /// An IPv4 setting: the four octets at the start of ip_address.
    /// </summary>
    public static unsafe eth_setting CreateEthSetting(byte a, byte b, byte c, byte d, ushort port, int timeout)
    {
        // new eth_setting() zeroes every field, so ip_address[4..15] and both extension pointers
        // stay zero. Only the fields set below carry values.
        eth_setting setting = new eth_setting();
        setting.is_ipv6 = 0;
        // Writing a fixed buffer element of a local struct needs no fixed statement, because the
        // local does not move while the method runs. For example, 192, 168, 1, 10 lands in
        // ip_address[0..3] in that order.
        setting.ip_address[0] = a;
        setting.ip_address[1] = b;
        setting.ip_address[2] = c;
        setting.ip_address[3] = d;
        setting.remote_port = port;
        setting.read_timeout = timeout;
        // The struct is returned by value. It is passed by ref to device_open_eth, which reads it
        // from the caller's copy.
        return setting;
    }

    /// <summary>
    /// Configured through device_config_trigger_out. source takes a TRIGGER_SOURCE_ code and
    /// negative_pulse takes a TRIGGER_PULSE_ code.
    /// </summary>
    public struct device_trigger_out
    {
        public byte state;
        public byte source;
        public byte negative_pulse;
        public UInt32 recounter;
        public IntPtr extension1;
        public IntPtr extension2;
    }

    public struct gnss_setting
    {
        public byte antenna;
        /// <summary>
        /// This field is sbyte while the CONSTELLATION_ constants are bytes. A constant OR converts
        /// implicitly, but a combination built from variables is an int and needs an explicit
        /// (sbyte) cast.
        /// </summary>
        public sbyte constellations;
        public byte state_pps_out;
        public float pps_x;
        public float pps_delay;
        public IntPtr extension1;
        public IntPtr extension2;
    }

    public struct gnss_data
    {
        /// <summary>
        /// Filled by device_query_gnss_data, and also embedded inline in aux_data, so its layout
        /// affects the offsets of the fields that follow it there.
        /// </summary>
        public byte is_locked;
        public byte sat_nums;
        public byte snr_max;
        public byte snr_avg;
        public byte snr_min;
        public float latitude;
        public float longitude;
        public float altitude;
        /// <summary>
        /// This nanosecond count is the input that device_epoch_to_utc splits into calendar and
        /// clock fields.
        /// </summary>
        public UInt64 ns_sinceepoch;
        public IntPtr extension1;
        public IntPtr extension2;
    }

    /********************************************************************/

    public struct tx_channel_capabilities
    {
        /// <summary>
        /// Filled by channel_tx_query_capabilities. The min/max pairs give the ranges a tx config
        /// call can be checked against before it is sent.
        /// </summary>
        public double freq_min;
        public double freq_max;
        public double freq_step_min;
        public double freq_step_max;
        public double bandwidth_min;
        public double bandwidth_max;
        public double level_min;
        public double level_max;
        public double level_step_min;
        public double level_step_max;
        public double dwelltime_min;
        public double dwelltime_max;
        public double realtime_srate_min;
        public double realtime_srate_max;
        public double playback_srate_min;
        public double playback_srate_max;
        public UInt64 memory_size;
        public IntPtr extension1;
        public IntPtr extension2;
    }

    public struct tx_stream
    {
        public byte state;
        public byte mode;
        /// <summary>
        /// The fields before waveform are plain values. waveform, repeat and playback_srate are
        /// bare pointers, not marshaled arrays.
        /// </summary>
        public double fc_offset;
        public float phase_offset;
        public double realtime_srate;
        public short waveforms;
        /// <summary>
        /// The caller must point these IntPtr fields at unmanaged or pinned memory (for example,
        /// Marshal.AllocHGlobal or a pinned GCHandle) and keep it valid for the duration of
        /// tx_config_stream. The GC can move an unpinned managed array.
        /// </summary>
        public IntPtr waveform;
        public IntPtr repeat;
        public IntPtr playback_srate;
        public IntPtr extension1;
        public IntPtr extension2;
    }

    public struct stream_trigger
    {
        public byte source;
        /// <summary>
        /// response_count is signed while the delay and count fields below are unsigned 64-bit
        /// values.
        /// </summary>
        public Int64 response_count;
        public UInt64 triggerdelay;
        public UInt64 pretrigger;
        public UInt64 retrigger_interval;
        public UInt64 retrigger_count;
        public float trigger_level;
        public UInt64 safetime;
        /// <summary>
        /// fmt is a raw pointer whose length travels separately in fmt_points. Its memory follows
        /// the same pinning rule as the pointers in tx_stream.
        /// </summary>
        public IntPtr fmt;
        public UInt64 fmt_points;
        public IntPtr extension1;
        public IntPtr extension2;
    }

    /********************************************************************/
    public struct gain_setting
    {
        /// <summary>
        /// Passed by ref for the single-point ffm, pscan and fscan calls, and as an array with one
        /// element per frequency for mscan.
        /// </summary>
        public float ref_level;
        public byte state_manual_atten;
        public byte atten;
        public byte amplifers;
        public IntPtr extension1;
        public IntPtr extension2;
    }

    public struct agc_setting
    {
        /// <summary>
        /// Sent by ref to rx_config_agc. mode takes an AGC_MODE_ code and state takes ON or OFF.
        /// </summary>
        public byte state;

        public byte mode;
        public float target_level;
        public IntPtr extension1;
        public IntPtr extension2;
    }

    /// <summary>
    /// Sent with a stream index to rx_config_processer_det, which also fills a data_organization
    /// describing the output that this setting produces.
    /// </summary>
    public struct processer_det {
        /* state */
        public byte   state;
        /* stream state output*/
        public byte   state_output;
        /* RBW setting(Hz) */
        public double rbw;
        /* use RBW value with 6db bandwidth(on/off) */
        public byte   state_6db_rbw;
        /* trace detector select */ 
        public byte   trace_detector;
        /* trace detector ratio(%) */
        public float trace_detector_ratio;
        /// <summary>
        /// The trace fields take DETECTOR_ codes, and the ratio is documented as a percentage.
        /// </summary>
        public IntPtr extension1;
        public IntPtr extension2;
    };
    /// <summary>
    /// The FFT counterpart of processer_det. It has separate output switches for frame, psacn and
    /// bitmap data, and its config call likewise returns a data_organization.
    /// </summary>
    public struct processer_fft {
        /* state */
        public byte   state;
        /* stream state output*/
        public byte   state_output_frame;
        public byte   state_output_psacn;
        public byte   state_output_bitmap;
        /* RBW setting(Hz) */
        public double rbw;
        /* VBW setting(Hz) */
        public double vbw;
        /* fft window */
        public byte window;
        /* overlap */
        public float overlap;
        /* frame detector select */
        public byte frame_detector;
        /* frame detector ratio */
        public float frame_detector_ratio;
        /* trace detector select */ 
        public byte trace_detector;
        /* trace detector ratio(%) */
        public float trace_detector_ratio;
        /* 8bit amplitude output state */
        public byte state_8bit_amplitude;
        public IntPtr extension1;
        public IntPtr extension2;
    };

    /// <summary>
    /// All fields are outputs of the processer config calls. The counts nest, so points per sweep =
    /// hops_in_sweep * packets_in_hop * frames_in_packet * points_in_frame. For example, 1 * 2 * 4
    /// * 1024 = 8192 points.
    /// </summary>
    public struct data_organization {
        /* point size(byte), real = 1, IQ = 2 - Out */
        public byte point_size;
        /* hops in sweep - Out */
        public UInt32 hops_in_sweep;
        /* packets in hop(>=1) - Out */
        public UInt32 packets_in_hop;
        /* frames in packet(>=1) - Out */
        public UInt32 frames_in_packet;
        /* points in frame - Out */
        public UInt32 points_in_frame;
        public IntPtr extension1;
        public IntPtr extension2;
    };
    /// <summary>
    /// Per-packet metadata. sweepi, hopi and packeti place a packet in the same sweep/hop/packet
    /// nesting that data_organization counts.
    /// </summary>
    public struct aux_data {
        /* fc(Hz) - Out */
        public double fc;
        /* bin(Hz) */
        public double bin;
        /* scale - Out */
        public float scale;
        /* offset(db) - Out */
        public float offset;
        /* hops in sweep - Out */
        public UInt32 hops_in_sweep;
        /* packets in hop - Out */
        public UInt32 packets_in_hop;
        /* frames in packet - Out */
        public UInt32 frames_in_packet;
        /* points in frame - Out */
        public UInt32 points_in_frame;
        /* sweep index  */
        public UInt32 sweepi;
        /* hop index */
        public UInt32 hopi;
        /* packet index */
        public UInt32 packeti;
        /* under run */
        public Int32 underrun;
        /* max power */
        public float max_power;
        /* max power code */
        public UInt32 max_power_index;

        /* temperature(°C) */
        public float temperature;

        /* health */
        public Int32 health;

        /* aux data */
        /* gnss data */
        public gnss_data gnss_data;

        /* extension */
        public IntPtr extension1;
        /// <summary>
        /// Because gnss_data is embedded by value above, this struct holds four IntPtr fields in
        /// total, and its size depends on pointer width twice over.
        /// </summary>
        public IntPtr extension2;
    };
    /// <summary>
    /// Per-stream sample settings. The scale field applies only to 8-bit samples, as its comment
    /// states, while state_32bit_iq switches the sample width.
    /// </summary>
    public struct stream{
        /* state */
        public byte   state;
        /* stream state output */
        public byte   state_output;
        /* samplerate(Hz) */
        public double samplerate;
        /* fc offset */
        public double fc_offset;
        /* phase offset */
        public float phase_offset;
        /* scale(valid only for 8bit sample) */
        public float scale;
        /* 32bit sample enable */
        public byte state_32bit_iq;
        /* extension */
        public IntPtr extension1;
        public IntPtr extension2;
    };

    /// <summary>
    /// [Out] makes the marshaler copy what the library writes back into the caller's device_info
    /// array. count is passed by ref so the library can both read and change it.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int device_list_usb([Out] device_info[] device_info_o, ref UInt32 count);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int device_ignore_pd(byte dnum);

    /// <summary>
    /// A StringBuilder argument is marshaled as an ANSI buffer sized by its Capacity. The caller
    /// must create it with enough capacity for the returned text.
    /// </summary>
    [DllImport(DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int device_query_apiversion(System.Text.StringBuilder version_name_o);

    /// <summary>
    /// device_open_usb takes device_o and dinfo_o as ref, so they must be initialized before the
    /// call. device_open_eth in the next declaration uses out for the same values.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int device_open_usb(byte dnum, UInt16 chs, ref IntPtr device_o, [Out] channel[] ch_o, ref device_info dinfo_o);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int device_open_eth(ref eth_setting settings, UInt16 chs, out IntPtr device_o, [Out] channel[] ch_o, out device_info dinfo_o);

    /// <summary>
    /// The handle is passed by ref here and in every later device call, so the library receives the
    /// address of the caller's IntPtr and can update it in place.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int device_close(ref IntPtr device);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int device_preset(ref IntPtr device);

    /// <summary>
    /// options_o is passed by ref, so the library can report back through it alongside the [Out]
    /// option array.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int device_query_options(ref IntPtr device, [Out] option[] option_o, ref UInt16 options_o);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int device_config_clock(ref IntPtr device, byte state_ext_ref, double fref, byte state_ref_out);

    /// <summary>
    /// is_locked_o reports lock state alongside the reference settings that device_config_clock
    /// sets.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int device_query_clock(ref IntPtr device, ref byte state_ext_ref_o, ref double fref_o, ref byte state_ref_out_o, ref byte is_locked_o);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int device_query_power_supply(ref IntPtr device, byte rail, ref float voltage_o, ref float current_o);

    /// <summary>
    /// state is sbyte rather than byte, so it can carry AUTO (-1) as well as OFF and ON.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int device_config_func(ref IntPtr device, byte func, sbyte state);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int device_config_fan(ref IntPtr device, float threshold);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int device_config_power_state(ref IntPtr device, byte state);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int device_query_power_state(ref IntPtr device, ref byte state_o);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int device_query_temperature(ref IntPtr device, byte domain, ref float temperature_o);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int device_config_gnss(ref IntPtr device, ref gnss_setting gnss);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int device_query_gnss(ref IntPtr device, ref gnss_setting gnss_o);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int device_query_gnss_data(ref IntPtr device, ref gnss_data data_o);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int device_config_trigger_out(ref IntPtr device, ref device_trigger_out trg);

    /// <summary>
    /// Turns a return code into text. Both StringBuilders need enough capacity before the call, as
    /// with device_query_apiversion.
    /// </summary>
    [DllImport(DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int device_query_discription_retval(int retval, sbyte language, System.Text.StringBuilder discription, System.Text.StringBuilder suggestion);

    /// <summary>
    /// From here on, each channel call takes ref channel, so it reads the struct, including its
    /// device handle, from the caller's variable.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int channel_preset(ref channel ch);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int channel_start(ref channel ch);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int channel_power_state(ref channel ch, byte state);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int channel_config_lo_mode(ref channel ch, byte mode);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int channel_query_lo_mode(ref channel ch, ref byte mode_o);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int channel_config_trigger(ref channel ch, short strm, byte ch_action);

    /// <summary>
    /// strm_o and ch_action_o return what channel_config_trigger set: a stream index and a
    /// TRIGGER_ACTION_ code.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int channel_query_trigger(ref channel ch, ref short strm_o, ref byte ch_action_o);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int channel_bus_trigger(ref channel ch, UInt32 stream_mask);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int channel_config_port(ref channel ch, UInt16 port);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int channel_query_port(ref channel ch, ref UInt16 port_o);


    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int channel_tx_query_capabilities(ref channel ch, ref tx_channel_capabilities capabilities);


    /// <summary>
    /// freq and amplitude are parallel arrays of length points. Only the array pointers reach the
    /// library, so points must not exceed either array's length.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int channel_config_amplitude_compensation(ref channel ch, byte enable, double[] freq, float[] amplitude, UInt32 points);

    /// <summary>
    /// The rx scan configurations come as config/query pairs: ffm takes a single fc, pscan a
    /// start/stop range, fscan adds a step and dwell, and mscan takes arrays.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int rx_config_ffm(ref channel ch, double fc, ref gain_setting gain);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int rx_query_ffm(ref channel ch, ref double fc_o, ref gain_setting gain_o);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int rx_config_pscan(ref channel ch, double start, double stop, ref gain_setting gain);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int rx_query_pscan(ref channel ch, ref double start_o, ref double stop_o, ref gain_setting gain_o);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int rx_config_fscan(ref channel ch, double start, double stop, double step, ref gain_setting gain, float dwell);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int rx_query_fscan(ref channel ch, ref double start_o, ref double stop_o, ref double step_o, ref gain_setting gain_o, ref float dwell_o);

    /// <summary>
    /// fc, gain and dwell are parallel arrays with n entries each. n is a short, which limits a
    /// list to 32767 points.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int rx_config_mscan(ref channel ch, double[] fc, gain_setting[] gain, float[] dwell, short n);

    /// <summary>
    /// n is passed by value here, while tx_query_mscan takes it by ref, so only the tx query can
    /// report a count back.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int rx_query_mscan(ref channel ch, [Out]double[] fc_o, [Out]gain_setting[] gain_o, [Out]float[] dwell_o, short n);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int rx_config_agc(ref channel ch, ref agc_setting agc);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int rx_config_mixing_level(ref channel ch, float offset);

    /// <summary>
    /// dorg_o is written by the library and tells the caller how the output of stream strm is
    /// sized.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int rx_config_processer_det(ref channel ch, short strm, ref processer_det setting, ref data_organization dorg_o);
    
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int rx_query_processer_det(ref channel ch, short strm, ref processer_det setting_o);
    
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int rx_config_processer_fft(ref channel ch, short strm, ref processer_fft setting, ref data_organization dorg_o);

    /// <summary>
    /// info_o is an untyped pointer, so any memory behind it is allocated and interpreted by the
    /// caller.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int rx_query_processer_fft(ref channel ch, short strm, ref processer_fft setting_o, IntPtr info_o);

    /// <summary>
    /// Both switches are bytes that take OFF or ON.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int tx_config_output(ref channel ch, byte state_rfout, byte state_mod);
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int tx_query_output(ref channel ch, ref byte rfout_o, ref byte mod_o);


    /// <summary>
    /// The tx scan configurations mirror the rx ones, with a float level in place of gain_setting.
    /// lscan steps the level at a fixed fc.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int tx_config_ffm(ref channel ch, double fc, float level);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int tx_query_ffm(ref channel ch, ref double fc_o, ref float level_o);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int tx_config_fscan(ref channel ch, double start, double stop, double step, float level, float dwell);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int tx_query_fscan(ref channel ch, ref double start_o, ref double stop_o, ref double step_o, ref float level_o, ref float dwell_o);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int tx_config_lscan(ref channel ch, double fc, float level_start, float level_stop, float level_step, float dwell);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int tx_query_lscan(ref channel ch, ref double fc_o, ref float level_start_o, ref float level_stop_o, ref float level_step_o, ref float dwell_o);

    /// <summary>
    /// fc, level and dwell are parallel arrays of n entries, as in rx_config_mscan.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int tx_config_mscan(ref channel ch, double[] fc, float[] level, float[] dwell, short n);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int tx_query_mscan(ref channel ch, [Out]double[] fc_o, [Out]float[] level_o, [Out]float[] dwell_o, ref short n);

    /// <summary>
    /// The waveform calls take the device handle rather than a channel, so clearing and downloading
    /// act on the device as a whole.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int tx_clear_waveform(ref IntPtr device);

    /// <summary>
    /// points gives the number of Int16 values to read from iq, and waveform_o returns a 16-bit
    /// number for the downloaded waveform.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int tx_download_waveform(ref IntPtr device, Int16[] iq, UInt32 points, ref UInt16 waveform_o);

    /// <summary>
    /// Sends samples to stream strm of one channel, unlike tx_download_waveform, which works per
    /// device.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int tx_send_stream(ref channel ch, short strm, Int16[] iq, UInt32 points);

    /// <summary>
    /// Both structs go in by ref together. Any pointers inside them, such as waveform or fmt, must
    /// still be valid when the call runs.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int tx_config_stream(ref channel ch, short strm, ref tx_stream setting, ref stream_trigger trg);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int tx_query_stream(ref channel ch, short strm, ref tx_stream setting_o, ref stream_trigger trg_o);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int h2_drone_config_rid(ref IntPtr device, double fc, double ref_level, ref double sample_rate_o, ref int samples_o);

    /// <summary>
    /// This call differs from h2_drone_config_rid only by the extra analysis_code. Both return a
    /// sample rate and a sample count through their ref arguments.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int h2_drone_config(ref IntPtr device, double fc, double ref_level, ref double sample_rate_o, ref int samples_o, uint analysis_code);

    /// <summary>
    /// This is the only binding that returns void, so it has no status to check. It splits one
    /// nanosecond count, for example gnss_data.ns_sinceepoch, into nine Int16 fields from year down
    /// to ns.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void device_epoch_to_utc(UInt64 ns_sinceepoch, ref Int16 year, ref Int16 mon, ref Int16 day, ref Int16 hour, ref Int16 min, ref Int16 sec, ref Int16 ms, ref Int16 us, ref Int16 ns);
}
