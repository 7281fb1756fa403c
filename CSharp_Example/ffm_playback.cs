/*
 * Plays a downloaded pulse waveform in a loop at 1 GHz for 10 seconds, then shuts down. The device
 * is opened first, the pulse is built in memory, old waveforms are cleared, and the new one is
 * downloaded and returns a serial number. A playback stream then refers to that serial through
 * pinned arrays. A bus trigger starts the output, and shutdown clears the downloaded waveform
 * before closing. Once the device is open, the method returns 0 whatever the later calls report.
 */
using System;
using System.Runtime.InteropServices;

using static h2_api;

namespace CSharp_Example
{
    class ffm_playback
    {
        public int Example()
        {
            int status = 0;
            IntPtr device = IntPtr.Zero;
            device_info info = new device_info();
            channel[] enabledChannels = new channel[MAXCHANNELS];

            // Enumerate connected USB devices and open the first one.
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
            // An open that reports success but yields no handle is turned into -1.
            if (device == IntPtr.Zero) return status == 0 ? -1 : status;

            // Build the IQ data of a 50% duty-cycle pulse waveform.
            short[] iqData = Common.GeneratePulse(0.5);

            channel tx = enabledChannels[0];

            // Configure RF output power for a 1 GHz waveform.
            double frequency = 1e9;
            float attenuation = -10;
            status = tx_config_ffm(ref tx, frequency, attenuation);
            Common.PrintStatus("tx_config_ffm", status);

            // Clear old waveforms and download the new one to the data transmitter.
            ushort waveformSerial = 0;
            status = tx_clear_waveform(ref device);
            Common.PrintStatus("tx_clear_waveform", status);
            // The count passed is in I/Q points: 500000 shorts give 250000 points. waveformSerial
            // receives the ID used by the stream below.
            status = tx_download_waveform(ref device, iqData, (uint)(iqData.Length / 2), ref waveformSerial);
            Common.PrintStatus("tx_download_waveform", status);

            // Configure playback: IQ sampling rate 125 MSPS.
            short[] waveformIds = new short[] { (short)waveformSerial }; int[] repeatCounts = new int[] { -1 }; double[] sampleRates = new double[] { 125000000.0 };
            // Pinning keeps the three arrays at fixed addresses while tx_stream holds raw pointers
            // to them. The handles are freed as soon as tx_config_stream returns, so those
            // addresses are valid only for that call.
            GCHandle waveformHandle = GCHandle.Alloc(waveformIds, GCHandleType.Pinned);
            GCHandle repeatHandle = GCHandle.Alloc(repeatCounts, GCHandleType.Pinned);
            GCHandle sampleRateHandle = GCHandle.Alloc(sampleRates, GCHandleType.Pinned);
            try
            {
                tx_stream stream = new tx_stream();
                // TX_PLAYBACK is the mode configured here with waveform IDs, repeat counts and
                // playback rates.
                stream.state = STATE_ON; stream.mode = TX_PLAYBACK; stream.fc_offset = 0.0; stream.phase_offset = 0.0f;
                // Each pointer refers to a one-element array, matching waveforms = 1. A repeat of
                // -1 and a rate of 125 MSPS mean 250000 points last 2 ms per cycle, of which 1 ms
                // is on.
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
                // The IsAllocated checks free each handle once, even if an exception left some
                // unfreed.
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

            // Enable RF output and start the configured waveform.
            status = tx_config_output(ref tx, ON, ON);
            Common.PrintStatus("tx_config_output", status);

            status = channel_start(ref tx);
            Common.PrintStatus("channel_start", status);
            // The stream was configured with the bus as its trigger source, so this software
            // trigger starts the output.
            status = channel_bus_trigger(ref tx, 1);
            Common.PrintStatus("channel_bus_trigger", status);
            if (status == 0) Console.WriteLine("RF output started.");

            // Continue playback for 10 seconds.
            System.Threading.Thread.Sleep(10000);

            // clearWaveform is true, so the downloaded waveform is removed before device_close.
            Common.ShutdownDevice(ref tx, ref device, true);
            return 0;
        }
    }
}
