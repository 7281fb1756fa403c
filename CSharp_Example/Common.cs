using System;
using System.IO;

using static h2_api;
using static h2_mod;

namespace CSharp_Example
{
    /// <summary>
    /// Helpers shared by the example classes.
    /// </summary>
    internal static class Common
    {
        /// <summary>
        /// Returns the status unchanged, so a caller can print it and keep testing it. Only nonzero
        /// values are written to standard error.
        /// </summary>
        public static int PrintStatus(string api, int status)
        {
            if (status != 0)
            {
                Console.Error.WriteLine($"{api ?? "<unknown API>"} returned {status}");
            }
            return status;
        }

        /// <summary>
        /// Steps run in this order: output off, optional waveform clear, optional mod_close, then
        /// device_close. Each status is printed but no failure stops the later steps. A zero handle
        /// returns at once, so a second call after a successful close does nothing.
        /// </summary>
        public static void ShutdownDevice(ref channel tx, ref IntPtr device, bool clearWaveform = false, bool closeModulation = false)
        {
            if (device == IntPtr.Zero)
            {
                return;
            }
            int rc;

            rc = tx_config_output(ref tx, OFF, OFF);
            PrintStatus("tx_config_output(OFF)", rc);

            if (clearWaveform)
            {
                rc = tx_clear_waveform(ref device);
                PrintStatus("tx_clear_waveform", rc);
            }

            if (closeModulation)
            {
                rc = mod_close(ref device);
                PrintStatus("mod_close", rc);
            }

            rc = device_close(ref device);
            PrintStatus("device_close", rc);
            // The handle is zeroed only when device_close returns zero or more. After a negative
            // result the caller still holds the handle.
            if (rc >= 0)
            {
                device = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Builds 250000 I/Q points (500000 shorts). The first dutyCycle fraction has I = 32766 and
        /// Q = 0, and the rest stay zero from array creation. For example, 0.5 gives onLength
        /// 125000, so points 0 to 124999 are on.
        /// </summary>
        public static short[] GeneratePulse(double dutyCycle = 0.5)
        {
            // Clamps the duty cycle to the range 0 to 1: 1.5 becomes 1.0 and -0.2 becomes 0, so
            // onLength never exceeds the buffer.
            dutyCycle = Math.Max(0.0, Math.Min(1.0, dutyCycle));
            int onLength = (int)(250000.0 * dutyCycle);
            const int npts = 250000;

            short[] data = new short[npts * 2];
            for (int i = 0; i < onLength; i++)
            {
                data[2 * i] = 32766;
                data[2 * i + 1] = 0;
            }
            return data;
        }

        public static short[] GenerateSine()
        {
            const int npts = 2500000;
            short[] data = new short[npts * 2];
            for (int i = 0; i < npts; i++)
            {
                double angle = 2 * Math.PI * 250000 * i / npts;
                data[2 * i] = (short)(30000 * Math.Cos(angle));
                data[2 * i + 1] = (short)(30000 * Math.Sin(angle));
            }
            return data;
        }

        /// <summary>
        /// int16Length counts shorts, not points. The result is the original data repeated a whole
        /// number of times, until it reaches at least minimumIqPoints points. A zero pointer or a
        /// non-positive length returns an empty array.
        /// </summary>
        public static short[] ExtendIqToMinimum(IntPtr iq, int int16Length, int minimumIqPoints = 131072)
        {
            if (iq == IntPtr.Zero || int16Length <= 0)
            {
                return new short[0];
            }
            // Drops a trailing odd short so that only whole I/Q pairs are copied: 7 shorts become
            // 6.
            int originalLength = int16Length - int16Length % 2;
            if (originalLength <= 0)
            {
                return new short[0];
            }
            short[] original = new short[originalLength];
            // Reads originalLength shorts from the unmanaged pointer, so the caller's buffer must
            // hold at least that many.
            System.Runtime.InteropServices.Marshal.Copy(iq, original, 0, originalLength);
            int minInt16 = minimumIqPoints * 2;
            int targetLength = Math.Max(originalLength, minInt16);
            // Ceiling division. For example, with 100000 shorts and a target of 262144, the count
            // is (262144 + 99999) / 100000 = 3, giving 300000 shorts. An input already at or above
            // the minimum gives a count of 1, a plain copy.
            int repeatCount = (targetLength + originalLength - 1) / originalLength;
            short[] extended = new short[originalLength * repeatCount];
            for (int i = 0; i < repeatCount; i++)
            {
                Array.Copy(original, 0, extended, i * originalLength, originalLength);
            }
            return extended;
        }

        public static void RemoveDc(short[] data, int windowSize = 0)
        {
            if (data == null || data.Length < 2)
            {
                return;
            }
            int points = data.Length / 2;
            // A window of zero or less, or one larger than the data, falls back to all points.
            if (windowSize <= 0 || windowSize > points)
            {
                windowSize = points;
            }
            double iSum = 0.0;
            double qSum = 0.0;
            for (int i = 0; i < windowSize; i++)
            {
                iSum += data[2 * i];
                qSum += data[2 * i + 1];
            }
            iSum /= windowSize;
            qSum /= windowSize;
            for (int i = 0; i < points; i++)
            {
                data[2 * i] = (short)(data[2 * i] - iSum);
                data[2 * i + 1] = (short)(data[2 * i + 1] - qSum);
            }
        }

        public static bool LoadIqWav(string path, double readTimeMs, out short[] data, out double sampleRate)
        {
            // The out values are set before any return, so callers receive an empty array and a
            // rate of 0 on every early failure.
            data = new short[0];
            sampleRate = 0.0;
            if (string.IsNullOrEmpty(path))
            {
                Console.Error.WriteLine("[ERROR] IQ WAV file path.");
                return false;
            }
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    if (new string(reader.ReadChars(4)) != "RIFF") return false;
                    // Skips the RIFF size field. The chunk walk below uses the real stream length
                    // instead.
                    reader.ReadUInt32();
                    if (new string(reader.ReadChars(4)) != "WAVE") return false;
                    ushort channels = 0, bits = 0;
                    uint sampleRateI = 0;
                    long dataOffset = -1, dataBytes = 0;

                    while (stream.Position + 8 <= stream.Length)
                    {
                        string id = new string(reader.ReadChars(4));
                        uint size = reader.ReadUInt32();
                        // RIFF chunks are padded to an even size, so a 17-byte chunk is followed
                        // by one pad byte and the next chunk starts 18 bytes later.
                        long next = stream.Position + size + (size % 2);
                        if (id == "fmt ")
                        {
                            // Reads the fmt fields in order: format tag, channels, sample rate,
                            // byte rate (skipped), block align (skipped), bits per sample. Format
                            // 1 is plain PCM and 0xFFFE is WAVE_FORMAT_EXTENSIBLE.
                            ushort format = reader.ReadUInt16();
                            channels = reader.ReadUInt16();
                            sampleRateI = reader.ReadUInt32();
                            reader.ReadUInt32();
                            reader.ReadUInt16();
                            bits = reader.ReadUInt16();
                            if (format != 1 && format != 0xfffe)
                            {
                                Console.Error.WriteLine("[ERROR] IQ WAV  PCM : " + path);
                                return false;
                            }
                        }
                        else if (id == "data")
                        {
                            // Only the position and size are recorded here. The walk continues, so
                            // a later data chunk would replace these values.
                            dataOffset = stream.Position;
                            dataBytes = size;
                        }
                        // Clamping to the stream length ends the loop when a chunk size runs past
                        // the end of the file.
                        stream.Position = Math.Min(next, stream.Length);
                    }
                    if (dataOffset < 0 || sampleRateI == 0 || bits != 16 || channels != 2)
                    {
                        Console.Error.WriteLine("[ERROR] IQ WAV , 16-bit  I/Q: " + path);
                        return false;
                    }
                    // A frame is two 16-bit channels, which is 4 bytes.
                    long frames = dataBytes / 4;
                    long readFrames = frames;
                    if (readTimeMs > 0)
                    {
                        // Converts milliseconds to frames: for example, 100 ms at 48000 SPS gives
                        // 4800 frames. The result is capped at the frames present.
                        long requested = (long)(readTimeMs * 0.001 * sampleRateI);
                        readFrames = Math.Min(frames, requested);
                    }
                    // The upper cap keeps readFrames * 2 within the range of an int array length.
                    if (readFrames <= 0 || readFrames > 1073741823)
                    {
                        Console.Error.WriteLine("[ERROR] IQ WAV  IQ : " + path);
                        return false;
                    }
                    stream.Position = dataOffset;
                    data = new short[(int)readFrames * 2];
                    for (int i = 0; i < data.Length; i++)
                    {
                        if (stream.Position + 2 > stream.Length)
                        {
                            // On a truncated file the buffer is cut back to the last whole I/Q
                            // pair read.
                            Array.Resize(ref data, i - (i % 2));
                            break;
                        }
                        data[i] = reader.ReadInt16();
                    }
                    if (data.Length == 0)
                    {
                        return false;
                    }
                    sampleRate = sampleRateI;
                    // DC removal runs over the whole loaded buffer.
                    RemoveDc(data, 0);
                    Console.WriteLine($"[IQ] {path}, sample_rate = {sampleRate} SPS, IQ points = {data.Length / 2}");
                    return true;
                }
            }
            catch (Exception exception)
            {
                // Any exception is reported and turned into false. data may already hold a partly
                // filled array, so callers should go by the return value.
                Console.Error.WriteLine("[ERROR] IQ WAV read failed: " + exception.Message);
                return false;
            }
        }
    }
}
