using System;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Every entry point binds to h2_api.dll with Cdecl. The DLL must be on the load path and built for
/// the same bitness as the process, because IntPtr fields and the device handle change size with
/// it.
/// </summary>
public class h2_mod
{
  /// Helper constants for returns from functions marked with error checking
  public const int H2_ERROR_MOD_LICENSE_FILE_MISSING = (-601);		/* h2 mod license file missing */
  /// <summary>
  /// All codes are negative and run from -601 to -609. Compare the int results of the calls below
  /// against them.
  /// </summary>
  public const int H2_ERROR_MOD_LICENSE_VERIFY_FAILED = (-602);		/* h2 mod license validation failed */
  public const int H2_ERROR_MOD_DEVICE_VERIFY_FAILED = (-603);		/* h2 mod device type is not a supported type */
  public const int H2_ERROR_MOD_OBJECT_CREATE_FAILED = (-604);		/* h2 mod object create failed */
  public const int H2_ERROR_MOD_OBJECT_RELEASE_FAILED = (-605);		/* h2 mod object release failed */
  public const int H2_ERROR_MOD_TYPE_INVALID = (-606);		/* h2 mod profile type is not valid for the function */
  public const int H2_ERROR_MOD_PARAMETER_INVALID = (-607);		/* h2 mod provided parameter is not valid */
  public const int H2_ERROR_MOD_LIBRARY_MISSING = (-608);		/* h2 mod library for profile is missing */
  public const int H2_ERROR_MOD_PROFILE_SET_FAILED = (-609);		/* h2 mod library failed to set the profile */

  /// MOD Multitone constants
  public const int MOD_MULTITONE_MAX_TONES = (1024);		/* Maximum number of tones allowed in multitone profiles*/

  /// Digital modulation types
  public const byte MOD_DIGITAL_BPSK = 1;		/* Phase-Shift Keying - 1 Bit per symbol */
  public const byte MOD_DIGITAL_DBPSK = 2;		/* Differential Phase-Shift Keying - 1 Bit per symbol */
  public const byte MOD_DIGITAL_QPSK = 3;		/* Quadrature Phase-Shift Keying - 2 Bits per symbol */
  public const byte MOD_DIGITAL_DQPSK = 4;		/* Differential Quadrature Phase-Shift Keying - 2 Bits per symbol */
  public const byte MOD_DIGITAL_OQPSK = 5;		/* Offset Quadrature Phase-Shift Keying - 2 Bits per symbol */
  public const byte MOD_DIGITAL_PI4_DQPSK = 6;		/* π/4 Differential Quadrature Phase-Shift Keying - 2 Bits per symbol */
  public const byte MOD_DIGITAL_PSK8 = 7;		/* 8 Level Phase-Shift Keying - 3 Bits per symbol */
  public const byte MOD_DIGITAL_D8PSK = 8;		/* 8 Level Differential Phase-Shift Keying - 3 Bits per symbol */
  public const byte MOD_DIGITAL_PSK16 = 9;		/* 16 Level Phase-Shift Keying - 4 Bits per symbol */
  public const byte MOD_DIGITAL_QAM16 = 10;		/* 16 Level Quadrature Amplitude Modulation - 4 Bits per symbol */
  public const byte MOD_DIGITAL_QAM64 = 11;		/* 64 Level Quadrature Amplitude Modulation - 6 Bits per symbol */
  public const byte MOD_DIGITAL_QAM256 = 12;		/* 256 Level Quadrature Amplitude Modulation - 8 Bits per symbol */
  public const byte MOD_DIGITAL_QAM1024 = 13;		/* 1024 Level Quadrature Amplitude Modulation - 10 Bits per symbol */
  public const byte MOD_DIGITAL_ASK2 = 14;		/* Amplitude-Shift Keying - 1 Bit per symbol */
  public const byte MOD_DIGITAL_FSK2 = 15;		/* Frequency-Shift Keying - 1 Bit per symbol */
  public const byte MOD_DIGITAL_FSK4 = 16;		/* Frequency-Shift Keying - 2 Bits per symbol */
  public const byte MOD_DIGITAL_FSK8 = 17;		/* Frequency-Shift Keying - 3 Bits per symbol */
  public const byte MOD_DIGITAL_FSK16 = 18;		/* Frequency-Shift Keying - 4 Bits per symbol */
  public const byte MOD_DIGITAL_ASK4 = 19;		/* Amplitude-Shift Keying - 2 Bits per symbol */
  public const byte MOD_DIGITAL_ASK8 = 20;		/* Amplitude-Shift Keying - 3 Bits per symbol */
  public const byte MOD_DIGITAL_APSK16 = 21;		/* 16 Level Amplitude Phase-Shift Keying - 4 Bits per symbol */
  /// <summary>
  /// Numbering does not follow the families (QAM8 is 22, ASK4 is 19), so a family cannot be checked
  /// with a numeric range.
  /// </summary>
  public const byte MOD_DIGITAL_QAM8 = 22;		/* 8 Level Quadrature Amplitude Modulation - 3 Bits per symbol */

  /// Filter types
  public const byte MOD_FILTER_RECTANGULAR = 1;		/* Rectangular filter - Rectangle pulse shape. Applies only to phase-shift keying & frequency-shift keying */
  public const byte MOD_FILTER_RAISED_COSINE = 2;		/* Raised cosine filter - Raised cosine pulse shape. Applies only to phase-shift keying & quadrature amplitude modulation & amplitude-phase-shift keying */
  public const byte MOD_FILTER_ROOT_RAISED_COSINE = 3;		/* Root raised cosine filter - Root raised cosine pulse shape. Applies only to phase-shift keying & quadrature amplitude modulation & amplitude-phase-shift keying */
  public const byte MOD_FILTER_GAUSSIAN = 4;		/* Gaussian filter - Gaussian pulse shape. Applies to phase-shift keying & quadrature amplitude modulation & amplitude-phase-shift keying */
  public const byte MOD_FILTER_HALF_SINE = 5;		/* Half sine filter - Half-sine pulse shape. Applies only to phase-shift keying. Supports MSK and GMSK modulation on BPSK, QPSK and OQPSK */

  /// Shape forms
  public const byte MOD_SHAPE_SINE = 1;		/* Sine shape form */
  public const byte MOD_SHAPE_SQUARE = 2;		/* Square shape form */
  public const byte MOD_SHAPE_TRIANGLE = 3;		/* Triangle shape form */
  public const byte MOD_SHAPE_RAMP = 4;		/* Ramp shape form */

  /// Multi-tone phase options
  public const byte MOD_MULTITONE_PHASE_FIXED = 0;		/* Tone phases will all be 0. Resulting waveform will have the highest peak voltage but will reach 0 somewhat frequently */
  public const byte MOD_MULTITONE_PHASE_RANDOM = 1;		/* Tone phases will be randomly distributed between +/-PI. Resulting waveform is uneven but will never have 0 voltage */
  public const byte MOD_MULTITONE_PHASE_PARABOLIC = 2;		/* Tone phases will be parabolically distributed to lower the max peak voltages. Resulting waveform is somewhat uneven but will never have 0 voltage */

  /// AM modulation profile
  public struct am_profile
  {
    /// <summary>
    /// These structs carry no StructLayout attribute, so they marshal sequentially in declaration
    /// order. Reordering, inserting or retyping a field changes the bytes the native library reads.
    /// </summary>
    public double rate; /* Rate of modulation (Hz) */
    /// <summary>
    /// Given in percent, not as a fraction, so 50.0 means half depth.
    /// </summary>
    public double depth; /* Depth of modulation [%](0.0 - 100.0) percentage */
    public byte shape; /* Modulation shape form */
  }

  /// AWGN profile
  public struct awgn_profile
  {
    public double bandwidth; /* Bandwidth being generated (Hz) */
    public double length; /* Length being generated (seconds) */
  }

  /// Digital modulation profile
  public struct digitalmod_profile
  {
    public byte digitalmod_type; /* MOD_DIGITAL_X type */
    /// <summary>
    /// Bit rate is symbolrate times the type's bits per symbol. For example, QAM16 at 1e6 Hz
    /// carries 4e6 bits/s.
    /// </summary>
    public double symbolrate; /* Modulation symbol rate (Hz) */
    public double fskdeviation; /* Frequency-shift keying deviation (Hz). Not used on any phase-shift keying modulation */
    public int pn; /* Mapping - 0 for natural mapping, 1 for binary reflected gray mapping */
    public int sequenceseed; /* Seed used to generate random symbol stream */
    public byte filter_type; /* Type of filtering to be applied. All phase-shift keying and most quadrature amplitude profiles support filtering */
    public int filter_symbols; /* Filter symbols to be used. Not used on frequency-shift keying, amplitude-shift keying or root-raised-cosine digital profiles */
    /// <summary>
    /// Sample rate is symbolrate times sps. For example, 1e6 symbols/s at sps 8 gives 8e6
    /// samples/s.
    /// </summary>
    public int sps; /* Samples per symbol to be used. Not used on frequency-shift keying, amplitude-shift keying or root-raised-cosine digital profiles */
    public double alpha; /* Alpha for the filter. Only used on raised-cosine and root-raised-cosine profiles */
  }

  /// DSSS modulation profile
  public struct dsss_profile
  {
    public double symbolrate; /* Symbol rate of the modulation [Hz] */
    public byte digitalmod_type; /* MOD_DIGITAL_X type to be used */
    public int code; /* Length of the spreading code */
    public int filter_symbols; /* Filter symbols to be used */
    public int sps; /* Samples per symbol to be used */
    public double alpha; /* Alpha for the filter */
    public int sequenceseed; /* Seed used to generate random symbol stream */
    public byte filter_type; /* Type of filtering to be applied */
  }

  /// FM modulation profile
  public struct fm_profile
  {
    public double rate; /* Rate of modulation (Hz) */
    public double deviation; /* Deviation of modulation (Hz) */
    public byte shape; /* Modulation shape form */
  }

  /// Multitone modulation profile
  public struct multitone_profile
  {
    /// <summary>
    /// Zero is MOD_MULTITONE_PHASE_FIXED, so a default-initialised profile asks for fixed phases.
    /// The shape, filter and digital type constants start at 1, so a zero left in those fields
    /// matches none of them.
    /// </summary>
    public byte phase_mode; /* Tone phase mode type */
    public UInt32 seed; /* Seed value for random number generation */
    /// <summary>
    /// Must not exceed MOD_MULTITONE_MAX_TONES (1024).
    /// </summary>
    public int tonecount; /* Total number of tones to be generated */
    public double freqspacing; /* Frequency spacing between tones (Hz) */
    public int generate_tones; /* Writeable - Number of tones to be generated in tone array */
    /// <summary>
    /// Native code writes tone indices through this pointer, so it must point to unmanaged or
    /// pinned memory that the caller allocates, sizes for MOD_MULTITONE_MAX_TONES entries, and
    /// keeps alive across mod_config_multitone.
    /// </summary>
    public IntPtr generate_tone_idx; /* Writeable - Tone generation indices mapping to tonecount. Array size should be at least 1024 (max number of tone counts) */
  }

  /// OFDM modulation profile
  public struct ofdm_profile
  {
    public double idleinterval; /* Idle interval of the transmission (seconds) */
    /// <summary>
    /// One FFT block lasts fftsize / samplerate. For example, 64 samples at 20e6 Hz is 3.2 µs.
    /// </summary>
    public int fftsize; /* Total FFT size - Size of the waveform in samples */
    public int symbolcount; /* Total number of independent symbols/carriers in the transmission */
    public int guardbandcarriers_left; /* Carriers in the left guard band */
    public int guardbandcarriers_right; /* Carriers in the right guard band */
    public int guardinterval; /* Total guard interval of the transmission */
    public int window_length; /* Size of the window interval at end of symbols */
    /// <summary>
    /// Kept as a byte holding 0 or 1 rather than a bool, since a C# bool field marshals as a 4-byte
    /// value by default and would shift the fields after it.
    /// </summary>
    public byte windowed; /* Boolean - 0 for no window, 1 for windows at the end of symbols */
    public byte digitalmod_type; /* Digital modulation being applied to the OFDM symbols */
    public byte nulldc; /* Boolean - 0 for not nulling the DC center carrier, 1 for nulling the DC center carrier */
    public double samplerate; /* I/Q sample rate of the configuration */
  }

  /// PM modulation profile
  public struct pm_profile
  {
    public double rate; /* Rate of modulation (Hz) */
    /// <summary>
    /// In radians, so a quarter-cycle deviation is π/2, about 1.5708.
    /// </summary>
    public double phase_deviation; /* Deviation of modulation (Radians) */
    public double init_phase; /* Initial phase offset of the profile (Radians) */
    public byte shape; /* Modulation shape form */
  }

  /// Pulse profile
  public struct pulse_profile
  {
    /// <summary>
    /// Example: width 25 with period 1e-3 gives 250 µs of output, then 750 µs of none.
    /// </summary>
    public double width; /* Width of the pulse. As a percentage of period (0-100). Any remainder of the period goes to no output */
    public double period; /* Period of the pulse (seconds). Width of the pulse will be contained with period */
  }

  /// Ramped depth sweep modulation profile
  public struct rampsweep_profile
  {
    public double span; /* Total depth span of the sweep; starts at 0 and sweeps to +/- (span) percentage. Number is in range 0 to 100 (%) */
    public double sweeptime; /* Time of the sweep (seconds). How long it takes to sweep from 0 to the specified modulation depth */
    /// <summary>
    /// Example: sweeptime 2e-3 in a period of 5e-3 leaves 3 ms unmodulated each period.
    /// </summary>
    public double period; /* Period of the sweep (seconds). sweep time occurs first then no modulation until the end of the period */
  }

  /// Stepped frequency sweep modulation profile
  public struct stepsweep_profile
  {
      /// <summary>
      /// Example: center 1e9 with span 1e8 steps from 950 MHz to 1050 MHz. With points 11 and
      /// dwelltime 1e-3, one sweep takes 11 ms.
      /// </summary>
      public double center; /* Center frequency of the sweep (Hz). First step of the sweep will be (center - span/2), last step will be (center + span/2)*/
      public double span; /* Span of frequencies covered in sweep (Hz) */
      public int points; /* Total step points of the frequency sweep */
      public double dwelltime; /* Amount of time spent on each frequency step (seconds) */
  }

  // API function declarations
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern int mod_open(ref IntPtr device, [Out] StringBuilder version_o);
  /// <summary>
  /// mod_open above fills the device handle and writes the version text into the StringBuilder. Its
  /// Capacity sets the buffer size handed to native code, so create it with room before the call.
  /// The same device variable goes by ref to every call through mod_close.
  /// </summary>
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern int mod_close(ref IntPtr device);
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern void mod_init_digitalmod(ref IntPtr device, ref digitalmod_profile digitalmod_profile_o);
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern void mod_init_am(ref IntPtr device, ref am_profile am_profile_o);
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern void mod_init_fm(ref IntPtr device, ref fm_profile fm_profile_o);
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern void mod_init_pm(ref IntPtr device, ref pm_profile pm_profile_o);
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern void mod_init_dsss(ref IntPtr device, ref dsss_profile dsss_profile_o);
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern void mod_init_pulse(ref IntPtr device, ref pulse_profile pulse_profile_o);
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern void mod_init_multitone(ref IntPtr device, ref multitone_profile multitone_profile_o);
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern void mod_init_stepsweep(ref IntPtr device, ref stepsweep_profile stepsweep_profile_o);
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern void mod_init_rampsweep(ref IntPtr device, ref rampsweep_profile rampsweep_profile_o);
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern void mod_init_ofdm(ref IntPtr device, ref ofdm_profile ofdm_profile_o);
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern void mod_init_awgn(ref IntPtr device, ref awgn_profile awgn_profile_o);
  /// <summary>
  /// Config calls take the requested profile and a separate output struct that the native side
  /// writes into. Check the int result against the H2_ERROR_MOD_ codes and read settings from the
  /// _o struct. The void mod_init_ calls above report no status.
  /// </summary>
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern int mod_config_digitalmod(ref IntPtr device, ref digitalmod_profile digitalmod_profile_in, ref digitalmod_profile digitalmod_profile_o);
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern int mod_config_am(ref IntPtr device, ref am_profile am_profile_in, ref am_profile am_profile_o);
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern int mod_config_fm(ref IntPtr device, ref fm_profile fm_profile_in, ref fm_profile fm_profile_o);
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern int mod_config_pm(ref IntPtr device, ref pm_profile pm_profile_in, ref pm_profile pm_profile_o);
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern int mod_config_dsss(ref IntPtr device, ref dsss_profile dsss_profile_in, ref dsss_profile dsss_profile_o);
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern int mod_config_pulse(ref IntPtr device, ref pulse_profile pulse_profile_in, ref pulse_profile pulse_profile_o);
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern int mod_config_multitone(ref IntPtr device, ref multitone_profile multitone_profile_in, ref multitone_profile multitone_profile_o);
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern int mod_config_stepsweep(ref IntPtr device, ref stepsweep_profile stepsweep_profile_in, ref stepsweep_profile stepsweep_profile_o);
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern int mod_config_rampsweep(ref IntPtr device, ref rampsweep_profile rampsweep_profile_in, ref rampsweep_profile rampsweep_profile_o);
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern int mod_config_ofdm(ref IntPtr device, ref ofdm_profile ofdm_profile_in, ref ofdm_profile ofdm_profile_o);
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern int mod_config_awgn(ref IntPtr device, ref awgn_profile awgn_profile_in, ref awgn_profile awgn_profile_o);
  /// <summary>
  /// iq_o comes back as a bare native pointer, not a managed array, so the samples must be copied
  /// out with Marshal using length_o as the count.
  /// </summary>
  [DllImport("h2_api.dll", CallingConvention=CallingConvention.Cdecl)]
  public static extern int mod_generate_stream(ref IntPtr device, int symbol_length, ref IntPtr iq_o, ref int length_o, ref double sample_rate_o);
};
