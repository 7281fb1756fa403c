/*
 * Plays a repeating frequency ramp from one channel of the first USB-listed device. A ramp-sweep
 * profile with span, sweep time and period is configured in the modulation library, turned into an
 * IQ buffer, downloaded as a waveform and looped on a bus-triggered stream. Each native call
 * consumes a handle, channel or waveform handle from an earlier call, so the sequence is fixed. A
 * status is printed after every call. Only a failed open or an unusable buffer ends Example early;
 * otherwise it transmits for ten seconds, shuts down and returns 0.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace CSharp_Example
{
    internal class rampsweep_mod
    {
        public int Example()
        {
            #region -> Ramp sweep modulation settings

            const double Span = 2e7;                      // Total sweep span [Hz]
            const double Sweep_Time = 0.001;              // Ramp duration [s]
            const double Repeat_Period = 0.001;           // Period between ramp starts [s]
            #endregion

            int result = 0;
            var handle = IntPtr.Zero;
            var info = new h2_api.device_info();
            var channel = new h2_api.channel[h2_api.MAXCHANNELS];
            h2_api.device_info[] infolist = new h2_api.device_info[8];
            uint deviceCount = 0;
            result = h2_api.device_list_usb(infolist, ref deviceCount);
            Common.PrintStatus("device_list_usb", result);
            var chn = infolist[0].chn;
            result = h2_api.device_open_usb(0, chn, ref handle, channel, ref info);
            Common.PrintStatus("device_open_usb", result);
            // If the open returns 0 yet leaves the handle zero, the method returns -1, so the
            // caller never sees success without a device.
            if (handle == IntPtr.Zero) return result == 0 ? -1 : result;
            var ch = channel[0];

            // profileChk is passed by ref into mod_config_rampsweep and not read afterwards.
            h2_mod.rampsweep_profile profile = default(h2_mod.rampsweep_profile), profileChk = default(h2_mod.rampsweep_profile);
            // Initialize profile with library defaults
            h2_mod.mod_init_rampsweep(ref handle, ref profile);
            // Override with example parameters
            profile.span = Span;
            profile.sweeptime = Sweep_Time;
            // A 20 MHz span swept in 1 ms is a rate of 2e10 Hz/s. Because the period between ramp
            // starts equals the sweep time, each ramp begins as the previous one ends.
            profile.period = Repeat_Period;
            // mod_generate_stream takes only the handle, so these overrides reach it through this
            // call.
            result = h2_mod.mod_config_rampsweep(ref handle, ref profile, ref profileChk);
            Common.PrintStatus("mod_config_rampsweep", result);

            IntPtr iqBuf = IntPtr.Zero;
            int iqLenInt = 0;
            double bufferSampleRate = 0;

            result = h2_mod.mod_generate_stream(ref handle, 0, ref iqBuf, ref iqLenInt, ref bufferSampleRate);
            Common.PrintStatus("mod_generate_stream", result);

            // Marshal and pad
            short[] iqData = Common.ExtendIqToMinimum(iqBuf, iqLenInt * 2, 131072);
            // The length was doubled for padding and halved for the download, so the array holds
            // two shorts per sample. An empty array, or a sample rate left at 0, leads to shutdown
            // and -1 before any output.
            if (iqData.Length == 0 || bufferSampleRate <= 0)
            {
                Console.Error.WriteLine("[ERROR] Invalid modulation IQ data.");
                Common.ShutdownDevice(ref ch, ref handle, true, false);
                return -1;
            }

            // Configure FFM
            double frequencyHz = 1.0e9;
            // The channel is set to 1 GHz at -10 dBm before the waveform is downloaded.
            float powerDbm = -10.0f;
            result = h2_api.tx_config_ffm(ref ch, frequencyHz, powerDbm);
            Common.PrintStatus("tx_config_ffm", result);

            // Download waveform
            ushort handleWaveform = 0;
            // Only the download fills handleWaveform, which is then copied into the stream, so
            // clear, download and stream configuration must keep this order. Padding to 131072
            // shorts gives a count of 65536.
            result = h2_api.tx_clear_waveform(ref handle);
            Common.PrintStatus("tx_clear_waveform", result);
            result = h2_api.tx_download_waveform(ref handle, iqData, (uint)(iqData.Length / 2), ref handleWaveform);
            Common.PrintStatus("tx_download_waveform", result);

            // Build single stream with one waveform, repeat count -1, and bus-trigger arming.
            short[] handleWaveformArray = new short[] { (short)handleWaveform };
            // The one-element arrays correspond by index, and stream.waveforms must equal their
            // length. The ushort handle was cast to short bit for bit, so 40000 is stored as
            // -25536.
            int[] repeat = new int[] { -1 };
            double[] sampleRateHz = new double[] { bufferSampleRate };
            // Pinned so the garbage collector cannot move the arrays while tx_config_stream reads
            // their addresses from stream.
            GCHandle pinHandleWaveform = GCHandle.Alloc(handleWaveformArray, GCHandleType.Pinned);
            GCHandle pinRepeat = GCHandle.Alloc(repeat, GCHandleType.Pinned);
            GCHandle pinSampleRate = GCHandle.Alloc(sampleRateHz, GCHandleType.Pinned);
            try
            {
                var stream = new h2_api.tx_stream();
                stream.state = h2_api.STATE_ON;
                stream.mode = h2_api.TX_PLAYBACK;
                stream.fc_offset = 0.0;
                stream.phase_offset = 0;
                stream.waveforms = (short)handleWaveformArray.Length;
                // These pointers are valid only until the finally block frees the pins, so stream
                // must not reach native code afterwards.
                stream.waveform = pinHandleWaveform.AddrOfPinnedObject();
                stream.repeat = pinRepeat.AddrOfPinnedObject();
                stream.playback_srate = pinSampleRate.AddrOfPinnedObject();

                var trigger = new h2_api.stream_trigger();
                trigger.source = h2_api.TRIGGER_SOURCE_BUS;
                trigger.response_count = -1;

                result = h2_api.tx_config_stream(ref ch, 0, ref stream, ref trigger);
                Common.PrintStatus("tx_config_stream", result);
            }
            finally
            {
                // This runs even if configuration throws, and IsAllocated keeps Free off any
                // unallocated handle.
                if (pinHandleWaveform.IsAllocated) pinHandleWaveform.Free();
                if (pinRepeat.IsAllocated) pinRepeat.Free();
                if (pinSampleRate.IsAllocated) pinSampleRate.Free();
            }

            result = h2_api.channel_config_trigger(ref ch, 0, h2_api.TRIGGER_ACTION_HOP);
            Common.PrintStatus("channel_config_trigger", result);
            ushort port = 0;
            result = h2_api.channel_config_port(ref ch, port);
            Common.PrintStatus("channel_config_port", result);
            result = h2_api.tx_config_output(ref ch, h2_api.ON, h2_api.ON);
            Common.PrintStatus("tx_config_output", result);

            // The channel is started and then receives one bus trigger, matching the
            // TRIGGER_SOURCE_BUS source on the stream.
            result = h2_api.channel_start(ref ch);
            Common.PrintStatus("channel_start", result);
            result = h2_api.channel_bus_trigger(ref ch, 1);
            Common.PrintStatus("channel_bus_trigger", result);

            // The channel transmits for ten seconds, then shuts down. The method returns 0
            // regardless of earlier statuses.
            Thread.Sleep(10000);
            Common.ShutdownDevice(ref ch, ref handle, true, false);
            return 0;
        }
    }
}
