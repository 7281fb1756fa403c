/*
 * Loads one or more 16-bit I/Q WAV files, joins them in list order, and plays the result as one
 * looped waveform at 1 GHz for 10 seconds. The first file's sample rate becomes the playback rate.
 * A file with a different rate only triggers a warning, and its samples play at the first rate. If
 * a file fails to load, the device is shut down and -1 is returned. After a successful start the
 * method returns 0, and shutdown clears the downloaded waveform.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using static h2_api;

namespace CSharp_Example
{
    class ffm_wav_playback
    {
        public int Example()
        {
            int status = 0;
            IntPtr device = IntPtr.Zero;
            device_info info = new device_info();
            channel[] enabledChannels = new channel[MAXCHANNELS];
            // Open the first connected USB device before loading waveform data.
            device_info[] deviceInfos = new device_info[8];
            uint deviceCount = 0;
            status = device_list_usb(deviceInfos, ref deviceCount);
            Common.PrintStatus("device_list_usb", status);
            ushort channelMask = deviceInfos[0].chn;
            status = device_open_usb(
                0,
                channelMask,
                ref device,
                enabledChannels,
                ref info);
            Common.PrintStatus("device_open_usb", status);
            if (status == 0) Console.WriteLine("Device opened.");
            if (device == IntPtr.Zero) return status == 0 ? -1 : status;

            string[] filepaths = new string[] { "filepath1" }; // Replace with IQ WAV files; use multiple entries to play them in sequence.
            // WAV is 16-bit interleaved I/Q; readTimeMs <= 0 reads the entire file.
            double[] readTimeMs = new double[] { -1 }; // Optional milliseconds corresponding to each file.
            // Paths and read times are paired by index, so the two arrays must be the same length.
            if (filepaths.Length != readTimeMs.Length) throw new InvalidOperationException("filepaths and readTimeMs count must match.");

            // Load one or more IQ WAV files and combine them in list order.
            List<short> iqList = new List<short>();
            double sampleRate = 0.0;
            bool hasSampleRate = false;
            for (int i = 0; i < filepaths.Length; i++)
            {
                short[] fileIq;
                double fileSampleRate;
                // LoadIqWav has already removed DC from each file and printed its rate and point
                // count. On failure, shutdown uses the channel straight from the array, because tx
                // is not assigned yet.
                if (!Common.LoadIqWav(filepaths[i], readTimeMs[i], out fileIq, out fileSampleRate))
                {
                    Common.ShutdownDevice(ref enabledChannels[0], ref device);
                    return -1;
                }
                // The first file fixes the playback rate. Later files are only compared against
                // it.
                if (!hasSampleRate) { sampleRate = fileSampleRate; hasSampleRate = true; }
                else if (fileSampleRate != sampleRate) Console.Error.WriteLine("[WARNING] Sample rate mismatch: " + filepaths[i]);
                // Each file contributes an even number of shorts, so the joined list keeps I/Q
                // pairs aligned.
                iqList.AddRange(fileIq);
            }
            // Returns -1 when the joined data is empty or no rate was set.
            if (iqList.Count == 0 || !hasSampleRate)
            {
                return -1;
            }
            short[] iqData = iqList.ToArray();
            // Output WAV-backed waveform data at 1 GHz.
            channel tx = enabledChannels[0];

            double frequency = 1e9;
            float attenuation = -10;
            status = tx_config_ffm(ref tx, frequency, attenuation);
            Common.PrintStatus("tx_config_ffm", status);

            // Clear old waveforms and download the WAV data to the data transmitter.
            ushort waveformSerial = 0;
            status = tx_clear_waveform(ref device);
            Common.PrintStatus("tx_clear_waveform", status);
            // Downloads the joined buffer as a single waveform. The count is in I/Q points.
            status = tx_download_waveform(ref device, iqData, (uint)(iqData.Length / 2), ref waveformSerial);
            Common.PrintStatus("tx_download_waveform", status);

            // Configure playback: WAV sampling rate as IQ output rate.
            short[] waveformIds = new short[] { (short)waveformSerial }; int[] repeatCounts = new int[] { -1 }; double[] sampleRates = new double[] { sampleRate };
            // Pinned as in the pulse example. These addresses are valid only until the handles are
            // freed after tx_config_stream.
            GCHandle waveformHandle = GCHandle.Alloc(waveformIds, GCHandleType.Pinned);
            GCHandle repeatHandle = GCHandle.Alloc(repeatCounts, GCHandleType.Pinned);
            GCHandle sampleRateHandle = GCHandle.Alloc(sampleRates, GCHandleType.Pinned);
            try
            {
                tx_stream stream = new tx_stream();
                stream.state = STATE_ON; stream.mode = TX_PLAYBACK; stream.fc_offset = 0.0; stream.phase_offset = 0.0f;
                stream.waveforms = 1;
                stream.waveform = waveformHandle.AddrOfPinnedObject();
                stream.repeat = repeatHandle.AddrOfPinnedObject();
                stream.playback_srate = sampleRateHandle.AddrOfPinnedObject();
                stream_trigger trigger = new stream_trigger(); trigger.source = TRIGGER_SOURCE_BUS; trigger.response_count = -1;
                status = tx_config_stream(ref tx, 0, ref stream, ref trigger);
                Common.PrintStatus("tx_config_stream", status);
            }
            finally
            {
                if (waveformHandle.IsAllocated) waveformHandle.Free();
                if (repeatHandle.IsAllocated) repeatHandle.Free();
                if (sampleRateHandle.IsAllocated) sampleRateHandle.Free();
            }

            // Use software trigger and select output port 0.
            status = channel_config_trigger(ref tx, 0, TRIGGER_ACTION_SWEEP);
            Common.PrintStatus("channel_config_trigger", status);
            ushort port = 0;
            status = channel_config_port(ref tx, port);
            Common.PrintStatus("channel_config_port", status);

            // Enable RF output and start the configured WAV waveform.
            status = tx_config_output(ref tx, ON, ON);
            Common.PrintStatus("tx_config_output", status);

            status = channel_start(ref tx);
            Common.PrintStatus("channel_start", status);
            status = channel_bus_trigger(ref tx, 1);
            Common.PrintStatus("channel_bus_trigger", status);
            if (status == 0) Console.WriteLine("RF output started.");

            // Continue output for 10 seconds.
            System.Threading.Thread.Sleep(10000);

            // clearWaveform is true, so the downloaded WAV data is removed before the device is
            // closed.
            Common.ShutdownDevice(ref tx, ref device, true);
            return 0;
        }
    }
}
